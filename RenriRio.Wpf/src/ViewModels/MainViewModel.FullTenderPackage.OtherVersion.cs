// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From MainViewModel.FullTenderPackage.cs: the front of
// another version's AllFullTenderPackageAsync, which checked ProjectState.BoqItems, picked the folder through
// FileDialogService.SelectFolder(FolderPickerOptions) and ran its own progress and ExportWatchdogBudgetFor watchdog
// (none of these exist). The built AllFullTenderPackageAsync(destination, token) starts at the scope wait; the folder
// comes from ExportFullTenderPackageAsync (.Automation) and the progress and cancellation from RunExportAsync.
using System.IO;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    private async Task AllFullTenderPackageAsync()
    {
        var project = State;
        // An empty bill of quantities is rejected before any dialog, with a suggestion to add
        // items.
        if (project.BoqItems.Count == 0) { Status = "Nothing to export"; ShowAddItemsSuggestion(L("Full MEP Tender Package", "الحزمة الكاملة لعطاء MEP")); return; }
        var options = new FolderPickerOptions { Title = L("Export Full MEP Tender Package", "تصدير الحزمة الكاملة لعطاء MEP"), DefaultFolder = project.LastExportFolder, InitialDirectory = string.IsNullOrWhiteSpace(project.LastImportFilePath) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(project.LastImportFilePath), UseDefaultIfInvalid = true, MultiSelect = false };
        // Cancelling the picker returns before any progress UI starts, so there is nothing to end.
        var destination = FileDialogService.SelectFolder(options); if (destination is null) return;
        Status = L("Exporting full MEP tender package...", "جارٍ تصدير الحزمة الكاملة لعطاء MEP...");
        BeginOperationProgress(L("Preparing tender package", "جارٍ تحضير حزمة العطاء"), L("Preparing item analyses", "جارٍ تحضير تحليلات البنود"), indeterminate: false);
        ReportOperationProgress(L("Preparing item analyses", "جارٍ تحضير تحليلات البنود"), L("Finishing the current project’s scope and pricing inputs", "جارٍ إكمال نطاق العمل ومدخلات التسعير للمشروع الحالي"), 0, indeterminate: false);
        // The watchdog cancels the whole operation once the budget computed for this project is
        // spent.
        using var exportCancellation = new CancellationTokenSource(ExportWatchdogBudgetFor(State));
        var token = exportCancellation.Token;
    }
}
