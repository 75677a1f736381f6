/*
 * Classifies a bill-of-quantities item as Mechanical or Electrical and decides whether that
 * classification can be accepted or needs engineering review. Classify first asks
 * DisciplineScopeEngine for a decisive or mixed subject verdict and returns it directly. Otherwise
 * it scores each context field against the taxonomy index and adds bonuses from workbook, locked
 * hierarchy, correction memory, the embedded local model and explicit connection phrases. The
 * totals give a confidence and a decision. Several size-capped concurrent caches hold subject
 * results, full results, field scores and best taxonomy entries.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;
using System.Collections.Concurrent;
/// <summary>
/// Instances keep all their caches for their lifetime; once a cache reaches its cap, new results
/// are still computed but no longer stored.
/// </summary>
public sealed class MepDisciplineClassifier{public const string Version="4.2.1-source-context-safe";private readonly EmbeddedLocalMepClassifier _localModel=new();

    /// <summary>
    /// Keyed by normalized text plus field weight, because the same text scores differently in
    /// different fields.
    /// </summary>
    private readonly ConcurrentDictionary<(string Text, double FieldWeight), (double Mechanical,double Electrical,double Raw)> _scoreCache=new();
    /// <summary>
    /// The phrases pass through the same normalizer as descriptions so that the prefix checks in
    /// Classify compare like with like.
    /// </summary>
    private static readonly string[] ExplicitElectricalConnectionScope=new[]{"power cable","power supply cable","motor power cable","power connection","electrical connection","wiring for"}.Select(TextNormalizer.NormalizeForDiscipline).Select(value=>value.Trim()).ToArray();
    public DisciplineClassificationResult Classify(DisciplineItemContext context,IReadOnlyList<DisciplineCorrectionPattern>? corrections=null){
        // Keyed by the raw description, so only results from the subject-verdict branch below are
        // found here.
        if(_subjectCache.TryGetValue(context.Description,out var subjectCached)) return subjectCached;
        var subjectAssessment=DisciplineScopeEngine.Analyze(context.Description);
        // A decisive verdict becomes PrimaryAccepted with confidence 0.96 and score 100; a
        // mixed-only verdict becomes NeedsReview with confidence 0.5.
        if(subjectAssessment.IsDecisive||subjectAssessment.IsMixed){
            var subjectResult=new DisciplineClassificationResult(
                subjectAssessment.PrimaryDiscipline,
                subjectAssessment.PrimaryDiscipline==MepDiscipline.Mechanical?"Mechanical":subjectAssessment.PrimaryDiscipline==MepDiscipline.Electrical?"Electrical":"Mixed",
                subjectAssessment.Family,
                subjectAssessment.IsDecisive ? 0.96d : 0.5d,
                subjectAssessment.IsDecisive ? 100d : 0d,0d,
                subjectAssessment.IsDecisive ? DisciplineClassificationDecision.PrimaryAccepted : DisciplineClassificationDecision.NeedsReview,
                subjectAssessment.IsMixed ? "Independent Mechanical/Electrical subjects require engineering review." : "Commercial subject: " + subjectAssessment.Family + "; equipment references and embedded interfaces do not change parent responsibility.",TextNormalizer.NormalizeForDiscipline(context.Description),Version,
                subjectAssessment.EmbeddedScopes,
                subjectAssessment.RelatedEquipment);
            if(_subjectCache.Count<4096)_subjectCache.TryAdd(context.Description,subjectResult);
            return subjectResult;
        }
        // The key covers every context field and is built only when there are no corrections; with
        // corrections it is empty, which disables both cache lookup and storage, because the same
        // item could classify differently.
        var key=(corrections is null||corrections.Count==0)?string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}",context.RequestedImportDiscipline,context.WorkbookDiscipline,context.AuthoritativeDiscipline,context.DisciplineLocked,TextNormalizer.NormalizeForDiscipline(context.SourceFile),TextNormalizer.NormalizeForDiscipline(context.WorkbookName),TextNormalizer.NormalizeForDiscipline(context.SheetName),TextNormalizer.NormalizeForDiscipline(context.ParentSection),TextNormalizer.NormalizeForDiscipline(context.ParentDescription),TextNormalizer.NormalizeForDiscipline(context.Description),TextNormalizer.NormalizeForDiscipline(context.ItemCode),TextNormalizer.NormalizeForDiscipline(context.Unit),TextNormalizer.NormalizeForDiscipline(string.Join(' ',context.NeighboringItems))):string.Empty;
        if(key.Length>0&&_cache.TryGetValue(key,out var cached)) return cached;
        // Parent joins section and description, and file joins source file and workbook name, so
        // each pair is scored as one field.
        string description=TextNormalizer.NormalizeForDiscipline(context.Description),parent=TextNormalizer.NormalizeForDiscipline(context.ParentSection+" "+context.ParentDescription),sheet=TextNormalizer.NormalizeForDiscipline(context.SheetName),file=TextNormalizer.NormalizeForDiscipline(context.SourceFile+" "+context.WorkbookName),code=TextNormalizer.NormalizeForDiscipline(context.ItemCode),neighbors=TextNormalizer.NormalizeForDiscipline(string.Join(' ',context.NeighboringItems));
        (double Mechanical,double Electrical,double Raw) descriptionScore=Score(description,26),parentScore=Score(parent,18),sheetScore=Score(sheet,10),fileScore=Score(file,4),codeScore=Score(code,5),neighborScore=Score(neighbors,4);double mechanical=descriptionScore.Mechanical+parentScore.Mechanical+sheetScore.Mechanical+fileScore.Mechanical+codeScore.Mechanical+neighborScore.Mechanical,electrical=descriptionScore.Electrical+parentScore.Electrical+sheetScore.Electrical+fileScore.Electrical+codeScore.Electrical+neighborScore.Electrical;
        if(context.WorkbookDiscipline == MepDiscipline.Mechanical) mechanical+=4;if(context.WorkbookDiscipline == MepDiscipline.Electrical) electrical+=4;
        // A locked authoritative hierarchy adds 24, six times the workbook bonus above.
        if(context.DisciplineLocked&&context.AuthoritativeDiscipline==MepDiscipline.Mechanical)mechanical+=24;
        if(context.DisciplineLocked&&context.AuthoritativeDiscipline==MepDiscipline.Electrical)electrical+=24;
        // The last matching pattern wins; it matches when both texts are non-empty and are equal
        // or one contains the other.
        var correction=corrections?.LastOrDefault(value=>{string normalized=TextNormalizer.NormalizeForDiscipline(value.NormalizedPattern);return description.Length>0&&normalized.Length>0&&(description==normalized||description.Contains(normalized,StringComparison.Ordinal)||normalized.Contains(description,StringComparison.Ordinal));});
        var evidenceWinner=descriptionScore.Mechanical>descriptionScore.Electrical?MepDiscipline.Mechanical:descriptionScore.Electrical>descriptionScore.Mechanical?MepDiscipline.Electrical:MepDiscipline.Unknown;
        // A correction is ignored when the description evidence disagrees with it by a gap of 18
        // or more.
        bool correctionApplies=correction is not null&&(Math.Abs(descriptionScore.Mechanical-descriptionScore.Electrical)<18||evidenceWinner==correction.Discipline);
        if(correctionApplies){if(correction!.Discipline==MepDiscipline.Mechanical)mechanical+=44;if(correction.Discipline==MepDiscipline.Electrical)electrical+=44;}
        bool localMatches=Math.Abs(descriptionScore.Mechanical-descriptionScore.Electrical)<18;
        // The model runs only for close calls, on the raw rather than normalized text; otherwise a
        // zero-probability prediction adds nothing on the next line.
        var local=localMatches?_localModel.Predict($"{context.ParentSection} {context.ParentDescription} {context.Description} {context.ItemCode}"):new LocalMepPrediction(MepDiscipline.Unknown,0,0,0,"mep-linear-bilingual-2026.08-v2");
        mechanical+=local.MechanicalProbability*16;electrical+=local.ElectricalProbability*16;
        bool explicitRecheck=Math.Abs(descriptionScore.Mechanical-descriptionScore.Electrical)>=18;
        var explicitWinner=descriptionScore.Mechanical>descriptionScore.Electrical?MepDiscipline.Mechanical:descriptionScore.Electrical>descriptionScore.Mechanical?MepDiscipline.Electrical:MepDiscipline.Unknown;
        // Text starting with an electrical-connection phrase such as "power cable" forces
        // Electrical even when the description evidence favoured Mechanical.
        if(ExplicitElectricalConnectionScope.Any(term=>DisciplineScopeEngine.SubjectText(description).StartsWith(term+" ",StringComparison.Ordinal)||DisciplineScopeEngine.SubjectText(description)==term))
        {electrical+=70;explicitRecheck=true;explicitWinner=MepDiscipline.Electrical;}
        // The winner's total is raised to at least the loser's total plus 34; for example
        // Mechanical 50 against Electrical 80 becomes max(84, 114) = 114.
        if(explicitRecheck)
        {if(explicitWinner==MepDiscipline.Mechanical)mechanical=Math.Max(mechanical+34,electrical+34);else if(explicitWinner==MepDiscipline.Electrical)electrical=Math.Max(electrical+34,mechanical+34);}
        // True when the explicit winner contradicts a Mechanical or Electrical import request or
        // workbook discipline; it only adds a reason below.
        var imported=explicitWinner is MepDiscipline.Mechanical or MepDiscipline.Electrical&&(context.RequestedImportDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical&&context.RequestedImportDiscipline!=explicitWinner||context.WorkbookDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical&&context.WorkbookDiscipline!=explicitWinner);
        // Equal totals, including both zero, give Unknown.
        var discipline=mechanical>electrical?MepDiscipline.Mechanical:electrical>mechanical?MepDiscipline.Electrical:MepDiscipline.Unknown;
        double winning=Math.Max(mechanical,electrical),losing=Math.Min(mechanical,electrical);
        // File-name evidence is left out of this sum.
        double evidence=descriptionScore.Raw+parentScore.Raw+sheetScore.Raw+codeScore.Raw+neighborScore.Raw;
        // Confidence grows with the margin: 60 against 20 gives 0.5 + 0.5 × 40/80 = 0.75. Weak
        // evidence under 8 caps it at 0.49, below every acceptance threshold.
        double confidence=winning<=0?0:.5+.5*((winning-losing)/Math.Max(1,winning+losing));if(evidence<8)confidence=Math.Min(confidence,.49);
        // These floors come after the weak-evidence cap, so an explicit recheck or applied
        // correction overrides it.
        if(explicitRecheck)confidence=Math.Max(confidence,.96);
        if(correctionApplies)confidence=Math.Max(confidence,.94);
        confidence=Math.Clamp(confidence,0,.999);
        var entry=BestEntry(discipline,description,parent,sheet);
        // Support from the description, parent or sheet only; workbook, file, code, neighbour and
        // model points do not count.
        bool primaryOrSecondary=correctionApplies||discipline!=MepDiscipline.Unknown&&((discipline==MepDiscipline.Mechanical&&descriptionScore.Mechanical+parentScore.Mechanical+sheetScore.Mechanical>0)||(discipline==MepDiscipline.Electrical&&descriptionScore.Electrical+parentScore.Electrical+sheetScore.Electrical>0));
        bool workbookAgrees=correctionApplies||discipline==context.WorkbookDiscipline||context.DisciplineLocked&&discipline==context.AuthoritativeDiscipline;
        // Confidence of 0.90 or more is accepted outright; 0.75 or more needs both supporting
        // flags; 0.5 or more with support and model agreement gives SecondaryValidation.
        var decision=confidence>=.90?DisciplineClassificationDecision.PrimaryAccepted:confidence>=.75&&primaryOrSecondary&&workbookAgrees?DisciplineClassificationDecision.PrimaryAccepted:confidence>=.5&&primaryOrSecondary&&discipline==local.Discipline?DisciplineClassificationDecision.SecondaryValidation:DisciplineClassificationDecision.NeedsReview;
        // SecondaryValidation is folded into NeedsReview, so only PrimaryAccepted or NeedsReview
        // leave this path.
        if(decision==DisciplineClassificationDecision.SecondaryValidation)decision=DisciplineClassificationDecision.NeedsReview;
        if(discipline==MepDiscipline.Unknown)decision=DisciplineClassificationDecision.NeedsReview;
        // Reasons are joined with " + " into the result's reason text in the order added.
        var reasons=new List<string>(); if(entry is not null) reasons.Add("engineering taxonomy: "+entry.Subdiscipline+" / "+entry.Family); if(parentScore.Raw>0)reasons.Add("parent section '"+context.ParentSection+"'");if(sheetScore.Raw>0)reasons.Add("sheet '"+context.SheetName+"'");if(context.DisciplineLocked&&(context.AuthoritativeDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)) reasons.Add("authoritative "+context.AuthoritativeDiscipline+" hierarchy");if(context.RequestedImportDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical) reasons.Add("requested "+context.RequestedImportDiscipline+" destination (not classification evidence)");if(imported) reasons.Add("item-level contradiction override");
        if(correctionApplies) reasons.Add("local engineer correction memory");
        if(localMatches) reasons.Add("offline model mep-linear-bilingual-2026.08-v2");else reasons.Add("deterministic item evidence; local statistical validation not required");
        var result=new DisciplineClassificationResult(discipline,entry?.Subdiscipline??string.Empty,entry?.Family??string.Empty,confidence,winning,local.Confidence,decision,string.Join(" + ",reasons),description,Version,null,"");
        // Results reached with corrections are never stored, since their key is empty.
        if(key.Length>0&&_cache.Count<50000)_cache.TryAdd(key,result);
        return result;
    }

    private readonly ConcurrentDictionary<string, DisciplineClassificationResult> _cache=new(StringComparer.Ordinal);
    
    private readonly ConcurrentDictionary<string, DisciplineClassificationResult> _subjectCache=new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(MepDiscipline Discipline,string Description,string Parent,string Sheet),DisciplineTaxonomyEntry?> _entryCache=new();
    /// <summary>
    /// Returns false with a message when the result cannot auto-commit or its discipline differs
    /// from the destination; on success the reason is the classification's own reason.
    /// </summary>
    public bool ValidateDestination(DisciplineClassificationResult result,MepDiscipline destination,out string reason){if(!result.CanAutoCommit){reason=$"Classification is not safe for automatic commit ({result.Decision}, {result.Confidence:P0}).";return false;}if(result.Discipline!=destination){reason=$"Strong {result.Discipline} classification rejects destination {destination}.";return false;}reason=result.Reason;return true;}
    /// <summary>
    /// Caches ScoreContent per text and field weight, with at most about 4096 stored entries.
    /// </summary>
    private (double Mechanical,double Electrical,double Raw) Score(string text,double fieldWeight){var key=(text,fieldWeight);if(_scoreCache.TryGetValue(key,out var cached))return cached;var scores=ScoreContent(text,fieldWeight);if(_scoreCache.Count<4096)_scoreCache.TryAdd(key,scores);return scores;}
    /// <summary>
    /// Entries whose exclusion phrase appears are skipped; each other entry adds hits × entry
    /// weight × field weight, so 2 hits at weight 1.5 in the description add 78. Entries that are
    /// not Mechanical all add to the electrical total. Raw is the sum of both.
    /// </summary>
    private static (double Mechanical,double Electrical,double Raw) ScoreContent(string text,double fieldWeight){if(text.Length==0)return default;double mechanical=0,electrical=0;foreach(var indexed in MepDisciplineTaxonomyIndex.Entries){if(indexed.Exclusions.Any(term=>MepDisciplineTaxonomyIndex.ContainsPhrase(text,term)))continue;int hits=MepDisciplineTaxonomyIndex.CountPhraseHits(text,indexed.Terms);if(hits==0)continue;double value=hits*indexed.Entry.Weight*fieldWeight;if(indexed.Entry.Discipline==MepDiscipline.Mechanical)mechanical+=value;else electrical+=value;}return (mechanical,electrical,mechanical+electrical);}

    /// <summary>
    /// Null results are cached too, so a missing entry is not searched again for the same key.
    /// </summary>
    private DisciplineTaxonomyEntry? BestEntry(MepDiscipline discipline,string description,string parent,string sheet){var key=(discipline,description,parent,sheet);if(_entryCache.TryGetValue(key,out var cached))return cached;var entry=FindBestEntry(discipline,description,parent,sheet);if(_entryCache.Count<4096)_entryCache.TryAdd(key,entry);return entry;}

    /// <summary>
    /// Counts phrase hits for entries of the given discipline across description, parent and sheet,
    /// ignoring exclusions, and ranks by hits × weight, breaking ties by the entry's longest term;
    /// returns null when nothing matches.
    /// </summary>
    private static DisciplineTaxonomyEntry? FindBestEntry(MepDiscipline discipline,params string[] texts)=>MepDisciplineTaxonomyIndex.Entries
        .Where(indexed=>indexed.Entry.Discipline==discipline)
        .Select(indexed=>(Entry:indexed.Entry,Raw:texts.Sum(text=>MepDisciplineTaxonomyIndex.CountPhraseHits(text,indexed.Terms))))
        .Where(value=>value.Raw>0)
        .OrderByDescending(value=>value.Raw*value.Entry.Weight).ThenByDescending(value=>value.Entry.Terms.Max(term=>term.Length)).Select(value=>value.Entry)
        .FirstOrDefault();
}
/// <summary>
/// Weight multiplies both taxonomy scoring and best-entry ranking; Exclusions defaults to null when
/// omitted.
/// </summary>
public sealed record DisciplineTaxonomyEntry(MepDiscipline Discipline,string Subdiscipline,string Family,double Weight,string[] Terms,string[]? Exclusions=null);
