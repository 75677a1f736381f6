/*
 * Prepares the data for a quantity-survey export in two stages. The snapshot stage clones a
 * project on a worker thread, validates it, drops items outside the breakdown scope and rebuilds
 * the canonical hierarchy. The plan stage runs dynamic engineering analyses over a snapshot and
 * pairs every BOQ item with a match record and, when priced, its analysis. Create captures a
 * snapshot, reads a live rate batch only when some item needs one, then hands off to BuildOwned;
 * CreateWithRates takes rates the caller already loaded. BuildOwned may swap in a second clone,
 * writing generated costs onto it and recording them in GeneratedPricing.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Analysis.Dynamic;
namespace RenriRio.Infrastructure.Export.IndustrialQs;
public sealed record QsExportPlan(
    ProjectState Project,
    List<QsExportItem> Items,
    List<QsExportAnalysis> Analyses)
{
    /// <summary>
    /// Templates are read once, on first use, and shared by every plan; ToDictionary throws on a
    /// repeated TemplateId, and the default Lazy mode caches that exception and rethrows it on each
    /// later access.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, AnalysisTemplateVersion>> Library =
        new(() => QsAnalysisLibraryReader.Read().ToDictionary(t => t.TemplateId));
    /// <summary>
    /// Tender preparation always takes the non-detached snapshot path, so package pricing capture
    /// is attempted first.
    /// </summary>
    public static async Task<PreparedTenderPackageSnapshot> PrepareTenderAsync(
        ProjectState project,
        CancellationToken token)
    => new PreparedTenderPackageSnapshot(
        await SnapshotAsync(project, token).ConfigureAwait(false));
    /// <summary>Captures a self-contained snapshot and applies tender exclusions before rates.</summary>
    public static Task<ProjectState> SnapshotAsync(
        ProjectState project,
        CancellationToken token = default)
    => SnapshotAsync(project, token, false);
    /// <summary>
    /// The work runs through Task.Run with the token, so a token already cancelled before the task
    /// starts faults the task without running the body; detachedGroup skips package capture and
    /// snapshots the pricing group instead.
    /// </summary>
    internal static Task<ProjectState> SnapshotAsync(
        ProjectState project,
        CancellationToken token,
        bool detachedGroup) => Task.Run(() =>
    {
        using var importEvaluation = ItemDisciplineFirewall.BeginImportEvaluation();
        using (PipelineTiming.Measure("Export snapshot and hierarchy preparation"))
        {
        OperationExecution.Report("Preparing export snapshot",
            "Preserving source identities and quantities",
            0, unit: "steps");
        // Package capture is attempted only outside detached groups and may return null, which
        // selects the plain capture below.
        var packaged = detachedGroup
            ? null
            : ProjectSaveSnapshot.TryCapturePackagePricing(
                project, includeQuantitySurvey: false,
                filterPackages: true, validateSource: true, token: token);
        var p = packaged ?? (detachedGroup
            ? ProjectSaveSnapshot.CapturePricingGroup(project, token)
            : ProjectSaveSnapshot.Capture(
            project, includeQuantitySurvey: false, false, token: token));
        // Integrity validation and unique package pricing run only on the fallback snapshot,
        // because the package capture was already called with validateSource set.
        if (packaged is null)
        {
            DisciplineIntegrityGuard.ValidateProjectState(p, token);
            UniquePackagePricing.ApplyToExportSnapshot(p);
        }
        // Snapshot consumers must observe the validated partition state
        // before deriving hierarchy.
        SourcePartitionRegistry.ApplyExportEligibility(p);
        // The single domain source of truth assigns the disciplines first and
        // then every canonical tender node. Engine readiness remains a project
        // intake signal, but incomplete analysis coverage is shown and exported
        // as work remaining rather than hidden from the BOQ/Breakdown.
        BreakdownScopeClassifier.Assign(
            p.MechanicalItems.Concat(p.ElectricalItems), true);
        // Automatic alternative/rejected/out candidates are omitted from both
        // the view tree and export payload only when they are still
        // unreviewed. Explicit user exclusions remain addressable.
        p.MechanicalItems = p.MechanicalItems
            .Where(BreakdownScopeClassifier.IsIncluded)
            .ToList();
        // Both lists are replaced by filtered copies after Assign has run over the same items, so
        // later steps and the hierarchy see only included items.
        p.ElectricalItems = p.ElectricalItems
            .Where(BreakdownScopeClassifier.IsIncluded)
            .ToList();
        // Defer tree preparation to the shared breakdown builder.
        p.BreakdownTree = null;
        // Clearing BreakdownTree beforehand means the hierarchy is built from the filtered lists
        // rather than a tree carried over from the source project.
        CanonicalBreakdownOrganization.Prepare(
            p, token);
        return p;
        }
    }, token);
    /// <summary>
    /// These counts are recomputed from Items on each read.
    /// </summary>
    public int Mechanical => Items.Count(x => x.Item.Discipline == MepDiscipline.Mechanical);
    public int Electrical => Items.Count(x => x.Item.Discipline == MepDiscipline.Electrical);
    public int Review => Items.Count(x => x.Match.State == AnalysisMatchState.ReviewRequired);
    public int Unmatched => Items.Count(x => x.Match.State == AnalysisMatchState.UnmatchedAccepted);
    /// <summary>
    /// Only items whose analysis was attached count; for example, five items sharing three analyses
    /// give 5 - 3 = 2.
    /// </summary>
    public int DuplicatesRemoved => Items.Count(x => x.Analysis is not null) - Analyses.Count;
    public DynamicAnalysisBatch DynamicBatch { get; init; }
    public Dictionary<Guid, QsExportPricing> GeneratedPricing { get; init; } = new();
    /// <summary>
    /// Each message goes to the caller's listener when one is given and also to the shared
    /// operation progress, always with zero steps.
    /// </summary>
    sealed class ExportPlanProgress(IProgress<string>? listener) : IProgress<string>
    {
        public void Report(string value)
        {
            listener?.Report(value);
            OperationExecution.Report("Preparing engineering analyses", value,
                0, unit: "steps");
        }
    }
    /// <summary>
    /// Analysis and any generated costs work on the captured clone, so the caller's project is left
    /// as it is.
    /// </summary>
    public static QsExportPlan Create(
        ProjectState project,
        MepDiscipline? discipline = null,
        WorkStage? stage = null,
        CancellationToken token = default,
        IProgress<string>? progress = null,
        IDynamicAnalysisRateSource? rateSource = null)
    {
        var source = ProjectSaveSnapshot.Capture(project, includeQuantitySurvey: false, token: token);
        return CreateFromSnapshot(source, discipline, stage, token, progress, rateSource);
    }
    /// <summary>Builds and solves a project that has already been snapshotted.</summary>
    internal static QsExportPlan CreateFromSnapshot(
        ProjectState project,
        MepDiscipline? discipline = null,
        WorkStage? stage = null,
        CancellationToken token = default,
        IProgress<string>? progress = null,
        IDynamicAnalysisRateSource? rateSource = null)
    {
        using var importEvaluation = ItemDisciplineFirewall.BeginImportEvaluation();
        using (PipelineTiming.Measure("Export price plan preparation"))
        {
        OperationExecution.Report("Preparing final unit rates",
            "Resolving existing project pricing evidence",
            0, unit: "steps");
        var pricingContext = new RenriRio.Core.PricingIntelligence.GlobalMepPricingContextEngine(
            project.QsProfile, project.PricingCurrency);
        // A null discipline or stage matches every item; the query is lazy and is evaluated by Any
        // below, which stops at the first item whose pricing context asks for a supply-rate
        // lookup.
        var dynamicItems = project.MechanicalItems.Concat(project.ElectricalItems)
            .Where(i => (discipline is not { } d || i.Discipline == d)
                && (stage is not { } s || i.WorkStage == s));
        // Only a priceable MEP commercial item can possibly consume a Globe
        // rate. Snapshot-only, correctly rateless and civil-only exports must
        // not create a new cold Task/connection and wait for a guaranteed miss.
        var live = !dynamicItems.Any(i => pricingContext.Resolve(i, token).ShouldLookupSupplyRate)
            ? DynamicRateSnapshot.Empty
            : (rateSource ?? new SqliteDynamicAnalysisRateSource(
                AppStorageOptions.CreateDefault().DatabasePath))
            .ReadBatchAsync(DynamicCountryResolver.Resolve(project.QsProfile.Country).Iso, project.PricingCurrency,
                project.QsProfile.PricingDate, token).GetAwaiter().GetResult();
        // When no item needs a lookup, the empty snapshot is used; otherwise the rate source, by
        // default SQLite at the default storage path, is read synchronously by blocking on
        // GetResult.
        return BuildOwned(project, live, discipline, stage, token, progress);
        }
    }
    /// <summary>Builds a strict current-project plan from the complete DTO rate
    /// batch already preloaded by an asynchronous native caller.</summary>
    public static QsExportPlan CreateWithRates(
        ProjectState project,
        DynamicRateSnapshot rates,
        MepDiscipline? discipline = null,
        WorkStage? stage = null,
        CancellationToken token = default,
        IProgress<string>? progress = null)
    => BuildOwned(
        ProjectSaveSnapshot.Capture(project, includeQuantitySurvey: false, token: token),
        rates, discipline, stage, token, progress);
    /// <summary>
    /// The source passed in is a clone owned by this request, so it may be mutated or replaced
    /// here.
    /// </summary>
    private static QsExportPlan BuildOwned(
        ProjectState source,
        DynamicRateSnapshot live,
        MepDiscipline? discipline,
        WorkStage? stage,
        CancellationToken token,
        IProgress<string>? progress)
    {
        using var importEvaluation = ItemDisciplineFirewall.BeginImportEvaluation();
        // The snapshot is already a mutable clone owned by this export request.
        // Priced canonical nodes are the only nodes allowed into technical
        // calculation.
        var generatedPricing = new Dictionary<Guid, QsExportPricing>();
        // The wrapped progress lets analysis messages reach both the caller and the operation
        // display.
        var dynamicBatch = DynamicProjectAnalysisService.Build(
            source, live, discipline, stage, Library.Value, progress: new ExportPlanProgress(progress), cancellationToken: token);
        // Analyses are indexed by key so each item can find its shared analysis; a repeated key
        // makes ToDictionary throw.
        Dictionary<string, QsExportAnalysis> analyses = dynamicBatch.Analyses.ToDictionary(
            a => a.Key,
            a => new QsExportAnalysis(a.Instance, a.Template, a.Calculation, a.Key));
        string profileFp = QsProjectAnalysisService.ProfileFingerprint(source);
        var items = dynamicBatch.Items.Select(i =>
        {
            // An item keeps its analysis only when it is priced and its analysis key is in the
            // index. It is accepted automatically only when family resolution can approve; a
            // missing pricing context or family resolution yields false and so ReviewRequired.
            if (i.Resolved.IsPriced && i.Analysis is not null &&
                analyses.TryGetValue(i.Analysis.Key, out QsExportAnalysis? analysis))
                return new QsExportItem(i.Source,
                    new AnalysisMatch(i.Source.Id, i.Resolved.PricingContext?.FamilyResolution?.CanApprove ?? false
                            ? AnalysisMatchState.AutomaticAccepted : AnalysisMatchState.ReviewRequired,
                        i.Analysis.Template.TemplateId,
                        i.Resolved.Identity.Fingerprint, i.Resolved.Identity.Fingerprint,
                        i.Resolved.PricingContext?.FamilyResolution?.Explanation
                            ?? "Dynamic family draft; engineering review required", new(), "",
                        profileFp), analysis)
                { FamilyState = i.Resolved.PricingContext?.FamilyResolution?.State };
            // Every other item is kept as UnmatchedAccepted with an empty template id and no
            // analysis; an empty review reason is replaced by the fixed explanation.
            return new QsExportItem(i.Source,
                new AnalysisMatch(i.Source.Id, AnalysisMatchState.UnmatchedAccepted, "",
                    i.Resolved.Identity.Fingerprint, i.Resolved.Identity.Fingerprint,
                    i.AnalysisReviewReason.Length > 0
                        ? i.AnalysisReviewReason
                        : "Canonical BOQ item retained in Breakdown; automatic analysis is " +
                          "unavailable because the source unit or technical identity is incomplete.",
                    new(), "", profileFp), null)
            {
                FamilyState = i.Resolved.PricingContext?.FamilyResolution?.State
            };
        }).ToList();
        // A second clone is needed when the analysis language differs from the profile, or when
        // some analysed item has a positive direct total but no commercial input of its own.
        if (dynamicBatch.Language != source.QsProfile.Language || items.Any(i =>
            i.Analysis is not null && i.Analysis.Calculation.DirectTotal > 0m
            && !HasCommercialInput(i.Item)))
        {
            var clone = ProjectSaveSnapshot.Capture(source, includeQuantitySurvey: false);
            clone.QsProfile = clone.QsProfile with { Language = dynamicBatch.Language };
            var byId = clone.MechanicalItems.Concat(clone.ElectricalItems)
                .ToDictionary(i => i.Id);
            // Items are rebound to the new clone's objects so that cost application below and the
            // plan's Project share the same item instances.
            items = items.Select(i => i with { Item = byId[i.Item.Id] }).ToList();
            // Only tender-ready analyses may write generated costs onto items.
            var priceableDynamic = dynamicBatch.Items
                .Where(i => i.Analysis?.TenderReady ?? false)
                .Select(i => i.Source.Id).ToHashSet();
            // Costs are applied only to tender-ready items with no commercial input and a positive
            // direct total, so prices a user entered are never overwritten.
            foreach (var generated in items.Where(i => i.Analysis is not null
                && priceableDynamic.Contains(i.Item.Id) && !HasCommercialInput(i.Item)
                && i.Analysis.Calculation.DirectTotal > 0m))
            {
                global::RenriRio.Core.Analysis.QsCostApplication.Apply(
                    generated.Item, generated.Analysis!.Instance,
                    generated.Analysis.Template, generated.Analysis.Calculation);
                // Pricing is captured after Apply so it holds the generated values; Add throws if
                // an item id appears twice.
                generatedPricing.Add(generated.Item.Id, QsExportPricing.Capture(generated.Item));
            }
            // From here on the plan refers to the clone carrying the batch language and any
            // generated costs.
            source = clone;
        }
        return new QsExportPlan(source, items, [.. analyses.Values]) {
            DynamicBatch = dynamicBatch,
            GeneratedPricing = generatedPricing
        };
    }
    /// <summary>
    /// Any entered rate, any non-zero effective cost component, civil, excavation or backfill
    /// amount, or any applied QS costs counts as commercial input; negative amounts count as well,
    /// since the test is only against zero.
    /// </summary>
    internal static bool HasCommercialInput(BoqItem item) =>
        item.HasEnteredRate ||
        item.EffectiveMaterialSupplyRate != 0m ||
        item.EffectiveAccessories != 0m ||
        item.EffectiveInstallationLabour != 0m ||
        item.EffectivePlantAndEquipment != 0m ||
        item.CivilWorks != 0m ||
        item.Excavation != 0m ||
        item.Backfilling != 0m ||
        item.QsAppliedCosts is not null;
}
