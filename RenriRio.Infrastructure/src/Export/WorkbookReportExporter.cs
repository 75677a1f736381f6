using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Holds one optional rate source and no other state. Every export method writes the files it is
/// given and returns paths or row maps, so one instance can be reused across exports.
/// </summary>
public sealed class WorkbookReportExporter
{
    /// <summary>
    /// Optional dynamic rate source, forwarded as rateSource when a QsExportPlan is built from a
    /// snapshot. It is null when the constructor gets no argument.
    /// </summary>
    private readonly RenriRio.Core.Analysis.Dynamic.IDynamicAnalysisRateSource? cis;

    public WorkbookReportExporter(RenriRio.Core.Analysis.Dynamic.IDynamicAnalysisRateSource? dynamicRateSource = null)
        => cis = dynamicRateSource;

    /// <summary>
    /// Header text for breakdown row 5, in column order A to BD (56 columns). The position of each
    /// entry is its column, and the AddRow formulas and the Summary sheet address these columns by
    /// letter. For example, index 3 is D (final unit rate), index 32 is AG (linked quantity), index
    /// 35 is AJ (the hidden item id) and index 55 is BD (base tender amount). Reordering or
    /// inserting a header shifts every formula.
    /// </summary>
    private static string[] BreakdownHeaders(string currency) =>
    [
        "Section",
        "Description",
        "Unit",
        $"Final Unit Rate ({currency})",
        "Notes",
        "",
        "",
        "Supplier/Vendor",
        "PO Number",
        "Material Supply Rate",
        "Accessories",
        "VAT",
        "Total Material Cost",
        "Transportation, Handling & Storage",
        "Material Wastage",
        "Tools & Equipment",
        "Civil Works",
        "Excavation",
        "Backfilling",
        "Installation/Labour",
        "Total Direct Cost",
        "Testing & Commissioning",
        "HSE, QA/QC & BIM",
        "Dry Cost",
        "Overheads",
        "VAT %",
        "Transportation %",
        "Wastage %",
        "Tools %",
        "Testing %",
        "HSE / QA/QC / BIM %",
        "Overheads %",
        "Linked Quantity",
        $"Total ({currency})",
        "Source Occurrences",
        "CanonicalItemID",
        "Specification",
        "System",
        "Location (Building / Area)",
        "Type of Building",
        "Package",
        "General Description",
        $"Plant & Equipment ({currency})",
        "Storage & Handling %",
        "Plant & Equipment %",
        "Risk / Contingency %",
        "Target Profit Margin %",
        $"Storage & Handling ({currency})",
        $"Plant & Equipment Factor ({currency})",
        $"Risk / Contingency ({currency})",
        $"Corporate Overhead ({currency})",
        $"Target Profit ({currency})",
        "RFQ Status",
        "Work Stage",
        "Commercial Status",
        "Base Tender Amount"
    ];

    /// <summary>
    /// Public entry point that always exports a non-detached snapshot group.
    /// </summary>
    public BreakdownExportResult ExportBreakdown(
        ProjectState state,
        string path,
        MepDiscipline? discipline = null,
        WorkStage? workStage = null,
        bool includeLinkedBoqCopies = true,
        CancellationToken token = default)
        => ExportBreakdown(state, path, discipline, workStage, includeLinkedBoqCopies, token, false);

    /// <summary>
    /// Snapshots the live project state and turns it into an export plan, then delegates to
    /// ExportQsBreakdown without staging or file preservation.
    /// </summary>
    internal BreakdownExportResult ExportBreakdown(
        ProjectState state,
        string path,
        MepDiscipline? discipline,
        WorkStage? workStage,
        bool includeLinkedBoqCopies,
        CancellationToken token,
        bool detachedGroup)
    {
        // The evaluation scope opened by ItemDisciplineFirewall stays open until this method
        // returns. ExportQsBreakdown opens another one inside it.
        using var handoffSelectivity = ItemDisciplineFirewall.BeginImportEvaluation();
        // Blocks on the asynchronous snapshot, so this overload is synchronous for its caller.
        var source = QsExportPlan.SnapshotAsync(state, token, detachedGroup).GetAwaiter().GetResult();
        // The plan is filtered by discipline and work stage and uses the constructor's rate
        // source.
        return ExportQsBreakdown(QsExportPlan.CreateFromSnapshot(source, discipline, workStage, token: token, rateSource: cis), path, discipline, workStage, includeLinkedBoqCopies, token);
    }

    /// <summary>
    /// Produces the breakdown workbook, then its pricing basis workbook, then optional linked BOQ
    /// copies, and returns all resulting paths with the rate targets keyed by item id. With
    /// preserveExistingFiles, new destination names are reserved instead of overwriting.
    /// linkedBasisPath and linkedBoqFolder let the staging transaction point every output into its
    /// staging folder.
    /// </summary>
    public BreakdownExportResult ExportQsBreakdown(QsExportPlan plan, string path,
        MepDiscipline? discipline = null, WorkStage? workStage = null,
        bool includeLinkedBoqCopies = true, CancellationToken token = default,
        IProgress<string>? progress = null, bool preserveExistingFiles = false, string? linkedBasisPath = null,
        string? linkedBoqFolder = null)
    {
        using var handoffSelectivity = ItemDisciplineFirewall.BeginImportEvaluation();
        // Preserving files while also writing linked copies takes the staged path. That path calls
        // back here with preserveExistingFiles false, so it cannot recurse a second time.
        if (includeLinkedBoqCopies && preserveExistingFiles)
            return ExportLinkedBreakdownTransaction(plan, path, discipline, workStage, token, progress);
        // Both disciplines are validated even when only one is exported.
        BreakdownSpreadsheet.ValidateCurrent([.. plan.Project.MechanicalItems, .. plan.Project.ElectricalItems]);
        var template2 = Template2WorkbookExporter.Selected(plan.Project);
        // Reserve receives the requested workbook path and the file name the pricing basis would
        // have beside it. Its Workbook and Basis replace the caller's paths, and the reservation
        // is released when the method ends.
        using var destination = preserveExistingFiles ? BreakdownExportDestination.Reserve(path, Path.GetFileName(BreakdownWorkbookArtifacts.PricingBasisPath(plan.Project, path))) : null;
        path = destination?.Workbook ?? path;
        // Basis path precedence: the reserved name first, then the caller's explicit path, then
        // the default derived from the workbook path.
        var basisPath = destination?.Basis ?? linkedBasisPath ?? BreakdownWorkbookArtifacts.PricingBasisPath(plan.Project, path);
        // Checks the workbook and basis destinations before anything is written.
        PricingBasisWorkbookIntegrator.ValidateDestination(path, basisPath);
        // Maps each item id to the sheet cell holding its final unit rate. The linked BOQ copies
        // use it to point their rates back at the breakdown.
        IReadOnlyDictionary<Guid, BreakdownRateTarget> rateTargets;
        // The workbook writers take 0–70% of progress when linked copies follow, or 0–94%
        // otherwise. Overwrite is allowed only when existing files need not be preserved.
        using (OperationExecution.Range(0, includeLinkedBoqCopies ? 70 : 94))
            rateTargets = template2 ? new Template2WorkbookExporter(plan, token).Export(path, !preserveExistingFiles, basisPath)
                : new QsSelectiveWorkbookExporter(plan, token, progress).Export(path, discipline, !preserveExistingFiles);
        // Progress lands at 72% or 95% to match the range that was just closed.
        OperationExecution.Report("Writing Pricing Basis", "Preserving country profile and workbook links", includeLinkedBoqCopies ? 72 : 95, 4, 6, "steps");
        // The basis writer follows the same template choice as the workbook writer, so both files
        // come from the same template family.
        if (template2)
            Template2PricingBasisExporter.Export(path, plan.Project, basisPath, !preserveExistingFiles, token);
        else
            PricingBasisWorkbookIntegrator.Apply(path, plan.Project, discipline, workStage, token, basisPath: basisPath, overwrite: !preserveExistingFiles);
        // Runs only after both workbook and basis exist, so it can check them as a pair.
        BreakdownWorkbookArtifacts.Validate(path, basisPath);
        // An empty folder string means no linked copies were produced. A folder supplied by the
        // caller, such as the staging folder, takes precedence over a freshly chosen unique one.
        var linkedFolder = includeLinkedBoqCopies ? linkedBoqFolder ?? UniqueLinkedFolder(path) : string.Empty;
        SourcePreservingExportResult linkedResult;
        // Linked copy export reports within 75–99%.
        using (OperationExecution.Range(75, 99))
        {
            if (includeLinkedBoqCopies)
            {
                // Linked copies are built from a captured project state, and only that captured
                // object has a discipline cleared.
                var linkedState = RenriRio.Infrastructure.Persistence.ProjectSaveSnapshot.Capture(plan.Project);
                // Exporting only Electrical clears the mechanical list in the linked state (and
                // the reverse), so the linked copies carry only the selected discipline.
                if (discipline == MepDiscipline.Electrical) linkedState.MechanicalItems = [];
                if (discipline == MepDiscipline.Mechanical) linkedState.ElectricalItems = [];
                // Rate targets let each copied BOQ row link to its item's rate cell in the
                // breakdown workbook at path.
                var external = SourcePreservingBoqLinker.ExportExternalLinkedCopies(linkedState, [], linkedFolder, linkedState.RootFolder, path, rateTargets, token);
                // Validates the copied workbooks against the breakdown workbook and its directory
                // before the result is accepted.
                PackageWorkbookIntegrity.Validate(external, path, Path.GetDirectoryName(path), linkedState, []);
                linkedResult = new(external.Files, external.Validation, external.LinkedRows);
            }
            else
                linkedResult = new SourcePreservingExportResult([], [], 0);
        }
        // ArtifactVersion 5 and the basis path travel with the result, together with the plan's
        // generated pricing.
        return new(path, linkedFolder, linkedResult.LinkedRows, linkedResult.Files, linkedResult.Validation, rateTargets) { GeneratedPricing = plan.GeneratedPricing, PricingBasisWorkbook = basisPath, ArtifactVersion = 5 };
    }

    /// <summary>
    /// Builds every sheet of the breakdown workbook in memory and saves it in one call. Linked BOQ
    /// copies are exported before saving because their validation rows become a sheet. Rate targets
    /// point at column D of each item's breakdown row.
    /// </summary>
    private BreakdownExportResult ExportLegacyBreakdown(ProjectState state, string path,
        MepDiscipline? discipline = null, WorkStage? workStage = null,
        bool includeLinkedBoqCopies = true)
    {
        RenriRio.Core.UseCases.DisciplineIntegrityGuard.ValidateProjectState(state);
        var breakdowns = new List<BreakdownBuildResult>();
        // Each discipline gets its own breakdown sheet when discipline is null or matches it, and
        // items are filtered by work stage first.
        if (discipline is null or MepDiscipline.Mechanical)
            breakdowns.Add(BreakdownSheet("Mechanical Breakdown", "Mechanical Breakdown", "Mechanical Works – BOQ Pricing", state, FilterStage(state.MechanicalItems, workStage), MepDiscipline.Mechanical));
        if (discipline is null or MepDiscipline.Electrical)
            breakdowns.Add(BreakdownSheet("Electrical Breakdown", "Electrical Breakdown", "Electrical Works – BOQ Pricing", state, FilterStage(state.ElectricalItems, workStage), MepDiscipline.Electrical));
        // Rate Link is built from the breakdown row maps, so it must come after the breakdown
        // sheets.
        var rateLink = RateLinkSheet(breakdowns);
        // Source Item Map needs the Rate Link row count to size its XLOOKUP ranges.
        var sourceMap = SourceMapSheet(state, breakdowns, rateLink.Rows.Count);
        var selectedLinkedFolder = includeLinkedBoqCopies ? UniqueLinkedFolder(path) : string.Empty;
        var linkedResult = includeLinkedBoqCopies
            ? SourcePreservingBoqLinker.Export(state, selectedLinkedFolder, discipline, workStage)
            : new([], [], 0);
        // Summary is inserted first. Its formulas depend on the row counts of the source map, the
        // rate link and each breakdown sheet.
        var sheets = new List<XlsxSheet> { SummarySheet(state, discipline, sourceMap.Rows.Count, rateLink.Rows.Count, breakdowns) };
        foreach (var breakdown in breakdowns) sheets.Add(breakdown.Sheet);
        // Sheet order in the saved workbook follows the order of this list.
        sheets.Add(ExportValidationSheet(linkedResult.Validation));
        sheets.Add(sourceMap); sheets.Add(rateLink);
        sheets.Add(AssumptionsSheet(state));
        // Uses the same discipline and stage filter as the breakdown sheets, so the optional
        // sheets cover the same items.
        var scopedItems = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => (!discipline.HasValue || item.Discipline == discipline) && (!workStage.HasValue || item.WorkStage == workStage)).ToArray();
        // The engineering analysis and scope add-on sheets are added only when at least one scoped
        // item has such data.
        if (scopedItems.Any(item => item.EngineeringAnalysis is not null)) sheets.Add(EngineeringAnalysisSheet(scopedItems));
        if (scopedItems.Any(item => item.ScopeAddOnCount > 0)) sheets.Add(ScopeAddOnSheet(scopedItems));
        SimpleXlsxWriter.Save(path, sheets, state.OutputIdentity);
        // ToDictionary throws on a duplicate item id, so an item appearing in both breakdown
        // sheets would stop the export here.
        var rateTargets = breakdowns.SelectMany(result => result.ItemRows.Select(pair => new KeyValuePair<Guid, BreakdownRateTarget>(pair.Key,
            new BreakdownRateTarget(result.Sheet.Name, pair.Value, $"D{pair.Value}", result.Discipline)))).ToDictionary(pair => pair.Key, pair => pair.Value);
        return new(path, selectedLinkedFolder, linkedResult.LinkedRows, linkedResult.Files, linkedResult.Validation, rateTargets);
    }

    /// <summary>
    /// Picks a folder path next to the workbook that is not already used by a file or a folder. For
    /// example, "Tender.xlsx" gives "Tender - Linked Building BOQs", then "Tender - Linked Building
    /// BOQs (02)", "(03)" and so on. The path is only chosen here; nothing is created.
    /// </summary>
    private static string UniqueLinkedFolder(string workbookPath)
    {
        // A workbook path with no directory part falls back to the process's current directory.
        var directory = Path.GetDirectoryName(workbookPath) ?? Directory.GetCurrentDirectory();
        var baseName = Path.GetFileNameWithoutExtension(workbookPath) + " - Linked Building BOQs";
        var candidate = Path.Combine(directory, baseName);
        var number = 2;
        while (Directory.Exists(candidate) || File.Exists(candidate))
            candidate = Path.Combine(directory, $"{baseName} ({number++:00})");
        return candidate;
    }

    /// <summary>
    /// Builds a two-sheet RFQ workbook for one discipline: a priced request sheet and a per-source
    /// quantity breakdown, plus a scope add-on sheet when any selected item has add-ons. Only items
    /// marked SelectedForRfq are included, ordered by section and then description.
    /// </summary>
    public void ExportRfq(ProjectState state, MepDiscipline discipline, string path, string reference)
    {
        DisciplineIntegrityGuard.ValidateProjectState(state);
        state = CaptureEligible(state);
        var items = (discipline == MepDiscipline.Mechanical ? state.MechanicalItems : state.ElectricalItems)
            .Where(item => item.SelectedForRfq).OrderBy(item => item.Section).ThenBy(item => item.Description).ToArray();
        // An empty selection throws before any file is written.
        if (items.Length == 0) throw new InvalidOperationException("Select at least one item for RFQ.");
        var sheet = new XlsxSheet("RFQ", false) { FreezeRows = 5, MergeRange = "A1:I1" };
        sheet.ColumnWidths[1] = 8; sheet.ColumnWidths[2] = 56; sheet.ColumnWidths[3] = 12; sheet.ColumnWidths[4] = 14; sheet.ColumnWidths[5] = 22; sheet.ColumnWidths[6] = 16; sheet.ColumnWidths[7] = 16; sheet.ColumnWidths[8] = 18;
        sheet.ColumnWidths[9] = 26;
        sheet.Rows.Add([new($"MEP RalviNo — {discipline} RFQ", null, 6)]);
        sheet.Rows.Add([new("Project", null, 2), new(state.ProjectName), new("RFQ Reference", null, 2), new(reference)]);
        // The stage cell shows the common work stage, or Unclassified when the selected items span
        // more than one.
        sheet.Rows.Add([new("Package", null, 2), new(discipline.ToString()), new("Work Stage", null, 2), new(WorkStageDisplayNames.English(CommonStage(items)))]);
        sheet.Rows.Add([]);
        // The header is Excel row 5. Column K (Base Tender Scope) holds a 1/0 flag and is hidden
        // later, but the subtotal SUMIF still reads it.
        sheet.Rows.Add([.. new[] { "Item No.", "Description", "Unit", "Quantity", "Brand / Model", "Unit Rate", "Total", "Delivery", "Remarks", "Commercial Status", "Base Tender Scope" }.Select(header => new XlsxCell(header, null, 1))]);
        for (var i = 0; i < items.Length; i++)
        {
            // Data starts at Excel row 6 because rows 1–5 are title, project, package, blank and
            // header.
            var row = i + 6; var item = items[i];
            // Brand, unit rate and delivery cells are left empty for the vendor to fill. G
            // multiplies quantity (D) by that unit rate (F).
            sheet.Rows.Add([new(i + 1, null, 5), new($"{item.GeneralDescription}\n{item.Description}", null, 7), new(item.Unit, null, 7), new(item.Quantity, null, 3), new(null, null, 7), new(null, null, 3), new(null, $"D{row}*F{row}", 3), new(null, null, 7), new(ScopeRfqNotes(item), null, 7), new(item.Engineering?.CommercialStatus.ToString() ?? "BaseScope", null, 7), new(item.IsBaseTenderScope ? 1 : 0, null, 0)]);
        }
        // Excel row number of the subtotal row, directly after the last item. With 3 items, the
        // items occupy rows 6–8 and total is 9, so the SUMIF covers K6:K8 and G6:G8.
        var total = items.Length + 6;
        // Only rows flagged 1 in column K count toward the subtotal, so items outside base tender
        // scope are priced but not totalled.
        sheet.Rows.Add([new(null, null, 0), new("Base Tender Subtotal", null, 2), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, $"SUMIF(K6:K{total - 1},1,G6:G{total - 1})", 3)]);
        // VAT is a fixed 14% of the subtotal. With 3 items it sits in row 10 as G9*14%, and the
        // grand total in row 11 is G9+G10.
        sheet.Rows.Add([new(null, null, 0), new("VAT 14%", null, 2), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, $"G{total}*14%", 3)]);
        sheet.Rows.Add([new(null, null, 0), new("Grand Total", null, 1), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, null, 0), new(null, $"G{total}+G{total + 1}", 3)]);
        var workspace = new XlsxSheet("Quantity Breakdown", false) { FreezeRows = 3, MergeRange = "A1:H1" };
        workspace.ColumnWidths[1] = 18; workspace.ColumnWidths[2] = 48; workspace.ColumnWidths[3] = 12; workspace.ColumnWidths[4] = 14; workspace.ColumnWidths[5] = 38; workspace.ColumnWidths[6] = 24; workspace.ColumnWidths[7] = 12; workspace.ColumnWidths[8] = 12;
        workspace.Rows.Add([new("MEP RalviNo — Quantity Breakdown", null, 6)]);
        workspace.Rows.Add([]);
        workspace.Rows.Add([.. new[] { "RFQ Ref", "Description", "Unit", "Total Quantity", "Source File", "Source Sheet", "Source Row", "Source Qty" }.Select(header => new XlsxCell(header, null, 1))]);
        // Writes one row per source occurrence, repeating the item's total quantity beside each
        // occurrence's own quantity. Items without occurrences get no row.
        foreach (var item in items)
            foreach (var source in item.SourceOccurrences)
                workspace.Rows.Add([new(reference, null, 7), new(item.Description, null, 7), new(item.Unit, null, 7), new(item.Quantity, null, 3), new(source.SourceRelativePath, null, 7), new(source.SourceSheet, null, 7), new(source.SourceRow, null, 5), new(source.Quantity, null, 3)]);
        sheet.ColumnWidths[10] = 22;
        // Hides column 11 (K), the base tender flag column.
        sheet.HiddenColumns.Add(11);
        SimpleXlsxWriter.Save(path, items.Any(item=>item.ScopeAddOnCount>0) ? [sheet, workspace, ScopeAddOnSheet(items)] : new[] { sheet, workspace }, state.OutputIdentity);
    }

    /// <summary>
    /// Writes one vendor row per section and group pair, taken only from items with a non-empty
    /// supplier. Distinct supplier names are joined with "; ", and the rows are sorted by section.
    /// </summary>
    public void ExportVendorList(ProjectState state, string path)
    {
        DisciplineIntegrityGuard.ValidateProjectState(state);
        state = CaptureEligible(state);
        var sheet = new XlsxSheet("Vendor List", false) { FreezeRows = 3, MergeRange = "A1:D1" };
        sheet.ColumnWidths[1] = 28; sheet.ColumnWidths[2] = 28; sheet.ColumnWidths[3] = 52; sheet.ColumnWidths[4] = 30;
        sheet.Rows.Add([new("MEP RalviNo — Vendors List", null, 6)]);
        sheet.Rows.Add([]);
        sheet.Rows.Add([new("Work Section", null, 1), new("Category", null, 1), new("Recommended Manufacturers / Vendors", null, 1), new("Remarks", null, 1)]);
        foreach (var group in state.MechanicalItems.Concat(state.ElectricalItems).Where(item => item.Supplier.Length > 0).GroupBy(item => new { item.Section, item.Group }).OrderBy(group => group.Key.Section))
        {
            sheet.Rows.Add([new(group.Key.Section, null, 7), new(group.Key.Group, null, 7), new(string.Join("; ", group.Select(item => item.Supplier).Distinct()), null, 7), new("Source-backed by accepted pricing reference", null, 7)]);
        }
        SimpleXlsxWriter.Save(path, [sheet], state.OutputIdentity);
    }

    /// <summary>
    /// Writes one review row per discipline and section pair. A specification file is linked when
    /// its file name contains the first space-separated word of the section, compared
    /// case-insensitively; for example, section "23 HVAC Ducts" matches any file name containing
    /// "23". The first file that matches wins.
    /// </summary>
    public void ExportLumpSumRisk(ProjectState state, string path, IReadOnlyCollection<string> specificationFiles)
    {
        DisciplineIntegrityGuard.ValidateProjectState(state);
        state = CaptureEligible(state);
        var sheet = new XlsxSheet("Scope Risk Review", false) { FreezeRows = 3, MergeRange = "A1:G1" };
        sheet.ColumnWidths[1] = 20; sheet.ColumnWidths[2] = 34; sheet.ColumnWidths[3] = 52; sheet.ColumnWidths[4] = 18; sheet.ColumnWidths[5] = 18; sheet.ColumnWidths[6] = 42; sheet.ColumnWidths[7] = 22;
        sheet.Rows.Add([new("MEP RalviNo — Lump Sum Scope Risk Review", null, 6)]);
        sheet.Rows.Add([]);
        sheet.Rows.Add([.. new[] { "Discipline", "Section", "Evidence / Description", "BOQ Status", "Specification Status", "Source", "Engineer Decision" }.Select(header => new XlsxCell(header, null, 1))]);
        foreach (var group in state.MechanicalItems.Concat(state.ElectricalItems).GroupBy(item => new { item.Discipline, item.Section }).OrderBy(group => group.Key.Discipline).ThenBy(group => group.Key.Section))
        {
            var specificationPath = specificationFiles.FirstOrDefault(file => Path.GetFileName(file).Contains(group.Key.Section.Split(' ').FirstOrDefault() ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // Evidence comes from the first item in the group only.
            sheet.Rows.Add([new(group.Key.Discipline.ToString(), null, 7), new(group.Key.Section, null, 7), new(group.First().GeneralDescription, null, 7), new("Included in BOQ", null, 7), new(specificationPath is null ? "Needs clause review" : "Possible related specification", null, 7), new(specificationPath ?? "BOQ only", null, 7), new("Engineer review required", null, 7)]);
        }
        SimpleXlsxWriter.Save(path, [sheet], state.OutputIdentity);
    }

    /// <summary>
    /// Validation runs on the caller's state, but the eligibility filter is applied to the object
    /// returned by Capture, and only that object is used afterwards.
    /// </summary>
    private static ProjectState CaptureEligible(ProjectState state)
    { var copy = RenriRio.Infrastructure.Persistence.ProjectSaveSnapshot.Capture(state); SourcePartitionRegistry.ApplyExportEligibility(copy); return copy; }

    /// <summary>
    /// Builds the Summary sheet with one row per exported discipline (starting at Excel row 4) and
    /// a grand total row. The Unique Items count is a COUNTIF on Rate Link. The quantity and amount
    /// cells are first written as SUMIFs on Source Item Map, then replaced by sums over the
    /// breakdown sheet's AG (quantity) and BD (base tender amount) columns from row 7.
    /// </summary>
    private static XlsxSheet SummarySheet(ProjectState state, MepDiscipline? discipline, int sourceMapRows, int rateLinkRows, IReadOnlyList<BreakdownBuildResult> breakdowns)
    {
        var sheet = new XlsxSheet("Summary", false) { MergeRange = "A1:D1" };
        sheet.ColumnWidths[1] = 30; sheet.ColumnWidths[2] = 22; sheet.ColumnWidths[3] = 22; sheet.ColumnWidths[4] = 22;
        sheet.Rows.Add([new("MEP RalviNo — Estimate Summary", null, 6)]);
        sheet.Rows.Add([]);
        sheet.Rows.Add([new("Discipline", null, 1), new("Unique Items", null, 1), new("Quantity", null, 1), new($"Estimated Amount ({state.PricingCurrency})", null, 1)]);
        // The last row is at least 2 so the ranges stay valid when the other sheet holds only its
        // header.
        var lastMap = Math.Max(2, sourceMapRows);
        var lastRates = Math.Max(2, rateLinkRows);
        if (discipline is null or MepDiscipline.Mechanical)
            sheet.Rows.Add([new("Mechanical", null, 7), new(null, $"COUNTIF('Rate Link'!$B$2:$B${lastRates},A4)", 5), new(null, $"SUMIF('Source Item Map'!$B$2:$B${lastMap},A4,'Source Item Map'!$J$2:$J${lastMap})", 3), new(null, $"SUMIF('Source Item Map'!$B$2:$B${lastMap},A4,'Source Item Map'!$P$2:$P${lastMap})", 3)]);
        if (discipline is null or MepDiscipline.Electrical)
        {
            // The Excel row number this Electrical row will take. It is row 4 when Mechanical is
            // absent and row 5 when present.
            var r = sheet.Rows.Count + 1;
            sheet.Rows.Add([new("Electrical", null, 7), new(null, $"COUNTIF('Rate Link'!$B$2:$B${lastRates},A{r})", 5), new(null, $"SUMIF('Source Item Map'!$B$2:$B${lastMap},A{r},'Source Item Map'!$J$2:$J${lastMap})", 3), new(null, $"SUMIF('Source Item Map'!$B$2:$B${lastMap},A{r},'Source Item Map'!$P$2:$P${lastMap})", 3)]);
        }
        // Index 3 is the first discipline row (Excel row 4), and the loop covers every discipline
        // row added above.
        for (var summaryRow = 3; summaryRow < sheet.Rows.Count; summaryRow++)
        {
            // First matches on the discipline name text in column A. A discipline row is added
            // under the same condition as its breakdown sheet, so a match exists.
            var breakdown = breakdowns.First(value => value.Discipline.ToString() == sheet.Rows[summaryRow][0].Value?.ToString());
            // At least 7 keeps the range valid when a breakdown has no item rows below its six
            // header rows.
            var last = Math.Max(7, breakdown.Sheet.Rows.Count);
            var cells = sheet.Rows[summaryRow].ToArray();
            cells[2] = new(null, $"SUM('{breakdown.Sheet.Name}'!AG7:AG{last})", 3);
            cells[3] = new(null, $"SUM('{breakdown.Sheet.Name}'!BD7:BD{last})", 3);
            sheet.Rows[summaryRow] = cells;
        }
        // With both disciplines, the rows are 1 title, 2 blank, 3 headers, 4 Mechanical and 5
        // Electrical, so the grand total sums rows 4 to 5.
        var first = 4; var finalRow = sheet.Rows.Count;
        sheet.Rows.Add([new("Grand Total", null, 2), new(null, $"SUM(B{first}:B{finalRow})", 5), new(null, $"SUM(C{first}:C{finalRow})", 3), new(null, $"SUM(D{first}:D{finalRow})", 3)]);
        return sheet;
    }

    internal static string ResolveBreakdownFamilyLabelForExport(BoqItem item)
        => BreakdownPresentationResolver.FamilyTitle(item, item.Group);

    internal static string ResolveBreakdownSectionLabelForExport(BoqItem item)
        => BreakdownPresentationResolver.SectionTitle(item);

    /// <summary>
    /// Returns empty for an empty list. Otherwise each item is resolved on its own, the first
    /// non-blank result is taken, and that result is resolved again against the whole list in
    /// Arabic or non-Arabic form.
    /// </summary>
    internal static string ResolveBreakdownGeneralDescriptionForExport(IReadOnlyList<BoqItem> items, bool arabic)
    {
        if (items.Count == 0) return string.Empty;
        var localized = items.Select(BreakdownGeneralDescriptionResolver.ResolveForItem)
            .Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return localized.Length == 0 ? string.Empty : BreakdownGeneralDescriptionResolver.Resolve(localized[0], items, arabic);
    }

    internal static string ResolveBreakdownItemLabelForExport(BoqItem item, IReadOnlyList<BoqItem> familyItems)
        => BreakdownPresentationResolver.VisibleItemLabel(item, familyItems, item.TenderDescription);

    /// <summary>
    /// Holds one item with its family label and per-item general description, used for grouping on
    /// the breakdown sheet.
    /// </summary>
    private sealed record BreakdownPresentationEntry(BoqItem Item, string Family, string General);
    /// <summary>
    /// ItemRows maps each item id to the 1-based Excel row of its breakdown row.
    /// </summary>
    internal sealed record BreakdownBuildResult(XlsxSheet Sheet, IReadOnlyDictionary<Guid, int> ItemRows, MepDiscipline Discipline);

    /// <summary>
    /// Builds one discipline's breakdown sheet. It writes four info rows, the header row 5 and an
    /// instruction row 6, then for each normalised section a SECTION banner, for each family and
    /// general-description group a DESCRIPTION banner, and then one formula-driven row per item.
    /// Item rows therefore start at row 7 or later, and their row numbers are recorded for Rate
    /// Link and the rate targets.
    /// </summary>
    private static BreakdownBuildResult BreakdownSheet(string name, string title, string scope, ProjectState state,
        IReadOnlyList<BoqItem> items, MepDiscipline discipline)
    {
        var sheet = new XlsxSheet(name, false) { FreezeRows = 6, AutoFilterRow = 5 };
        var itemRows = new Dictionary<Guid, int>();
        sheet.MergeRanges.AddRange(["A1:G1", "A2:G2", "A3:G3", "A4:G4", "H1:BB4"]);
        sheet.ColumnWidths[1] = 24; sheet.ColumnWidths[2] = 66; sheet.ColumnWidths[3] = 9; sheet.ColumnWidths[4] = 14; sheet.ColumnWidths[5] = 22; sheet.ColumnWidths[6] = 3; sheet.ColumnWidths[7] = 3;
        // Columns 8–54 default to width 14, and a fixed set of wider columns gets 20.
        for (var column = 8; column <= 54; column++) sheet.ColumnWidths[column] = column is 8 or 14 or 22 or 23 or 31 or 32 or 34 or 37 or 39 or 40 or 42 or 54 ? 20 : 14;
        // Column 36 (AJ) holds the canonical item id and is hidden.
        sheet.HiddenColumns.Add(36);
        sheet.ColumnWidths[55] = 22;
        sheet.ColumnWidths[56] = 22;
        sheet.RowHeights[1] = 23;
        sheet.RowHeights[2] = 23;
        sheet.RowHeights[3] = 23;
        sheet.RowHeights[4] = 23;
        sheet.RowHeights[5] = 58;
        sheet.RowHeights[6] = 18;
        // The project name goes in A, six empty cells fill B–G, and the title lands in H, which is
        // merged across H1:BB4.
        sheet.Rows.Add([new("Project: " + state.ProjectName, null, 8), .. Enumerable.Repeat(new XlsxCell(null), 6), new(title, null, 9)]);
        sheet.Rows.Add([new("Generated by: MEP RalviNo", null, 8)]);
        sheet.Rows.Add([new("Prepared by: " + state.OutputIdentity.FullName + " · Company: " + state.OutputIdentity.CompanyName, null, 8)]);
        // Location and building type show the single shared value, or the fallback text when items
        // disagree or have none.
        sheet.Rows.Add([new($"Scope: {scope} · Currency: {state.PricingCurrency} · Location: {ContextSummary(items.Select(item => item.DisplayLocation), "All Buildings")} · Building Type: {ContextSummary(items.Select(item => item.DisplayBuildingType), "Mixed / Multiple")}", null, 8)]);
        // Header styles: the first five columns use one style, the two spacer columns (F, G) get
        // none, and the remaining columns use another.
        sheet.Rows.Add([.. BreakdownHeaders(state.PricingCurrency).Select((header, index) => new XlsxCell(header, null, index < 5 ? 10 : index < 7 ? 0 : 11))]);
        sheet.Rows.Add([new("Editable rate inputs are highlighted in pale yellow. Change any percentage or cost input and Excel recalculates Unit Rate and Estimated Amount automatically.", null, 15)]);
        sheet.MergeRanges.Add("A6:BB6");
        // Appends one item row whose cells follow BreakdownHeaders, so the column letters used in
        // the formulas must stay aligned with that header order.
        void AddRow(BoqItem item, string label, IReadOnlyList<BoqItem> familyItems, string general)
        {
            // Sheet.Rows.Count + 1 is the Excel row this row will occupy once it is added.
            var rowIndex = sheet.Rows.Count + 1;
            itemRows[item.Id] = rowIndex;
            // Cit writes the value together with the item's own formula for that property, so the
            // cell keeps both a cached value and an editable formula.
            var r = rowIndex; XlsxCell Cit(string property, decimal value, int style) => new(value, item.NumericInputExcelFormula(property, value), style);
            // The cost chain runs: material M = J+K+VAT(L); direct cost U = M through T plus AQ,
            // AV and AW; dry cost X = U+V+W; risk AX = X×AT; corporate overhead AY = (X+AX)×AF. D
            // then rounds (X+AX+AY)/(1−AU) up to a whole number. For example, X=100, AT=5% and
            // AF=10% give AX=5 and AY=10.5; with AU=10%, 115.5/0.9=128.33 becomes 129 in D, and AZ
            // shows 129−115.5=13.5. An entered rate replaces the D formula, AH is D×AG, and BD
            // copies AH only for base tender scope.
            sheet.Rows.Add([
                new(label, null, 7), new(ResolveBreakdownItemLabelForExport(item, familyItems), null, 7), new(item.Unit, null, 7),
                item.HasEnteredRate
                    ? new XlsxCell(item.FinalUnitRate, item.NumericInputExcelFormula("EditableFinalUnitRate", item.FinalUnitRate), 14)
                    : new XlsxCell(item.FinalUnitRate, $"ROUNDUP(IF(AU{rowIndex}=0,X{rowIndex}+AX{rowIndex}+AY{rowIndex},(X{rowIndex}+AX{rowIndex}+AY{rowIndex})/(1-AU{rowIndex})),0)", 14),
                new(item.TenderNotes, null, 7), new(null), new(null), new(item.Supplier, null, 7), new(item.PoNumber, null, 7),
                Cit("MaterialSupplyRate", item.EffectiveMaterialSupplyRate, 13), Cit(nameof(BoqItem.Accessories), item.EffectiveAccessories, 13), new(null, $"(J{r}+K{r})*Z{r}", 14), new(null, $"J{r}+K{r}+L{r}", 14),
                new(null, $"M{r}*AA{r}", 14), new(null, $"M{r}*AB{r}", 14), new(null, $"M{r}*AC{r}", 14), Cit(nameof(BoqItem.CivilWorks), item.CivilWorks, 13), Cit(nameof(BoqItem.Excavation), item.Excavation, 13), Cit(nameof(BoqItem.Backfilling), item.Backfilling, 13), Cit("InstallationLabour", item.EffectiveInstallationLabour, 13),
                new(null, $"SUM(M{r}:T{r})+AQ{r}+AV{r}+AW{r}", 14),
                new(null, $"U{r}*AD{r}", 14), new(null, $"U{r}*AE{r}", 14), new(null, $"U{r}+V{r}+W{r}", 14),
                new(null, $"AY{r}", 14), Cit(nameof(BoqItem.VatRate), item.VatRate, 12), Cit(nameof(BoqItem.TransportationRate), item.TransportationRate, 12), Cit(nameof(BoqItem.WastageRate), item.WastageRate, 12), Cit(nameof(BoqItem.ToolsRate), item.ToolsRate, 12), Cit(nameof(BoqItem.TestingRate), item.TestingRate, 12), Cit(nameof(BoqItem.HseQaQcBimRate), item.HseQaQcBimRate, 12), Cit(nameof(BoqItem.OverheadsRate), item.OverheadsRate, 12),
                Cit(nameof(BoqItem.Quantity), item.Quantity, 3), new(null, $"D{r}*AG{r}", 14),
                new(item.SourceOccurrences.Count, null, 5), new(item.Id.ToString("D")), new(item.Specification, null, 7), new(item.System, null, 7), new(item.DisplayLocation, null, 7), new(item.DisplayBuildingType, null, 7), new(item.Section, null, 7), new(general, null, 7), Cit("PlantAndEquipment", item.EffectivePlantAndEquipment, 13), Cit(nameof(BoqItem.StorageHandlingRate), item.StorageHandlingRate, 12), Cit(nameof(BoqItem.PlantEquipmentRate), item.PlantEquipmentRate, 12), Cit(nameof(BoqItem.RiskContingencyRate), item.RiskContingencyRate, 12), Cit(nameof(BoqItem.TargetProfitMarginRate), item.TargetProfitMarginRate, 12), new(null, $"M{r}*AR{r}", 14), new(null, $"M{r}*AS{r}", 14), new(null, $"X{r}*AT{r}", 14), new(null, $"(X{r}+AX{r})*AF{r}", 14), new(null, $"IF(AU{r}=0,0,ROUNDUP((X{r}+AX{r}+AY{r})/(1-AU{r}),0)-(X{r}+AX{r}+AY{r}))", 14), new(item.SelectedForRfq ? "Selected" : "Not Selected", null, 7), new(WorkStageDisplayNames.English(item.WorkStage), null, 7), new(item.Engineering?.CommercialStatus.ToString() ?? "BaseScope", null, 7), new(null, item.IsBaseTenderScope ? $"AH{rowIndex}" : "0", 14)]);
        }
        var sections = items.Select(item => new { Item = item, Label = ResolveBreakdownSectionLabelForExport(item) });
        // Groups are formed on the normalised label with ordinal comparison, and the first entry's
        // raw label is the one displayed.
        foreach (var job in sections.GroupBy(entry => EngineeringItemUnderstanding.Normalize(entry.Label), StringComparer.Ordinal))
        {
            var sectionLabel = job.First().Label;
            var jobRow = sheet.Rows.Count + 1;
            sheet.Rows.Add([new("SECTION — " + sectionLabel, null, 8)]);
            sheet.MergeRanges.Add($"A{jobRow}:BB{jobRow}");
            sheet.RowHeights[jobRow] = 27;
            // Each entry's general description is resolved from that item alone, so it can serve
            // as a grouping key.
            var values = job.Select(entry => new BreakdownPresentationEntry(entry.Item, ResolveBreakdownFamilyLabelForExport(entry.Item), ResolveBreakdownGeneralDescriptionForExport([entry.Item], state.QsProfile.Language == "ar"))).ToArray();
            foreach (var family in values.GroupBy(entry => EngineeringItemUnderstanding.Normalize(entry.Family), StringComparer.Ordinal))
            {
                BoqItem[] familyItems = family.Select(entry => entry.Item).ToArray();
                foreach (var generalGroup in family.GroupBy(entry => EngineeringItemUnderstanding.Normalize(entry.General), StringComparer.Ordinal))
                {
                    BoqItem[] generalItems = generalGroup.Select(entry => entry.Item).ToArray();
                    // The banner uses the family's display label. The resolved general text goes
                    // on a second line when it is not blank.
                    var generalLabel = family.First().Family;
                    var generalResolved = ResolveBreakdownGeneralDescriptionForExport(generalItems, state.QsProfile.Language == "ar");
                    var generalRow = sheet.Rows.Count + 1;
                    var generalText = string.IsNullOrWhiteSpace(generalResolved) ? "DESCRIPTION — " + generalLabel : "DESCRIPTION — " + generalLabel + "\n" + generalResolved;
                    sheet.Rows.Add([new(generalText, null, 15)]);
                    sheet.MergeRanges.Add($"A{generalRow}:BB{generalRow}");
                    // Banner height grows 15 points per 95 characters, held between 48 and 105.
                    // For example, 300 characters give 42+3×15=87, an empty text gives 42 which
                    // becomes 48, and 1000 characters give 192 which becomes 105.
                    sheet.RowHeights[generalRow] = Math.Clamp(42 + generalResolved.Length / 95 * 15, 48, 105);
                    // Column A of each item row receives the section label. Item labels are
                    // resolved against the whole family, not just this general group.
                    foreach (var entry in generalGroup.Select(entry => entry.Item)) AddRow(entry, sectionLabel, familyItems, generalResolved);
                }
            }
        }
        return new(sheet, itemRows, discipline);
    }

    /// <summary>
    /// Writes one row per breakdown item. Column C references the item's unit rate cell (column D
    /// of its breakdown row), so rates stay live. Discipline is taken from the breakdown sheet name
    /// prefix.
    /// </summary>
    private static XlsxSheet RateLinkSheet(IReadOnlyList<BreakdownBuildResult> breakdowns)
    {
        var sheet = new XlsxSheet("Rate Link", true);
        sheet.Rows.Add([new("CanonicalItemID", null, 1), new("Discipline", null, 1), new("Unit Rate", null, 1), new("Breakdown Sheet", null, 1), new("Breakdown Row", null, 1)]);
        foreach (var result in breakdowns)
            foreach (var pair in result.ItemRows)
            {
                var discipline = result.Sheet.Name.StartsWith("Mechanical", StringComparison.OrdinalIgnoreCase) ? "Mechanical" : "Electrical";
                sheet.Rows.Add([new(pair.Key.ToString("D")), new(discipline), new(null, $"'{result.Sheet.Name}'!D{pair.Value}", 14), new(result.Sheet.Name), new(pair.Value, null, 5)]);
            }
        return sheet;
    }

    /// <summary>
    /// Writes one row per source occurrence of every item that has a breakdown row. Column O looks
    /// up the item id in Rate Link to fetch the live unit rate, returning 0 when the id is missing,
    /// and P multiplies it by the occurrence quantity (J). The Summary SUMIFs read columns B, J and
    /// P here.
    /// </summary>
    private static XlsxSheet SourceMapSheet(ProjectState state, IReadOnlyList<BreakdownBuildResult> breakdowns, int rateLinkRows)
    {
        var allowed = breakdowns.SelectMany(result => result.ItemRows.Keys).ToHashSet();
        var items = state.MechanicalItems.Concat(state.ElectricalItems).Where(item => allowed.Contains(item.Id)).ToArray();
        var sheet = new XlsxSheet("Source Item Map", false) { FreezeRows = 1, AutoFilterRow = 1 };
        var headers = new[] { "CanonicalItemID", "Discipline", "Project", "Source File", "Workbook", "Worksheet", "Source Row", "BOQ Item No.", "Original Description", "Quantity", "Unit", "Original Unit Rate", "Original Amount", "Source Section", "Linked Breakdown Rate", "Linked Amount", "Work Stage" };
        sheet.Rows.Add([.. headers.Select(header => new XlsxCell(header, null, 1))]);
        sheet.ColumnWidths[1] = 20; sheet.ColumnWidths[2] = 14; sheet.ColumnWidths[3] = 24; sheet.ColumnWidths[4] = 44; sheet.ColumnWidths[5] = 24; sheet.ColumnWidths[6] = 22; sheet.ColumnWidths[9] = 64; sheet.ColumnWidths[14] = 28;
        // Column 1 (A, the canonical id) is hidden but still serves as the XLOOKUP key.
        sheet.HiddenColumns.Add(1);
        // At least 2 keeps the Rate Link range valid when it holds only its header.
        var lastRate = Math.Max(2, rateLinkRows);
        foreach (var item in items)
            foreach (var source in item.SourceOccurrences)
            {
                var row = sheet.Rows.Count + 1;
                // Empty original description, unit or section fields fall back to the item's own
                // values.
                sheet.Rows.Add([new(item.Id.ToString("D")), new(item.Discipline.ToString()), new(state.ProjectName), new(source.SourceRelativePath), new(Path.GetFileName(source.SourceFile)), new(source.SourceSheet), new(source.SourceRow, null, 5), new(source.ItemNumber), new(source.OriginalDescription.Length > 0 ? source.OriginalDescription : item.Description, null, 7), new(source.Quantity, null, 3), new(source.OriginalUnit.Length > 0 ? source.OriginalUnit : item.Unit), new(source.OriginalUnitRate, null, 3), new(source.OriginalAmount, null, 3), new(source.SourceSection.Length > 0 ? source.SourceSection : item.Section), new(null, $"XLOOKUP(A{row},'Rate Link'!$A$2:$A${lastRate},'Rate Link'!$C$2:$C${lastRate},0)", 14), new(null, $"J{row}*O{row}", 14), new(WorkStageDisplayNames.English(item.WorkStage), null, 7)]);
            }
        return sheet;
    }

    /// <summary>
    /// Lists the add-ons that are accepted, or whose status is merged into base scope, questioned
    /// or reported only, one per line as "name: status; note". The decision's source note is used
    /// when present, otherwise the add-on's reason. A null add-on list yields an empty string.
    /// </summary>
    private static string ScopeRfqNotes(BoqItem item)
        => string.Join("\n", (item.ScopeAddOns?.Items ?? []).Where(scope=>scope.Accepted || scope.Status is ScopeAddOnStatus.MergedIntoBaseScope or ScopeAddOnStatus.Questioned or ScopeAddOnStatus.ReportedOnly).Select(scope=>$"{scope.DisplayName}: {scope.Status}; {scope.Decision?.SourceNote ?? scope.Reason}"));

    /// <summary>
    /// Writes one row per scope add-on of each item, so items without add-ons add nothing. Evidence
    /// and decision history are flattened into newline-separated cells, with timestamps in the
    /// round-trip "O" format.
    /// </summary>
    private static XlsxSheet ScopeAddOnSheet(IEnumerable<BoqItem> items)
    {
        var sheet = new XlsxSheet("Scope Add-ons", false) { FreezeRows = 1, AutoFilterRow = 1 };
        var headers = new[] { "Parent canonical item", "BOQ item", "Scope ID", "Scope", "Category", "Status", "Accepted", "Quantity", "Unit", "Basis", "Source / reference", "Reason", "Engineer decision", "Covered BOQ items", "Commercial status" };
        sheet.Rows.Add([.. headers.Select(header => new XlsxCell(header, null, 1))]);
        for (var column = 1; column <= headers.Length; column++) sheet.ColumnWidths[column] = column is 2 or 4 or 11 or 12 or 13 ? 48 : 22;
        foreach (var item in items)
            foreach (var scope in item.ScopeAddOns?.Items ?? [])
                sheet.Rows.Add([new(item.Id.ToString()), new(item.Description), new(scope.Id), new(scope.DisplayName), new(scope.Category.ToString()), new(scope.Status.ToString()), new(scope.Accepted?"Accepted":"Not accepted"), new(scope.FinalQuantity), new(scope.FinalUnit), new(scope.Basis.ToString()), new(string.Join("\n", scope.Evidence.Select(source => $"{source.Type}: {source.Reference.DocumentPath} | {source.Reference.Locator} | {source.Reference.DocumentFingerprint}"))), new(scope.Reason), new(string.Join("\n", scope.DecisionHistory.Select(decision => $"{decision.AtUtc:O} {decision.Engineer}: {decision.Status}; {decision.Reason}; {decision.SourceNote}; Locked={decision.Locked}"))), new(string.Join(", ", scope.CoveredByItems)), new(item.Engineering?.CommercialStatus.ToString() ?? "BaseScope")]);
        return sheet;
    }

    /// <summary>
    /// Writes one row per cost component of each analysed item. DefaultIfEmpty over the nullable
    /// cast yields a single null component, so an analysis with no components still produces one
    /// row with blank component columns.
    /// </summary>
    private static XlsxSheet EngineeringAnalysisSheet(IEnumerable<BoqItem> items)
    {
        var sheet = new XlsxSheet("Engineering Analysis", false) { FreezeRows = 1, AutoFilterRow = 1 };
        sheet.Rows.Add([new("Canonical item", null, 2), new("Description", null, 2), new("BOQ quantity", null, 2), new("BOQ unit", null, 2), new("Recommended quantity", null, 2), new("Final analysis quantity", null, 2), new("Analysis unit", null, 2), new("Rule", null, 2), new("Formula", null, 2), new("Confidence", null, 2), new("Inputs and evidence", null, 2), new("Assumptions", null, 2), new("Engineer decisions", null, 2), new("Component", null, 2), new("Participation", null, 2), new("Quantity basis", null, 2), new("Component rate", null, 2), new("Rate source", null, 2)]);
        for (var column = 1; column <= 18; column++) sheet.ColumnWidths[column] = column is 2 or 9 or 11 or 12 or 13 or 18 ? 52 : 22;
        foreach (var item in items.Where(item => item.EngineeringAnalysis is not null))
        {
            var analysis = item.EngineeringAnalysis!;
            var recommendation = analysis.Recommendation;
            // A component's quantity basis shows either the analysis factor and basis text or its
            // fixed quantity and unit, depending on UsesAnalysisQuantity.
            foreach (var component in analysis.Components.Cast<EngineeringCostComponent?>().DefaultIfEmpty())
                sheet.Rows.Add([
                    new(item.Id.ToString()), new(item.Description), new(item.Quantity), new(item.Unit), new(recommendation?.RecommendedQuantity), new(analysis.FinalAppliedValue), new(analysis.AppliedUnit), new(recommendation?.RuleId), new(recommendation?.Formula), new(recommendation?.ConfidenceLevel.ToString()),
                    new(string.Join("\n", analysis.Inputs.Select(input => $"{input.Key}: {input.Value} {input.Unit} | {input.Evidence.DocumentPath} | {input.Evidence.Locator} | {input.Evidence.DocumentFingerprint}"))), new(string.Join("\n", recommendation?.Assumptions ?? [])), new(string.Join("\n", analysis.Decisions.Select(decision => $"{decision.AtUtc:O} {decision.Engineer}: {decision.Action} — {decision.Quantity} {decision.Unit}; {decision.Reason}"))),
                    new(component?.Name), new(component?.Participation.ToString()), new(component is null ? "" : component.UsesAnalysisQuantity ? $"Analysis × {component.QuantityFactor}; {component.QuantityBasis}" : $"{component.FixedQuantity} {component.Unit}"), new(component?.UnitRate), new(component?.PriceEvidence is { } evidence ? $"{evidence.DocumentPath} | {evidence.Locator}" : "")
                ]);
        }
        return sheet;
    }

    /// <summary>
    /// Writes the fixed default rates and the project currency. It then appends each discipline's
    /// pricing defaults, labelled "Discipline · item", skipping a discipline whose defaults are
    /// null.
    /// </summary>
    private static XlsxSheet AssumptionsSheet(ProjectState state)
    {
        var sheet = new XlsxSheet("Assumptions", true);
        sheet.Rows.Add([new("Assumption", null, 1), new("Value", null, 1)]);
        sheet.Rows.Add([new("VAT"), new(0.14m, null, 4)]);
        sheet.Rows.Add([new("Transportation"), new(0.05m, null, 4)]);
        sheet.Rows.Add([new("Material Wastage"), new(0.05m, null, 4)]);
        sheet.Rows.Add([new("Tools & Equipment"), new(0.03m, null, 4)]);
        sheet.Rows.Add([new("Testing & Commissioning"), new(0.05m, null, 4)]);
        sheet.Rows.Add([new("HSE, QA/QC & BIM"), new(0.02m, null, 4)]);
        sheet.Rows.Add([new("Project Pricing Currency"), new(state.PricingCurrency)]);
        sheet.Rows.Add([new("Currency Conversion"), new("No automatic FX conversion; project currency is a display/pricing setting.")]);
        AddDisciplineDefaultAssumptions("Mechanical", state.MechanicalPricingDefaults);
        AddDisciplineDefaultAssumptions("Electrical", state.ElectricalPricingDefaults);
        return sheet;
        void AddDisciplineDefaultAssumptions(string disciplineName, DisciplinePricingDefaults? values)
        {
            if (values is null) return;
            void Write(string key, decimal value) { sheet.Rows.Add([new(disciplineName+" · "+key),new(value,null,4)]); }
            Write("Freight / Delivery", values.TransportationRate);
            Write("Storage & Handling", values.StorageHandlingRate);
            Write("Wastage", values.WastageRate);
            Write("Small Tools", values.ToolsRate);
            Write("Plant & Equipment", values.PlantEquipmentRate);
            Write("Testing & Commissioning", values.TestingRate);
            // The "Site Indirects & Preliminaries" label is written from HseQaQcBimRate.
            Write("Site Indirects & Preliminaries", values.HseQaQcBimRate);
            Write("Risk / Contingency", values.RiskContingencyRate);
            Write("Corporate Overhead", values.OverheadsRate);
            Write("Target Profit Margin", values.TargetProfitMarginRate);
        }
    }

    /// <summary>
    /// Returns the single distinct non-blank value (case-insensitive); otherwise it returns the
    /// fallback text, including when there are no values. Taking two values is enough to tell one
    /// from many.
    /// </summary>
    private static string ContextSummary(IEnumerable<string> values, string multiple)
    {
        var distinct = values.Where(value=>!string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return distinct.Length == 1 ? distinct[0] : multiple;
    }

    /// <summary>
    /// A null stage returns the input list itself, without filtering.
    /// </summary>
    private static IReadOnlyList<BoqItem> FilterStage(IReadOnlyList<BoqItem> items, WorkStage? stage)
        => stage is { } value ? items.Where(item => item.WorkStage == value).ToArray() : items;

    /// <summary>
    /// Returns the shared stage when all items agree, and Unclassified when they differ or the
    /// sequence is empty.
    /// </summary>
    private static WorkStage CommonStage(IEnumerable<BoqItem> items)
    {
        var stages = items.Select(item => item.WorkStage).Distinct().Take(2).ToArray();
        return stages.Length == 1 ? stages[0] : WorkStage.Unclassified;
    }

    /// <summary>
    /// Writes one row per validation row from the linked BOQ export. An empty list leaves only the
    /// header.
    /// </summary>
    private static XlsxSheet ExportValidationSheet(IReadOnlyList<OriginalBoqValidationRow> rows)
    {
        var sheet = new XlsxSheet("Export Validation", false) { FreezeRows = 1, AutoFilterRow = 1 };
        sheet.ColumnWidths[1] = 38; sheet.ColumnWidths[2] = 28; sheet.ColumnWidths[3] = 12; sheet.ColumnWidths[4] = 12; sheet.ColumnWidths[5] = 56; sheet.ColumnWidths[6] = 24; sheet.ColumnWidths[7] = 22; sheet.ColumnWidths[8] = 48;
        sheet.Rows.Add([.. new[] { "Source BOQ", "Source Sheet", "Source Row", "Discipline", "Description", "Matching Status", "Price Link Status", "Notes" }.Select(header => new XlsxCell(header, null, 1))]);
        foreach (var row in rows) sheet.Rows.Add([new(row.SourceFile, null, 7), new(row.SourceSheet, null, 7), new(row.SourceRow, null, 5), new(row.Discipline, null, 7), new(row.Description, null, 7), new(row.MatchStatus, null, 7), new(row.LinkStatus, null, 7), new(row.Notes, null, 7)]);
        return sheet;
    }

    /// <summary>
    /// Writes the whole export into a staging folder beside the reserved workbook, then moves the
    /// basis file, the linked BOQ folder and finally the workbook into place. Each move is recorded
    /// only after it succeeds, so a failure can move the recorded items back to staging in reverse
    /// order.
    /// </summary>
    private BreakdownExportResult ExportLinkedBreakdownTransaction(QsExportPlan plan, string requested,
        MepDiscipline? discipline, WorkStage? stage, CancellationToken token, IProgress<string>? progress)
    {
        using var destination = BreakdownExportDestination.Reserve(requested, Path.GetFileName(BreakdownWorkbookArtifacts.PricingBasisPath(plan.Project, requested)));
        // The staging folder name carries a fresh GUID so parallel or repeated exports do not
        // collide.
        var staging = Path.Combine(Path.GetDirectoryName(destination.Workbook)!, ".mepx-breakdown-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The linked folder name is checked against the final destination, not against staging.
        var linkedFolder = UniqueLinkedFolder(destination.Workbook);
        var stagedWorkbook = Path.Combine(staging, Path.GetFileName(destination.Workbook));
        var stagedBasis = Path.Combine(staging, Path.GetFileName(destination.Basis));
        var stagedBoqs = Path.Combine(staging, Path.GetFileName(linkedFolder));
        var created = new List<(string Source, string Destination, bool Directory)>();
        try
        {
            // Calls the non-preserving path with every output redirected into staging, so
            // overwriting there cannot touch existing files.
            var result = ExportQsBreakdown(plan, stagedWorkbook, discipline, stage, true, token, progress, false, stagedBasis, stagedBoqs);
            // A cancellation after writing but before any move leaves the destination untouched.
            token.ThrowIfCancellationRequested();
            File.Move(stagedBasis, destination.Basis); created.Add((stagedBasis, destination.Basis, false));
            Directory.Move(stagedBoqs, linkedFolder); created.Add((stagedBoqs, linkedFolder, true));
            File.Move(stagedWorkbook, destination.Workbook); created.Add((stagedWorkbook, destination.Workbook, false));
            // Directory.Delete without recursion succeeds only once the staging folder is empty.
            // If it throws, the catch block moves all three outputs back.
            Directory.Delete(staging);
            // Linked file paths are remapped from the staged folder to the final one through their
            // relative paths. For example, staging/"X - Linked Building BOQs"/A.xlsx becomes
            // linkedFolder/A.xlsx.
            return result with { WorkbookPath = destination.Workbook, PricingBasisWorkbook = destination.Basis, LinkedBoqFolder = linkedFolder, LinkedBoqFiles = result.LinkedBoqFiles.Select(file => Path.Combine(linkedFolder, Path.GetRelativePath(stagedBoqs,file))).ToArray() };
        }
        catch(Exception ex)
        {
            // IO and access failures while moving back are collected so that every remaining move
            // is still attempted. Other exceptions are not caught here.
            var restoreFailures = new List<string>();
            foreach(var item in created.AsEnumerable().Reverse())
            try
            {
                if(item.Directory) Directory.Move(item.Destination,item.Source); else File.Move(item.Destination,item.Source);
            }
            catch(Exception restoreEx)when(restoreEx is IOException or UnauthorizedAccessException) { restoreFailures.Add(restoreEx.Message); }
            // A cancellation is rethrown unchanged only when every move back succeeded. Otherwise
            // it is wrapped like any other failure.
            if(ex is OperationCanceledException && restoreFailures.Count==0) throw;
            // The staging folder is kept and named in the message. Any outputs that could not be
            // moved back are listed.
            throw new IOException("Linked Breakdown export was not completed. Original files and prior exports are unchanged. Review retained staging: "+staging+Environment.NewLine+ex.Message+(restoreFailures.Count==0? "" : Environment.NewLine+"Some new output files remain at their destination: "+string.Join("; ",restoreFailures)),ex);
        }
    }
}
