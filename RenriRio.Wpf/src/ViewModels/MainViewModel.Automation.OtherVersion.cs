// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From MainViewModel.Automation.cs: the
// body of another version's ExportFullTenderPackageToAsync (WorkbookExportService, QuotationPackageService,
// CloneForReporting, BrandingDesigner and ProjectState.SupplyInputs/ProfitRates exist nowhere). The built one runs
// AllFullTenderPackageAsync (.FullTenderPackage) inside RunExportAsync.
using System.IO;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Builds one package folder under destination and fills it from a single state snapshot:
    /// internal quantity workbooks, client tender workbooks, a method note, an audit note, and
    /// finally a quotation export of the same folder.
    /// </summary>
    internal async Task ExportFullTenderPackageToAsync(string destination)
    {
        // When the feature request is refused the method returns at once, before any folder is
        // created or export run starts.
        if (!RequestCommercialFeature(CommercialFeature.FullPackageExport)) return;
        await RunExportAsync("Exporting Full MEP Package", async token =>
        {
            // State is read only after SyncState, so every file below comes from the state as it
            // stands after that call.
            SyncState();
            ProjectState snapshot = State;
            // Example: a project named "A/B." gives SafeName "A_B" ('/' becomes '_', the trailing
            // dot is trimmed), so the folder is "A_B_Full_MEP_Tender_Package".
            string package = Path.Combine(destination, $"{SafeName(snapshot.ProjectName)}_Full_MEP_Tender_Package");
            // CreateDirectory succeeds when the folder already exists, so a second run into the
            // same destination writes into the existing folder.
            Directory.CreateDirectory(package);
            // The export proceeds sequentially over one immutable workspace snapshot.
            // Clone it once instead of cloning all thousands of rows eight times.
            await Task.Run(() =>
            {
                // Internal mechanical sheet: only rows flagged IsInternalItem whose Discipline is
                // Mechanical, an empty electrical list and Technical scope; the currency comes
                // from the view model, not the snapshot.
                new WorkbookExportService().Export(CloneForReporting(new ProjectState(MepDiscipline.Mechanical, snapshot.ProjectId, snapshot.ProjectName, snapshot.ProjectGuid) { ProjectCurrency = ProjectCurrency, MechanicalItems = snapshot.MechanicalItems.Where(i => i.IsInternalItem && i.Discipline == MepDiscipline.Mechanical).ToList(), ElectricalItems = [], ExportScope = ExportScope.Technical, Settings = snapshot.Settings, ImportCosts = snapshot.ImportCosts }, ExportScope.Technical), Path.Combine(package, snapshot.ProjectName + " - Qty Sheet.xlsx"));
                // Electrical counterpart of the sheet above: internal electrical rows only, an
                // empty mechanical list and the same Technical scope and settings.
                new WorkbookExportService().Export(CloneForReporting(new ProjectState(MepDiscipline.Electrical, snapshot.ProjectId, snapshot.ProjectName, snapshot.ProjectGuid) { ProjectCurrency = ProjectCurrency, ElectricalItems = snapshot.ElectricalItems.Where(i => i.IsInternalItem && i.Discipline == MepDiscipline.Electrical).ToList(), MechanicalItems = [], ExportScope = ExportScope.Technical, Settings = snapshot.Settings, ImportCosts = snapshot.ImportCosts }, ExportScope.Technical), Path.Combine(package, snapshot.ProjectName + " - Internal Electrical.xlsx"));
                // With no selected method, the name of TenderMode is written instead.
                string method = snapshot.SectionC.SelectedMethod ?? snapshot.TenderMode.ToString();
                // Only the last captured entry is reported; an empty list gives the fixed
                // placeholder text.
                string supply = snapshot.SupplyInputs.Count > 0 ? snapshot.SupplyInputs[^1].RateBasis : "No customer supply basis captured";
                string profit = snapshot.ProfitRates.Count > 0 ? snapshot.ProfitRates[^1].EffectiveRateAudit : "Profit model not captured";
                const string explanation = "The professional tender is supplier-inclusive. Sheet 1 is mechanical and Sheet 2 is electrical. The valid reference never modifies rate, material, labour, quantity or rate basis.";
                // Client sheet keeps ClientEligible, non-labour mechanical rows and passes no
                // Settings or ImportCosts; branding is built from BrandingDevelopment when
                // UsePresentationTemplate is set, otherwise the stored BrandingPackage is used.
                new WorkbookExportService().Export(CloneForReporting(new ProjectState(MepDiscipline.Mechanical, snapshot.ProjectId, snapshot.ProjectName, snapshot.ProjectGuid) { ProjectCurrency = ProjectCurrency, MechanicalItems = snapshot.MechanicalItems.Where(i => i.ClientEligibilityStatus == EligibilityStatus.ClientEligible && i.Discipline == MepDiscipline.Mechanical && !i.IsLabourRow).ToList(), ElectricalItems = [], ExportScope = ExportScope.ProfessionalTender }, ExportScope.ProfessionalTender), Path.Combine(package, snapshot.ProjectName + " - Professional Tender.xlsx"), snapshot.UsePresentationTemplate ? new BrandingDesigner().BuildTemplate(snapshot.BrandingDevelopment, snapshot.ProjectName).Branding : snapshot.BrandingPackage);
                // Same filter and branding choice as the line above, applied to the electrical
                // rows.
                new WorkbookExportService().Export(CloneForReporting(new ProjectState(MepDiscipline.Electrical, snapshot.ProjectId, snapshot.ProjectName, snapshot.ProjectGuid) { ProjectCurrency = ProjectCurrency, ElectricalItems = snapshot.ElectricalItems.Where(i => i.ClientEligibilityStatus == EligibilityStatus.ClientEligible && i.Discipline == MepDiscipline.Electrical && !i.IsLabourRow).ToList(), MechanicalItems = [], ExportScope = ExportScope.ProfessionalTender }, ExportScope.ProfessionalTender), Path.Combine(package, snapshot.ProjectName + " - Professional Tender.xlsx"), snapshot.UsePresentationTemplate ? new BrandingDesigner().BuildTemplate(snapshot.BrandingDevelopment, snapshot.ProjectName).Branding : snapshot.BrandingPackage);
                // Four labelled lines (method, supply, profit, explanation), joined with
                // Environment.NewLine.
                File.WriteAllText(Path.Combine(package, "_Tender_Method.txt"), $"Method used: {method}{Environment.NewLine}Supply treatment: {supply}{Environment.NewLine}Profit: {profit}{Environment.NewLine}Explanation: {explanation}");
                // With no scan preview an empty file is still written; otherwise it holds the last
                // preview's AuditLimitations, one per line.
                File.WriteAllLines(Path.Combine(package, "_Packaging_Audit.txt"), snapshot.ScanPreview.Count == 0 ? [] : snapshot.ScanPreview[^1].AuditLimitations);
            }, token);
            // Runs only after the background block has finished, using the same snapshot and
            // folder.
            new QuotationPackageService().Export(snapshot, package);
        });
    }
}
