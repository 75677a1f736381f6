/*
 * Shows WPF dialogs for the core user-interaction contract: folder and workbook pickers,
 * confirmations, messages, mode choices, the automation wizard, and opening a folder in the shell.
 * Titles and messages go through the injected localization service, either translated by
 * TranslateMessage or picked between Arabic and English literals by the current language. Message,
 * confirmation, choice and wizard windows get their owner from Owner(). The pickers and the wizard
 * return null unless their dialog returns true.
 */
using Microsoft.Win32;
using RenriRio.Core.Domain;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace RenriRio.Wpf.Services;

public sealed class WpfUserInteraction : IUserInteraction
{
    private readonly LocalizationService _localization;

    public WpfUserInteraction(LocalizationService localization)
    {
        _localization = localization;
    }

    /// <summary>
    /// Read from the localization service on every access, so it always reflects the current
    /// language.
    /// </summary>
    public AppLanguage Language => _localization.Language;

    public string? SelectFolder(string title, string? initial = null)
    {
        var dialog = new OpenFolderDialog
        {
            Title = _localization.TranslateMessage(title),
            InitialDirectory = Directory.Exists(initial) ? initial : null,
            Multiselect = false
        };
        // ShowDialog returns bool?, and only an explicit true counts, so closing or cancelling the
        // dialog yields null.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? SaveXlsx(string title, string fileName, string? initialFolder = null)
    {
        // The two public save methods differ only in OverwritePrompt. This one asks before
        // replacing an existing file.
        return SaveWorkbook(title, fileName, initialFolder, overwritePrompt: true);
    }

    public string? SaveIndependentBreakdown(string title, string fileName, string? initialFolder = null)
    {
        // No overwrite prompt here, so choosing an existing file returns its path without asking.
        return SaveWorkbook(title, fileName, initialFolder, overwritePrompt: false);
    }

    private string? SaveWorkbook(string title, string fileName, string? initialFolder, bool overwritePrompt)
    {
        var dialog = new SaveFileDialog
        {
            Title = _localization.TranslateMessage(title),
            FileName = fileName,
            DefaultExt = ".xlsx",
            Filter = _localization.Language == AppLanguage.Arabic
                ? "ملف Excel \u200F(*.xlsx)|*.xlsx"
                : "Excel Workbook (*.xlsx)|*.xlsx",
            InitialDirectory = Directory.Exists(initialFolder) ? initialFolder : null,
            AddExtension = true,
            OverwritePrompt = overwritePrompt
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public bool Confirm(string message, string title = "MEP RalviNo")
    {
        return ModernDialogWindow.ShowConfirmation(
            Owner(),
            _localization.TranslateMessage(message),
            _localization.TranslateMessage(title),
            _localization.Language,
            false,
            null);
    }

    public void Info(string message, string title = "MEP RalviNo")
    {
        ModernDialogWindow.ShowMessage(
            Owner(),
            _localization.TranslateMessage(message),
            _localization.TranslateMessage(title),
            MepDialogTone.Information,
            _localization.Language);
    }

    public TenderAutomationConfiguration? ConfigureAutomation(TenderAutomationConfiguration current, AutomationReviewSnapshot snapshot)
    {
        var window = new AutomationWizardWindow(current, snapshot, _localization.Language)
        {
            Owner = Owner()
        };
        return window.ShowDialog() == true ? window.Result : null;
    }

    public TenderMode? ChooseTenderMode()
    {
        // The language is checked once. Each option tuple pairs an enum value with a label and a
        // description chosen the same way as the title.
        var arabic = _localization.Language == AppLanguage.Arabic;
        return ModernDialogWindow.ShowChoice(
            Owner(),
            arabic ? "بدء التشغيل الآلي الكامل لأعمال MEP" : "Start Full MEP Automation",
            arabic ? "اختر طريقة حساب هذه المناقصة." : "Choose how this tender should be calculated.",
            _localization.Language,
            (TenderMode.UnitPrice, arabic ? "سعر الوحدة" : "Unit Price", arabic ? "تسعير المناقصة بناءً على المعدلات" : "Rate-based tender pricing", "\uE8C7"),
            (TenderMode.LumpSum, arabic ? "مبلغ مقطوع" : "Lump Sum", arabic ? "سعر إجمالي ثابت للمناقصة" : "Fixed total tender pricing", "\uE8C8"));
    }

    public PackageMode? ChoosePackageMode()
    {
        var arabic = _localization.Language == AppLanguage.Arabic;
        return ModernDialogWindow.ShowChoice(
            Owner(),
            arabic ? "مسار حزمة MEP" : "MEP Package",
            arabic ? "اختر نطاق الحزمة المطلوب فحصها." : "Choose the package scope to inspect.",
            _localization.Language,
            (PackageMode.FullyFinished, arabic ? "تشطيب كامل" : "Fully Finished", arabic ? "فحص عميق لكل ملفات الأعمال الميكانيكية والكهربائية" : "Deep inspection of all Mechanical and Electrical BOQs", "\uE8B7"),
            (PackageMode.CoreAndShell, arabic ? "عظم وواجهات" : "Core & Shell", arabic ? "استخدام مؤشرات الملفات والمجلدات ثم التحقق من المحتوى" : "Use file and folder markers, then verify BOQ content", "\uE7F8"));
    }

    public void About()
    {
        ModernDialogWindow.ShowAbout(Owner(), _localization.Language);
    }

    public void OpenFolder(string folder)
    {
        // A missing folder is silently ignored, with no message to the user.
        if (Directory.Exists(folder))
        {
            // UseShellExecute must be true for the shell to open a directory path. Otherwise
            // Process.Start would try to run the path as an executable. The path is made absolute
            // first.
            Process.Start(new ProcessStartInfo(Path.GetFullPath(folder)) { UseShellExecute = true });
        }
    }

    private static Window? Owner()
    {
        // Prefers the first active application window. When none is active, for example while the
        // app is in the background, it falls back to MainWindow. It gives null when there is no
        // current Application.
        return Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;
    }
}
