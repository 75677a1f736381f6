/*
 * Declares the folder, save, confirmation, mode-choice and automation-configuration prompts the
 * WPF layer depends on, with nullable results where a prompt can yield no value.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.Services;

public interface IUserInteraction
{
    AppLanguage Language { get; }
    string? SelectFolder(string title, string? initial = null);
    string? SaveXlsx(string title, string fileName, string? initialFolder = null);
    /// <summary>
    /// Unless an implementation overrides it, the breakdown save prompt reuses SaveXlsx with the
    /// same arguments.
    /// </summary>
    string? SaveIndependentBreakdown(string title, string fileName, string? initialFolder = null) => SaveXlsx(title, fileName, initialFolder);
    bool Confirm(string message, string title = "MEP RalviNo");
    void Info(string message, string title = "MEP RalviNo");
    TenderAutomationConfiguration? ConfigureAutomation(TenderAutomationConfiguration current, AutomationReviewSnapshot snapshot);
    TenderMode? ChooseTenderMode();
    PackageMode? ChoosePackageMode();
    void About();
    void OpenFolder(string folder);
}
