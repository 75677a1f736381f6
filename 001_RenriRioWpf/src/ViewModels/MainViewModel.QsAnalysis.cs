using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// The company template library calls of My Templates, the sample review and the advanced setup:
/// each goes to the template service and then refreshes the library the windows list.
/// </summary>
public sealed partial class MainViewModel
{
    public async Task<CustomTemplateCheckResult> ImportCustomBreakdownTemplateAsync(string path, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        var result = await _customTemplates.ImportAsync(path, cancellationToken: cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        return result;
    }

    public Task<CustomTemplateCheckResult> ReplaceCustomBreakdownTemplateAsync(Guid id, string path, CancellationToken cancellationToken = default)
        => ReplaceCustomBreakdownTemplateWithResultAsync(id, path, cancellationToken);

    public async Task<CustomTemplateCheckResult> ReanalyzeCustomTemplateAsync(Guid id, bool useTemplateBooster, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        var result = await _customTemplates.ReanalyzeAsync(id, cancellationToken, useTemplateBooster);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
        return result;
    }

    public async Task RenameCustomBreakdownTemplateAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        await _customTemplates.RenameAsync(id, name, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
    }

    public async Task<(CustomBreakdownTemplateDefinition Template, WorkbookData Source)> LoadCustomBreakdownTemplateSetupAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        var (template, workbook) = await _customTemplates.LoadSetupAsync(id, cancellationToken);
        return (template, workbook);
    }

    public async Task ConfirmCompanySampleAsync(Guid id, string sheetName, CompanyRange range, MepDiscipline discipline, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        await _customTemplates.ConfirmSampleAsync(id, sheetName, range, discipline, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
    }

    public async Task SaveCustomBreakdownTemplateMappingAsync(Guid id, CustomBreakdownTemplateMapping mapping, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        await _customTemplates.UpdateMappingAsync(id, mapping, cancellationToken);
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await ReplaceCustomBreakdownTemplateAsync(id);
    }

    /// <summary>Writes a preview of the template filled with a sample of this project's items into a temporary folder.</summary>
    public Task<CustomTemplatePreviewResult> PreviewCustomBreakdownTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        return _customTemplates.PreviewAsync(id, State, Path.Combine(Path.GetTempPath(), "MEP RalviNo", "Template Previews"), cancellationToken);
    }

    public Task<WorkbookData> ReadCompanyPreviewAsync(string path, CancellationToken cancellationToken = default)
        => _workbooks.ReadAsync(path, cancellationToken: cancellationToken);

    /// <summary>
    /// Makes a company template the project's breakdown: the selection points at it, the
    /// breakdown is priced by it and each item's placement is prepared before the project is saved
    /// (while its sample is not confirmed yet, every item waits for review).
    /// </summary>
    public async Task SelectCustomBreakdownTemplateAsync(CustomBreakdownTemplateDefinition template, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess(); RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        State.CustomBreakdownTemplate.PlacementPlan = null;
        await _customTemplates.PreparePlacementAsync(template.Id, State, cancellationToken);
        BreakdownAuthority = BreakdownPricingAuthority.CompanyTemplate;
        OnPropertyChanged(nameof(SelectedCustomBreakdownTemplate));
        await SaveStateAsync();
    }
}
