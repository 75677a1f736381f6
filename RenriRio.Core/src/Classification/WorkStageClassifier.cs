/*
 * Decides the work stage of a BOQ row from its own fields and its surroundings. Classify tries, in
 * order, an explicit stage field, the sheet name, an inherited stage, the parent section text, the
 * item's primary subject, and finally a single-stage engineering family. It returns the first of
 * these that yields a stage. Each text source goes through FromText, which reads stage,
 * commissioning and equipment cues; fixture and containment cues are read only in item mode.
 */
namespace RenriRio.Core.Classification;

/// <summary>Work stages are orthogonal: a BOQ group/equipment/testing item must not become installation labour.</summary>
public sealed record WorkStageClassification(Core.Domain.WorkStage Stage, bool IsAuthoritative, string Reason);

public static class WorkStageClassifier
{
    /// <summary>
    /// The explicit field, the sheet name and the parent text are read in heading mode, so any
    /// stage they yield is authoritative; stages taken from the item itself are not.
    /// </summary>
    public static WorkStageClassification Classify(string explicitValue, string sheetName, string parentSection, string parentDescription, string description, Core.Domain.WorkStage inherited)
    {
        var explicitStage = FromText(explicitValue, true); if (explicitStage.Stage is not Core.Domain.WorkStage.Unclassified) return explicitStage with { Reason = "explicit BOQ stage field" };
        var sheet = FromText(sheetName, true); if (sheet.Stage is not Core.Domain.WorkStage.Unclassified) return sheet with { Reason = "sheet/tab identity" };
        // Commercial/structural stages are authoritative once defined. An engineering
        // material/family stage is only a permanent default and must not override explicit intent.
        if (inherited is not Core.Domain.WorkStage.Unclassified) return new(inherited, true, "authoritative parent stage");
        // Section and description are joined with a space, so a stage cue in either one counts.
        var scopedParent = FromText(parentSection + " " + parentDescription, true); if (scopedParent.Stage is not Core.Domain.WorkStage.Unclassified) return scopedParent with { Reason = "parent section" };
        // Only the description's primary subject is read, in item mode, so fixture and containment
        // words count here.
        var subject = FromText(Core.Analysis.Dynamic.DynamicFamilyCatalog.PrimarySubject(description), false);
        if (subject.Stage is Core.Domain.WorkStage.Unclassified)
        {
            var family = Core.Analysis.Dynamic.DynamicFamilyCatalog.Default.Recognize(description, parentSection, Core.Domain.MepDiscipline.Unknown, "");
            // The family default is used only when the family lists exactly one stage whose name
            // parses as a WorkStage. It is returned with the flag false.
            if (family?.WorkStages.Length == 1 && Enum.TryParse<Core.Domain.WorkStage>(family.WorkStages[0], out var defaultStage))
                return new(defaultStage, false, "engineering family installation stage; explicit project stage takes precedence");
        }
        if (subject.Stage is not Core.Domain.WorkStage.Unclassified) return subject with { Reason = "engineering item classification" };
        // At this point subject is Unclassified with the reason "stage cannot be determined
        // safely".
        return subject;
    }

    public static WorkStageClassification FromHeading(string heading) => FromText(heading, true);

    /// <summary>
    /// Stage words beat commissioning, commissioning beats equipment, equipment beats fixtures, and
    /// fixtures beat containment. For example, "commissioning of chiller" gives
    /// TestingCommissioning. In item mode, "wash basin with concealed pipe" gives SecondFix, but in
    /// heading mode it stays Unclassified. The heading argument becomes the result's authority
    /// flag.
    /// </summary>
    private static WorkStageClassification FromText(string value, bool heading)
    {
        var text = TextNormalizer.Normalize(value);
        if (string.IsNullOrWhiteSpace(text)) return new(Core.Domain.WorkStage.Unclassified, false, "no stage evidence");
        var first = Has(text, "first fix", "1st fix", "rough in", "rough-in", "concealed works", "المرحلة الاولى", "المرحلة الأولى", "التأسيس", "اعمال التأسيس", "أعمال التأسيس");
        var second = Has(text, "second fix", "2nd fix", "المرحلة الثانية", "التشطيبات النهائية");
        var final = Has(text, "final fix", "final installation", "المرحلة النهائية");
        // If more than one of first, second and final fix appears, as in "first fix and second
        // fix", the result is Mixed instead of one forced stage.
        if (Has(text, "all stages", "all installation stages", "جميع المراحل", "كل المراحل") || (first?1:0)+(second?1:0)+(final?1:0) > 1)
            return new(Core.Domain.WorkStage.Mixed, heading, "multiple/all installation stages; no single stage forced");
        if (first) return new(Core.Domain.WorkStage.FirstFix, heading, "first-fix evidence");
        if (second) return new(Core.Domain.WorkStage.SecondFix, heading, "second-fix evidence");
        if (final) return new(Core.Domain.WorkStage.FinalFix, heading, "final-fix evidence");
        if (Has(text, "testing and commissioning", "testing & commissioning", "commissioning", "balancing", "startup", "start up", "functional testing", "اختبارات وتشغيل", "الاختبارات والتشغيل"))
            return new(Core.Domain.WorkStage.TestingCommissioning, heading, "testing/commissioning evidence");
        if (Has(text, "air handling unit", "ahu", "fan coil unit", "fcu", "chiller", "pump set", "packaged unit", "distribution board", "mcc panel", "transformer", "generator", "major equipment", "معدات رئيسية"))
            return new(Core.Domain.WorkStage.Equipment, heading, "standalone equipment evidence");
        if (!heading && Has(text, "socket outlet", "light switch", "sanitary fixture", "wash basin", "water closet", "grille", "diffuser", "final accessory", "مفتاح إنارة", "مقبس", "حوض", "مرحاض"))
            return new(Core.Domain.WorkStage.SecondFix, false, "final fixture/accessory evidence");
        if (!heading && Has(text, "conduit", "back box", "concealed pipe", "sleeve", "cable tray", "ductwork", "underground pipe", "rough-in", "ماسورة مدفونة", "علبة تأسيس"))
            return new(Core.Domain.WorkStage.FirstFix, false, "concealed/containment evidence");
        return new(Core.Domain.WorkStage.Unclassified, false, "stage cannot be determined safely");
    }

    private static bool Has(string text, params string[] terms) => terms.Any(term => TextNormalizer.ContainsPhrase(text, term));
}
