using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

/// <summary>One test a user job, through the Core/Infrastructure call the main view model makes for it.</summary>
public sealed class JobTests
{
    static SourceOccurrence Occurrence(string file, int row, decimal quantity, Guid batch) => new(file, Path.GetFileName(file), "BOQ", row, quantity, row.ToString(), batch);

    // Job 10: Undo last import (ChangeImportSessionAsync) rolls back only the newest batch, recounts
    // rows it shared with an older batch and keeps manual rows.
    [Fact]
    public void Undo_last_import_removes_its_rows_recounts_shared_rows_and_keeps_manual_ones()
    {
        var now = DateTimeOffset.UtcNow;
        ImportBatch first = new(Guid.NewGuid(), now.AddMinutes(-10), now.AddMinutes(-9), "/p", PackageMode.FullTender, default, ["/p/a.xlsx"]);
        ImportBatch second = new(Guid.NewGuid(), now.AddMinutes(-2), now.AddMinutes(-1), "/p", PackageMode.FullTender, default, ["/p/b.xlsx"]);
        var shared = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 5, ImportBatchId = first.Id,
            SourceOccurrences = [Occurrence("/p/a.xlsx", 4, 3, first.Id), Occurrence("/p/b.xlsx", 7, 2, second.Id)] };
        var added = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Valve 50 mm", Unit = "No", Quantity = 2, ImportBatchId = second.Id, SourceFile = "/p/b.xlsx",
            SourceOccurrences = [Occurrence("/p/b.xlsx", 8, 2, second.Id)] };
        var manual = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Manual allowance", Unit = "LS", Quantity = 1, IsManual = true };
        EngineeringOverrideService.Set(manual, EngineeringOverrideField.Discipline, "Mechanical", "Explicit manual item/source approval", "qs");
        // An import leaves a checkpoint, so the undo re-runs the project's setup (here the default, never confirmed).
        var state = new ProjectState { ImportBatches = [first, second], MechanicalItems = [shared, added, manual], ImportContributionCheckpoints = [new() { BatchId = second.Id, Sources = ["/p/b.xlsx"] }] };

        Assert.Throws<InvalidOperationException>(() => ImportSessionRollback.Undo(state, first.Id));
        ImportSessionRollback.Undo(state, ImportSessionRollback.Latest(state)!.Id);

        Assert.Equal([shared.Id, manual.Id], state.MechanicalItems.Select(i => i.Id));
        Assert.Equal(3m, state.MechanicalItems[0].Quantity);
        Assert.Equal(first.Id, ImportSessionRollback.Latest(state)!.Id);
    }

    // Job 15: Apply cost factors to the selected rows (ApplyCostFactorsAsync passes SelectedRows and the
    // selected ids) changes only those rows.
    [Fact]
    public void Cost_factor_applied_to_selected_rows_changes_only_those_rows()
    {
        var picked = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10, MaterialSupplyRate = 100 };
        var other = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 80 mm", Unit = "m", Quantity = 10, MaterialSupplyRate = 100 };
        var previous = BreakdownCostFactorApplicator.Get(other, BreakdownCostFactor.CorporateOverhead);

        var changed = BreakdownCostFactorApplicator.Apply([picked, other], MepDiscipline.Mechanical, BreakdownCostFactor.CorporateOverhead,
            previous, 0.12m, CostFactorApplyScope.Selected, new HashSet<Guid> { picked.Id });

        Assert.Equal(1, changed);
        Assert.Equal(0.12m, BreakdownCostFactorApplicator.Get(picked, BreakdownCostFactor.CorporateOverhead));
        Assert.Equal(previous, BreakdownCostFactorApplicator.Get(other, BreakdownCostFactor.CorporateOverhead));
    }

    // Job 16: the supply-rate hunt (HuntRatesAsync) prices an unpriced item from the price references
    // (the shipped catalogue is empty, so one reference row stands in its place) and leaves a priced one.
    [Fact]
    public void Supply_rate_hunt_prices_an_unpriced_item_from_the_references()
    {
        PriceReference reference = new(MepDiscipline.Mechanical, "Fan coil unit 600 CFM ceiling concealed", "HVAC", "fan coil unit", 1250m, "No", "Cool Air", "PO-7", DateTimeOffset.UtcNow, "PO", "", "");
        var open = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Fan coil unit 600 CFM ceiling concealed", Section = "HVAC", FamilyKey = "fan coil unit", Unit = "No", Quantity = 3 };
        var priced = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Fan coil unit 600 CFM ceiling concealed", Section = "HVAC", Unit = "No", Quantity = 3, MaterialSupplyRate = 1 };

        var matched = new SupplyRateMatcher([reference]).Apply([open, priced], false, new ProjectState().QsProfile);

        Assert.Equal(1, matched);
        Assert.Equal((1250m, "PO-7"), (open.MaterialSupplyRate, open.PoNumber));
        Assert.Equal(1m, priced.MaterialSupplyRate);
    }

    // Job 17: Combine two rows on the first one's rate (CombineHierarchy's directed combine), then
    // Uncombine restores both rows as they were.
    [Fact]
    public void Combining_rows_sums_them_into_the_target_and_uncombining_restores_them()
    {
        var a = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10, MaterialSupplyRate = 100 };
        var b = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 4, MaterialSupplyRate = 80 };
        var state = new ProjectState { MechanicalItems = [a, b] };

        var group = PricingCombinationService.CombineDirected(state, [a.Id, b.Id], a.Id, null, "qs");
        var combined = Assert.Single(state.MechanicalItems);
        Assert.Equal(14m, combined.Quantity);
        Assert.Equal(a.FinalUnitRate, combined.FinalUnitRate);

        Assert.True(PricingCombinationService.Uncombine(state, group.Id));
        Assert.Equal([(10m, 100m), (4m, 80m)], state.MechanicalItems.Select(i => (i.Quantity, i.MaterialSupplyRate)));
    }

    // Job 38: editing the export package (SavePackageEditAsync validates the edited copy): a folder and
    // a file are added, a rename keeping the extension is taken, one changing it or a clash refused.
    [Fact]
    public void Package_edit_adds_and_renames_entries_and_refuses_a_changed_extension_or_a_clash()
    {
        var plan = new ExportPackageWorkspace();
        var folder = ExportPackageEditing.Add(plan, 2, null, "Drawings", true);
        var file = ExportPackageEditing.Add(plan, 2, folder.Id, "plan.pdf", false, "/tmp/plan.pdf");
        ExportPackageEditing.Rename(plan, file.Id, "Ground floor.pdf");
        ExportPackageEditing.Validate(plan);

        Assert.Equal(Path.Combine("Drawings", "Ground floor.pdf"), ExportPackageEditing.RelativePath(plan, file));
        Assert.Throws<InvalidOperationException>(() => ExportPackageEditing.Rename(plan, file.Id, "Ground floor.xlsx"));
        Assert.Throws<InvalidOperationException>(() => ExportPackageEditing.Add(plan, 2, folder.Id, "GROUND FLOOR.pdf", false));
        Assert.Throws<InvalidOperationException>(() => ExportPackageEditing.Move(plan, [folder.Id], 2, folder.Id));
    }

    // Job 38: an edited entry whose source was staged twice keeps the copy already at its edited path.
    [Fact]
    public async Task Package_edit_keeps_the_staged_copy_at_the_edited_path()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            var source = Path.Combine(root, "plan.pdf"); File.WriteAllText(source, "plan");
            var staging = Path.Combine(root, ".mepx-staging-1"); var drawings = Path.Combine(staging, RenriRio.Infrastructure.Export.ExportPackageLayout.Folders[2]);
            var transaction = new RenriRio.Infrastructure.Export.PackageExportTransaction(Path.Combine(root, "journal.json"), "signature", staging, Path.Combine(root, "Package"), false);
            await transaction.CopyAsync(source, Path.Combine(drawings, "plan.pdf"));
            await transaction.CopyAsync(source, Path.Combine(drawings, "Old", "plan.pdf"));
            var state = new ProjectState();
            state.ExportPackage.Entries.Add(new PackageContentEntry { Name = "plan.pdf", Category = 2, SourcePath = source, Customized = true, OriginKey = "2|" + source.ToUpperInvariant() });

            await RenriRio.Infrastructure.Export.PackageStagingService.ApplyAsync(state, transaction, CancellationToken.None);

            Assert.True(File.Exists(Path.Combine(drawings, "plan.pdf")));
            Assert.False(File.Exists(Path.Combine(drawings, "Old", "plan.pdf")));
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 6: Configure tender automation reads the pricing method from the imported rows
    // (ConfigureAutomationAsync: TenderPricingMethodDetector.Detect over both disciplines).
    [Fact]
    public void Automation_setup_detects_a_mixed_tender_from_unit_rate_and_lump_sum_rows()
    {
        var unitRate = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10, OriginalUnitRate = 12.5m, OriginalAmount = 125m };
        var lumpSum = new BoqItem { Discipline = MepDiscipline.Electrical, Description = "Testing and commissioning", Unit = "L.S.", Quantity = 1 };

        var detection = new RenriRio.Core.Classification.TenderPricingMethodDetector().Detect([unitRate, lumpSum]);

        Assert.Equal((TenderMode.Mixed, 1, 1, 0), (detection.Method, detection.UnitRateItems, detection.LumpSumItems, detection.UncertainItems));
        // A word ending in "ls" before "item" is not the lump-sum phrase "ls item".
        var walls = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Plaster to walls item", Unit = "m2", Quantity = 10, OriginalUnitRate = 12.5m, OriginalAmount = 125m };
        Assert.Equal(TenderMode.UnitPrice, new RenriRio.Core.Classification.TenderPricingMethodDetector().DetectItem(walls).Method);
        // ExecuteConfiguredImportAsync takes the detected method as the setup's choice, which the setup validator accepts.
        Assert.True(new TenderAutomationConfiguration { UserPricingMethod = detection.Method }.IsValid);
    }

    // Job 12: a paste into the breakdown grid (ApplySpreadsheetValues → BreakdownSpreadsheet.Prepare)
    // evaluates cell formulas over the grid, takes margin as a percentage and refuses a circular one.
    [Fact]
    public void Spreadsheet_paste_evaluates_cell_formulas_and_refuses_a_circular_reference()
    {
        var a = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10 };
        var b = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 80 mm", Unit = "m", Quantity = 4 };
        var map = new Dictionary<string, BreakdownCellBinding> { ["A1"] = new(a.Id, nameof(BoqItem.Quantity)), ["A2"] = new(b.Id, nameof(BoqItem.Quantity)), ["B2"] = new(b.Id, nameof(BoqItem.MaterialSupplyRate)), ["C1"] = new(a.Id, nameof(BoqItem.TargetProfitMarginRate)) };
        RenriRio.Core.Analysis.BreakdownCellEdit Edit(BoqItem item, string property, string text) => new(item, property, text, map);

        var results = RenriRio.Core.Analysis.BreakdownSpreadsheet.Prepare([a, b], [Edit(b, nameof(BoqItem.MaterialSupplyRate), "=SUM(A1:A2)*2"), Edit(a, nameof(BoqItem.TargetProfitMarginRate), "15")]);

        Assert.Equal(28m, results.Single(r => r.Item == b && r.Property == nameof(BoqItem.MaterialSupplyRate)).Value);
        Assert.Equal(0.15m, results.Single(r => r.Item == a).Value);
        // A margin copied from another margin keeps its percentage.
        Assert.Equal(0.15m, RenriRio.Core.Analysis.BreakdownSpreadsheet.Prepare([a, b], [Edit(a, nameof(BoqItem.TargetProfitMarginRate), "15"), Edit(b, nameof(BoqItem.TargetProfitMarginRate), "=C1")]).Single(r => r.Item == b).Value);
        Assert.Throws<ArgumentException>(() => RenriRio.Core.Analysis.BreakdownSpreadsheet.Prepare([a, b], [Edit(b, nameof(BoqItem.MaterialSupplyRate), "=B2+1")]));
    }

    // Job 14: moving rows to the other discipline (TransferBreakdownDisciplineAsync) moves them and
    // its undo step puts them back.
    [Fact]
    public void Discipline_transfer_moves_the_row_to_the_other_discipline_and_undo_returns_it()
    {
        var tray = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe sleeve 80 mm", Unit = "m", Quantity = 6 };
        var pipe = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10 };
        var state = new ProjectState { MechanicalItems = [tray, pipe] };

        var transaction = BreakdownDisciplineTransfer.Apply(state, [tray], MepDiscipline.Mechanical, "qs");
        Assert.Equal([pipe.Id], state.MechanicalItems.Select(i => i.Id));
        Assert.Equal(MepDiscipline.Electrical, Assert.Single(state.ElectricalItems).Discipline);

        BreakdownDisciplineTransfer.Restore(state, transaction, true);
        Assert.Equal([tray.Id, pipe.Id], state.MechanicalItems.Select(i => i.Id));
        Assert.Equal(MepDiscipline.Mechanical, tray.Discipline);
        Assert.Empty(state.ElectricalItems);
    }

    // Job 22: hiding a source partition (SetSourcePartitionHiddenAsync) leaves only the other
    // workbook's share of a row in the export.
    [Fact]
    public void Hidden_source_partition_drops_its_share_of_a_row_from_the_export()
    {
        var batch = Guid.NewGuid();
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10,
            SourceOccurrences = [Occurrence("/p/Tower A.xlsx", 4, 4, batch), Occurrence("/p/Tower B.xlsx", 9, 6, batch)] };
        var state = new ProjectState { MechanicalItems = [item] };
        SourcePartitionRegistry.Reconcile(state);

        SourcePartitionRegistry.SetHidden(state, state.SourcePartitions.Single(p => p.SourceFile.EndsWith("Tower B.xlsx")).Id, true);

        Assert.Equal(4m, SourcePartitionRegistry.ExportQuantity(item, SourcePartitionRegistry.HiddenIds(state)));
        Assert.Throws<KeyNotFoundException>(() => SourcePartitionRegistry.SetHidden(state, "missing", true));
    }

    // Job 11: confirming an unclassified row as Mechanical (ResolveDisciplineReviewAsync builds the
    // item from the source row, records the engineer's discipline override, applies its identity and
    // reconciles it into the list) adds it once.
    [Fact]
    public void Discipline_review_adds_the_confirmed_row_to_its_breakdown_once()
    {
        var batch = Guid.NewGuid();
        BoqItem Confirmed(string file, int row, decimal quantity, string text = "Sleeve as per detail A")
        {
            var item = new BoqItem { ImportBatchId = batch, Discipline = MepDiscipline.Mechanical, SourceFile = file, SourceRelativePath = Path.GetFileName(file), SourceSheet = "BOQ", SourceRow = row,
                Description = text, NormalizedDescription = RenriRio.Core.Classification.TextNormalizer.Normalize(text), Unit = "m", Quantity = quantity,
                Section = "Engineer Reviewed", ClassificationConfidence = 1.0, FinalResolvedDiscipline = MepDiscipline.Mechanical };
            item.SourceOccurrences = [new(file, Path.GetFileName(file), "BOQ", row, quantity, row.ToString(), batch,
                SourceIdentity: RenriRio.Core.Classification.CanonicalMepItemEngine.SourceIdentity(file, "BOQ", row),
                ContentFingerprint: RenriRio.Core.Classification.CanonicalMepItemEngine.ContentFingerprint(text, "m", quantity, 0, 0, item.Section),
                OriginalDescription: text, OriginalUnit: "m", SourceSection: item.Section, SourceDiscipline: MepDiscipline.Mechanical)];
            EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, "Mechanical", "Engineer-confirmed discipline review", "qs");
            RenriRio.Core.Classification.CanonicalMepItemEngine.ApplyIdentity(item);
            DisciplineIntegrityGuard.ValidateDestination(item, MepDiscipline.Mechanical);
            return item;
        }
        var pipe = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10, IsManual = true };

        var list = CanonicalItemConsolidator.ReconcileForDiscipline(MepDiscipline.Mechanical, [pipe], [Confirmed("/p/a.xlsx", 12, 6)]);
        list = CanonicalItemConsolidator.ReconcileForDiscipline(MepDiscipline.Mechanical, list, [Confirmed("/p/a.xlsx", 12, 6)]);

        Assert.Equal(2, list.Count);
        Assert.Equal(6m, list.Single(i => i.Description == "Sleeve as per detail A").Quantity);
        // The next Scan & Classify passes the row through the MEP engine, which keeps the engineer's discipline.
        var rescan = new MepProductionImportBridge().Integrate([Confirmed("/p/a.xlsx", 14, 2, "Core drilling through concrete wall 150 mm dia")], "/p", batch);
        Assert.Equal(MepDiscipline.Mechanical, Assert.Single(rescan.ValidatedItems).Discipline);
    }

    // Job 19: a pump line raises a controller scope for review; it can be accepted only once resolved, and
    // pricing it adds to the item's rate (ScopeAddOnEngine.Evaluate; ConfirmRecommendedScopeAsync decides it
    // as an accepted Recommended scope, then ScopeAddOnService.Price).
    [Fact]
    public void Scope_add_on_is_raised_for_review_accepted_once_resolved_and_priced_onto_the_item()
    {
        var pump = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "End suction chilled water pump 20 l/s", Section = "Pumps", Unit = "No", Quantity = 2, MaterialSupplyRate = 4000 };
        var before = pump.FinalUnitRate;
        ScopeAddOnService.ApplyState(pump, ScopeAddOnEngine.Evaluate(pump, new ScopeCoverageIndex([pump])));
        var controller = pump.ScopeAddOns!.Items.Single(s => s.ScopeKey == "controller");
        ScopeEngineerDecision Decision(ScopeAddOnStatus status) => new(status, true, "Pump controller", 1, "No", "Not in the pump supply", "", false, true, "qs", default);

        Assert.Equal(ScopeAddOnStatus.Review, controller.Status);
        Assert.Throws<InvalidOperationException>(() => ScopeAddOnService.Decide(pump, controller.Id, Decision(ScopeAddOnStatus.Review)));
        ScopeAddOnService.Decide(pump, controller.Id, Decision(ScopeAddOnStatus.Recommended));
        ScopeAddOnService.Price(pump, controller.Id, EngineeringCostKind.Accessories, 1, "No", 600,
            new EngineeringEvidenceReference("/p/quote.pdf", "", "page 2", "Supplier quote", EngineeringEvidenceLevel.Benchmark, .8), "qs", "Controller by MEP contractor");

        Assert.True(pump.FinalUnitRate > before);
        var issued = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "End suction chilled water pump 20 l/s with controller free issue", Section = "Pumps", Unit = "No", Quantity = 2 };
        Assert.Equal(ScopeAddOnStatus.ByOthers, ScopeAddOnEngine.Evaluate(issued, new ScopeCoverageIndex([issued])).Items.Single(s => s.ScopeKey == "controller").Status);
    }

    // Job 26: a cost-library rate is applied only from evidence of the item's own discipline
    // (ApplyLibraryRate → DisciplineIntegrityGuard.ValidatePriceLink).
    [Fact]
    public void Library_rate_link_is_refused_from_another_or_an_unclassified_discipline()
    {
        var pipe = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10 };

        DisciplineIntegrityGuard.ValidatePriceLink(pipe, MepDiscipline.Mechanical, "Steel pipe 50 mm");
        Assert.Throws<DisciplineIntegrityException>(() => DisciplineIntegrityGuard.ValidatePriceLink(pipe, MepDiscipline.Electrical, "Steel pipe 50 mm"));
        Assert.Throws<DisciplineIntegrityException>(() => DisciplineIntegrityGuard.ValidatePriceLink(pipe, MepDiscipline.Unknown, "Steel pipe 50 mm"));
    }

    // Job 29: sending checked rows to the Quotation Center (SendToQuotationCenterAsync) adds each
    // real row once, counts repeats once and refuses an id the discipline does not hold.
    [Fact]
    public void Quotation_center_handoff_adds_each_checked_row_once_and_rejects_unknown_ids()
    {
        var fcu = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Fan coil unit 600 CFM", Unit = "No", Quantity = 4 };
        var state = new ProjectState { MechanicalItems = [fcu] };
        var service = new RenriRio.Core.Procurement.QuotationCenterHandoffService();

        var result = service.Transfer(state, MepDiscipline.Mechanical, [fcu.Id, fcu.Id, Guid.NewGuid()]);
        Assert.Equal((2, 1, 1), (result.CheckedCount, result.TransferredCount, result.RejectedCount));
        Assert.Equal(1, service.Transfer(state, MepDiscipline.Mechanical, [fcu.Id]).QuotationCenterCountAfterMerge);
        Assert.Throws<InvalidOperationException>(() => service.Transfer(state, MepDiscipline.Unknown, [fcu.Id]));
    }

    // Job 27: curating cost evidence (CostDatabaseControl Verify/Reject/Correct → ICostDatabase):
    // verifying a row that needs review is refused until it is corrected, and a correction verifies it.
    [Fact]
    public async Task Cost_evidence_needing_review_is_verified_only_through_a_correction()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            var storage = new RenriRio.Infrastructure.AppStorageOptions(root, Path.Combine(root, "Data", "mep-ralvino.db"), Path.Combine(root, "Seed"), Path.Combine(root, "Templates"));
            var knowledge = new RenriRio.Infrastructure.Data.Knowledge.SqliteKnowledgeRepository(storage.KnowledgeDatabasePath);
            await knowledge.InitializeAsync();
            var database = new RenriRio.Infrastructure.Persistence.SqliteCostDatabase(storage.DatabasePath, new RenriRio.Core.Classification.KnowledgeMatcher(knowledge));
            await database.InitializeAsync();
            var preview = new CostImportPreview(Path.Combine(root, "prices.xlsx"), CostSourceType.MaterialPriceList, "Prices", ["Item", "Unit", "Price"],
                [new CostImportPreviewRow(2, new Dictionary<string, string> { ["Item"] = "PPR pipe PN20 25 mm", ["Unit"] = "", ["Price"] = "85.50" })], [], []);
            await database.ImportAsync(new CostImportRequest(preview, [new("Description", "Item"), new("Unit", "Unit"), new("Rate", "Price")],
                "Prices 2026", "", "Nile Pipes", "", "", "EGP", DateTimeOffset.UtcNow, "Cairo", "", new Dictionary<string, string> { ["CommercialDocumentType"] = "PriceList" }, EngineerApproved: true));
            var evidence = Assert.Single((await database.SearchAsync(new CostSearchQuery("PPR pipe 25"))).Records);

            await Assert.ThrowsAsync<ArgumentException>(() => database.SetStatusAsync(evidence.EvidenceId, CostDataStatus.Verified));
            Assert.True(await database.CorrectEvidenceAsync(new CostEvidenceCorrection(evidence.EvidenceId, "", "PPR", "25 mm", "", "PN20", "", "", "", "", "m", "EGP", null, "qs", "Unit read from the price list", Rate: 86m)));

            var corrected = Assert.Single((await database.SearchAsync(new CostSearchQuery("PPR pipe 25"))).Records);
            Assert.Equal((CostDataStatus.Verified, 86m), (corrected.Status, corrected.Rate));
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 40: the MEP tools page runs a tool on its fields and choices (FloatingToolWindow:
    // Definition.Calculate); the unit-rate and labour tools with their defaults.
    [Fact]
    public void Unit_rate_and_labour_tools_compute_their_outputs_from_the_defaults()
    {
        double[] Run(string id, int mode)
        {
            var tool = RenriRio.Wpf.MepTools.ToolCatalog.All.Single(t => t.Id == id);
            var choices = (tool.Choices ?? []).ToDictionary(c => c.Key, c => c.Key == "mode" ? mode : 0);
            return tool.Calculate(tool.Fields.ToDictionary(f => f.Key, f => f.Default), choices).Outputs.Select(o => Math.Round(o.Value, 3)).ToArray();
        }

        // 150 direct, +5 material waste, +10 % overhead = 170.5, then 15 % markup or 15 % margin.
        Assert.Equal([150, 155, 15.5, 196.075, 15, 13.043], Run("rate", 0));
        Assert.Equal(200.588, Run("rate", 1)[3]);
        // 100 units at 5 units per crew-hour with 4 workers, 8 h days and 25 per worker-hour.
        Assert.Equal([20, 80, 2.5, 20, 2000, 5], Run("labor", 0));
    }

    // Job 37: Export building BOQs (ExportBuildingBoqsToAsync → BuildingBoqExporter.ExportAsync) writes a
    // priced copy of each source workbook and leaves the source as it was.
    [Fact]
    public async Task Building_boq_export_writes_a_priced_copy_and_leaves_the_source_untouched()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            var source = Path.Combine(root, "Tower A Mechanical.xlsx");
            using (var book = new NPOI.XSSF.UserModel.XSSFWorkbook())
            {
                var sheet = book.CreateSheet("BOQ");
                string[] header = ["No", "Description", "Unit", "Qty", "Rate", "Amount"];
                var row = sheet.CreateRow(0); for (var c = 0; c < header.Length; c++) row.CreateCell(c).SetCellValue(header[c]);
                var line = sheet.CreateRow(1); line.CreateCell(0).SetCellValue("1"); line.CreateCell(1).SetCellValue("Pipe 50 mm"); line.CreateCell(2).SetCellValue("m"); line.CreateCell(3).SetCellValue(10);
                using var stream = File.Create(source); book.Write(stream);
            }
            var before = File.ReadAllBytes(source);
            var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10, MaterialSupplyRate = 100,
                SourceOccurrences = [new(source, Path.GetFileName(source), "BOQ", 2, 10, "1", SourceQuantityColumn: 4, SourceRateColumn: 5, SourceAmountColumn: 6, SourceDiscipline: MepDiscipline.Mechanical)] };
            var state = new ProjectState { MechanicalItems = [item] };

            var files = await new RenriRio.Infrastructure.Export.BuildingBoqExporter(new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService()).ExportAsync(state, root);

            var copy = Assert.Single(files);
            Assert.Equal(before, File.ReadAllBytes(source));
            using var written = new NPOI.XSSF.UserModel.XSSFWorkbook(copy);
            var rate = written.GetSheet("BOQ").GetRow(1).GetCell(4);
            Assert.Equal(NPOI.SS.UserModel.CellType.Formula, rate.CellType);
            Assert.Equal((double)item.FinalUnitRate, rate.NumericCellValue, 3);
        }
        finally { Directory.Delete(root, true); }
    }

    static string Boq(string path, params string[] descriptions)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var book = new NPOI.XSSF.UserModel.XSSFWorkbook();
        var sheet = book.CreateSheet("BOQ");
        sheet.CreateRow(0).CreateCell(0).SetCellValue("Tower A - Bill of Quantities");
        var header = sheet.CreateRow(1);
        string[] titles = ["Item", "Description", "Unit", "Qty", "Rate", "Amount"];
        for (var c = 0; c < titles.Length; c++) header.CreateCell(c).SetCellValue(titles[c]);
        for (var r = 0; r < descriptions.Length; r++)
        {
            var row = sheet.CreateRow(r + 2);
            row.CreateCell(0).SetCellValue((r + 1).ToString()); row.CreateCell(1).SetCellValue(descriptions[r]); row.CreateCell(2).SetCellValue("m"); row.CreateCell(3).SetCellValue(10);
        }
        using var stream = File.Create(path);
        book.Write(stream);
        return path;
    }

    // Job 4: connecting a projects folder (ConnectProjectsFolderAsync → ConnectRootAsync, ScanRootAsync,
    // UpdateFromDiscoveryAsync, then RegisterAsync for the offered folders) registers each project once.
    [Fact]
    public async Task Connecting_a_projects_folder_discovers_and_registers_each_project_once()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            Boq(Path.Combine(root, "Projects", "Palm Villas", "BOQ", "Mechanical BOQ.xlsx"), "Pipe 50 mm");
            Boq(Path.Combine(root, "Projects", "Tower A", "BOQ", "Electrical BOQ.xlsx"), "Cable 4x16 mm2");
            var projects = Path.Combine(root, "Projects");
            var registry = new RenriRio.Infrastructure.Persistence.ProjectRegistryService(new RenriRio.Infrastructure.AppStorageOptions(Path.Combine(root, "App"), Path.Combine(root, "App", "db"), "", ""));
            var discovery = new RenriRio.Infrastructure.Scanning.ProjectDiscoveryService();

            await registry.ConnectRootAsync(projects);
            await registry.ConnectRootAsync(projects + Path.DirectorySeparatorChar);
            var result = await discovery.ScanRootAsync(projects, (await registry.LoadAsync()).Settings);
            await registry.UpdateFromDiscoveryAsync(result);
            await registry.RegisterAsync(result.Candidates);
            await registry.RegisterAsync(result.Candidates);

            var saved = await registry.LoadAsync();
            Assert.Single(saved.Roots);
            Assert.Equal(["Palm Villas", "Tower A"], saved.Projects.Select(p => p.DisplayName).Order());
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => registry.ConnectRootAsync(Path.Combine(root, "missing")));
            // A project found again with its fingerprint at a new path is relocated, not left behind.
            var moved = result.Candidates[0] with { RootPath = Path.Combine(root, "Moved", result.Candidates[0].DisplayName) };
            await registry.RegisterAsync([moved]);
            Assert.Contains((await registry.LoadAsync()).Projects, p => p.RootPath == moved.RootPath);
            // A damaged registry file is kept aside before the next save replaces it.
            var truncated = File.ReadAllText(registry.RegistryPath)[..100];
            File.WriteAllText(registry.RegistryPath, truncated);
            await registry.ConnectRootAsync(projects);
            Assert.Equal(truncated, File.ReadAllText(registry.RegistryPath + ".corrupt"));
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 9: BOQ files dropped from two folders (ImportSourcePathsAsync → DropSourceDiscovery.ScanAsync, then
    // PackageImportService.ExtractAsync) are scanned once under their common folder and imported; a dropped
    // file that is not a workbook is refused.
    [Fact]
    public async Task Dropped_boq_files_are_scanned_under_their_common_folder()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            var mechanical = Boq(Path.Combine(root, "Tower A", "Mechanical BOQ.xlsx"), "Pipe 50 mm");
            var electrical = Boq(Path.Combine(root, "Tower B", "Electrical BOQ.xlsx"), "Cable 4x16 mm2");

            var scan = await RenriRio.Infrastructure.Packaging.DropSourceDiscovery.ScanAsync([mechanical, electrical, Path.Combine(root, "Tower A")], CancellationToken.None);

            Assert.Equal(root, scan.RootFolder);
            Assert.Equal([Path.Combine("Tower A", "Mechanical BOQ.xlsx"), Path.Combine("Tower B", "Electrical BOQ.xlsx")], scan.Candidates.Select(c => c.File.RelativePath).Order());
            // The Home drop (RunInstantDropAsync with Complete) fills the breakdown and the QS page from the one run.
            var state = new ProjectState();
            await new RenriRio.Infrastructure.Packaging.PackageImportService(new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService(), RenriRio.Infrastructure.Data.EmbeddedReferenceCatalog.LoadTaxonomy())
                .ExtractAsync(state, scan, scan.RootFolder, PackageMode.AutoScanBoq, state.AutomationConfiguration.UserPricingMethod, null, false, CancellationToken.None, workflowMode: ImportWorkflowMode.Complete);
            Assert.Equal((1, 1, 2), (state.MechanicalItems.Count, state.ElectricalItems.Count, state.QuantitySurvey!.Packages.Sum(p => p.Rows.Count)));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a BOQ");
            await Assert.ThrowsAsync<InvalidDataException>(() => RenriRio.Infrastructure.Packaging.DropSourceDiscovery.ScanAsync([Path.Combine(root, "notes.txt")], CancellationToken.None));
        }
        finally { Directory.Delete(root, true); }
    }

    sealed class NoScanStore : RenriRio.Core.Abstractions.IProjectRepository
    {
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SaveScanAsync(PackageScanResult result, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    // Job 7: Scan a project folder and import its BOQs (ExecuteConfiguredImportAsync → ScanPackageUseCase,
    // then PackageImportService.ExtractAsync into the staged project) puts each row in its discipline.
    // Job 8: re-extracting one discipline (ImportDisciplineAsync → ScanAndExtractAsync with that discipline)
    // scans again and adds the row added to its workbook once, leaving the other discipline's row as it was
    // though its workbook changed too; the next full import takes that change. Job 10: undoing the other
    // discipline's run then restores the project as it was before that run.
    [Fact]
    public async Task Project_folder_import_puts_mechanical_and_electrical_rows_in_their_breakdowns()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            var mechanical = new[] { "Supply and install UPVC drainage pipe dia 110 mm", "Supply and install chilled water pipe 50 mm" };
            Boq(Path.Combine(root, "Tender", "Mechanical BOQ.xlsx"), mechanical);
            Boq(Path.Combine(root, "Tender", "Electrical BOQ.xlsx"), "Supply and install XLPE copper cable 4x16 mm2");
            var workbooks = new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService();
            var state = new ProjectState();
            state.AutomationConfiguration.ChoosePricingMethod(TenderMode.UnitPrice); // the setup applied as it opened
            async Task Import(MepDiscipline? discipline) => await new RenriRio.Infrastructure.Packaging.PackageImportService(workbooks, RenriRio.Infrastructure.Data.EmbeddedReferenceCatalog.LoadTaxonomy())
                .ExtractAsync(state, await new ScanPackageUseCase(new RenriRio.Infrastructure.Scanning.FileSystemPackageFileEnumerator(), workbooks, new NoScanStore(),
                    new RenriRio.Core.Classification.BoqClassificationEngine(), new ProjectNameDetector())
                    .ExecuteAsync(new PackageScanRequest(root, PackageMode.FullTender, new PackageScanOptions(20000, 50000, 262144000L, 250, 128, 60000))),
                    root, PackageMode.FullTender, TenderMode.UnitPrice, discipline, false, CancellationToken.None);

            await Import(null);

            Assert.Equal(2, state.MechanicalItems.Count);
            var cable = Assert.Single(state.ElectricalItems);
            Assert.Contains("XLPE", cable.Description);
            Assert.All(state.MechanicalItems, i => Assert.Equal(10m, i.Quantity));
            Boq(Path.Combine(root, "Tender", "Mechanical BOQ.xlsx"), [.. mechanical, "Supply and install gate valve 50 mm"]);
            Boq(Path.Combine(root, "Tender", "Electrical BOQ.xlsx"), "Supply and install XLPE copper cable 4x16 mm2", "Supply and install cable tray 300 mm");
            await Import(MepDiscipline.Mechanical);
            Assert.Equal(3, state.MechanicalItems.Count);
            Assert.Same(cable, Assert.Single(state.ElectricalItems));
            await Import(null);
            Assert.Equal(2, state.ElectricalItems.Count);
            // A workbook holding both disciplines: re-extracting Mechanical leaves its electrical rows as they were
            // and its new electrical row for the Electrical run.
            Boq(Path.Combine(root, "Tender", "MEP BOQ.xlsx"), "Supply and install fire fighting pipe 100 mm", "Supply and install PVC conduit 25 mm");
            await Import(null);
            var electrical = state.ElectricalItems.ToArray();
            Boq(Path.Combine(root, "Tender", "MEP BOQ.xlsx"), "Supply and install fire fighting pipe 100 mm", "Supply and install PVC conduit 25 mm", "Supply and install butterfly valve 100 mm", "Supply and install PVC conduit 32 mm, lump sum");
            await Import(MepDiscipline.Mechanical);
            Assert.Equal(electrical, state.ElectricalItems);
            Assert.Contains(state.MechanicalItems, i => i.Description.Contains("butterfly"));
            string Rows() => string.Join("\n", state.MechanicalItems.Concat(state.ElectricalItems).Concat(state.DiscoveryLedger).Select(i => $"{i.Id} {i.Discipline} {i.Description} {i.Quantity}").Order());
            var beforeElectrical = Rows();
            await Import(MepDiscipline.Electrical);
            Assert.Contains(state.ElectricalItems, i => i.Description.Contains("32 mm"));
            // Job 7: the lump sum is detected without an override of the setup left as it opened; a method changed in the
            // setup (Lump Sum, then Unit Price) before the first import holds.
            Assert.Equal((TenderMode.LumpSum, false), (state.AutomationConfiguration.DetectedPricingMethod, state.AutomationConfiguration.PricingMethodUserOverride));
            // Job 10: undoing the Electrical run takes its row out of the items and the ledger and leaves the
            // project as the Mechanical run left it (the butterfly valve stays).
            ImportSessionRollback.Undo(state, ImportSessionRollback.Latest(state)!.Id);
            Assert.Equal(beforeElectrical, Rows());
            state = new ProjectState();
            state.AutomationConfiguration.ChoosePricingMethod(TenderMode.LumpSum);
            state.AutomationConfiguration.ChoosePricingMethod(TenderMode.UnitPrice);
            await Import(null);
            Assert.Equal((TenderMode.LumpSum, TenderMode.UnitPrice, true), (state.AutomationConfiguration.DetectedPricingMethod, state.AutomationConfiguration.UserPricingMethod, state.AutomationConfiguration.PricingMethodUserOverride));
            // A later import that detects nothing leaves the choice marked, so no detection after it replaces it.
            Boq(Path.Combine(root, "Tender", "MEP BOQ.xlsx"), "Supply and install fire fighting pipe 100 mm", "Supply and install PVC conduit 25 mm");
            await Import(null);
            Assert.Equal((TenderMode.Uncertain, true), (state.AutomationConfiguration.DetectedPricingMethod, state.AutomationConfiguration.PricingMethodUserOverride));
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 24: Quantity Survey edits (QuantitySurveyViewModel → QuantitySurveyEditSession): a manual row is
    // added, a source row hidden, and undo/redo step through both. The projection counts a source row once:
    // a second item claiming it with another quantity is refused.
    [Fact]
    public void Quantity_survey_edits_add_and_hide_rows_and_undo_and_redo_them()
    {
        var batch = Guid.NewGuid();
        var valve = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Gate valve DN50", Unit = "No", Quantity = 2, SourceFile = "/p/mech.xlsx", SourceRelativePath = "mech.xlsx", SourceSheet = "BOQ", SourceRow = 5,
            SourceOccurrences = [new SourceOccurrence("/p/mech.xlsx", "mech.xlsx", "BOQ", 5, 2, "1.1", batch, OriginalDescription: "Gate valve DN50", OriginalUnit: "No")] };
        var source = QuantitySurveyProjection.Create([valve]);
        var package = Assert.Single(source);
        var sourceRow = Assert.Single(package.Rows);
        var edits = new QuantitySurveyEditSession();
        string[] Rows() => edits.Apply(source).SelectMany(p => p.Rows).Select(r => r.Description).ToArray();

        edits.AddItem(package, MepDiscipline.Mechanical, "1.2", " Strainer DN50 ", "No", 1, ["Valves", " "]);
        Assert.Equal(1, edits.RemoveKeys([new QsItemKey(sourceRow.PackageId, sourceRow.Id)], source));
        Assert.Equal(["Strainer DN50"], Rows());

        Assert.True(edits.Undo());
        Assert.Equal(["Gate valve DN50", "Strainer DN50"], Rows());
        Assert.True(edits.Redo());
        Assert.Equal(["Strainer DN50"], Rows());
        Assert.Throws<ArgumentOutOfRangeException>(() => edits.AddItem(package, MepDiscipline.Mechanical, "1.3", "Drain", "No", -1, []));
        var twice = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Gate valve DN50", Unit = "No", Quantity = 3, SourceOccurrences = [valve.SourceOccurrences[0] with { Quantity = 3 }] };
        Assert.Contains("Conflicting QS source occurrence", Assert.Throws<InvalidDataException>(() => QuantitySurveyProjection.Create([valve, twice])).Message);
        // A manual row edited in the grid and then through its own form shows the later edit.
        var strainer = Assert.Single(edits.ManualRows);
        var key = new QsItemKey(strainer.PackageId, strainer.Id);
        edits.UpdateRows(new Dictionary<QsItemKey, QuantitySurveyRow> { [key] = strainer with { Quantity = 2 } }, source);
        edits.UpdateManual(new Dictionary<QsItemKey, QuantitySurveyRow> { [key] = strainer with { Quantity = 3 } });
        Assert.Equal(3, edits.Apply(source).SelectMany(p => p.Rows).Single(r => r.Id == strainer.Id).Quantity);
    }

    // Job 28: installing a local engine pack (CostDatabaseControl LocalEngines → LocalModelManager.InstallPackAsync)
    // copies a verified pack into the engine's Models folder and refuses a tampered pack or a program file.
    [Fact]
    public async Task Local_engine_pack_is_installed_only_when_it_matches_its_manifest()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            string Pack(string name, string file, string content, string? hash = null)
            {
                var folder = Path.Combine(root, name);
                Directory.CreateDirectory(Path.Combine(folder, Path.GetDirectoryName(file)!));
                File.WriteAllText(Path.Combine(folder, file), content);
                hash ??= Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
                File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(new { files = new[] { new { path = file, sha256 = hash } } }));
                return folder;
            }
            var manager = new RenriRio.Infrastructure.Import.LocalModelManager(Path.Combine(root, "App"));
            const string model = "official_models/PP-OCRv5_mobile_det/inference.yml";

            await manager.InstallPackAsync(Pack("good", model, "det: v5"), null, CancellationToken.None);
            Assert.Equal("det: v5", File.ReadAllText(Path.Combine(manager.Root, "Models", model)));

            await Assert.ThrowsAsync<InvalidDataException>(() => manager.InstallPackAsync(Pack("tampered", model, "det: v6", new string('0', 64)), null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => manager.InstallPackAsync(Pack("program", "official_models/run.exe", "MZ"), null, CancellationToken.None));
            Assert.Equal("det: v5", File.ReadAllText(Path.Combine(manager.Root, "Models", model)));
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 3: sign out and deactivate this device (App.SignOutAndRestartAsync, DeactivateDeviceAndRestartAsync)
    // refuse when no account is signed in. (Saving the profile reads the WPF App type, so it cannot run here.)
    [Fact]
    public async Task Account_actions_refuse_without_a_signed_in_session()
    {
        var root = Directory.CreateTempSubdirectory("renririo-jobs-").FullName;
        try
        {
            using var sessions = new RenriRio.Wpf.Authentication.AuthenticationSessionCoordinator(
                RenriRio.Wpf.Authentication.CustomerProductionComposition.Current.CreateAuthenticationClient(),
                new RenriRio.Wpf.Authentication.DpapiRefreshCredentialStore(Path.Combine(root, "refresh-session.v1.bin"), RenriRio.Wpf.Authentication.CustomerProductionDesktopConfiguration.EnvironmentId));

            foreach (var action in new Func<Task>[] { () => sessions.LogoutAsync(), () => sessions.DeactivateCurrentDeviceAsync() })
                Assert.Equal("session_invalid", (await Assert.ThrowsAsync<RenriRio.Wpf.Authentication.AuthenticationUiException>(action)).PublicCode);
        }
        finally { Directory.Delete(root, true); }
    }

    // Job 14 (reorder): dropping a row before another in the breakdown (OrderDrop → MoveBreakdownPresentation →
    // BreakdownManualOrdering.Move) saves the order the grid then shows; dropping a row on itself changes nothing.
    [Fact]
    public void Reordering_a_row_before_another_is_kept_in_the_shown_breakdown()
    {
        var state = new ProjectState { MechanicalItems = new[] { "Pipe 50 mm", "Pipe 80 mm", "Pipe 100 mm" }.Select(d => new BoqItem { Discipline = MepDiscipline.Mechanical, Description = d, Unit = "m", Quantity = 10 }).ToList() };
        IReadOnlyList<TenderFamilyGroup> Shown() => BreakdownManualOrdering.Apply(BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(state, MepDiscipline.Mechanical, state.MechanicalItems), state), state);
        var family = Shown().First(f => f.Items.Count > 1);
        var (first, last) = (family.Items[0], family.Items[^1]);

        var change = BreakdownManualOrdering.Move(state, Shown(), MepDiscipline.Mechanical, family.Key, last.Id, family.Key, first.Id, false);
        state.BreakdownPresentation = change.After;

        var moved = Shown().Single(f => f.Key == family.Key).Items;
        Assert.Equal(last.Id, moved[0].Id);
        Assert.Equal(first.Id, moved[1].Id);
        var unchanged = BreakdownManualOrdering.Move(state, Shown(), MepDiscipline.Mechanical, family.Key, first.Id, family.Key, first.Id, true);
        Assert.Same(unchanged.Before, unchanged.After);
    }

    // Job 13: inserting a row from the source index (ManualItemWorkspaceDialog → ApplyManualBatchAsync →
    // ManualItemManagement.Apply) adds the reviewed source row to the breakdown once; undo removes it.
    [Fact]
    public void Inserting_a_source_row_adds_it_to_the_breakdown_once_and_undo_removes_it()
    {
        var state = new ProjectState { UnclassifiedItems = [new UnclassifiedSourceItem { SourceFile = "/p/mech.xlsx", SourceRelativePath = "mech.xlsx", SourceSheet = "BOQ",
            SourceRow = 30, Description = "Pipe sleeve 80 mm", Unit = "m", Quantity = 6 }] };
        var index = new ManualSourceIndex(state);
        var key = Assert.Single(index.Entries).Key;
        ManualItemBatch Batch() => new(MepDiscipline.Mechanical, new("", "Sleeves", "", "Plumbing"), [], [], [key, key], "qs");

        var transaction = ManualItemManagement.Apply(state, index, Batch());
        var added = Assert.Single(state.MechanicalItems);
        Assert.Equal(("Pipe sleeve 80 mm", 6m), (added.Description, added.Quantity));

        ManualItemManagement.Restore(state, transaction, true);
        Assert.Empty(state.MechanicalItems);
        Assert.Throws<ArgumentException>(() => ManualItemManagement.Apply(state, index, Batch() with { Engineer = " " }));
    }

    // Job 18: an engineering override on a row (ApplyEngineeringOverrideAsync → EngineeringOverrideService.Set/Reset)
    // shows the engineer's value, needs a reason, and a reset brings back the value from before the first override.
    [Fact]
    public void Engineering_override_shows_the_engineer_value_and_reset_restores_the_original()
    {
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Pipe 50 mm", Unit = "m", Quantity = 10 };

        EngineeringOverrideService.Set(item, EngineeringOverrideField.Description, "Steel pipe 50 mm sch 40", "Per specification", "qs");
        EngineeringOverrideService.Set(item, EngineeringOverrideField.Description, "Steel pipe 50 mm sch 80", "Revised specification", "qs");
        Assert.Equal("Steel pipe 50 mm sch 80", item.Description);
        Assert.Throws<ArgumentException>(() => EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, "Unknown", "Wrong trade", "qs"));

        EngineeringOverrideService.Reset(item, EngineeringOverrideField.Description);
        Assert.Equal("Pipe 50 mm", item.Description);
        Assert.Empty(item.EngineeringOverrides);
    }
}
