/*
 * Maps WorkStage values to English and Arabic display labels, and any value not listed, including
 * undefined numeric values, falls through to a default label.
 */
namespace RenriRio.Core.Domain;

public static class WorkStageDisplayNames
{
    public static string English(WorkStage stage) => stage switch
    {
        WorkStage.FirstFix => "First Fix",
        WorkStage.SecondFix => "Second Fix",
        WorkStage.FinalFix => "Final Fix",
        WorkStage.Equipment => "Equipment",
        WorkStage.TestingCommissioning => "Testing & Commissioning",
        WorkStage.Mixed => "Mixed",
        _ => "Unclassified",
    };

    /// <summary>
    /// Lists the same stages as English in the same order, so a stage added to one method but not
    /// the other shows as the default label in that language.
    /// </summary>
    public static string Arabic(WorkStage stage) => stage switch
    {
        WorkStage.FirstFix => "المرحلة الأولى",
        WorkStage.SecondFix => "المرحلة الثانية",
        WorkStage.FinalFix => "المرحلة النهائية",
        WorkStage.Equipment => "المعدات",
        WorkStage.TestingCommissioning => "الاختبارات والتشغيل",
        WorkStage.Mixed => "مختلط",
        _ => "غير مصنف",
    };
}
