/*
 * Holds per-discipline default pricing rates for BoQ items and the serializable state of a
 * project. DisciplinePricingDefaults checks its rates, copies them onto a BoqItem, and keeps an
 * editor expression for each rate only while that expression still gives the rate that was
 * applied. FromExistingItems builds defaults from the most common in-range value of each rate.
 * ProjectState gathers the project's imports, items, procurement, analyses and export settings;
 * System.Text.Json skips properties marked JsonIgnore, so those reset to their initializers on
 * load. DiscoveredMepItems exposes the serialized DiscoveryLedger as a mutable list that persists.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace RenriRio.Core.Domain;
public sealed class DisciplinePricingDefaults
{
    /// <summary>
    /// Rates are fractions, not percents: 0.14 here means 14%, and Validate accepts only values
    /// from 0 to 1 inclusive.
    /// </summary>
    public decimal VatRate { get; set; } = 0.14m;

    public decimal TransportationRate { get; set; } = 0.05m;

    public decimal WastageRate { get; set; } = 0.05m;

    public decimal ToolsRate { get; set; } = 0.03m;

    public decimal TestingRate { get; set; } = 0.05m;

    public decimal HseQaQcBimRate { get; set; } = 0.02m;

    public decimal OverheadsRate { get; set; } = 0.30m;

    /// <summary>
    /// The four rates below have no initializer, so they default to 0.
    /// </summary>
    public decimal StorageHandlingRate { get; set; }

    public decimal PlantEquipmentRate { get; set; }

    public decimal RiskContingencyRate { get; set; }

    public decimal TargetProfitMarginRate { get; set; }

    /// <summary>
    /// Keyed by editor property name such as "VatPercent", with ordinal (case-sensitive)
    /// comparison. ModelValue is treated as a percent, since ExpressionForRate divides it by 100.
    /// </summary>
    public Dictionary<string, ManualNumericInput> NumericInputs { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns an input only when the stored percent still agrees with the applied fraction.
    /// Example: ModelValue 14 gives 14/100 = 0.14 after rounding to 6 places, which matches an
    /// appliedRate of 0.14; a ModelValue of 15 would return null.
    /// </summary>
    public ManualNumericInput? ExpressionForRate(string editorProperty, decimal appliedRate)
    {
        // A missing key or a stale value both give null, which makes ApplyTo remove the item's
        // entry for that rate.
        if (!NumericInputs.TryGetValue(editorProperty, out var input)
            || decimal.Round(input.ModelValue / 100m, 6, MidpointRounding.AwayFromZero) != appliedRate)
        {
            return null;
        }

        // The parentheses keep the whole formula as the dividend; for a formula "A1+2" the result
        // is ROUND((A1+2)/100,6), whereas without them only the 2 would be divided.
        var divided = $"({input.ExcelFormula})/100";
        return new ManualNumericInput(
            input.Expression,
            appliedRate,
            $"ROUND({divided},6)",
            decimal.One);
    }

    /// <summary>
    /// Each rate is checked just before it is assigned. If one fails, the exception is thrown after
    /// the rates before it are already written to the item.
    /// </summary>
    public void ApplyTo(BoqItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.VatRate = Validate(VatRate, nameof(VatRate));
        item.TransportationRate = Validate(TransportationRate, nameof(TransportationRate));
        item.WastageRate = Validate(WastageRate, nameof(WastageRate));
        item.ToolsRate = Validate(ToolsRate, nameof(ToolsRate));
        item.TestingRate = Validate(TestingRate, nameof(TestingRate));
        item.HseQaQcBimRate = Validate(HseQaQcBimRate, nameof(HseQaQcBimRate));
        item.OverheadsRate = Validate(OverheadsRate, nameof(OverheadsRate));
        item.StorageHandlingRate = Validate(StorageHandlingRate, nameof(StorageHandlingRate));
        item.PlantEquipmentRate = Validate(PlantEquipmentRate, nameof(PlantEquipmentRate));
        item.RiskContingencyRate = Validate(RiskContingencyRate, nameof(RiskContingencyRate));
        // Unlike the other rates, the margin rejects exactly 1, so its valid range is 0 up to but
        // not including 1.
        item.TargetProfitMarginRate = ValidateMargin(TargetProfitMarginRate, nameof(TargetProfitMarginRate));
        // Pairs each editor property name with the BoqItem property it feeds.
        // item.ManualNumericInputs is keyed by the BoqItem property name, not the editor name.
        foreach (var (editorProperty, propertyName) in new[]
        {
            ("VatPercent", nameof(VatRate)),
            ("FreightDeliveryPercent", nameof(TransportationRate)),
            ("WastagePercent", nameof(WastageRate)),
            ("SmallToolsPercent", nameof(ToolsRate)),
            ("TestingCommissioningPercent", nameof(TestingRate)),
            ("SiteIndirectsPercent", nameof(HseQaQcBimRate)),
            ("CorporateOverheadPercent", nameof(OverheadsRate)),
            ("StorageHandlingPercent", nameof(StorageHandlingRate)),
            ("PlantEquipmentPercent", nameof(PlantEquipmentRate)),
            ("RiskContingencyPercent", nameof(RiskContingencyRate)),
            ("TargetProfitMarginPercent", nameof(TargetProfitMarginRate))
        })
        {
            // Reads back the value just assigned by reflection. Each name must be a public decimal
            // property on BoqItem; after a rename GetProperty returns null and this line throws at
            // runtime.
            var appliedRate = (decimal)typeof(BoqItem).GetProperty(propertyName)!.GetValue(item)!;
            var input = ExpressionForRate(editorProperty, appliedRate);
            if (input is not null)
            {
                item.ManualNumericInputs[propertyName] = input;
            }
            else
            {
                // Removing the entry keeps an item from holding an expression that no longer
                // produces its rate.
                item.ManualNumericInputs.Remove(propertyName);
            }
        }
    }

    /// <summary>
    /// Compares only the eleven rates, not NumericInputs. Decimal equality ignores scale, so 0.140
    /// equals 0.14.
    /// </summary>
    public bool Matches(BoqItem item) =>
        item.VatRate == VatRate
        && item.TransportationRate == TransportationRate
        && item.WastageRate == WastageRate
        && item.ToolsRate == ToolsRate
        && item.TestingRate == TestingRate
        && item.HseQaQcBimRate == HseQaQcBimRate
        && item.OverheadsRate == OverheadsRate
        && item.StorageHandlingRate == StorageHandlingRate
        && item.PlantEquipmentRate == PlantEquipmentRate
        && item.RiskContingencyRate == RiskContingencyRate
        && item.TargetProfitMarginRate == TargetProfitMarginRate;

    /// <summary>
    /// The input is enumerated once into an array. The returned defaults have an empty
    /// NumericInputs, so applying them removes the manual expressions for all eleven rates.
    /// </summary>
    public static DisciplinePricingDefaults FromExistingItems(IEnumerable<BoqItem> items)
    {
        var itemArray = items.ToArray();
        if (itemArray.Length == 0)
        {
            return new DisciplinePricingDefaults();
        }

        // Values outside 0 to 1 are dropped, and then the most frequent value wins, with ties
        // going to the smaller value. Example: 0.14, 0.14, 0.10, 0.10, 0.05 gives a tie at two
        // each, so the result is 0.10. If no value is in range, the fallback is used.
        static decimal Mode(IEnumerable<decimal> values, decimal fallback) =>
            values.Where(value => value >= 0m && value <= 1m)
                .GroupBy(value => value)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .Select(group => group.Key)
                .FirstOrDefault(fallback);

        return new DisciplinePricingDefaults
        {
            VatRate = Mode(itemArray.Select(item => item.VatRate), 0.14m),
            TransportationRate = Mode(itemArray.Select(item => item.TransportationRate), 0.05m),
            WastageRate = Mode(itemArray.Select(item => item.WastageRate), 0.05m),
            ToolsRate = Mode(itemArray.Select(item => item.ToolsRate), 0.03m),
            TestingRate = Mode(itemArray.Select(item => item.TestingRate), 0.05m),
            HseQaQcBimRate = Mode(itemArray.Select(item => item.HseQaQcBimRate), 0.02m),
            OverheadsRate = Mode(itemArray.Select(item => item.OverheadsRate), 0.30m),
            StorageHandlingRate = Mode(itemArray.Select(item => item.StorageHandlingRate), 0m),
            PlantEquipmentRate = Mode(itemArray.Select(item => item.PlantEquipmentRate), 0m),
            RiskContingencyRate = Mode(itemArray.Select(item => item.RiskContingencyRate), 0m),
            TargetProfitMarginRate = Mode(itemArray.Select(item => item.TargetProfitMarginRate), 0m)
        };
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1 (100%) pass.
    /// </summary>
    private static decimal Validate(decimal value, string name)
    {
        if (value < 0m || value > 1m)
        {
            throw new ArgumentOutOfRangeException(name, "A percentage rate must be between 0 and 1.");
        }

        return value;
    }

    private static decimal ValidateMargin(decimal value, string name)
    {
        if (value < 0m || value >= 1m)
        {
            throw new ArgumentOutOfRangeException(name, "A profit margin must be from 0 up to, but not including, 100%.");
        }

        return value;
    }
}

/// <summary>
/// A mutable holder of all project data. Most collections start empty, but BreakdownPresentation
/// through ImportWorkStageScope and both pricing defaults have no initializer and hold their type's
/// default until assigned.
/// </summary>
public sealed class ProjectState
{
    /// <summary>
    /// Each construction gets a fresh id; on deserialization a stored ProjectId replaces it.
    /// </summary>
    public Guid ProjectId { get; set; } = Guid.NewGuid();

    public bool ProjectNameIsUserDefined { get; set; }

    /// <summary>
    /// Not serialized, so it reverts to EngineerIdentity.Empty on every load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public EngineerIdentity OutputIdentity { get; set; } = EngineerIdentity.Empty;

    /// <summary>
    /// Committed markers are persisted, while the pending marker and evidence root below are
    /// JsonIgnore and last only for the session.
    /// </summary>
    public List<string> CommercialUsageCommitMarkers { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public string PendingCommercialExportCommitMarker { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    public string PendingCommercialEvidenceRoot { get; set; } = string.Empty;

    public string ProjectName { get; set; } = "Untitled MEP Project";

    /// <summary>
    /// An alias for ProjectName that is not serialized itself, so the name is stored only once.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProjectDisplayName
    {
        get => ProjectName;
        set => ProjectName = value;
    }

    public string RootFolder { get; set; } = string.Empty;

    public string OriginalProjectRoot { get; set; } = string.Empty;

    public List<MepRelevanceReviewSnapshot> MepRelevanceReview { get; set; } = [];

    public List<ImportContributionCheckpoint> ImportContributionCheckpoints { get; set; } = [];

    public List<string> EngineerExcludedSources { get; set; } = [];

    public List<ImportBatch> ImportBatches { get; set; } = [];

    public PackageMode PackageMode { get; set; } = PackageMode.FullyFinished;

    public TenderMode TenderMode { get; set; } = TenderMode.UnitPrice;

    public string PricingCurrency { get; set; } = "EGP";

    public TenderAutomationConfiguration AutomationConfiguration { get; set; }
        = TenderAutomationConfiguration.CreateDefault();

    public BreakdownPresentationState BreakdownPresentation { get; set; }

    public QuantitySurveyWorkspace QuantitySurvey { get; set; }

    public CanonicalBreakdownTree BreakdownTree { get; set; }

    public ConfirmedTenderContext ConfirmedTenderContext { get; set; }

    public ImportUnderstandingMetrics LastImportUnderstanding { get; set; }

    public WorkStageScope ImportWorkStageScope { get; set; }

    public WorkStage? MechanicalWorkStageFilter { get; set; }

    public WorkStage? ElectricalWorkStageFilter { get; set; }

    public List<ScannedBoqCandidate> Candidates { get; set; } = [];

    public List<BoqItem> MechanicalItems { get; set; } = [];

    public List<BoqItem> ElectricalItems { get; set; } = [];

    public List<OperationLog> Logs { get; set; } = [];

    public List<KnowledgeMatchOverride> KnowledgeMatchOverrides { get; set; } = [];

    public List<CostRateApplication> CostRateApplications { get; set; } = [];

    public List<ManualBoqAddition> ManualBoqAdditions { get; set; } = [];

    public List<PricingCombination> PricingCombinations { get; set; } = [];

    public List<SourceImportSemanticEvidence> ImportContextEvidence { get; set; } = [];

    public List<UnclassifiedSourceItem> UnclassifiedItems { get; set; } = [];

    public List<UnclassifiedSourceItem> EligibilityReviewItems { get; set; } = [];

    public List<ImportAuditReport> ImportAudits { get; set; } = [];

    /// <summary>
    /// Serialized under the JSON name "DiscoveredMepItems"; the C# property with that name is
    /// JsonIgnore, so the two do not collide.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("DiscoveredMepItems")]
    public IReadOnlyList<BoqItem> DiscoveryLedger { get; set; } = new List<BoqItem>();

    [System.Text.Json.Serialization.JsonIgnore]
    public List<BoqItem> DiscoveredMepItems
    {
        get
        {
            // When the ledger is already a List, the same instance is returned, so changes made by
            // callers are kept.
            if (DiscoveryLedger is List<BoqItem> ledger)
            {
                return ledger;
            }

            // Any other list, or null, is copied into a new List and stored back. Later calls then
            // take the fast path above and share that same list.
            List<BoqItem> copy = DiscoveryLedger?.ToList() ?? [];
            DiscoveryLedger = copy;
            return copy;
        }
        // A null assignment is stored as an empty list, so the getter never sees null through this
        // setter.
        set => DiscoveryLedger = value ?? [];
    }

    public DisciplinePricingDefaults MechanicalPricingDefaults { get; set; }

    public DisciplinePricingDefaults ElectricalPricingDefaults { get; set; }

    public List<DisciplineCorrectionPattern> DisciplineCorrections { get; set; } = [];

    public List<VendorRecord> Vendors { get; set; } = [];

    public List<RfqRecord> Rfqs { get; set; } = [];

    public List<SupplierQuotationRecord> SupplierQuotations { get; set; } = [];

    public List<QuotationRateApplication> QuotationRateApplications { get; set; } = [];

    public List<VariationOrder> VariationOrders { get; set; } = [];

    public ProcurementWorkspaceState Procurement { get; set; } = new();

    public QsProjectProfile QsProfile { get; set; } = new();

    public List<ProjectAnalysisInstance> QsAnalyses { get; set; } = [];

    public List<ProjectAnalysisDraft> QsAnalysisDrafts { get; set; } = [];

    public List<AnalysisMatch> QsAnalysisMatches { get; set; } = [];

    public List<AnalysisAuditRecord> QsAnalysisAudit { get; set; } = [];

    public string EngineeringPipelineVersion { get; set; } = "";

    public List<EngineeringScaleCalibration> EngineeringScaleCalibrations { get; set; } = [];

    public ExportPackageWorkspace ExportPackage { get; set; } = new();

    public List<SourcePartition> SourcePartitions { get; set; } = [];

    /// <summary>
    /// Built with the default comparer, so keys are case-sensitive.
    /// </summary>
    public Dictionary<string, List<string>> QuantitySurveySourceExclusions { get; set; } = [];

    public Dictionary<string, BreakdownSourceFilters> QuantitySurveySourceFilters { get; set; } = [];

    public Dictionary<string, List<string>> BreakdownSourceExclusions { get; set; } = [];

    public Dictionary<string, BreakdownSourceFilters> BreakdownSourceFilters { get; set; } = [];

    public List<ProjectDocumentClassification> DocumentClassifications { get; set; } = [];

    public CustomBreakdownTemplateSelection CustomBreakdownTemplate { get; set; } = new();

    public string LastRfqFolder { get; set; } = string.Empty;

    public string LastExportFolder { get; set; } = string.Empty;

    public int ImportWorkflowVersion { get; set; }
}

/// <summary>
/// Record equality compares values, but BoqItemIds is a List and is compared by reference.
/// </summary>
public sealed record ProjectDocumentClassification
{
    public string CanonicalPath { get; set; } = string.Empty;

    public string? LastVerifiedProjectRelativePath { get; set; }

    public string Extension { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string ExtractionMethod { get; set; } = string.Empty;

    public bool Selected { get; set; }

    public string? StudyId { get; set; }

    public List<Guid> BoqItemIds { get; set; } = [];

    public Guid? SupplierQuotationId { get; set; }

    public Guid? RfqId { get; set; }

    public long FileSize { get; set; }

    public DateTimeOffset LastWriteTimeUtc { get; set; }

    public string ContentHash { get; set; } = string.Empty;

    public MepDiscipline Discipline { get; set; }

    public string Category { get; set; } = string.Empty;

    public decimal Confidence { get; set; }

    public string Evidence { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the moment the object is created; a value present in the JSON replaces it on
    /// load.
    /// </summary>
    public DateTimeOffset ClassifiedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// RateCell and ParentSourceRow are optional and default to an empty string and 0.
/// </summary>
public sealed record MepCoverageRowAudit(
    string SourceFile,
    string Sheet,
    int SourceRow,
    MepCoverageDisposition Disposition,
    string Reason,
    string RateCell = "",
    int ParentSourceRow = 0);
