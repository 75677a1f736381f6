/*
 * Event handlers and helpers for the company-template part of the export panel. Every template
 * action first asks the view model to grant the company-template commercial feature, and most then
 * act on the template selected in CompanyTemplate. The longer actions set _templateAnalyzing, show
 * a stage message and await the view model. They then reload the template UI, reselect the
 * template by Id and rebuild the inline preview of up to three sample BOQ items. Their finally
 * blocks clear the flag, refresh export eligibility and call UpdateActions. Status text and its
 * error state live in two fields and are drawn by RenderTemplateStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class ExportPackageControl : UserControl
{
    /// <summary>
    /// Replaces the selected template's workbook with one the user picks. The feature gate, the
    /// selection check and the file dialog all return before any flag is set, so cancelling leaves
    /// the panel state untouched.
    /// </summary>
    private async void ReplaceTemplate_Click(object sender, RoutedEventArgs e)
    {
        // `!= true` stops both when _vm is null and when the feature request is refused.
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true) return;
        if (CompanyTemplate.SelectedItem is not CustomBreakdownTemplateDefinition item) return;
        var input = PickTemplateFile();
        if (input == null) return;
        _hideExportSuccess = true;
        _templateAnalyzing = true;
        // _templateAnalyzing is set before the stage message because RenderTemplateStatus reads it
        // to decide whether the busy indicator shows.
        SetTemplateStage(Arabic ? "قراءة القالب البديل" : "Reading replacement template");
        UpdateActions();
        try
        {
            var result = await _vm.ReplaceCustomBreakdownTemplateAsync(item.Id, input);
            await RefreshTemplateUiAsync();
            // The selection is restored by matching result.Template.Id against the reloaded list
            // rather than keeping the old item object.
            CompanyTemplate.SelectedItem = _vm.CustomBreakdownTemplates.FirstOrDefault(template => template.Id == result.Template.Id);
            if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition selectedTemplate)
                await RefreshInlineTemplateAsync(selectedTemplate, force: true);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            // This handler shows exception.ToString(), so the status includes the exception type
            // and stack text, while the other handlers show only Message.
            SetTemplateStage(exception.ToString(), true);
        }
        finally
        {
            // Runs after success and after the filtered exceptions; any other exception type
            // escapes the async void handler.
            _templateAnalyzing = false;
            _vm?.RefreshExportEligibility();
            UpdateActions();
        }
    }

    /// <summary>
    /// Deletes the selected template, then clears the inline preview because nothing remains
    /// selected to preview.
    /// </summary>
    private async void RemoveTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true) return;
        if (CompanyTemplate.SelectedItem is not CustomBreakdownTemplateDefinition item) return;
        _templateAnalyzing = true;
        UpdateActions();
        try
        {
            await _vm.DeleteCustomBreakdownTemplateAsync(item.Id);
            await RefreshTemplateUiAsync();
            // ResetInlineTemplate also replaces the status with the select-a-template prompt.
            ResetInlineTemplate();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            SetTemplateStage((Arabic ? "خطأ · " : "Error · ") + exception.Message, true);
        }
        finally
        {
            _templateAnalyzing = false;
            _vm?.RefreshExportEligibility();
            UpdateActions();
        }
    }

    /// <summary>
    /// Rebuilds the preview of the current selection with force: true; with no template selected it
    /// does nothing.
    /// </summary>
    private async void SetupTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true) return;
        if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition item)
            await RefreshInlineTemplateAsync(item, force: true);
    }

    private async void PreviewTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true
            || CompanyTemplate.SelectedItem is not CustomBreakdownTemplateDefinition item) return;
        // force: true skips the Id/Revision cache check, so every click recounts the
        // representative items in the status.
        try { await RefreshInlineTemplateAsync(item, force: true); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            SetTemplateStage((Arabic ? "خطأ · " : "Error · ") + exception.Message, true);
        }
        finally { UpdateActions(); }
    }

    private async void MyTemplates_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true) return;
        // ShowDialog blocks until the library window closes, so the template UI reloads only
        // afterwards.
        new CustomTemplateLibraryWindow(_vm, Window.GetWindow(this)).ShowDialog();
        await RefreshTemplateUiAsync();
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled; Multiselect false means
    /// FileName holds the single choice.
    /// </summary>
    private string? PickTemplateFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T("ImportNewTemplate"),
            Filter = "Excel templates (*.xlsx;*.xlsm;*.xltx;*.xltm)|*.xlsx;*.xlsm;*.xltx;*.xltm",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns bool?, so both false and null map to null here.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Stores the message and error flag, then redraws at once; the busy state is taken from
    /// _templateAnalyzing at that moment.
    /// </summary>
    private void SetTemplateStage(string message, bool error = false)
    {
        _templateStatusMessage = message;
        _templateStatusError = error;
        RenderTemplateStatus();
    }

    private void RenderTemplateStatus()
    {
        // On error the title is fixed to "Template failed" and the message moves into the detail,
        // with no busy indicator and the Error tone. Otherwise the message is the title, there is
        // no detail, and the spinner shows while analyzing.
        RenriRio.Wpf.Services.OperationalStatusUi.Apply(
            TemplateStatus,
            RenriRio.Wpf.Services.OperationalStatusPresentation.Create(
                _templateStatusError ? "Template failed" : _templateStatusMessage,
                _templateStatusError ? _templateStatusMessage : null,
                _templateAnalyzing && !_templateStatusError,
                Arabic,
                _templateStatusError ? RenriRio.Wpf.Services.OperationalTone.Error : RenriRio.Wpf.Services.OperationalTone.Information));
    }

    /// <summary>
    /// Clearing _inlinePreviewTemplateId and _inlinePreviewRevision means the next non-forced
    /// refresh is not treated as already previewed.
    /// </summary>
    private void ResetInlineTemplate()
    {
        UploadedTemplateName.Text = Arabic ? "لم يتم رفع قالب شركة" : "No company template uploaded";
        TemplateConfidenceBar.Value = 0;
        TemplateConfidenceText.Text = Arabic ? "الثقة —" : "Confidence —";
        TemplateInlinePreviewGrid.ItemsSource = null;
        TemplateInlinePreviewPanel.Visibility = Visibility.Collapsed;
        TemplateMappingAssist.Visibility = Visibility.Collapsed;
        TemplateSheetSelector.ItemsSource = null;
        _inlineTemplateWorkbook = null;
        SetTemplateStage(T("SelectCompanyTemplate"));
        _inlinePreviewTemplateId = null;
        _inlinePreviewRevision = 0;
    }

    /// <summary>
    /// Fills the inline panel for a template in this order: header and confidence, column
    /// visibility, rows, then three gates. A mapping that is not ready ends in an error, no
    /// base-scope items ends in a prompt, and an unchanged Id and Revision ends in plain "ready".
    /// Otherwise it records the previewed Id and Revision and reports the row count.
    /// </summary>
    private async Task RefreshInlineTemplateAsync(CustomBreakdownTemplateDefinition template, bool force)
    {
        if (_vm == null) return;
        UploadedTemplateName.Text = template.OriginalFileName;
        var confidence = template.Mapping.Confidence;
        // The bar gets confidence × 100, so 0.85 gives 85, and the P0 format shows the same value
        // as a whole percentage.
        TemplateConfidenceBar.Value = (double)(confidence * 100);
        TemplateConfidenceText.Text = $"{template.Mapping.ConfidenceLevel} · {confidence:P0}";
        // Despite its name, mechanicalLayout holds both Mechanical and Electrical layouts; each
        // preview column shows if any of them maps a Unit or a Quantity.
        var mechanicalLayout = template.Mapping.CompanyLayouts
            .Where(layout => layout.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            .ToArray();
        PreviewUnitColumn.Visibility = mechanicalLayout.Any(layout => layout.Unit != null) ? Visibility.Visible : Visibility.Collapsed;
        PreviewQuantityColumn.Visibility = mechanicalLayout.Any(layout => layout.Quantity != null) ? Visibility.Visible : Visibility.Collapsed;
        _vm.CaptureExportWorkspace();
        // Rows are bound and the panel shown before the readiness check; an unready mapping
        // collapses the panel again just below.
        TemplateInlinePreviewGrid.ItemsSource = BuildInlinePreviewRows(template);
        TemplateInlinePreviewPanel.Visibility = Visibility.Visible;
        if (!template.Mapping.IsReady)
        {
            TemplateMappingAssist.Visibility = Visibility.Collapsed;
            TemplateSheetSelector.ItemsSource = null;
            _inlineTemplateWorkbook = null;
            TemplateInlinePreviewPanel.Visibility = Visibility.Collapsed;
            SetTemplateStage(Arabic
                ? "تعذر فهم القالب تلقائيًا: لم يتم اكتشاف أعمدة الوصف وسعر الوحدة بصورة آمنة"
                : "Automatic template understanding could not safely identify the Description and Unit Rate structure.", true);
            return;
        }
        TemplateMappingAssist.Visibility = Visibility.Collapsed;
        _inlineTemplateWorkbook = null;
        if (!(_vm.State.MechanicalItems.Concat(_vm.State.ElectricalItems).Any(item => item.IsBaseTenderScope)))
        {
            SetTemplateStage(Arabic
                ? "القالب جاهز · أضف بنود مقايسة لمعاينة الثلاثة بنود"
                : "Import at least one Mechanical or Electrical BOQ to enable export.");
            return;
        }
        // Rows were already rebuilt above, so this cache check only affects the status text and
        // the stored Id and Revision.
        if (!force && _inlinePreviewTemplateId == template.Id && _inlinePreviewRevision == template.Revision)
        {
            SetTemplateStage(Arabic ? "القالب جاهز" : "Template ready");
            return;
        }
        await Task.CompletedTask;
        _inlinePreviewTemplateId = template.Id;
        _inlinePreviewRevision = template.Revision;
        // The count is read back from the bound rows; if ItemsSource is not that list type, 0 is
        // shown.
        var representativeCount = (TemplateInlinePreviewGrid.ItemsSource as IReadOnlyList<TemplateInlinePreviewRow>)?.Count ?? 0;
        SetTemplateStage((Arabic ? "القالب جاهز" : "Template ready") + $" · {representativeCount:N0} " + (Arabic ? "بند تجريبي" : "representative item(s)"));
    }

    private void TemplateSheetSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the chosen sheet on the surface, where the user marks the sample range that
        // ConfirmInlineTemplateSample_Click reads.
        if (TemplateSheetSelector.SelectedItem is not WorkbookSheetData sheet) return;
        TemplateSheetSurface.Show(sheet);
    }

    private async void ConfirmInlineTemplateSample_Click(object sender, RoutedEventArgs e)
    {
        // All five inputs are required: the feature, a template, a sheet, a marked selection and a
        // discipline; if any is missing it returns silently.
        if (_vm?.RequestCommercialFeature(CommercialFeature.CompanyTemplate) != true
            || CompanyTemplate.SelectedItem is not CustomBreakdownTemplateDefinition templateDefinition
            || TemplateSheetSelector.SelectedItem is not WorkbookSheetData sheet
            || TemplateSheetSurface.Selection is not { } selection
            || TemplateDisciplineSelector.SelectedItem is not MepDiscipline discipline)
            return;
        _templateAnalyzing = true;
        SetTemplateStage(Arabic ? "فهم نموذج البند المحدد" : "Understanding selected item sample");
        UpdateActions();
        try
        {
            await _vm.ConfirmCompanySampleAsync(templateDefinition.Id, sheet.Name, selection, discipline);
            await RefreshTemplateUiAsync();
            // The template is reselected by its original Id after the reload, and the forced
            // refresh then reflects the confirmed sample.
            CompanyTemplate.SelectedItem = _vm.CustomBreakdownTemplates.FirstOrDefault(item => item.Id == templateDefinition.Id);
            if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition refreshed)
                await RefreshInlineTemplateAsync(refreshed, force: true);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            SetTemplateStage((Arabic ? "راجع التحديد · " : "Review selection · ") + exception.Message, true);
        }
        finally
        {
            _templateAnalyzing = false;
            _vm?.RefreshExportEligibility();
            UpdateActions();
        }
    }

    /// <summary>
    /// Chooses up to three eligible items. Eligible items are base tender scope, included in the
    /// export and have a preview layout. It takes the first item, then the first unused one with a
    /// size, then one whose discipline differs from the first, or else any unused one, and pads up
    /// to three. For example, eligible [M1 no size, M2 sized, E1] gives M1, M2, E1.
    /// </summary>
    private IReadOnlyList<TemplateInlinePreviewRow> BuildInlinePreviewRows(CustomBreakdownTemplateDefinition template)
    {
        if (_vm == null) return Array.Empty<TemplateInlinePreviewRow>();

        var eligibleItems = _vm.State.MechanicalItems.Concat(_vm.State.ElectricalItems)
            .Where(item => item.IsBaseTenderScope
                && item.ScopePackageIncludedInExport
                && RenriRio.Infrastructure.Export.CustomBreakdownTemplateService.ResolvePreviewLayout(template, item) != null)
            .ToArray();

        var selected = new List<BoqItem>();
        var withRates = eligibleItems.FirstOrDefault();
        if (withRates != null) selected.Add(withRates);

        var withSize = eligibleItems.FirstOrDefault(item => !selected.Contains(item)
            && !string.IsNullOrWhiteSpace(item.SizeOrCapacity));
        if (withSize != null) selected.Add(withSize);

        var secondStructure = eligibleItems.FirstOrDefault(item => !selected.Contains(item)
            && selected.Count > 0
            && item.Discipline != selected[0].Discipline);
        var fallback = secondStructure ?? eligibleItems.FirstOrDefault(item => !selected.Contains(item));
        if (fallback != null) selected.Add(fallback);

        foreach (var item in eligibleItems.Where(item => !selected.Contains(item)).Take(Math.Max(0, 3 - selected.Count)))
            selected.Add(item);

        var rows = new List<TemplateInlinePreviewRow>();
        string? previousIdentity = null;
        // Sorting by discipline, description and size puts rows of the same element and
        // description next to each other, so the continuation check can blank the repeats.
        foreach (var item in selected.Take(3).OrderBy(item => item.Discipline).ThenBy(item => item.GeneralDescription).ThenBy(item => item.SizeOrCapacity))
        {
            var layout = RenriRio.Infrastructure.Export.CustomBreakdownTemplateService.ResolvePreviewLayout(template, item);
            var description = string.IsNullOrWhiteSpace(item.GeneralDescription) ? item.Description : item.GeneralDescription;
            var element = string.IsNullOrWhiteSpace(item.Section) ? item.Discipline.ToString() : item.Section;
            // Identity is case-insensitive and compared only with the previous row, so matching
            // items that are not next to each other both keep their text.
            var identity = (element + "|" + description).ToLowerInvariant();
            var continuation = identity == previousIdentity;
            previousIdentity = identity;
            // The target is sheet name, then the column name from ColumnName, then the row in
            // invariant digits, or "Review" when the layout has no FinalRate cell.
            var target = layout?.FinalRate == null
                ? "Review"
                : $"{layout.SheetName}!{RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService.ColumnName(layout.FinalRate.Column)}{layout.FinalRate.Row.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            rows.Add(new TemplateInlinePreviewRow(
                continuation ? string.Empty : element,
                continuation ? string.Empty : description,
                item.SizeOrCapacity,
                layout?.Unit == null ? string.Empty : item.Unit,
                layout?.Quantity == null ? string.Empty : item.Quantity.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture),
                target));
        }
        return rows;
    }

    private void OpenExportFolder_Click(object sender, RoutedEventArgs e)
    {
        // Only a failed open writes the error text and refreshes the actions.
        if (_vm?.TryOpenExportWorkspaceFolder() == true) return;
        ExportFolderError.Text = RenriRio.Wpf.Services.LocalizationService.Ui("The exported folder is no longer available.");
        UpdateActions();
    }

    private void BackToFiles_Click(object sender, RoutedEventArgs e)
    {
        _showIssues = false;
        UpdatePresentation();
    }

    private void ValidationDetails_Click(object sender, RoutedEventArgs e)
    {
        _showIssues = true;
        _collapsed = false;
        UpdatePresentation();
        SelectedTitle.Text = T("Details");
        // fileColumnLayout and ItemsSource are cleared before Columns.Clear so the file columns
        // are dropped and a single Details column replaces them.
        fileColumnLayout = null;
        FilesGrid.ItemsSource = null;
        FilesGrid.Columns.Clear();
        FilesGrid.Columns.Add(Column(T("Details"), ".", new DataGridLength(1, DataGridLengthUnitType.Star), 30));
        FilesGrid.ItemsSource = CurrentIssues();
    }
}
