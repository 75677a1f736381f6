/*
 * Chooses the project's breakdown format and manages the library of company breakdown templates.
 * Most edits first pass the company-template feature check and call the template service. They
 * then refresh the library list and, where the active placement depends on the change, plan the
 * template's placement again through ReplaceCustomBreakdownTemplateAsync. The refresh comes before
 * re-planning, so the plan reads the updated template.
 */
using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// The breakdown format the export dock and the template windows choose: a built-in layout or a
/// company template from the library, over the template service.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>Uses the built-in breakdown, the second layout when asked.</summary>
    internal async Task UseStandardBreakdownAsync(bool secondLayout)
    {
        // The built-in layout is stored by name: "option2" for the second layout and "default"
        // otherwise.
        State.CustomBreakdownTemplate.BuiltInLayout = secondLayout ? "option2" : "default";
        BreakdownAuthority = BreakdownPricingAuthority.RalviNoStandard;
        await SaveStateAsync();
    }

    /// <summary>Makes the template the project's breakdown format and plans its placement when its mapping is ready.</summary>
    internal async Task SelectCustomBreakdownTemplateAsync(CustomBreakdownTemplateDefinition template)
    {
        // The feature check comes before any state change.
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        State.CustomBreakdownTemplate.TemplateId = template.Id;
        BreakdownAuthority = BreakdownPricingAuthority.TemplateAuthoritativePricing;
        // SelectedCustomBreakdownTemplate is derived from the stored id, so bindings are told to
        // read it again.
        OnPropertyChanged(nameof(SelectedCustomBreakdownTemplate));
        await ReplaceCustomBreakdownTemplateAsync(template.Id);
    }

    /// <summary>
    /// Import needs productive access as well as the feature. The check result is returned only
    /// after the library list has been refreshed, so the caller sees the new template listed.
    /// </summary>
    internal async Task<CustomTemplateCheckResult> ImportCustomBreakdownTemplateAsync(string path, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess();
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        var result = await _customTemplates.ImportAsync(path, null, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        return result;
    }

    /// <summary>Records the engineer's sample item block; the active template's placement is planned again.</summary>
    internal async Task ConfirmCompanySampleAsync(Guid id, string sheetName, CompanyRange range, MepDiscipline discipline, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        // The sample is confirmed first, then the list is refreshed, then placement is re-planned
        // for the confirmed template id.
        await _customTemplates.ConfirmSampleAsync(id, sheetName, range, discipline, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
    }

    /// <summary>
    /// Not gated by the feature check; it only unpacks the service's template and source workbook
    /// into a named tuple.
    /// </summary>
    internal async Task<(CustomBreakdownTemplateDefinition Template, WorkbookData Source)> LoadCustomBreakdownTemplateSetupAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var (template, workbook) = await _customTemplates.LoadSetupAsync(id, cancellationToken);
        return (template, workbook);
    }

    internal async Task RenameCustomBreakdownTemplateAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        // Surrounding whitespace is trimmed before the name reaches the service.
        await _customTemplates.RenameAsync(id, name.Trim(), cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
    }

    internal async Task<CustomTemplateCheckResult> ReanalyzeCustomTemplateAsync(Guid id, bool useTemplateBooster, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        // The booster flag is passed after the token in the service's parameter order.
        var result = await _customTemplates.ReanalyzeAsync(id, cancellationToken, useTemplateBooster);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
        return result;
    }

    internal async Task SaveCustomBreakdownTemplateMappingAsync(Guid id, CustomBreakdownTemplateMapping mapping, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        // A saved mapping changes where items land, so placement is re-planned after the list
        // refresh.
        await _customTemplates.UpdateMappingAsync(id, mapping, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
    }

    /// <summary>Writes the template filled with a sample of the project's items into the app's preview folder.</summary>
    internal async Task<CustomTemplatePreviewResult> PreviewCustomBreakdownTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        // The project state is synced before it is handed to the preview.
        SyncState(false, false);
        // Previews go to a "Template Previews" folder under the default app storage root.
        return await _customTemplates.PreviewAsync(id, State,
            Path.Combine(RenriRio.Infrastructure.AppStorageOptions.CreateDefault().RootFolder, "Template Previews"), cancellationToken);
    }

    /// <summary>
    /// Reads a written preview back as workbook data, without a feature check.
    /// </summary>
    internal Task<WorkbookData> ReadCompanyPreviewAsync(string path, CancellationToken cancellationToken = default)
        => _workbooks.ReadAsync(path, cancellationToken: cancellationToken);
}
