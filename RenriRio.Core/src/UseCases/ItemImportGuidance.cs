/*
 * Works out a bill-of-quantities item's finish scope by matching English and Arabic phrases in its
 * normalized text, and builds a two-language advisory summary. Summary shows the item's detected
 * scope next to the project's selected scope and the display name of the country resolved from the
 * QS profile.
 */
using System.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Presentation and verification guidance; never inferred as a finish specification.</summary>
public static class ItemImportGuidance
{
    public static FinishScopeApplicability FinishScope(BoqItem item)
    {
        // The three fields are joined with spaces and normalized once, so every phrase check runs
        // on the same text, and a phrase may match across field boundaries.
        var text = TextNormalizer.Normalize(item.Section + " " + item.GeneralDescription + " " + item.Description);
        var core = ContainsAny(text, "core and shell", "core & shell", "core shell", "عظم", "نصف تشطيب");
        var full = ContainsAny(text, "fully finished", "fully finish", "كامل التشطيب", "تشطيب كامل");
        // Both checks run independently; text containing "core and shell" and also "fully
        // finished" yields Both rather than either single scope.
        if (core && full) return FinishScopeApplicability.Both;
        if (core) return FinishScopeApplicability.CoreAndShell;
        if (full) return FinishScopeApplicability.FullyFinished;
        // Project-dependent phrases count only when neither finish phrase matched; text with no
        // match at all yields Uncertain.
        return ContainsAny(text, "project dependent", "subject to project scope", "حسب نطاق المشروع")
            ? FinishScopeApplicability.ProjectDependent
            : FinishScopeApplicability.Uncertain;
    }

    /// <summary>
    /// Any unlisted value, including Uncertain itself, gets the Uncertain label.
    /// </summary>
    public static string FinishLabel(FinishScopeApplicability scope, bool arabic) => scope switch
    {
        FinishScopeApplicability.CoreAndShell => arabic ? "عظم / نصف تشطيب" : "Core & Shell",
        FinishScopeApplicability.FullyFinished => arabic ? "كامل التشطيب" : "Fully Finished",
        FinishScopeApplicability.Both => arabic ? "كلا النطاقين" : "Both",
        FinishScopeApplicability.ProjectDependent => arabic ? "حسب المشروع" : "Project dependent",
        _ => arabic ? "غير محسوم" : "Uncertain"
    };

    public static string Summary(BoqItem item, ProjectState project, bool arabic)
    {
        var detected = FinishLabel(FinishScope(item), arabic);
        // The confirmed tender scope takes precedence when present; any mode other than the two
        // finish modes shows as Custom.
        var selected = (project.ConfirmedTenderContext?.ProjectScope ?? project.AutomationConfiguration.ProjectScope) switch
        {
            PackageMode.FullyFinished => FinishLabel(FinishScopeApplicability.FullyFinished, arabic),
            PackageMode.CoreAndShell => FinishLabel(FinishScopeApplicability.CoreAndShell, arabic),
            _ => arabic ? "مخصص" : "Custom"
        };
        var authority = RenriRio.Core.Analysis.Dynamic.DynamicCountryResolver.Resolve(project.QsProfile.Country)
            .Name.Display(arabic ? "ar" : "en");
        return arabic
            ? $"مرحلة العمل: {WorkStageDisplayNames.Arabic(item.WorkStage)} · نطاق البند: {detected}\nنطاق المشروع المختار: {selected}\n{authority}: راجع إصدار الكود المعتمد ومتطلبات الجهة المختصة ومواصفات المشروع. هذه إرشادات وليست اعتماد مطابقة."
            : $"Work stage: {WorkStageDisplayNames.English(item.WorkStage)} · Item finish scope: {detected}\nSelected project scope: {selected}\n{authority}: Verify the adopted code edition, authority requirements and project specifications. Advisory only; not a compliance approval.";
    }

    /// <summary>
    /// An empty phrase list gives false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values) =>
        values.Any(v => TextNormalizer.ContainsPhrase(text, v));
}
