/*
 * Describes how a custom breakdown workbook maps onto per-company layouts or onto item regions,
 * with confidence and readiness worked out from those lists and left out of JSON. Readiness
 * prefers company layouts. When any exist, all must be usable. Otherwise at least one region must
 * exist and every region must be ready. A pending confirmation blocks readiness either way. The
 * check and export results are immutable records, and export validation adds its own pass rule.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed class CustomBreakdownTemplateMapping
{
    /// <summary>
    /// Averages only the company layout confidences and ignores region confidences. With no layouts
    /// it gives 0. For example, layouts at 0.9 and 0.6 give 0.75.
    /// </summary>
    [JsonIgnore]
    public decimal Confidence => CompanyLayouts.Count == 0
        ? 0m
        : CompanyLayouts.Average(layout => layout.Confidence);
    /// <summary>
    /// A confidence of 0.8 or more is High, 0.55 up to just below 0.8 is Medium, and anything lower
    /// is Low, so 0.75 reads as Medium.
    /// </summary>
    [JsonIgnore]
    public string ConfidenceLevel => Confidence >= .8m ? "High" : Confidence >= .55m ? "Medium" : "Low";
    public bool PreservesMacros { get; set; }
    public bool RequiresConfirmation { get; set; }
    /// <summary>
    /// Once a single company layout exists, regions no longer affect readiness, even if they are
    /// empty or invalid.
    /// </summary>
    [JsonIgnore]
    public bool IsReady => !RequiresConfirmation
                           && (CompanyLayouts.Count > 0
                               ? CompanyLayouts.All(layout => layout.IsUsable)
                               : Regions.Count > 0 && Regions.All(region => region.IsReady));

    public List<CompanyItemLayout> CompanyLayouts { get; set; } = [];
    public int AdapterVersion { get; set; } = 1;
    public string WorkbookFingerprint { get; set; } = string.Empty;
    public string AnalysisStatus { get; set; } = "Review required";
    /// <summary>
    /// Set when the object is constructed, and replaced by the stored value when deserialized JSON
    /// supplies one.
    /// </summary>
    public DateTimeOffset AnalyzedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<string> ValidationResults { get; set; } = [];
    public string WorkbookFormat { get; set; } = string.Empty;

    public List<string> Warnings { get; set; } = [];
    public List<CustomBreakdownItemRegion> Regions { get; set; } = [];
}

public sealed class CustomBreakdownItemRegion
{
    public MepDiscipline Discipline { get; set; }
    public string SheetName { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public List<string> SectionAliases { get; set; } = [];
    public int HeaderRow { get; set; }
    public int FirstItemRow { get; set; }
    public int LastItemRow { get; set; }
    public int PrototypeRow { get; set; }
    /// <summary>
    /// Starts at 1 because IsReady rejects any height of zero or less.
    /// </summary>
    public int BlockHeight { get; set; } = 1;
    public int DescriptionColumn { get; set; }
    public int UnitColumn { get; set; }
    public int QuantityColumn { get; set; }
    public int ItemCodeColumn { get; set; }
    public int SizeColumn { get; set; }
    public int BoqItemIdColumn { get; set; }
    public int FinalUnitRateColumn { get; set; }
    public int FinalUnitRateRowOffset { get; set; }
    public decimal Confidence { get; set; }

    /// <summary>
    /// Rows must run header &lt; first item ≤ prototype ≤ last item. For example, header 3, first
    /// 4, prototype 4 and last 20 pass. The item code, size and BOQ item id columns and the rate
    /// row offset are not checked, so zero is accepted for them.
    /// </summary>
    [JsonIgnore]
    public bool IsReady => !string.IsNullOrWhiteSpace(SheetName)
                           && Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical
                           && HeaderRow > 0
                           && FirstItemRow > HeaderRow
                           && LastItemRow >= FirstItemRow
                           && PrototypeRow >= FirstItemRow
                           && PrototypeRow <= LastItemRow
                           && BlockHeight > 0
                           && DescriptionColumn > 0
                           && UnitColumn > 0
                           && QuantityColumn > 0
                           && FinalUnitRateColumn > 0;
}

public sealed record CustomTemplateCheckResult(CustomBreakdownTemplateDefinition Template, bool Ready,
    int MechanicalRegions, int ElectricalRegions, int FormulaCells, int MergedRanges, bool HasPrintSettings,
    IReadOnlyList<string> Warnings);

public sealed record CustomTemplateExportResult(string WorkbookPath, Guid TemplateId,
    IReadOnlyDictionary<Guid, CustomTemplateRateTarget> RateTargets, CustomTemplateExportValidation Validation,
    IReadOnlyList<string> Warnings);

public sealed record CustomTemplateExportValidation(int CurrentProjectItems, int MappedItems,
    int MechanicalItems, int ElectricalItems, int UnmappedItems, int FinalRateLinks,
    int BrokenFormulaReferences, int DuplicateMappings, int MissingItemIds, int StaleDataCells,
    bool SourceTemplateUnchanged, bool FormulaStructurePreserved, bool PrintLayoutPreserved)
{
    /// <summary>
    /// Every count must match or be zero. For example, 10 project items all mapped but with only 9
    /// final rate links fails.
    /// </summary>
    [JsonIgnore]
    public bool Passed => CurrentProjectItems == MappedItems
                          && UnmappedItems == 0
                          && FinalRateLinks == MappedItems
                          && BrokenFormulaReferences == 0
                          && DuplicateMappings == 0
                          && MissingItemIds == 0
                          && StaleDataCells == 0
                          && SourceTemplateUnchanged
                          && FormulaStructurePreserved
                          && PrintLayoutPreserved;
}
