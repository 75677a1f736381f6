/*
 * Runs an interactive install as four pages (welcome, options, progress, complete), with only one
 * visible at a time. The options page fills InstallOptions, and Install_Click passes them to
 * InstallerEngine.InstallAsync and reports progress on the progress page. On load the window sizes
 * itself to the desktop work area and records the English text of its labels. The language button
 * then swaps those labels between English and Arabic through a lookup keyed by that English text.
 * The window cannot be closed while an install is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace RenriRio.Setup;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Starts as the constructor's options; Install_Click replaces it with a copy holding the
    /// choices made on the page.
    /// </summary>
    private InstallOptions options;
    private bool arabic;
    /// <summary>
    /// Set only while InstallAsync runs; the Closing handler reads it to block closing.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Keys must match the label text captured at load exactly; a label with no entry stays in
    /// English after switching.
    /// </summary>
    private static readonly Dictionary<string, string> ArabicLabels =
        new(StringComparer.Ordinal)
        {
            ["Welcome to\nMEP RalviNo Setup"] = "مرحبًا بك في\nتثبيت MEP RalviNo",
            ["Install the application and get started in minutes."] =
                "ثبّت البرنامج وابدأ العمل خلال دقائق.",
            ["Continue  →"] = "متابعة  ←",
            ["Installation options"] = "خيارات التثبيت",
            ["Choose where to install MEP RalviNo"] = "اختر مجلد تثبيت MEP RalviNo",
            ["Create desktop shortcut"] = "إنشاء اختصار على سطح المكتب",
            ["Launch when setup is complete"] = "فتح البرنامج عند اكتمال التثبيت",
            ["Install Now  →"] = "التثبيت الآن  ←",
            ["Back"] = "رجوع",
            ["Finish"] = "إنهاء",
            ["Installing MEP RalviNo"] = "جارٍ تثبيت MEP RalviNo",
            ["Please wait while setup installs the application."] =
                "يرجى الانتظار حتى يكتمل تثبيت البرنامج.",
            ["Customer project data is stored separately and is never removed by setup."] =
                "تُحفظ بيانات مشاريعك بشكل منفصل ولا يحذفها برنامج التثبيت.",
            ["Installation Complete"] = "اكتمل التثبيت",
            ["MEP RalviNo is ready to use. You can now launch the application and sign in to your account."] =
                "أصبح MEP RalviNo جاهزًا للاستخدام. يمكنك الآن فتح البرنامج وتسجيل الدخول إلى حسابك.",
            ["By installing, you agree to the Terms of Service and Privacy Notice."] =
                "بتثبيت البرنامج، فإنك توافق على شروط الخدمة وإشعار الخصوصية."
        };

    /// <summary>
    /// Default options: no desktop shortcut; start menu, launch and register on.
    /// </summary>
    public SetupWindow() : this(new InstallOptions(InstallerEngine.DefaultDirectory, false, true, true, true))
    {
    }

    internal SetupWindow(InstallOptions initial)
    {
        options = initial;
        InitializeComponent();
        ProductVersionLabel.Text = ProductPresentation.DisplayLabel;
        InstallPathBox.Text = initial.InstallDirectory;
        DesktopShortcutBox.IsChecked = initial.CreateDesktopShortcut;
        LaunchBox.IsChecked = initial.LaunchAfterInstall;
        // The visual tree and its sizes exist only after loading, and RememberLabels must finish
        // before the first language switch, or there would be nothing to translate.
        Loaded += (_, _) =>
        {
            FitToWorkArea();
            RememberLabels(this);
        };
        // The IsLoaded guard keeps FitCard from running before FitToWorkArea has sized the window.
        SizeChanged += (_, _) => { if (IsLoaded) FitCard(); };
        Closing += (_, e) => { if (installing) e.Cancel = true; };
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => Show(OptionsPage);
    private void Back_Click(object sender, RoutedEventArgs e) => Show(WelcomePage);

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where to install MEP RalviNo",
            InitialDirectory = InstallPathBox.Text
        };
        if (dialog.ShowDialog(this) is true) InstallPathBox.Text = dialog.FolderName;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The with-expression keeps the start menu and register settings from the initial options
        // and overrides the three fields shown on the page.
        options = options with
        {
            InstallDirectory = InstallPathBox.Text.Trim(),
            CreateDesktopShortcut = DesktopShortcutBox.IsChecked is true,
            LaunchAfterInstall = LaunchBox.IsChecked is true
        };
        Show(ProgressPage);
        installing = true;
        // Progress<int> created on the UI thread posts each report back to it; 0–19 shows
        // preparing, 20–89 installing and 90 or more finishing, so 50 shows installing.
        var progress = new Progress<int>(value =>
        {
            InstallProgress.Value = value;
            // ProgressText is skipped by the language switch, so its text comes from L in the
            // current language.
            ProgressText.Text = value < 20 ? L("Preparing secure payload…", "جارٍ التحقق من حزمة التثبيت…")
                : value < 90 ? L("Installing customer application…", "جارٍ تثبيت البرنامج…")
                : L("Finishing setup…", "جارٍ إكمال التثبيت…");
        });
        try
        {
            await InstallerEngine.InstallAsync(options, progress);
            Show(CompletePage);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "MEP RalviNo Setup",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Going back to the options page lets the user change the folder and try again.
            Show(OptionsPage);
        }
        finally
        {
            // Cleared in finally so the window can close after both success and failure.
            installing = false;
        }
    }

    private void Finish_Click(object sender, RoutedEventArgs e) => Close();
    private string L(string english, string translation) => arabic ? translation : english;

    private void FitToWorkArea()
    {
        var work = SystemParameters.WorkArea;
        // For a 1920×1040 work area: width is min(1180, 1804.8) = 1180, height min(690, 977.6) =
        // 690, and left (1920 − 1180) / 2 = 370.
        MinWidth = Math.Min(660, work.Width);
        MinHeight = Math.Min(440, work.Height);
        Width = Math.Min(1180, work.Width * .94);
        Height = Math.Min(690, work.Height * .94);
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + (work.Height - Height) / 2;
        FitCard();
    }

    private void FitCard()
    {
        // 43% of the window width, limited to at most 455 and at least 330 (less on windows under
        // 378 wide, never below 220): a width of 1180 gives 455, and 700 gives 330.
        SetupCard.Width = Math.Clamp(ActualWidth * .43,
            Math.Min(330, Math.Max(220, ActualWidth - 48)), 455);
        SetupCard.MinHeight = Math.Min(500, Math.Max(280, ActualHeight - 100));
        SetupCard.MaxHeight = Math.Max(220, ActualHeight - 90);
        // Windows narrower than 800 get smaller right margins and padding.
        SetupCard.Margin = new Thickness(0, 30, ActualWidth < 800 ? 22 : 58, 30);
        SetupCard.Padding = new Thickness(ActualWidth < 800 ? 22 : 38);
    }

    /// <summary>
    /// Maps each TextBlock and string-content control to its text at load; TryAdd keeps the first
    /// value recorded.
    /// </summary>
    private readonly Dictionary<DependencyObject, string> originalLabels = new();

    /// <summary>
    /// Walks the visual tree depth-first, recording only non-empty TextBlock text and
    /// ContentControls whose content is a string.
    /// </summary>
    private void RememberLabels(DependencyObject parent)
    {
        if (parent is TextBlock text && !string.IsNullOrEmpty(text.Text))
            originalLabels.TryAdd(text, text.Text);
        if (parent is ContentControl control && control.Content is string content)
            originalLabels.TryAdd(control, content);
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            RememberLabels(VisualTreeHelper.GetChild(parent, i));
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        arabic = !arabic;
        SetupCard.FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (var pair in originalLabels)
        {
            // Looks up by the stored English text, so switching back restores the original label.
            var value = arabic && ArabicLabels.TryGetValue(pair.Value, out var translated)
                ? translated : pair.Value;
            // The version label, the progress text and the language button are skipped because
            // they are set elsewhere.
            if (pair.Key is TextBlock text && text != ProductVersionLabel && text != ProgressText)
                text.Text = value;
            else if (pair.Key is ContentControl control && control != LanguageButton)
                control.Content = value;
        }
        LanguageButton.Content = arabic ? "English" : "العربية";
        // Keeps the path box left-to-right in both languages.
        InstallPathBox.FlowDirection = FlowDirection.LeftToRight;
    }

    /// <summary>
    /// Hides all four pages first; passing any other element would leave all of them hidden.
    /// </summary>
    private void Show(FrameworkElement page)
    {
        WelcomePage.Visibility = Visibility.Collapsed;
        OptionsPage.Visibility = Visibility.Collapsed;
        ProgressPage.Visibility = Visibility.Collapsed;
        CompletePage.Visibility = Visibility.Collapsed;
        page.Visibility = Visibility.Visible;
    }
}
