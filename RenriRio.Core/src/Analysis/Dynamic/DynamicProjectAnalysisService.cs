/*
 * Builds engineering cost analyses for a project's BOQ items, optionally filtered by discipline
 * and work stage. BuildAsync runs on the thread pool and first asks whether any filtered item's
 * pricing context wants a supply-rate lookup. It reads a rate batch only in that case and then
 * hands the snapshot to Build. Build resolves each item and compiles a template once per distinct
 * input fingerprint. It then decides whether a previously saved analysis instance can be reused,
 * layers saved and manual inputs, and groups items with an identical analysis key into one shared
 * analysis. Finally it attaches per-item readiness assessments and gathers an audit trail.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
namespace RenriRio.Core.Analysis.Dynamic;

public sealed class DynamicProjectAnalysisService
{
    /// <summary>
    /// Optional rate source; when null, BuildAsync skips the lookup and Build receives
    /// DynamicRateSnapshot.Empty.
    /// </summary>
    private readonly IDynamicAnalysisRateSource? rates;
    public DynamicProjectAnalysisService(IDynamicAnalysisRateSource? rateSource = null) { rates = rateSource; }
    /// <summary>
    /// The whole body runs inside Task.Run with the caller's token, so cancellation can stop it
    /// before it starts and at each check inside Build.
    /// </summary>
    public Task<DynamicAnalysisBatch> BuildAsync(ProjectState snapshot,MepDiscipline? discipline=null,WorkStage? stage=null,
        IReadOnlyDictionary<string,AnalysisTemplateVersion>? legacyTemplates=null,IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
        => Task.Run(async () =>
        {
            Stopwatch timer=Stopwatch.StartNew();
            DynamicCountryProfile profile=DynamicCountryResolver.Resolve(snapshot.QsProfile.Country);
            var applicability=new GlobalMepPricingContextEngine(snapshot.QsProfile,snapshot.PricingCurrency,
                projectId:snapshot.ProjectId);
            // Uses the same discipline and stage filter as Build; Any stops at the first item
            // whose applicability result requests a supply rate, so a project needing none never
            // touches the rate source.
            var needsRates=snapshot.MechanicalItems.Concat(snapshot.ElectricalItems).Where(i=>
                    (!discipline.HasValue || i.Discipline==discipline.Value) &&
                    (!stage.HasValue || i.WorkStage==stage.Value))
                .Any(i=>applicability.Resolve(i,cancellationToken).ShouldLookupSupplyRate);
            // The batch is read by the resolved country ISO code, the pricing currency and the
            // profile's pricing date.
            DynamicRateSnapshot rateSnapshot=rates is null || !needsRates
                ? DynamicRateSnapshot.Empty
                : await rates.ReadBatchAsync(profile.Iso,snapshot.PricingCurrency,snapshot.QsProfile.PricingDate,
                    cancellationToken).ConfigureAwait(false);
            // Build sets its own Elapsed, but this `with` replaces it with the outer timer so the
            // reported time includes the rate read.
            return Build(snapshot,rateSnapshot,discipline,stage,legacyTemplates,progress,cancellationToken)
                with { Elapsed=timer.Elapsed };
        },cancellationToken);
    public static DynamicAnalysisBatch Build(ProjectState snapshot,DynamicRateSnapshot rateSnapshot,
        MepDiscipline? discipline=null,WorkStage? stage=null,
        IReadOnlyDictionary<string,AnalysisTemplateVersion>? legacyTemplates=null,IProgress<string>? progress=null,
        CancellationToken cancellationToken=default)
    {
        // Validation runs before Build's timer starts, so its cost is not counted in the returned
        // Elapsed.
        DisciplineIntegrityGuard.ValidateProjectState(snapshot,cancellationToken);
        Stopwatch timer=Stopwatch.StartNew();
        // Engine, compiler and rater are created per call; the rater works only from the given
        // rate snapshot.
        var engine=new DynamicAnalysisTemplatesEngine();var compiler=new DynamicTemplateCompiler();var rater=new DynamicRateResolver(rateSnapshot);
        // Mechanical items come before electrical ones, and a null discipline or stage leaves that
        // filter open.
        BoqItem[] items=snapshot.MechanicalItems.Concat(snapshot.ElectricalItems).Where(i=>
            (!discipline.HasValue || i.Discipline==discipline.Value) && (!stage.HasValue || i.WorkStage==stage.Value)).ToArray();
        string output=DynamicLanguageNormalizer.OutputLanguage(snapshot.QsProfile.Language,
            items.Select(i=>i.Description+" "+i.GeneralDescription));
        // Maps each BOQ id to the highest-revision saved analysis that lists it; an analysis
        // covering several items appears under each of their ids.
        Dictionary<Guid,ProjectAnalysisInstance> live=snapshot.QsAnalyses.SelectMany(a=>a.SourceBoqIds.Select(id=>(id,a)))
            .GroupBy(p=>p.id).ToDictionary(g=>g.Key,g=>g.OrderByDescending(p=>p.a.Revision).First().a);
        // When several matches exist for one BOQ id, the last one in the list wins.
        Dictionary<Guid,AnalysisMatch> matches=snapshot.QsAnalysisMatches.GroupBy(m=>m.BoqId)
            .ToDictionary(g=>g.Key,g=>g.Last());
        // The profile fingerprint goes into each item's source hash, so a profile change prevents
        // the frozen-snapshot reuse below.
        string profileFingerprint=QsProjectAnalysisService.ProfileFingerprint(snapshot);
        var analyses=new Dictionary<string,DynamicGeneratedAnalysis>(StringComparer.Ordinal);
        // Records saved instances whose identity has already been taken over, so only one new
        // analysis inherits a given saved instance.
        var reusedSourceIds=new HashSet<Guid>();
        var generated=new List<DynamicGeneratedItem>(items.Length);
        var readinessByAnalysis=new Dictionary<string,List<EngineeringReadinessAssessment>>(StringComparer.Ordinal);
        // The audit starts from the rate snapshot's own lines. The compile cache is keyed by
        // identity fingerprint, so identical items compile and rate once; failed compilations are
        // not cached and are retried and logged for every such item.
        var audit=new List<string>(rateSnapshot.Audit);var compiledCache=new Dictionary<string,(DynamicCompiledTemplate Compiled,DynamicRateResult Rates)>(StringComparer.Ordinal);
        for(int n=0;n<items.Length;n++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reports at items 0, 100, 200 and so on; no report is issued after the last item.
            if(n%100==0) progress?.Report($"Generating engineering analyses {n:N0} / {items.Length:N0}");
            BoqItem item=items[n];
            DynamicResolvedItem resolution=engine.Resolve(item,snapshot.QsProfile,cancellationToken);
            // Hashes the descriptive fields plus profile fingerprint and currency; any change to
            // them makes the saved SavedSourceContext differ and blocks the frozen-snapshot
            // branch.
            string sourceHash=QsAnalysisMatcher.Hash(JsonSerializer.Serialize(new{item.Description,item.GeneralDescription,item.Specification,
                item.Unit,item.Material,item.SizeOrCapacity,item.PressureOrRating,item.WorkStage,item.Location,
                profileFingerprint,currency=snapshot.PricingCurrency}));
            // The pricing context always carries the project's pricing currency, whatever the
            // engine resolved.
            if(resolution.PricingContext is not null)
                resolution=resolution with{PricingContext=resolution.PricingContext with{Currency=snapshot.PricingCurrency}};
            // Unpriced items, or items without a unit, are recorded with no analysis and no review
            // reason.
            if(!resolution.IsPriced || string.IsNullOrWhiteSpace(item.Unit))
            { generated.Add(new(item,resolution,null)); continue; }
            // Unclassified items get no analysis, but the family resolution's explanation is kept
            // as the review reason.
            if(resolution.Family.Family=="Unclassified Items")
            { generated.Add(new(item,resolution,null){AnalysisReviewReason=resolution.PricingContext.FamilyResolution.Explanation}); continue; }
            string inputFingerprint=resolution.Identity.Fingerprint;
            if(!compiledCache.TryGetValue(inputFingerprint,out var cachedCompilation))
            {
                DynamicCompiledTemplate currentCompiled;
                try
                {
                    currentCompiled=compiler.Compile(resolution);
                }
                catch(InvalidDataException incomplete)
                {
                    string reason="Automatic analysis omitted for review: "+incomplete.Message+
                        ". Existing BOQ rates retained; no engineering input invented.";
                    audit.Add($"{item.Id}: {reason}");
                    generated.Add(new(item,resolution,null){AnalysisReviewReason=reason});
                    continue;
                }
                // Compiled defaults are fed to the rater, whose Inputs become the starting inputs
                // for every item sharing this fingerprint.
                ProjectAnalysisOverride defaults=DynamicTemplateCompiler.Inputs(currentCompiled,resolution,snapshot.QsProfile);
                cachedCompilation=(currentCompiled,rater.Resolve(resolution,currentCompiled,snapshot.QsProfile,
                    snapshot.PricingCurrency,defaults));
                compiledCache.Add(inputFingerprint,cachedCompilation);
            }
            var (current,rate)=cachedCompilation;
            AnalysisTemplateVersion selectedTemplate=current.Template;
            ProjectAnalysisOverride inputsForItem=rate.Inputs;
            IReadOnlyList<DynamicRateApplication> applied=rate.Applied;
            IReadOnlyList<string> missing=rate.Missing;
            // Starts equal to the rated inputs; only the frozen-snapshot and legacy branches
            // replace it with the saved project defaults.
            ProjectAnalysisOverride defaultsForItem=inputsForItem;
            ProjectAnalysisInstance? sourceAnalysis=null;
            bool keepsSavedInputs=false;
            // Reuse is tried in priority order: a frozen engineer-approved snapshot, then an
            // identical fingerprint, template and version, then a matching technical context key,
            // and finally an approved legacy template; only the first branch that qualifies runs.
            if(live.TryGetValue(item.Id,out ProjectAnalysisInstance? previousLive))
            {
                // Requires a stored template, an unchanged source hash, at least one engineer
                // entry and the same currency; the saved inputs are then taken whole, and no rate
                // applications or missing rates are reported.
                if(previousLive.TemplateSnapshot is AnalysisTemplateVersion sourceTemplate && previousLive.SavedSourceContext==sourceHash &&
                   previousLive.Overrides.Engineer.Length>0 && previousLive.Currency==snapshot.PricingCurrency)
                {
                    selectedTemplate=sourceTemplate;sourceAnalysis=previousLive;inputsForItem=previousLive.Overrides;keepsSavedInputs=true;
                    defaultsForItem=previousLive.ProjectDefaults;
                    applied=Array.Empty<DynamicRateApplication>();
                    missing=Array.Empty<string>();
                    resolution=resolution with{PricingContext=PricingContextApplication.BindSourceTemplate(
                        resolution.PricingContext,sourceTemplate,previousLive.Overrides.Engineer)};
                    audit.Add($"{item.Id}: engineer-approved template snapshot retained; library additions do not reprice a saved tender.");
                }
                else if(previousLive.InputFingerprint==inputFingerprint && previousLive.CanonicalItemId==selectedTemplate.TemplateId
                        && previousLive.TemplateVersion==selectedTemplate.Version && previousLive.Currency==snapshot.PricingCurrency)
                {
                    // Saved overrides are laid over the freshly rated inputs key by key, so
                    // current defaults fill any gaps the saved overrides leave.
                    sourceAnalysis=previousLive;
                    inputsForItem=Merge(inputsForItem,previousLive.Overrides);
                    audit.Add($"{item.Id}: compatible project override retained.");
                }
                else if(previousLive.TechnicalContextKey.Length>0 &&
                        previousLive.TechnicalContextKey==PricingContextApplication.TechnicalKey(resolution) &&
                        previousLive.Overrides.Engineer.Length>0 &&
                        previousLive.Currency==snapshot.PricingCurrency)
                {
                    // Carried rates and quantities are limited to component ids still present in
                    // the compiled template; drivers are carried by semantic name and placed at
                    // the current cell for that name.
                    var componentIds=selectedTemplate.Components.Select(c=>c.Id).ToHashSet();
                    var drivers=new Dictionary<string,decimal>(inputsForItem.Drivers);
                    // Semantic values can gracefully survive a rebuilt workbook where Excel names move.
                    foreach(var semantic in previousLive.SemanticDriverValues)
                        if(current.DriverCells.TryGetValue(semantic.Key,out string? cell)) drivers[cell]=semantic.Value;
                    // IncludedRecommendations and other unlisted fields stay from the current
                    // inputs; only drivers, rates, quantities, engineer and save time come from
                    // the saved analysis.
                    inputsForItem=inputsForItem with
                    {
                        Drivers=drivers,
                        Rates=previousLive.Overrides.Rates.Where(p=>componentIds.Contains(p.Key))
                            .ToDictionary(p=>p.Key,p=>p.Value),
                        Quantities=previousLive.Overrides.Quantities.Where(p=>componentIds.Contains(p.Key))
                            .ToDictionary(p=>p.Key,p=>p.Value),
                        Engineer=previousLive.Overrides.Engineer,SavedAtUtc=previousLive.Overrides.SavedAtUtc
                    };
                    audit.Add($"{item.Id}: engineer inputs retained by semantic component/driver after pricing-context change; prior analysis remains stored.");
                }
                else if(legacyTemplates is not null && legacyTemplates.TryGetValue(previousLive.CanonicalItemId,out var previousTemplate)
                        && previousLive.TemplateVersion==previousTemplate.Version && previousLive.Currency==snapshot.PricingCurrency
                        && previousTemplate.Item.Discipline==item.Discipline
                        && DynamicLanguageNormalizer.Unit(previousTemplate.Item.Unit)==resolution.Identity.Unit
                        && matches.TryGetValue(item.Id,out var savedMatch) && savedMatch.State==AnalysisMatchState.Approved)
                {
                    // Resolves a one-unit synthetic item from the legacy template's English name
                    // and description, so its family can be compared with this item's family.
                    var sourceResolution=engine.Resolve(new BoqItem{Description=previousTemplate.Item.Name.En+" "+previousTemplate.Item.Description.En,
                        Unit=previousTemplate.Item.Unit,Discipline=previousTemplate.Item.Discipline,Quantity=1m},snapshot.QsProfile,cancellationToken);
                    // Rematches this BOQ item against the legacy template alone; its fingerprint
                    // must equal the saved one.
                    var revalidated=new QsAnalysisMatcher([previousTemplate.Item])
                        .Match(item,null,previousTemplate.TemplateId);
                    // Familiarity alone does not approve a legacy coefficient set; it
                    // must be independently revalidated against this BOQ.
                    if(sourceResolution.Family.Id==resolution.Family.Id &&
                       revalidated.InputFingerprint==previousLive.InputFingerprint &&
                       (savedMatch.ProfileFingerprint.Length==0 || savedMatch.ProfileFingerprint==QsProjectAnalysisService.ProfileFingerprint(snapshot)))
                    {
                        // On success the pricing context is bound to the legacy template with the
                        // approver from the saved match.
                        resolution=resolution with{PricingContext=PricingContextApplication.BindSourceTemplate(
                            resolution.PricingContext,previousTemplate,savedMatch.ApprovedBy)};
                        sourceAnalysis=previousLive;
                        selectedTemplate=previousTemplate;inputsForItem=previousLive.Overrides;keepsSavedInputs=true;
                        defaultsForItem=previousLive.ProjectDefaults;
                        applied=Array.Empty<DynamicRateApplication>();
                        // Lists legacy components that have no saved rate, for example components
                        // A, B and C with rates for A only gives missing B and C.
                        missing=previousTemplate.Components.Where(c=>!inputsForItem.Rates.ContainsKey(c.Id)).Select(c=>c.Id).ToArray();
                        audit.Add($"{item.Id}: compatible legacy project component structure and overrides retained.");
                    }
                    else audit.Add($"{item.Id}: saved analysis is technically incompatible; compiled current family. Original decision remains in project evidence.");
                }
            }
            // A manual correction is more specific than either a coefficient default or
            // a resolved technical size.
            if(resolution.PricingContext is not null)
            {
                // Applies decisions named "driver.X" with priority 40 or more; for example
                // "driver.length" is trimmed to "length", mapped to its compiled cell, and parsed
                // with invariant culture, so "12.5" becomes 12.5. The cell must also exist in the
                // selected template, which can be a saved or legacy one. This step runs even when
                // saved inputs are kept.
                var drivers=new Dictionary<string,decimal>(inputsForItem.Drivers);
                foreach(var decision in resolution.PricingContext.Decisions.Where(d=>
                    d.Field.StartsWith("driver.",StringComparison.Ordinal) && (int)d.Evidence.Priority>=40))
                {
                    if(current.DriverCells.TryGetValue(decision.Field[7..],out string? cell) &&
                       selectedTemplate.Drivers.Any(driver=>driver.Cell==cell))
                        drivers[cell]=decimal.Parse(decision.Value,System.Globalization.CultureInfo.InvariantCulture);
                }
                inputsForItem=inputsForItem with{Drivers=drivers};
            }
            // Manual inputs go on top only when no frozen template snapshot or legacy template is
            // reused. An engineer-approved snapshot keeps its saved inputs.
            if(!keepsSavedInputs && resolution.PricingContext is not null)
                inputsForItem=PricingContextApplication.ApplyManualInputs(resolution.PricingContext,current,inputsForItem);
            // Checks the pricing context against the selected template's components.
            PricingContextApplication.ValidateComponents(resolution.PricingContext,selectedTemplate);
            // Items whose project, fingerprint, template, version, currency, inputs and
            // recommendations all agree produce the same key and share one analysis; sorting keeps
            // dictionary order from changing the hash.
            string analysisKey=QsAnalysisMatcher.Hash(string.Join("|",snapshot.ProjectId,inputFingerprint,selectedTemplate.TemplateId,
                selectedTemplate.Version,snapshot.PricingCurrency,Sorted(inputsForItem.Drivers),Sorted(inputsForItem.Rates),
                Sorted(inputsForItem.Quantities),string.Join(",",inputsForItem.IncludedRecommendations.Order(StringComparer.Ordinal))));
            if(!analyses.TryGetValue(analysisKey,out DynamicGeneratedAnalysis? analysis))
            {
                // The id is the first 16 bytes of a SHA-256 of the key, so the same inputs give
                // the same id on every rebuild.
                Guid id=new(SHA256.HashData(Encoding.UTF8.GetBytes(analysisKey)).AsSpan(0,16));
                ProjectAnalysisInstance instance=new()
                {
                    Id=id,ProjectId=snapshot.ProjectId,CanonicalItemId=selectedTemplate.TemplateId,
                    TemplateVersion=selectedTemplate.Version,VariantKey=inputFingerprint,InputFingerprint=inputFingerprint,
                    Discipline=item.Discipline,Section=resolution.Identity.Division,Family=resolution.Family.Id,
                    CountryProfileVersion=DynamicCountryResolver.Resolve(snapshot.QsProfile.Country).Version,
                    Language=output,Currency=snapshot.PricingCurrency,SourceBoqIds=[item.Id],
                    ProjectDefaults=defaultsForItem,Overrides=inputsForItem};
                // The first analysis built from a saved instance keeps that instance's identity
                // and stored fields; its source ids are reset to this item alone.
                if(sourceAnalysis is not null && reusedSourceIds.Add(sourceAnalysis.Id))
                    instance=sourceAnalysis with{SourceBoqIds=[item.Id],Language=output,Overrides=inputsForItem};
                AnalysisCalculation result=QsAnalysisCalculator.Calculate(selectedTemplate,inputsForItem,cancellationToken);
                // These stored snapshots, hashes and semantic values are what later runs compare
                // in the reuse branches above.
                analysis=new(instance with{TemplateSnapshot=selectedTemplate,SavedSourceContext=sourceHash,
                        PricingContextFingerprint=resolution.PricingContext?.Fingerprint??"",
                        TechnicalContextKey=PricingContextApplication.TechnicalKey(resolution),
                        EngineeringBasisSnapshot=resolution.PricingContext?.EngineeringBasis.ToList()??new(),
                        // Store values by semantic driver identity, not by workbook
                        // cell number that can move between format revisions.
                        SemanticDriverValues=current.DriverCells.Where(p=>inputsForItem.Drivers.ContainsKey(p.Value))
                            .ToDictionary(p=>p.Key,p=>inputsForItem.Drivers[p.Value])},
                    resolution,selectedTemplate,result,applied,missing,analysisKey);
                analyses.Add(analysisKey,analysis);
            }
            else analysis.Instance.SourceBoqIds.Add(item.Id);
            // Readiness is assessed per item and grouped under the analysis key, so one shared
            // analysis collects one assessment per BOQ item.
            var readiness=EngineeringCompletenessEngine.Assess(item,resolution.PricingContext,analysis);
            if(!readinessByAnalysis.TryGetValue(analysisKey,out var readinessItems))
                readinessByAnalysis[analysisKey]=readinessItems=new();
            readinessItems.Add(readiness);
            generated.Add(new(item,resolution,analysis));
        }
        // Each analysis's resolution audit lines are prefixed with its instance id.
        foreach(var analysis in analyses.Values) audit.AddRange(analysis.Resolved.Audit.Select(line=>$"{analysis.Instance.Id}: {line}"));
        // Copies every analysis with its readiness array attached; a key with no assessments would
        // receive an empty array.
        var completeAnalyses=analyses.ToDictionary(p=>p.Key,p=>p.Value with
        {Readiness=readinessByAnalysis.GetValueOrDefault(p.Key,new()).ToArray()},StringComparer.Ordinal);
        // Logs, for each analysis that is not tender ready, the summed counts of missing inputs
        // and missing prices across its items.
        foreach(var analysis in completeAnalyses.Values.Where(a=>!a.TenderReady))
            audit.Add(analysis.Instance.Id+": Engineering readiness review required; "+
                      analysis.Readiness.Sum(r=>r.MissingInputs.Count)+" unresolved inputs; "+
                      analysis.Readiness.Sum(r=>r.MissingPrices.Count)+
                      " missing pricing evidence. Draft only; no code certification.");
        // Replaces each item's analysis reference with the completed copy found by key; items
        // without an analysis pass through unchanged.
        return new(generated.Select(i=>i.Analysis is null ? i :
            i with{Analysis=completeAnalyses[i.Analysis.Key]}).ToArray(),
            completeAnalyses.Values.ToArray(),audit,output,timer.Elapsed);
    }
    /// <summary>
    /// Returns the approved record with drivers, rates and quantities overlaid on the defaults; for
    /// example defaults {a:1,b:2} and approved {b:5} give {a:1,b:5}.
    /// </summary>
    private static ProjectAnalysisOverride Merge(ProjectAnalysisOverride defaults,ProjectAnalysisOverride approved)
    {
        // Copies the first dictionary before writing, so neither input dictionary is changed.
        Dictionary<string,decimal> Overlay(Dictionary<string,decimal> first,Dictionary<string,decimal> second)
        {
            var result=new Dictionary<string,decimal>(first);foreach(var pair in second) result[pair.Key]=pair.Value;return result;
        }
        return approved with{Drivers=Overlay(defaults.Drivers,approved.Drivers),Rates=Overlay(defaults.Rates,approved.Rates),
            Quantities=Overlay(defaults.Quantities,approved.Quantities)};
    }
    /// <summary>
    /// Serializes pairs in ordinal key order, so two dictionaries with equal contents produce the
    /// same string whatever their insertion order.
    /// </summary>
    private static string Sorted(Dictionary<string,decimal> data)=>JsonSerializer.Serialize(data.OrderBy(p=>p.Key,StringComparer.Ordinal));
}
