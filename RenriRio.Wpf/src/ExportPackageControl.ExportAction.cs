/*
 * Runs an export when the export button is clicked: it picks a mode from the radio buttons, checks
 * commercial access, asks for a destination and awaits the workspace export. The flags _exporting,
 * _exportIssue, _validated and _hideExportSuccess carry the outcome to UpdateActions and
 * UpdatePresentation.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf;

public partial class ExportPackageControl : UserControl
{
    private async void ExportAction_Click(object sender, RoutedEventArgs e)
    {
        // _exporting blocks a second click while an earlier export is still awaited.
        if (_vm == null || _exporting || !ExportAction.IsEnabled) return;
        // Breakdown gives 1, priced gives 2, and anything else falls back to 0.
        var mode = BreakdownMode.IsChecked == true ? 1
            : PricedMode.IsChecked == true ? 2 : 0;
        // Mode 0 is the full MEP package and needs full package export access; breakdown and
        // priced exports need basic export access.
        var commercialFeature = mode == 0
            ? CommercialFeature.FullPackageExport
            : CommercialFeature.BasicExport;
        if (!_vm.RequestCommercialFeature(commercialFeature)) return;
        _exporting = true;
        UpdateActions();
        try
        {
            var workspaceRoot = _vm.BrowseExportWorkspaceDestination(
                _vm.State.LastExportFolder);
            // A cancelled browse returns here, skipping the refresh, while finally still clears
            // _exporting.
            if (workspaceRoot == null) return;
            _hideExportSuccess = true;
            ExportFolderError.Text = string.Empty;
            _exportIssue = null;
            _validated = false;
            await _vm.ExportFromWorkspaceAsync(mode, workspaceRoot);
            // Success shows only when the export completed.
            _hideExportSuccess = !_vm.ExportWorkspaceOperationCompleted;
            if (!_vm.ExportWorkspaceOperationCompleted)
                _exportIssue = string.IsNullOrWhiteSpace(_vm.ExportWorkspaceFailure)
                    ? T("ExportFailed")
                    : _vm.ExportWorkspaceFailure;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            _exportIssue = ex.Message;
        }
        finally
        {
            _exporting = false;
            UpdatePresentation();
        }
        await RefreshFromProjectAsync();
        // A null _inventory makes this false, so mode 0 with no warnings still stays unvalidated.
        _validated = mode == 0
            && _vm.ExportWorkspaceOperationCompleted
            && _vm.ExportWorkspaceWarnings.Count == 0
            && _inventory?.Issues.Count == 0;
        UpdatePresentation();
    }
}
