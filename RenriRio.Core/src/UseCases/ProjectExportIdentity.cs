using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Pre-write guard. It does not rename traceability and it never decides a different project
/// identity for the user. It only refuses the one demonstrably wrong case: a loaded survey whose
/// own source project does not match the active state.
/// </summary>
public static class ProjectExportIdentity
{
    /// <summary>
    /// NotApplicable when there is no survey or it has no packages, so an empty survey never blocks
    /// export.
    /// </summary>
    public static ProjectIdentityAgreement Check(ProjectState state)
    {
        var survey = state.QuantitySurvey;
        if (survey?.Packages is not { Count: > 0 }) return ProjectIdentityAgreement.NotApplicable;
        // No evidence at all on either side (no source project id recorded on this state, or the
        // survey legitimately carries an empty id) is "cannot compare", not "wrong project".
        if (survey.SourceProjectId is not { } surveyId || surveyId == Guid.Empty || state.ProjectId == Guid.Empty)
            return ProjectIdentityAgreement.Unknown;
        return surveyId == state.ProjectId
            ? ProjectIdentityAgreement.Match
            : ProjectIdentityAgreement.Mismatch;
    }

    /// <summary>
    /// Only Mismatch throws. Match, Unknown and NotApplicable all return without a change.
    /// </summary>
    public static void Validate(ProjectState state)
    {
        if (Check(state) == ProjectIdentityAgreement.Mismatch)
            throw new ProjectDataMismatchException(state.QuantitySurvey!.ProjectName, state.ProjectName);
    }
}

/// <summary>
/// The required plain-language alert, English and Arabic. Kept here (pure Core) rather
/// than in a UI project so the engine and its verification surface share one source of truth;
/// a caller shows <see cref="Title"/> with the matching <see cref="Description"/>.
/// </summary>
public sealed partial class ProjectDataMismatchException : IOException
{
    private readonly string _quantity;
    private readonly string _breakdown;

    public ProjectDataMismatchException(string quantityProject, string breakdownProject)
        : base($"The selected Quantity Survey (QS) file belongs to project «{quantityProject}», while the current Breakdown file belongs to project «{breakdownProject}».\nPlease review the linked files and choose the correct quantity survey before completing the export.\nNone of the original project files was changed.")
    {
        _quantity = quantityProject;
        _breakdown = breakdownProject;
    }

    public string Title(bool arabic) => arabic ? "تنبيه — اختلاف بيانات المشروع" : "Project Data Mismatch";

    /// <summary>
    /// The English text is the exception Message, so both languages have to be kept in step by
    /// hand.
    /// </summary>
    public string Description(bool arabic) => arabic
        ? $"ملف الحصر (QS) المحدد يخص مشروع «{_quantity}»، بينما ملف الـ Breakdown الحالي يخص مشروع «{_breakdown}».\nبرجاء مراجعة الملفات المرتبطة واختيار الحصر الصحيح قبل استكمال التصدير.\nلم يتم تعديل أي من ملفات المشروع الأصلية."
        : Message;
}
