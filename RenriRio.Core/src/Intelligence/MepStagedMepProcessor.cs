/*
 * Runs MEP bill-of-quantities items through discipline detection, priced-object extraction, family
 * classification and canonical consolidation, and can start either from already-extracted items or
 * from raw workbooks. ProcessExtracted handles extracted items one at a time in input order: it
 * detects a discipline, lets ItemDisciplineFirewall make the final decision, re-analyses the
 * priced object under that decision, and may then adjust the family. Process works in four timed
 * stages: a cheap header scan, a small row sample per sheet, a full parse of structured workbooks,
 * and canonical consolidation. Parse results are cached by a content hash and shared across
 * Process calls until ClearCache empties the cache.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Classification;

namespace RenriRio.Core.Intelligence;
public sealed class MepStagedMepProcessor : IMepStagedMepProcessor
{
    public const string Version = "5.2.13-confirmed-trade-pricing";
    /// <summary>
    /// Guards workbookCache, because the same instance may run Process calls concurrently; every
    /// read and write of the cache goes through this lock.
    /// </summary>
    private readonly object cacheSync = new();
    /// <summary>
    /// Keyed by the SHA-256 hex fingerprint from WorkbookFingerprint, so two inputs with identical
    /// path, name, sheets, rows and cells reuse one parse result.
    /// </summary>
    private readonly Dictionary<string, UniversalBoqParseResult> workbookCache = new(StringComparer.Ordinal);
    private readonly IUniversalBoqParser parser;
    private readonly IGeneralMepDisciplineDetector detector;
    private readonly IMepPricedObjectExtractor pricedObjectExtractor;
    private readonly IMepFamilyClassifier familyClassifier;
    private readonly IMepCanonicalItemEngine canonicalEngine;
    /// <summary>
    /// Every dependency is optional; a null argument is replaced by the default implementation, so
    /// tests can inject only the pieces they need.
    /// </summary>
    public MepStagedMepProcessor(
        IUniversalBoqParser? parser = null,
        IGeneralMepDisciplineDetector? detector = null,
        IMepPricedObjectExtractor? pricedObjectExtractor = null,
        IMepFamilyClassifier? familyClassifier = null,
        IMepCanonicalItemEngine? canonicalEngine = null)
    {
        this.parser = parser ?? new UniversalBoqParser();
        this.detector = detector ?? new GeneralMepDisciplineDetector();
        this.pricedObjectExtractor = pricedObjectExtractor ?? new MepPricedObjectExtractor();
        this.familyClassifier = familyClassifier ?? new MepHierarchicalFamilyEngine();
        this.canonicalEngine = canonicalEngine ?? new MepCanonicalItemEngine();
    }
    /// <summary>Interprets already-loaded owner-confirmed source items without changing their order or file evidence.</summary>
    public MepExtractedProcessingResult ProcessExtracted(
        IEnumerable<MepExtractedItemInput> inputs)
    {
        // Materialises the sequence once so its length can size sourceOrder and it is not
        // enumerated twice.
        ArgumentNullException.ThrowIfNull(inputs);
        var extracted=inputs.ToArray();
        var sourceOrder=new List<MepInterpretedSourceItem>(extracted.Length);
        foreach(var source in extracted)
        {
            // Inputs are validated inside the loop, so an invalid item throws after earlier items
            // were interpreted, but no partial result is returned.
            ArgumentNullException.ThrowIfNull(source,"input");
            ArgumentNullException.ThrowIfNull(source.Item,"input.Item");
            if(source.OriginalProjectRoot.Length==0) throw new ArgumentException("OriginalProjectRoot is required.",nameof(inputs));
            if(source.RelativePath.Length==0) throw new ArgumentException("RelativePath is required.",nameof(inputs));
            var item=source.Item;
            // Item-level detection sees the folder, file name, workbook, sheet, the non-empty
            // division/section/subsection labels, the row text with unit, and the general
            // description only when it has non-whitespace text.
            var baseDetection=detector.Detect(new MepDisciplineDetectionContext(
                DisciplineDetectionLevel.Item,
                Path.GetDirectoryName(source.RelativePath) ?? string.Empty,
                Path.GetFileName(source.RelativePath), item.Workbook,
                new[]{item.Sheet},
                null,
                new[]{source.SourceDivision,item.ParentSection,item.ParentSubsection}.Where(value=>value.Length>0).ToArray(),
                [new MepDisciplineItemEvidence(item.RawDescription,item.Unit)],
                string.IsNullOrWhiteSpace(source.GeneralDescription)?Array.Empty<string>():new[]{source.GeneralDescription}));
            var baseItem=item with
            {
                DetectedDiscipline=baseDetection.DetectedDiscipline,
                DisciplineConfidence=baseDetection.DisciplineConfidence,
                DisciplineReason=baseDetection.DisciplineReason,
                DetectionSignals=baseDetection.DetectionSignals
            };
            // This first analysis only feeds the firewall; the priced object is analysed again
            // below, once the final discipline is known.
            var baseObject=pricedObjectExtractor.Analyze(baseItem);
            // Central final decision. An exact extracted BOQ discipline remains
            // authoritative, owner confirmation can authorize a high-risk row,
            // and reviewed inference is only used after no hard rule fires.
            var resolution=ItemDisciplineFirewall.Resolve(source,baseItem,baseObject);
            // Maps the firewall's domain discipline onto the detector enum; Other becomes NonMep,
            // and any value not listed becomes Uncertain.
            var detected=resolution.FinalDiscipline switch
            {
                Domain.MepDiscipline.Mechanical=>GeneralMepDiscipline.Mechanical,
                Domain.MepDiscipline.Electrical=>GeneralMepDiscipline.Electrical,
                Domain.MepDiscipline.Other=>GeneralMepDiscipline.NonMep,
                _=>GeneralMepDiscipline.Uncertain
            };
            // Built from the original item rather than baseItem, so only the firewall's confidence
            // and evidence survive, while the detector's signals are carried over.
            var item2=item with
            {
                DetectedDiscipline=detected,
                DisciplineConfidence=resolution.DisciplineConfidence,
                DisciplineReason=resolution.DisciplineEvidence,
                DetectionSignals=baseDetection.DetectionSignals
            };
            // Re-analysed because extraction reads the discipline fields just replaced on item2.
            var pricedObject=pricedObjectExtractor.Analyze(item2);
            // A non-empty source work stage replaces whatever stage the extractor inferred; an
            // empty one leaves the extracted value.
            if(source.WorkStage.Length>0) pricedObject=pricedObject with
            {
                TechnicalAttributes=pricedObject.TechnicalAttributes with{WorkStage=source.WorkStage}
            };
            var family=familyClassifier.Classify(new MepFamilyClassificationInput(item2,pricedObject));
            // Inferred high-risk decisions may choose a plausible family from
            // language alone. The pricing firewall overrides only that reviewed
            // discipline-inference case to Unclassified so a trusted family
            // object/alias cannot silently reclassify a rail or luminaire as
            // pipe fittings or a finishing fixture. Owner-confirmed and directly
            // source-backed family evidence remain authoritative.
            var forceUnclassified=resolution.DisciplineFamily=="Unclassified Items"
                || (resolution.IsResolved && !family.IsValid
                && family.Family is ""or"Unknown"
                && string.IsNullOrWhiteSpace(pricedObject.PrimaryObject)
                && source.IsConfirmedMepScope && detected==source.ConfirmedScopeDiscipline
                && ItemDisciplineFirewall.IsAuthoritativeMepScopeEvidence(source.ScopeEvidence));
            if(forceUnclassified)
            {
                // Resets the hierarchy to the detected discipline under "Unclassified Items" with
                // low confidence, so the row is reported for engineer review instead of being
                // priced under a guessed family.
                family=family with{
                    Hierarchy=new MepFamilyHierarchy(detected,"","Unclassified Items","",""),
                    IsValid=false,FamilyConfidence=MepFamilyConfidence.Low,
                    PrimaryObject="",FamilyReason="Source confirms the pricing discipline. An engineer must identify the product family.",
                    ValidationIssues=["Source confirms the pricing discipline. An engineer must identify the product family."]};
                // Clearing the object and zeroing its confidence keeps the cleared family and the
                // priced object consistent downstream.
                pricedObject=pricedObject with{PrimaryObject="",Confidence=0};
            }
            // Optional local review evidence. It never changes source order,
            // raw description or source filename, but when legacy online/local
            // review has classified this exact sheet/description it prevents the
            // deterministic command from creating a second "Unclassified Items"
            // finding. It still requires the same sheet/description and valid
            // canonical data; Other-scope rows remain excluded downstream.
            var semanticEvidence=source.SemanticEvidence;
            // Evidence applies only when it matches this row's description, unit, general
            // description and semantic section, and describes a priced item rather than another
            // row kind.
            if(semanticEvidence?.Matches(item.RawDescription,item.Unit,source.GeneralDescription,source.SemanticSection)==true
               && semanticEvidence.Result.RowKind=="PricedItem")
            {
                // An engineer-approved discipline takes precedence, so legacy evidence is ignored
                // entirely for such rows.
                if(!source.EngineerApprovedDiscipline.HasValue)
                {
                    // Appends rather than replaces: supply scope "Supply" with commercial scope
                    // "Install" becomes "Supply | Install".
                    if(semanticEvidence.Result.CommercialScope!="Unknown")
                        pricedObject=pricedObject with{
                            TechnicalAttributes=pricedObject.TechnicalAttributes with{
                                SupplyScope=pricedObject.TechnicalAttributes.SupplyScope+" | "+semanticEvidence.Result.CommercialScope}};
                    // Legacy evidence is an advisory fallback, not a blind
                    // command to override the family firewall. Apply its
                    // classification only when the evidence has the same
                    // discipline and the family/object name itself resolves to
                    // that same MEP discipline. A different or cross-trade value
                    // leaves the item safely unclassified for engineer review.
                    if(!forceUnclassified && !family.IsValid && semanticEvidence.Result.Discipline==detected.ToString())
                    {
                        // Checks that the evidence family name maps to the same discipline string
                        // that the evidence reports.
                        var expected=MepPrimaryObjectDiscipline.Resolve(semanticEvidence.Result.Family);
                        if(expected.ToString()==semanticEvidence.Result.Discipline)
                        {
                            // Retries classification with the evidence family as the primary
                            // object at confidence 0.9, and keeps it only if the classifier
                            // accepts it as valid.
                            var trustedObject=pricedObject with{PrimaryObject=semanticEvidence.Result.Family,Confidence=0.9};
                            var trustedFamily=familyClassifier.Classify(new MepFamilyClassificationInput(item2,trustedObject));
                            if(trustedFamily.IsValid)
                            {
                                pricedObject=trustedObject;
                                family=trustedFamily;
                            }
                        }
                    }
                }
            }
            // Carries the source's confirmed scope, scope evidence, general description and
            // pricing specification through to canonicalisation.
            var canonicalInput=new MepCanonicalizationInput(
                source.OriginalProjectRoot,source.RelativePath,source.Building,source.SourceFormat,
                source.IsStructuredSource,item2,pricedObject,family,
                source.ConfirmedScopeDiscipline,source.IsConfirmedMepScope,
                source.ScopeEvidence,source.GeneralDescription,source.PricingSpecification);
            // Each interpreted item keeps its per-item fingerprint, so callers can trace
            // consolidated results back to the source row.
            sourceOrder.Add(new MepInterpretedSourceItem(
                source,item2,pricedObject,family,canonicalInput,canonicalEngine.SourceFingerprint(canonicalInput)));
        }
        // Consolidation runs once over all items, after the loop, while sourceOrder keeps the
        // input order unchanged.
        return new MepExtractedProcessingResult(
            sourceOrder,canonicalEngine.Consolidate(sourceOrder.Select(value=>value.CanonicalInput)));
    }
    /// <summary>
    /// Cached parses survive across Process calls until this is called.
    /// </summary>
    public void ClearCache() { lock(cacheSync) workbookCache.Clear(); }
    public MepStagedProcessingResult Process(IEnumerable<MepStagedWorkbookInput> inputs, MepStagedProcessingOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Validates every input before any stage runs, so a bad input throws before any timing,
        // parsing or caching happens.
        var list=inputs.ToArray(); Validate(list);
        var effective=options ?? MepStagedProcessingOptions.Default;
        // Zero or a negative value would make Representative return no rows or fail to pick
        // meaningful positions, so it is rejected up front.
        if(effective.RepresentativeRowsPerSheet<1) throw new ArgumentOutOfRangeException(nameof(options),"RepresentativeRowsPerSheet must be positive.");
        var sw=Stopwatch.StartNew();
        // ToArray forces the lazy Select before the stopwatch stops, so the elapsed time covers
        // the real scanning work.
        var stage1=list.Select(ScanCheap).ToArray(); sw.Stop();
        var sw2=Stopwatch.StartNew();
        // SampleRows is an iterator; ToArray runs it inside the stage-two timing window.
        var stage2=list.SelectMany(input=>SampleRows(input,effective.RepresentativeRowsPerSheet)).ToArray(); sw2.Stop();
        var sw3=Stopwatch.StartNew();
        var parsed=new List<(MepStagedWorkbookInput Input,UniversalBoqParseResult Result)>();
        int hits=0,misses=0,skipped=0;
        foreach(var input in list)
        {
            // Both PDFs and non-structured inputs skip full parsing, but only PDFs are counted in
            // skipped.
            if(input.SourceFormat == MepSourceFormat.Pdf || !input.IsStructuredSource)
            {
                // PDFs remain discovered/advisory; never substitute fake full parsing.
                if(input.SourceFormat == MepSourceFormat.Pdf) skipped++; continue;
            }
            var key=WorkbookFingerprint(input); UniversalBoqParseResult result;
            // With caching disabled, every workbook is parsed and counted as a miss, and nothing
            // is stored.
            if(effective.EnableWorkbookCache && TryGetCached(key,out result)) hits++;
            else { result=parser.Parse(input.Workbook); misses++; if(effective.EnableWorkbookCache) PutCached(key,result); }
            parsed.Add((input,result));
        }
        sw3.Stop();
        var sw4=Stopwatch.StartNew();
        var canonical=new List<MepCanonicalizationInput>();
        foreach(var (input,result) in parsed)
        {
            foreach(var parsedItem in result.Items)
            {
                // Full pricing extraction only now, never for every workbook-only row.
                var pricedObject=pricedObjectExtractor.Analyze(parsedItem);
                // Central final decision. An exact extracted BOQ discipline remains
                // authoritative, owner confirmation can authorize a high-risk row,
                // and reviewed inference is only used after no hard rule fires.
                var resolution=ItemDisciplineFirewall.Resolve(new MepExtractedItemInput(
                    input.OriginalProjectRoot,input.RelativePath,input.Building,input.SourceFormat,
                    input.IsStructuredSource,parsedItem),parsedItem,pricedObject);
                // Rows the firewall confirms as non-MEP are dropped before classification and
                // never reach consolidation.
                if(resolution.Relevance==MepRelevance.ConfirmedNonMep) continue;
                // Unlike ProcessExtracted, Other falls through to Uncertain here, since confirmed
                // non-MEP rows have already been removed.
                var item=parsedItem with
                {
                    DetectedDiscipline=resolution.FinalDiscipline switch
                    {
                        Domain.MepDiscipline.Mechanical=>GeneralMepDiscipline.Mechanical,
                        Domain.MepDiscipline.Electrical=>GeneralMepDiscipline.Electrical,
                        _=>GeneralMepDiscipline.Uncertain
                    },
                    DisciplineConfidence=resolution.DisciplineConfidence,
                    DisciplineReason=resolution.DisciplineEvidence
                };
                var family=familyClassifier.Classify(new MepFamilyClassificationInput(item,pricedObject));
                // Confirmed scope is passed as Uncertain/false with empty evidence, description
                // and specification, because raw workbooks carry no owner confirmation.
                canonical.Add(new MepCanonicalizationInput(
                    input.OriginalProjectRoot,input.RelativePath,input.Building,input.SourceFormat,
                    input.IsStructuredSource,item,pricedObject,family,
                    GeneralMepDiscipline.Uncertain,false,"","",""));
            }
        }
        var report=canonicalEngine.Consolidate(canonical);
        sw4.Stop();
        // Rows examined sum the stage-one header rows, the stage-two sampled rows, and every row
        // of the visible sheets in parsed workbooks, cache hits included.
        var metrics = new MepStagedProcessingMetrics(
            list.Length,misses,list.Sum(input=>input.Workbook.Sheets.Count(sheet=>sheet.IsVisible)),
            stage1.Sum(scan=>scan.HeaderRowsExamined)+stage2.Sum(sample=>sample.RowsSampled)+parsed.Sum(entry=>entry.Input.Workbook.Sheets.Where(sheet=>sheet.IsVisible).Sum(sheet=>sheet.Rows.Count)),
            canonical.Count,hits,misses,skipped,sw.Elapsed,sw2.Elapsed,sw3.Elapsed,sw4.Elapsed);
        return new MepStagedProcessingResult(stage1,stage2,report,metrics);
    }
    private MepStageOneScan ScanCheap(MepStagedWorkbookInput input)
    {
        // Hidden sheets are ignored in every stage.
        var sheets=input.Workbook.Sheets.Where(sheet=>sheet.IsVisible).ToArray();
        // First twentyfive logical rows only. Never call the universal parser here.
        var rows=sheets.SelectMany(sheet=>sheet.Rows.OrderBy(row=>row.Row).Take(25)).ToArray();
        // Takes every cell value from the first 25 rows, not just a single header row, so a header
        // further down still counts.
        var headers=rows.SelectMany(row=>row.Cells.Values).Select(cell=>cell.Value).ToArray();
        var hasHeader=HasBoqHeader(headers);
        var result=detector.Detect(new MepDisciplineDetectionContext(
            DisciplineDetectionLevel.Workbook,Path.GetDirectoryName(input.RelativePath)??string.Empty,
            Path.GetFileName(input.RelativePath),input.Workbook.Workbook,sheets.Select(sheet=>sheet.Name).ToArray(),headers,null,null,null));
        // Reports the number of rows actually read, at most 25 per visible sheet.
        return new MepStageOneScan(input.RelativePath,hasHeader,result.DetectedDiscipline,rows.Length,sheets.Length);
    }
    private IEnumerable<MepStageTwoSample> SampleRows(MepStagedWorkbookInput input,int maximumRows)
    {
        foreach(var sheet in input.Workbook.Sheets.Where(sheet=>sheet.IsVisible))
        {
            // Rows whose cells are all empty are removed before sampling, so blank rows never
            // become representative.
            var logicalRows=Representative(sheet.Rows.OrderBy(row=>row.Row).Where(row=>row.Cells.Values.Any(cell=>cell.Value.Length>0)).ToArray(),maximumRows);
            // Each row becomes one space-joined string, passed to the detector as item evidence
            // with an empty unit.
            var values=logicalRows.Select(row=>string.Join(' ',row.Cells.Values.Select(cell=>cell.Value))).ToArray();
            var detection=detector.Detect(new MepDisciplineDetectionContext(
                DisciplineDetectionLevel.Sheet,Path.GetDirectoryName(input.RelativePath)??string.Empty,
                Path.GetFileName(input.RelativePath),input.Workbook.Workbook,new[]{sheet.Name},null,null,
                values.Select(value=>new MepDisciplineItemEvidence(value,"")).ToArray(),null));
            yield return new MepStageTwoSample(input.RelativePath,sheet.Name,logicalRows.Length,detection.DetectedDiscipline);
        }
    }
    private static UniversalBoqRow[] Representative(UniversalBoqRow[] rows,int maximum)
        => rows.Length<=maximum?rows:new[]{0,rows.Length/2,rows.Length-1}.Take(maximum).Distinct().Select(position=>rows[position]).ToArray();
    /// <summary>
    /// The null-forgiving operator covers the miss case, where the caller counts a miss and
    /// overwrites result.
    /// </summary>
    private bool TryGetCached(string key,out UniversalBoqParseResult result){lock(cacheSync) return workbookCache.TryGetValue(key,out result!);}
    private void PutCached(string key,UniversalBoqParseResult result){lock(cacheSync) workbookCache[key]=result;}
    /// <summary>
    /// Needs all three of description, unit and quantity, each as an English term or one of the
    /// Arabic alternatives listed; for example "Item Description Unit Qty" passes, while
    /// "Description Qty" does not.
    /// </summary>
    private static bool HasBoqHeader(IEnumerable<string> values)
    {
        // Lowercasing first makes the ordinal substring checks case-insensitive for the English
        // terms; because they match substrings, "units" or "quantities" also count.
        var text=string.Join(' ',values).ToLowerInvariant();
        var hasDescription=text.Contains("description",StringComparison.Ordinal)||text.Contains("وصف",StringComparison.Ordinal);
        var hasUnit=text.Contains("unit",StringComparison.Ordinal)||text.Contains("وحد",StringComparison.Ordinal);
        var hasQuantity=text.Contains("quantity",StringComparison.Ordinal)||text.Contains("qty",StringComparison.Ordinal)||text.Contains("كمي",StringComparison.Ordinal);
        return hasDescription&&hasUnit&&hasQuantity;
    }
    private static string WorkbookFingerprint(MepStagedWorkbookInput input)
    {
        // The unit-separator character between fields makes it harder for adjacent values to run
        // together into the same text.
        var builder=new StringBuilder(input.Workbook.SourcePath).Append('\u001F').Append(input.Workbook.Workbook);
        // Sheets, rows and cells are sorted before hashing, so the fingerprint does not depend on
        // enumeration order.
        foreach(var sheet in input.Workbook.Sheets.OrderBy(sheet=>sheet.Name,StringComparer.Ordinal))
        {
            builder.Append('\u001F').Append(sheet.Name).Append('\u001F').Append(sheet.IsVisible);
            foreach(var row in sheet.Rows.OrderBy(row=>row.Row))
            {
                builder.Append('\u001F').Append(row.Row).Append(':').Append(row.IsHidden);
                // Indent, hidden flags and comments are part of the key, so changing any of them
                // forces a fresh parse.
                foreach(var cell in row.Cells.OrderBy(pair=>pair.Key))
                    builder.Append('\u001F').Append(cell.Key).Append('=')
                        .Append(cell.Value.Value).Append(':')
                        .Append(cell.Value.Indent).Append(':').Append(cell.Value.IsHidden).Append(':')
                        .Append(cell.Value.Comment);
            }
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
    /// <summary>
    /// Checks null inputs, null workbooks and empty root or relative path, and throws on the first
    /// failure.
    /// </summary>
    private static void Validate(IEnumerable<MepStagedWorkbookInput> inputs)
    {
        foreach(var input in inputs)
        {
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(input.Workbook);
            if(input.OriginalProjectRoot.Length==0) throw new ArgumentException("OriginalProjectRoot is required.");
            if(input.RelativePath.Length==0) throw new ArgumentException("RelativePath is required.");
        }
    }
}
