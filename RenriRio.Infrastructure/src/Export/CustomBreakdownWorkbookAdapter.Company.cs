/*
 * Exports base-tender Mechanical and Electrical BOQ items into a copy of a company Breakdown
 * workbook by editing the Open XML parts inside its zip package. Guards on the mapping, paths,
 * template hash and item identities run before any file is written. Work then happens on a
 * temporary copy: each mapped sheet's pay-item table is rewritten, then factors, rate caches,
 * identity and item maps are added and recalculation is forced. The rates dictionary, keyed by BOQ
 * item id, goes to the table rewrite and is read by every later step. The output appears only when
 * validation passes; otherwise the temporary copy is deleted and the exception rethrown.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using System.IO.Compression;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    private static CustomTemplateExportResult ExportCompanyPayItems(
        string source,
        CustomBreakdownTemplateDefinition definition,
        ProjectState project,
        string output,
        DynamicAnalysisBatch batch,
        CancellationToken token)
    {
        if (!definition.Mapping.IsReady)
            throw new InvalidDataException("The company template needs an identified Breakdown table before exporting.");
        // Full paths are compared case-insensitively, so differently cased spellings of the same
        // file are still rejected.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The source template cannot be an output destination.");
        // The source is hashed again and compared with the digest recorded at analysis, so layouts
        // mapped from an older version of the template are never applied.
        if (Hash(source) != definition.SourceSha256)
            throw new InvalidDataException("Template content changed. Re-analyze it before export.");
        // Checked up front because the final File.Move, which has no overwrite flag, would
        // otherwise fail only after all the work.
        if (File.Exists(output)) throw new IOException("The output workbook already exists.");
        var effectiveLayouts = EffectiveCompanyLayouts(definition.Mapping.CompanyLayouts);
        // Only base-tender Mechanical and Electrical items whose discipline has
        // a mapped company table are exported.
        var supportedDisciplines = effectiveLayouts
            .Select(layout => layout.Discipline)
            .ToHashSet();
        var items = batch.Items
            .Where(item => item.Source.IsBaseTenderScope)
            .Where(item => item.Source.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            .Where(item => supportedDisciplines.Contains(item.Source.Discipline))
            .ToArray();
        // Items outside base tender or of other disciplines never count, so a batch holding only
        // those ends here.
        if (items.Length == 0)
            throw new InvalidDataException("Import current Mechanical or Electrical BOQ items before exporting.");
        // Ids key the rates dictionary and the item map, so Guid.Empty or a repeated id would
        // merge two items into one entry.
        if (items.Any(item => item.Source.Id == Guid.Empty) || items.Select(item => item.Source.Id).Distinct().Count() != items.Length)
            throw new InvalidDataException("BOQ identities must be stable and unique before Company Template export.");
        foreach (DynamicGeneratedItem item in items)
            DisciplineIntegrityGuard.ValidateDestination(item.Source, item.Source.Discipline);

        // Each item is paired with its layout once, and the per-sheet loop groups items through
        // Placement.Layout.SheetName.
        var placements = items.Select(item => new Placement(item, SelectLayout(item, effectiveLayouts))).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        // The 32-hex-digit "N" Guid suffix keeps concurrent exports to the same output from
        // sharing a temporary file, and the file sits beside the output for the final move.
        string temporary = output + ".mepx-" + Guid.NewGuid().ToString("N");
        // All edits go to this copy; the source is only read again for hashing and comparison.
        File.Copy(source, temporary);
        var rates = new Dictionary<Guid, CustomTemplateRateTarget>();
        var warnings = new List<string>();
        try
        {
            // Update-mode changes are written when the archive is disposed, so the using block
            // must close before validation reads the temporary file and before it is moved.
            using (ZipArchive archive = ZipFile.Open(temporary, ZipArchiveMode.Update))
            {
                XDocument workbook = Load(archive, "xl/workbook.xml");
                XDocument relationships = Load(archive, "xl/_rels/workbook.xml.rels");
                // Topology is prepared in two passes: this one runs before any sheet is rewritten,
                // and the finalize pass runs after all of them.
                PrepareCompanyWorkbookTopology(archive, workbook, relationships,
                    definition.Mapping.CompanyLayouts.Where(layout => layout.IsUsable).ToArray(), effectiveLayouts, finalize: false);
                // The relationship id maps to a worksheet part path, and sheet names resolve
                // through their r:id to that path; ToDictionary throws on duplicate ids or names.
                Dictionary<string,string> parts = relationships.Root!.Elements(Package + "Relationship")
                    .ToDictionary(e => (string)e.Attribute("Id")!, e => NormalizeWorksheetTarget((string)e.Attribute("Target")!));
                Dictionary<string,string> sheets = workbook.Descendants(Main + "sheet").ToDictionary(
                    e => (string)e.Attribute("name")!, e => parts[(string)e.Attribute(Office + "id")!], StringComparer.OrdinalIgnoreCase);
                // Each shared-string item is flattened into its text runs without phonetic rPh
                // runs, so array indexes match cell string indexes; a workbook without the part
                // gets an empty table.
                string[] shared = archive.GetEntry("xl/sharedStrings.xml") is null ? Array.Empty<string>() :
                    Load(archive, "xl/sharedStrings.xml").Descendants(Main + "si").Select(e => string.Concat(e.Descendants(Main + "t").Where(text => text.Parent?.Name != Main + "rPh").Select(text => text.Value))).ToArray();
                // Layouts are grouped by sheet name and each sheet is processed once; the first
                // layout stands for the sheet, while sameSheetLayouts keeps every table on it.
                foreach (CompanyItemLayout sheetLayout in effectiveLayouts.GroupBy(layout => layout.SheetName, StringComparer.OrdinalIgnoreCase).Select(group => group.First()))
                {
                    token.ThrowIfCancellationRequested();
                    Placement[] group = placements.Where(placement => placement.Layout.SheetName.Equals(sheetLayout.SheetName, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (!sheets.TryGetValue(sheetLayout.SheetName, out string? worksheetPart)) throw new InvalidDataException("Mapped Breakdown sheet is missing: " + sheetLayout.SheetName);
                    XDocument breakdown = Load(archive, worksheetPart);
                    if (breakdown.Root!.Element(Main + "sheetProtection") is not null)
                        throw new InvalidDataException("Unprotect a company copy before export.");
                    var sameSheetLayouts = effectiveLayouts
                        .Where(candidate => candidate.SheetName.Equals(sheetLayout.SheetName, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    XElement[] originalRows = breakdown.Descendants(Main + "row").ToArray();
                    HashSet<int> percentageStyles = CompanyPercentageStyles(archive);
                    // Independent prices are first compiled, then copied into
                    // helper sheet cells below.
                    Dictionary<CompanyItemLayout, ManualPricingResetPlan> manualPricingPlansByLayout =
                        sameSheetLayouts.ToDictionary(
                            candidate => candidate,
                            candidate => BuildManualPricingResetPlan(originalRows, candidate, shared, percentageStyles));
                    // The helper sheet may be null when there is nothing to preserve, which the
                    // next check turns into an error if any table has detached prices.
                    string? helperSheet = PreserveDisplacedTemplateInputs(
                        archive,
                        workbook,
                        relationships,
                        breakdown,
                        sheetLayout,
                        manualPricingPlansByLayout[sheetLayout]);
                    if (manualPricingPlansByLayout.Values.Any(plan => plan.DetachedPrices.Count > 0) && helperSheet is null)
                        throw new InvalidDataException("Independent manual pricing inputs require a preserved company helper sheet.");
                    // Several tables on one sheet are only accepted when none
                    // of them is horizontal.
                    if (sameSheetLayouts.Length > 1 && sameSheetLayouts.Any(candidate => candidate.Horizontal))
                        throw new InvalidDataException("Multiple horizontal company tables need an explicit non-overlapping insertion plan.");
                    // The rewrite receives the shared rates dictionary and the reset plans, so
                    // cell references are known afterwards for the helper copy.
                    RewritePayItemTable(breakdown, workbook, sheetLayout.SheetName, sheetLayout, sameSheetLayouts,
                        group, shared, rates, token, helperSheet, manualPricingPlansByLayout, project);
                    if (helperSheet is not null && manualPricingPlansByLayout.Values.Any(plan => plan.DetachedPrices.Count > 0))
                    {
                        // Single throws unless exactly one sheet has the helper name, compared
                        // case-sensitively here.
                        XElement helper = workbook.Descendants(Main + "sheet").Single(sheet => (string)sheet.Attribute("name")! == helperSheet);
                        string helperPart = NormalizeWorksheetTarget((string)relationships.Root!.Elements(Package + "Relationship")
                            .Single(relation => (string)relation.Attribute("Id")! == (string)helper.Attribute(Office + "id")!)
                            .Attribute("Target")!);
                        XDocument helperDocument = Load(archive, helperPart);
                        foreach (Placement placement in group)
                        {
                            (_, int finalRow) = QsFormula.ParseAddress(rates[placement.Item.Source.Id].CellReference);
                            // The item's final-rate row is shifted back to its description row,
                            // e.g. a rate cell on row 40 with FinalRate.Row 12 and Description.Row
                            // 10 gives helper row 38.
                            manualPricingPlansByLayout[placement.Layout].ApplyDetached(helperDocument.Root!.Element(Main + "sheetData")!,
                                finalRow - placement.Layout.FinalRate.Row + placement.Layout.Description.Row);
                        }
                        Replace(archive, helperPart, helperDocument);
                    }
                    Replace(archive, worksheetPart, breakdown);
                }
                // The finalize pass runs after every sheet has been rewritten and written back.
                PrepareCompanyWorkbookTopology(archive, workbook, relationships,
                    definition.Mapping.CompanyLayouts.Where(layout => layout.IsUsable).ToArray(), effectiveLayouts, finalize: true);
                // Fill missing import-factor rows before rate caches.
                ApplyMissingCompanyFactors(archive, workbook, relationships, placements, rates);
                // Rate caches are computed after missing factors are filled, so cached values
                // include them.
                CalculateCompanyRateCaches(archive, workbook, relationships, rates, token, persist: true);
                ApplyEngineerIdentity(archive, workbook, project.OutputIdentity);
                ForceRecalculation(archive, workbook, relationships);
                // Every change to the workbook XDocument, including identity and forced
                // recalculation, must come before this single write of workbook.xml.
                Replace(archive, "xl/workbook.xml", workbook);
                // Old item maps are removed first, so the package holds only the map for this
                // export.
                RemoveLegacyItemMaps(archive);
                WriteItemMap(archive, items.Select(item => item.Source).ToArray(), rates);
                WriteSourceProvenance(archive, batch);
                CompactSharedStrings(archive);
                SanitizeAncillaryCaches(archive);
            }
            // Broken references count only the increase over the source, clamped at zero: 3 in the
            // source and 5 in the output give 2, and 2 in the output gives 0.
            var validation = new CustomTemplateExportValidation(items.Length, rates.Count,
                items.Count(item => item.Source.Discipline == MepDiscipline.Mechanical), items.Count(item => item.Source.Discipline == MepDiscipline.Electrical),
                0, rates.Count, Math.Max(0,BrokenReferences(temporary)-BrokenReferences(source)),0,0,0,
                Hash(source) == definition.SourceSha256, PreservedBinaryAndStyles(source, temporary),
                PreservedCompanyPresentation(source, temporary, definition.Mapping.CompanyLayouts.Select(layout => layout.SheetName)));
            // Beyond the validation verdict, every exported item must have exactly one rate
            // target.
            if (!validation.Passed || rates.Count != items.Length)
                throw new InvalidDataException($"Company Breakdown validation failed. No output was published. Items={validation.CurrentProjectItems}; mapped={validation.MappedItems}; links={validation.FinalRateLinks}; broken formulas={validation.BrokenFormulaReferences}; duplicate mappings={validation.DuplicateMappings}; source unchanged={validation.SourceTemplateUnchanged}; styles/macros preserved={validation.FormulaStructurePreserved}; print layout preserved={validation.PrintLayoutPreserved}.");
            // Publishing is a single move, so a failed export never leaves a partial workbook at
            // the output path.
            File.Move(temporary, output);
            return new CustomTemplateExportResult(output, definition.Id, rates, validation, warnings);
        }
        catch
        {
            // Any failure after the copy removes the temporary file; the bare throw keeps the
            // original exception and stack.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }
}
