/*
 * Holds one bill-of-quantities line: its imported source fields, the engineer's working overrides,
 * classification and MEP identity data, and the rate inputs from which its price is built. Most
 * setters go through SetField, which raises PropertyChanged only when the value really changes.
 * Setters that affect price then call RaisePricingChanged so that every derived cost property is
 * announced again. The Pricing getter merges the stored rates with the allocation from
 * EngineeringPriceAnalysisService.Allocate and the QsAppliedCosts flags, runs
 * PricingFormulaEngine.Calculate, and caches the result against a stamp of its inputs. Display
 * properties fall back from working values to source values, and an EnteredRate replaces the
 * calculated unit rate in FinalUnitRate and FinalAmount.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Domain;

public sealed class BoqItem : INotifyPropertyChanged
{
    /// <summary>
    /// Working-title backing fields hold null rather than blank text, because Clean turns
    /// whitespace-only input into null. That lets every working property take part in a ?? fallback
    /// chain.
    /// </summary>
    private string _workingFamilyTitle;
    private string _workingFamilyScope;
    private string _workingVariant;
    private bool _selectedForRfq;
    private decimal _quantity;
    private decimal _materialSupplyRate;
    private decimal _installationLabour;
    private decimal _plantAndEquipment;
    private MepDiscipline _sourceDiscipline;
    private WorkStage _sourceWorkStage;
    /// <summary>
    /// Last PricingResult computed, valid only while _pricingStamp equals a freshly built stamp of
    /// the current inputs. Setters never clear it; the next read of Pricing detects the change.
    /// </summary>
    private PricingResult _cachedPricing;
    private PricingSourceStamp _pricingStamp;
    /// <summary>
    /// Set by an engineer's confirmation or by RememberNumericInput for Quantity. While true,
    /// unresolved source-occurrence quantities no longer blank CapturedQuantity or CapturedAmount.
    /// </summary>
    private bool quantityConfirmedByEngineer;
    /// <summary>
    /// MepFamily value that marks a line as trade-only through IsTradeOnlyItem.
    /// </summary>
    public const string UnclassifiedFamily = "Unclassified Items";

    /// <summary>
    /// Non-null when this line is priced together with others. BreakdownRateId then returns this
    /// shared id instead of the item's own Id.
    /// </summary>
    public Guid? CombinedPricingGroupId { get; set; }
    /// <summary>
    /// Items sharing a CombinedPricingGroupId resolve to the same breakdown rate id. An item with
    /// no group uses its own Id, so it keeps a rate of its own.
    /// </summary>
    [JsonIgnore]
    public Guid BreakdownRateId => CombinedPricingGroupId ?? Id;
    /// <summary>
    /// Builds a new array on every read, with one BoqRateLink per source occurrence. An item with
    /// no occurrences yields an empty list, and callers that hold the list do not see later
    /// occurrence changes.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<BoqRateLink> LinkedBoqRates => SourceOccurrences
        .Select(source => new BoqRateLink(this, source))
        .ToArray();
    public BreakdownHierarchyAssignment BreakdownHierarchy { get; set; }
    public double ScopePackageConfidence { get; set; }
    public bool ScopePackageCollapsed { get; set; }
    public string ScopePackageKey { get; set; } = string.Empty;
    public string ScopePackageLabel { get; set; } = string.Empty;
    public string ScopePackageEvidence { get; set; } = string.Empty;
    public bool ScopePackageIncludedInExport { get; set; } = true;
    /// <summary>
    /// Falls back to the fixed "Source scope" text when no package label has been set or the label
    /// is only whitespace.
    /// </summary>
    [JsonIgnore]
    public string ScopePackageDisplay => !string.IsNullOrWhiteSpace(ScopePackageLabel) ? ScopePackageLabel : "Source scope";
    /// <summary>
    /// The fourth argument is the inverse of ScopePackageCollapsed, so a collapsed package produces
    /// a group key whose expanded flag is false.
    /// </summary>
    [JsonIgnore]
    public BreakdownScopeGroupKey ScopePackageGroup => new(ScopePackageKey, ScopePackageDisplay, ScopePackageIncludedInExport, !ScopePackageCollapsed);
    /// <summary>Quantity displayed to an estimator before engineering/package allocation.  Null when
    /// the field-carrying branch or line has no one conservative quantity.</summary>
    [JsonIgnore]
    public decimal? BreakdownSourcePricingQuantity { get; set; }

    /// <summary>Optional contractor-facing family name. Null means source-derived.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string WorkingFamilyTitle
    {
        // Null means no working title is set and source-derived naming applies.
        get => _workingFamilyTitle;
        // Clean trims the value and maps blank input to null. Only a real change raises this
        // property and then the all-properties notification, because group headers and variant
        // text depend on it.
        set { if (SetField(ref _workingFamilyTitle, Clean(value))) NotifyEngineeringChanged(); }
    }
    /// <summary>Optional working scope constraint. It never rewrites source text.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string WorkingFamilyScope
    {
        get => _workingFamilyScope;
        // Same pattern as WorkingFamilyTitle: a trimmed value or null, and a change re-announces
        // every property through NotifyEngineeringChanged.
        set { if (SetField(ref _workingFamilyScope, Clean(value))) NotifyEngineeringChanged(); }
    }
    /// <summary>Optional replacement label for <see cref="TenderVariant"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string WorkingVariant
    {
        get => _workingVariant;
        // Only TenderVariant is re-announced here, because it reads WorkingVariant first in its
        // fallback chain.
        set { if (SetField(ref _workingVariant, Clean(value))) OnPropertyChanged(nameof(TenderVariant)); }
    }
    /// <summary>Preserves the historical working-variant accessor, now distinct from source familization.</summary>
    [JsonIgnore]
    public string TenderVariant
    {
        // Takes the first non-null value in this order: the working variant, then a Size
        // engineering override, then the working description, then the description of the
        // occurrence at this item's own file, sheet and row, then any occurrence with a
        // description, and finally the imported Description. For example, with no working values
        // or override, and occurrences from rows 12 and 40 while SourceRow is 40, the row-40 text
        // wins even when row 12 is listed first.
        get =>
            WorkingVariant ??
            EngineeringOverrideService.Value(this, EngineeringOverrideField.Size) ??
            WorkingDescription ??
            SourceOccurrences.FirstOrDefault(source => source.SourceFile == SourceFile && source.SourceSheet == SourceSheet && source.SourceRow == SourceRow && !string.IsNullOrWhiteSpace(source.OriginalDescription))?.OriginalDescription ??
            SourceOccurrences.FirstOrDefault(source => !string.IsNullOrWhiteSpace(source.OriginalDescription))?.OriginalDescription ??
            Description;
        // Writing the variant stores a working override only. Clean in WorkingVariant trims it,
        // and blank text clears the override.
        set => WorkingVariant = value;
    }

    /// <summary>Captured size/capacity identity for the contractor pricing table. Never derived from display order.</summary>
    [JsonIgnore] public string TenderSizeLabel => WorkingVariant ?? EngineeringOverrideService.Value(this, EngineeringOverrideField.Size) ?? (SizeOrCapacity.Length > 0 ? SizeOrCapacity : TenderVariant);

    /// <summary>Separate numbering column for contractor copy-paste; selection never touches this value.</summary>
    private string _tenderSequence = "";
    /// <summary>
    /// A plain notifying property. No other member here reads or resets it.
    /// </summary>
    [JsonIgnore] public string TenderSequence { get => _tenderSequence; set => SetField(ref _tenderSequence, value); }
    /// <summary>
    /// Trims input and maps null, empty or whitespace-only strings to null. For example, "  DN50 "
    /// becomes "DN50" and "   " becomes null.
    /// </summary>
    private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// When present, its CoreDescription takes precedence over Description in CanonicalDescription.
    /// </summary>
    public EngineeringItemIdentity EngineeringUnderstanding { get; set; }
    [JsonIgnore] public string CanonicalDescription => EngineeringUnderstanding?.CoreDescription ?? Description;
    /// <summary>A presentation-session choice, never package identity.</summary>
    [JsonIgnore] public string TenderFamilyGroupKey { get; set; } = "";
    [JsonIgnore] public bool RestoreEquivalentEngineSuggestion { get; set; }
    /// <summary>
    /// Persisted free-text reason, defaulting to empty.
    /// </summary>
    public string UnderstandingReviewReason { get; set; } = "";

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Each new instance gets a fresh Guid. A JSON reader that sets Id replaces it with the stored
    /// value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Repository-relative source path.  It distinguishes files whose workbook names collide and
    /// allows evidence to survive a moved package folder without storing a machine path.
    /// </summary>
    public string SourceFile { get; set; } = string.Empty;
    /// <summary>
    /// Kept beside SourceFile and written by other code. No member in this class reads it.
    /// </summary>
    public string SourceRelativePath { get; set; } = string.Empty;
    public Guid ImportBatchId { get; set; }
    public Guid ImportSessionId { get; set; }
    public string LogicalPackageId { get; set; } = string.Empty;
    public string LogicalPackageName { get; set; } = string.Empty;
    public string SourceSheet { get; set; } = string.Empty;
    /// <summary>
    /// The backing field keeps the imported discipline. FinalResolvedDiscipline and
    /// MepValidatedDiscipline are separate properties that this setter does not touch.
    /// </summary>
    public MepDiscipline Discipline
    {
        get => _sourceDiscipline;
        set => SetField(ref _sourceDiscipline, value);
    }
    public MepDiscipline FinalResolvedDiscipline { get; set; }
    public WorkStage WorkStage
    {
        get => _sourceWorkStage;
        set => SetField(ref _sourceWorkStage, value);
    }
    public ImportSemanticEvidence ImportSemantics { get; set; }
    /// <summary>
    /// Computed on each read from Description and GeneralDescription by ImportSemanticEvidence, and
    /// never stored.
    /// </summary>
    [JsonIgnore]
    public string SupplyScopeNote => ImportSemanticEvidence.ExcludedSupplyNote(Description, GeneralDescription);
    public bool IsUniquePackagePricingItem { get; set; }
    /// <summary>Imported Excel sheet position, preserved for provenance, ordering, and auditability.</summary>
    public int SourceSheetOrder { get; set; }
    /// <summary>Imported Excel row number, preserved and displayed as Excel rows are 1-indexed.</summary>
    public int SourceRow { get; set; }
    private string _rfqSourceItemNumber = string.Empty;
    /// <summary>
    /// Source-field setters such as this one raise only their own name. ItemAnalysisTitle and
    /// TenderDisplayTitle read these fields but are not re-announced when they change.
    /// </summary>
    public string ItemNumber { get => _rfqSourceItemNumber; set => SetField(ref _rfqSourceItemNumber, value); }
    private string _rfqSourceDescription = string.Empty;
    public string Description { get => _rfqSourceDescription; set => SetField(ref _rfqSourceDescription, value); }
    public string NormalizedDescription { get; set; } = string.Empty;
    private string _rfqSourceUnit = string.Empty;
    public string Unit { get => _rfqSourceUnit; set => SetField(ref _rfqSourceUnit, value); }
    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // Returns early on an unchanged value, so assigning the same quantity raises no
            // pricing notifications.
            if (!SetField(ref _quantity, value)) return;
            // Quantity feeds the amount projection for ordinary lump rows as well as engineered
            // I/TC/Tx items. A separate OriginalAmount is only provenance, while every visible
            // total path reads FinalAmount/CapturedAmount; therefore mutation is one accepted
            // invalidation point for both display surfaces and their totals.
            OnPropertyChanged(nameof(CapturedQuantity));
            OnPropertyChanged(nameof(CapturedAmount));
            RaisePricingChanged();
        }
    }
    /// <summary>
    /// Imported rate and amount kept as provenance. Neither feeds Pricing or FinalAmount.
    /// </summary>
    public decimal OriginalUnitRate { get; set; }
    public decimal OriginalAmount { get; set; }
    public TenderMode DetectedPricingMethod { get; set; } = TenderMode.Uncertain;
    public string PricingMethodEvidence { get; set; } = string.Empty;
    public double PricingMethodConfidence { get; set; }
    public string Division { get; set; } = string.Empty;
    private string _rfqSourceSection = string.Empty;
    public string Section { get => _rfqSourceSection; set => SetField(ref _rfqSourceSection, value); }
    private string _rfqSourceGroup = string.Empty;
    public string Group { get => _rfqSourceGroup; set => SetField(ref _rfqSourceGroup, value); }
    private string _rfqSourceGeneralDescription = string.Empty;
    public string GeneralDescription { get => _rfqSourceGeneralDescription; set => SetField(ref _rfqSourceGeneralDescription, value); }
    private string _rfqSourceSpecification = string.Empty;
    public string Specification { get => _rfqSourceSpecification; set => SetField(ref _rfqSourceSpecification, value); }
    private string _rfqSourceLocation = string.Empty;
    public string Location { get => _rfqSourceLocation; set => SetField(ref _rfqSourceLocation, value); }
    public string BuildingType { get; set; } = string.Empty;
    public string FamilyKey { get; set; } = string.Empty;
    public string CanonicalKey { get; set; } = string.Empty;
    public bool IsManual { get; set; }
    private string _rfqSourceSystem = string.Empty;
    public string System
    {
        get => _rfqSourceSystem;
        set => SetField(ref _rfqSourceSystem, value);
    }
    public string Family { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string Application { get; set; } = string.Empty;
    private string _rfqSourceTechnicalQualifiers = string.Empty;
    public string TechnicalQualifiers { get => _rfqSourceTechnicalQualifiers; set => SetField(ref _rfqSourceTechnicalQualifiers, value); }
    /// <summary>
    /// Source item-owned accessories discovered as internal components, not as separately labelled
    /// continuation rows. These scopes belong to their parent line.
    /// </summary>
    public List<EmbeddedEngineeringScope> EmbeddedScopes { get; set; } = new();
    public string RelatedEquipment { get; set; } = string.Empty;
    public string TechnicalFingerprint { get; set; } = string.Empty;
    private string _rfqSourceSizeOrCapacity = string.Empty;
    public string SizeOrCapacity { get => _rfqSourceSizeOrCapacity; set => SetField(ref _rfqSourceSizeOrCapacity, value); }
    private string _rfqSourcePressureOrRating = string.Empty;
    public string PressureOrRating { get => _rfqSourcePressureOrRating; set => SetField(ref _rfqSourcePressureOrRating, value); }
    private string _rfqSourceMaterial = string.Empty;
    public string Material { get => _rfqSourceMaterial; set => SetField(ref _rfqSourceMaterial, value); }
    /// <summary>
    /// When set, EngineeringSystemGroup and EngineeringFamilyGroup build their text from this
    /// profile instead of the flat System, Family, Section and Group fields.
    /// </summary>
    public EngineeringItemProfile Engineering { get; set; }
    /// <summary>
    /// Full-fidelity internal cost build-up and evidence-backed accessory scopes. Null on older
    /// repositories; absent accessory evidence must never be materialized as zero-rate cost.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EngineeringPriceAnalysis EngineeringAnalysis { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ScopeAddOnState ScopeAddOns { get; set; }
    /// <summary>
    /// Short contractor-readable accessory state. Deliberately a display projection over the
    /// validated scope state, not a second persisted source of truth.
    /// </summary>
    [JsonIgnore]
    public string ScopeAddOnChip =>
        ScopeAddOns?.Summary.Chip ?? "—";
    /// <summary>
    /// Zero when no scope add-on state exists.
    /// </summary>
    [JsonIgnore] public int ScopeAddOnCount => ScopeAddOns?.Summary.Total ?? 0;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EngineeringItemProfile EngineSuggestion { get; set; }
    /// <summary>
    /// True as soon as the override list holds any entry, whatever fields those entries target.
    /// </summary>
    [JsonIgnore]
    public bool HasEngineeringOverrides => EngineeringOverrides.Count > 0;
    public double ClassificationConfidence { get; set; }
    public double ClassificationRuleScore { get; set; }
    public double ClassificationAiScore { get; set; }
    /// <summary>
    /// Compares and raises by hand instead of using SetField. Selection affects only its own
    /// notification, not pricing or status.
    /// </summary>
    public bool SelectedForRfq
    {
        get => _selectedForRfq;
        // Only a real change raises the notification.
        set { if (_selectedForRfq == value) return; _selectedForRfq = value; OnPropertyChanged(nameof(SelectedForRfq)); }
    }
    private string _supplier = string.Empty;
    /// <summary>
    /// Null is stored as an empty string, so readers can call string members without a null check.
    /// </summary>
    public string Supplier { get => _supplier; set => SetField(ref _supplier, value ?? string.Empty); }
    public bool SupplierManuallyApproved { get; set; }
    public decimal MaterialSupplyRate
    {
        get => _materialSupplyRate;
        set { if (!SetField(ref _materialSupplyRate, value)) return; RaisePricingChanged(); }
    }
    /// <summary>
    /// Accessories, CivilWorks, Excavation and Backfilling raise no notifications when set. Pricing
    /// still picks up new values on its next read, because the stamp includes them.
    /// </summary>
    public decimal Accessories { get; set; }
    public decimal CivilWorks { get; set; }
    public decimal Excavation { get; set; }
    public decimal Backfilling { get; set; }
    public decimal InstallationLabour
    {
        get => _installationLabour;
        set { if (!SetField(ref _installationLabour, value)) return; RaisePricingChanged(); }
    }
    public decimal PlantAndEquipment
    {
        get => _plantAndEquipment;
        set { if (!SetField(ref _plantAndEquipment, value)) return; RaisePricingChanged(); }
    }
    /// <summary>
    /// A field initializer sets the default of 0.30, which does not pass through this setter.
    /// </summary>
    public decimal OverheadsRate
    {
        get => _overheadsRate;
        // Any assignment marks the overhead as configured, even one equal to the current value or
        // one made when a JSON reader restores the property. Unlike the rate setters above, it
        // raises no pricing notifications.
        set { _overheadsRate = value; HasConfiguredOverhead = true; }
    }
    public bool HasConfiguredOverhead { get; set; }
    public decimal StorageHandlingRate { get; set; }
    public decimal PlantEquipmentRate { get; set; }
    public decimal RiskContingencyRate { get; set; }
    public decimal TargetProfitMarginRate { get; set; }
    public decimal PricingConfidence { get; set; }
    public decimal KnowledgeScore { get; set; }
    public KnowledgeMatchConfidence KnowledgeConfidence { get; set; }
    /// <summary>
    /// Default factor rates are decimal fractions passed straight into PricingInputs. For example,
    /// 0.14 here and 0.05 for transport are the values the engine receives until something
    /// overwrites them.
    /// </summary>
    public decimal VatRate { get; set; } = 0.14m;
    public decimal TransportationRate { get; set; } = 0.05m;
    public decimal WastageRate { get; set; } = 0.05m;
    public decimal ToolsRate { get; set; } = 0.03m;
    public decimal TestingRate { get; set; } = 0.05m;
    public decimal HseQaQcBimRate { get; set; } = 0.02m;
    /// <summary>
    /// Backing field for OverheadsRate. HasConfiguredOverhead stays false while this initial value
    /// is untouched.
    /// </summary>
    private decimal _overheadsRate = 0.30m;
    public KnowledgeLinkStatus KnowledgeStatus { get; set; }
    public DateTimeOffset? KnowledgeUpdatedAtUtc { get; set; }

    [JsonIgnore] public Guid CanonicalItemId => Id;
    [JsonIgnore] public string WorkStageDisplay => WorkStageDisplayNames.English(WorkStage);

    /// <summary>
    /// An engineering override for Hierarchy wins. Otherwise, with an engineering profile, the
    /// non-empty Subsystem or else the System with underscores turned into spaces; without a
    /// profile, the flat System the same way, or Section when System is empty. For example, a flat
    /// System of "FIRE_FIGHTING" shows as "FIRE FIGHTING".
    /// </summary>
    [JsonIgnore]
    public string EngineeringSystemGroup =>
        EngineeringOverrideService.Value(this, EngineeringOverrideField.Hierarchy) ??
        (Engineering is { } engineering
            ? engineering.Subsystem.Length > 0 ? engineering.Subsystem : engineering.System.Replace('_', ' ')
            : System.Length > 0 ? System.Replace('_', ' ') : Section);

    /// <summary>
    /// Joins family, material, pressure class and schedule class with " · ", dropping empty and
    /// "GENERIC" parts and case-insensitive repeats. For example, "PIPE", "CARBON_STEEL", "GENERIC"
    /// and "SCH40" give "PIPE · CARBON STEEL · SCH40". Without a profile it uses the flat Family,
    /// or Group when Family is empty.
    /// </summary>
    [JsonIgnore]
    public string EngineeringFamilyGroup =>
        Engineering is { } engineering
            ? string.Join(" · ", new[]
                {
                    engineering.Family.Replace('_', ' '),
                    engineering.Material.Replace('_', ' '),
                    engineering.PressureClass,
                    engineering.ScheduleClass
                }.Where(value => value.Length > 0 && value != "GENERIC").Distinct(StringComparer.OrdinalIgnoreCase))
            : Family.Length > 0 ? Family.Replace('_', ' ') : Group;

    /// <summary>
    /// Joins each level value from EngineeringHierarchyEngine.PathFor with " › ", in the order the
    /// path returns them.
    /// </summary>
    [JsonIgnore]
    public string EngineeringHierarchyDisplay =>
        string.Join(" › ", EngineeringHierarchyEngine.PathFor(this).Select(level => level.Value));

    /// <summary>
    /// Every cost projection below reads this property, so a read after an input change triggers
    /// one recalculation that later reads reuse.
    /// </summary>
    [JsonIgnore]
    public PricingResult Pricing
    {
        get
        {
            // Captures every input passed to the formula engine, including Quantity, the analysis
            // and QsAppliedCosts objects, and the commercial T&C flag. Record-struct equality then
            // compares them member by member with each type's own Equals.
            var stamp = new PricingSourceStamp(
                MaterialSupplyRate, Accessories, VatRate, TransportationRate, WastageRate, ToolsRate,
                CivilWorks, Excavation, Backfilling, InstallationLabour, TestingRate, HseQaQcBimRate,
                OverheadsRate, StorageHandlingRate, PlantEquipmentRate, RiskContingencyRate,
                TargetProfitMarginRate, PlantAndEquipment, Quantity, EngineeringAnalysis, QsAppliedCosts,
                HasSeparateCommercialTcRisk);
            // A cache hit needs both an earlier result and an identical stamp. The first read
            // always calculates.
            if (_cachedPricing is not null && stamp == _pricingStamp) return _cachedPricing;

            // The allocation decides, per cost head, whether analysis components add to the stored
            // rate or replace it. For example, a MaterialSupplyRate of 100 with an allocated 20
            // gives 120 when ReplaceMaterial is false and 20 when it is true.
            var allocation = EngineeringPriceAnalysisService.Allocate(this);
            // A null QsAppliedCosts leaves all three flags false, so the item's own wastage,
            // installation factors and plant factor apply in full.
            bool ownsWastage = QsAppliedCosts?.OwnsWastage ?? false;
            bool excludeInstallationFactors = QsAppliedCosts?.ExcludeInstallationFactors ?? false;
            bool ownsPlantEquipment = QsAppliedCosts?.OwnsPlantEquipment ?? false;
            // Arguments are positional and must match the PricingInputs order. Wastage is zeroed
            // when QS costs own it; tools, testing and HSE are zeroed when installation factors
            // are excluded; the plant factor is zeroed in either plant case. The QS testing and
            // transport costs pass through as nullable values.
            var pricing = PricingFormulaEngine.Calculate(new PricingInputs(
                (allocation.ReplaceMaterial ? 0m : MaterialSupplyRate) + allocation.Material,
                (allocation.ReplaceAccessories ? 0m : Accessories) + allocation.Accessories,
                VatRate,
                TransportationRate,
                ownsWastage ? 0m : WastageRate,
                excludeInstallationFactors ? 0m : ToolsRate,
                CivilWorks,
                Excavation,
                Backfilling,
                (allocation.ReplaceLabour ? 0m : InstallationLabour) + allocation.Labour,
                excludeInstallationFactors ? 0m : TestingRate,
                excludeInstallationFactors ? 0m : HseQaQcBimRate,
                OverheadsRate,
                StorageHandlingRate,
                excludeInstallationFactors || ownsPlantEquipment ? 0m : PlantEquipmentRate,
                RiskContingencyRate,
                TargetProfitMarginRate,
                (allocation.ReplacePlant ? 0m : PlantAndEquipment) + allocation.Plant,
                QsAppliedCosts?.TestingCost,
                HasSeparateCommercialTcRisk,
                QsAppliedCosts?.TransportationCost));
            // The stamp and the result are stored together, so the next read with unchanged inputs
            // returns this exact instance.
            _pricingStamp = stamp;
            _cachedPricing = pricing;
            return pricing;
        }
    }

    public string PricingSource { get; set; } = string.Empty;
    public string PriceSourceType { get; set; } = string.Empty;
    public string PriceSourceDocumentPath { get; set; } = string.Empty;
    public string PriceSourcePage { get; set; } = string.Empty;
    public string PriceSourceSheet { get; set; } = string.Empty;
    public string PriceSourceCell { get; set; } = string.Empty;
    public string PriceSourceVendor { get; set; } = string.Empty;
    public string PriceSourceReference { get; set; } = string.Empty;
    public CommercialTcConfiguration CommercialTcConfiguration { get; set; }
    /// <summary>
    /// True only when a configuration exists with SeparateRisk set and both Source and
    /// DistinctScopeReason non-empty. A missing configuration, or a reason left empty, gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasSeparateCommercialTcRisk =>
        CommercialTcConfiguration is { SeparateRisk: true, Source: { Length: > 0 }, DistinctScopeReason: { Length: > 0 } };
    public string KnowledgeItemId { get; set; } = string.Empty;
    public string KnowledgeReason { get; set; } = string.Empty;
    /// <summary>
    /// Lookups in this dictionary ignore case, so keys differing only in case collide.
    /// </summary>
    public Dictionary<string, string> KnowledgeAttributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read by TenderVariant, DisplayLocation, LinkedBoqRates and HasUnresolvedSourceQuantity. An
    /// empty list makes each of them fall back or report nothing unresolved.
    /// </summary>
    public List<SourceOccurrence> SourceOccurrences { get; set; } = new();
    /// <summary>
    /// Keyed by property name. RememberNumericInput writes and removes entries, and
    /// CurrentNumericInput reads them back.
    /// </summary>
    public Dictionary<string, ManualNumericInput> ManualNumericInputs { get; set; } = new();
    /// <summary>
    /// Backing field for QsAnalysisStatus, starting as "Available".
    /// </summary>
    private string qsStatus = "Available";

    /// <summary>
    /// Starts at -1 until something assigns a viewport slot.
    /// </summary>
    [JsonIgnore] public int QsViewportPosition { get; set; } = -1;
    /// <summary>
    /// Lane identity used by virtualized presentation only. Kept off export/persistence so the
    /// JSON contract stays stable while an open viewport can still be revalidated exactly.
    /// </summary>
    [JsonIgnore] public int QsViewportKind { get; set; }
    [JsonIgnore] public Guid QsViewportGeneration { get; set; }
    [JsonIgnore] public string QsViewportFamilyKey { get; set; } = "";
    [JsonIgnore] public string QsViewportTitle { get; set; } = "";
    [JsonIgnore] public string QsViewportDescription { get; set; } = "";

    /// <summary>
    /// Member names differ from the item properties they hold: Freight is TransportationRate, Site
    /// is HseQaQcBimRate, PlantFactor is PlantEquipmentRate, and Plant is PlantAndEquipment.
    /// </summary>
    private readonly record struct PricingSourceStamp(
        decimal Material,
        decimal Accessories,
        decimal Vat,
        decimal Freight,
        decimal Wastage,
        decimal Tools,
        decimal Civil,
        decimal Excavation,
        decimal Backfilling,
        decimal Labour,
        decimal Testing,
        decimal Site,
        decimal Overhead,
        decimal Storage,
        decimal PlantFactor,
        decimal Risk,
        decimal Margin,
        decimal Plant,
        decimal Quantity,
        EngineeringPriceAnalysis Analysis,
        QsAppliedCosts QsCosts,
        bool SeparateTc
    );

    /// <summary>
    /// A notifying status string excluded from JSON, so it starts again as "Available" for each
    /// loaded instance.
    /// </summary>
    [JsonIgnore]
    public string QsAnalysisStatus
    {
        get => qsStatus;
        set => SetField(ref qsStatus, value);
    }

    public string MepEngineVersion { get; set; } = string.Empty;
    public string MepSystem { get; set; } = string.Empty;
    public string MepFamily { get; set; } = string.Empty;
    public string MepSubfamily { get; set; } = string.Empty;
    public string MepProductType { get; set; } = string.Empty;
    public string MepPrimaryObject { get; set; } = string.Empty;
    public string MepFamilyConfidence { get; set; } = string.Empty;
    public string MepFamilyReason { get; set; } = string.Empty;
    public string MepCanonicalIdentity { get; set; } = string.Empty;
    public MepDiscipline MepValidatedDiscipline { get; set; }
    public double MepDisciplineConfidence { get; set; }
    public string MepDisciplineReason { get; set; } = string.Empty;
    public double MepPrimaryObjectConfidence { get; set; }
    public Dictionary<string, string> MepTechnicalAttributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> MepIncludedAccessories { get; set; } = new();
    public List<PersistedMepSourceProvenance> MepProvenance { get; set; } = new();
    public bool MepRfqValidated { get; set; }
    public List<string> MepRfqBlockingReasons { get; set; } = new();
    /// <summary>
    /// Exact, case-sensitive comparison with UnclassifiedFamily.
    /// </summary>
    [JsonIgnore]
    public bool IsTradeOnlyItem => MepFamily == UnclassifiedFamily;
    /// <summary>
    /// Requires both a non-empty engine version and a non-empty canonical identity. Either one
    /// alone gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasValidatedMepIdentity =>
        MepEngineVersion.Length > 0 && MepCanonicalIdentity.Length > 0;
    [JsonIgnore]
    public string PricingAttentionReason { get; set; } = "";
    /// <summary>
    /// Any non-empty reason counts, including whitespace.
    /// </summary>
    [JsonIgnore]
    public bool HasPricingAttention => PricingAttentionReason.Length > 0;
    public List<EngineeringCompletenessReview> EngineeringCompletenessReviews { get; set; } = [];
    public List<EngineerContextOverride> PricingContextOverrides { get; set; } = [];
    public List<ContextRequirement> PricingContextEvidence { get; set; } = [];

    private string _workingDescription;
    private string _workingNotes;

    /// <summary>
    /// Null means the tender text falls back to the imported Description.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string WorkingDescription
    {
        get => _workingDescription;
        set
        {
            // Whitespace-only input clears the override, and other input is trimmed before it is
            // stored.
            string stored = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Returns early on an unchanged value. Otherwise the three tender properties built
            // from the working description are re-announced.
            if (!SetField(ref _workingDescription, stored)) return;
            OnPropertyChanged(nameof(TenderDescription));
            OnPropertyChanged(nameof(TenderVariant));
            OnPropertyChanged(nameof(TenderDisplayTitle));
        }
    }

    /// <summary>
    /// Unlike WorkingDescription, stored exactly as given, with no trimming and no blank-to-null
    /// mapping.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string WorkingNotes
    {
        get => _workingNotes;
        // TenderNotes reads this value first, so it is re-announced on change.
        set { if (SetField(ref _workingNotes, value)) OnPropertyChanged(nameof(TenderNotes)); }
    }

    /// <summary>
    /// Writing through this property stores only a working override. The imported Description stays
    /// untouched.
    /// </summary>
    [JsonIgnore]
    public string TenderDescription
    {
        get => WorkingDescription ?? Description;
        set => WorkingDescription = value;
    }

    /// <summary>
    /// Reads WorkingNotes, or the imported Notes when it is null. Writing stores WorkingNotes.
    /// </summary>
    [JsonIgnore]
    public string TenderNotes
    {
        get => WorkingNotes ?? Notes;
        set => WorkingNotes = value;
    }

    /// <summary>
    /// Plain-text heading for per-item analysis. Uses the contractor-facing description first and
    /// avoids double-appending MEP descriptors already present in that text.
    /// </summary>
    [JsonIgnore]
    public string ItemAnalysisTitle
    {
        // The text runs in three stages: a subject, a length cap, and then extra descriptors.
        get
        {
            // Uses TenderDescription, or GeneralDescription when that is blank, trimmed of
            // surrounding spaces.
            string subject = (string.IsNullOrWhiteSpace(TenderDescription) ? GeneralDescription : TenderDescription).Trim();
            if (subject.Length == 0)
            {
                // With no description at all, Section and ItemNumber joined by a space form the
                // subject. It may still end up empty.
                subject = string.Join(" ", new[] { Section, ItemNumber }.Where(v => !string.IsNullOrWhiteSpace(v)));
            }
            // Subjects over 110 characters are cut at the last space at or before index 109 when
            // that space lies past index 45, and at 110 characters otherwise, then get an
            // ellipsis. For example, a 150-character subject whose last space before 109 is at
            // index 100 keeps its first 100 characters plus "…".
            if (subject.Length > 110)
            {
                int idealLength = subject.LastIndexOf(' ', 109);
                subject = subject[..(idealLength > 45 ? idealLength : 110)].TrimEnd() + "…";
            }
            // Material, size and rating are appended only when non-blank, not "UNKNOWN" or
            // "GENERIC", and not already in the subject, ignoring case. For example, "Gate valve
            // DN100" with a size of "DN100" and a material of "Brass" gives "Gate valve DN100 ·
            // Brass".
            var details = new[] { Material, SizeOrCapacity, PressureOrRating }
                .Where(v =>
                    !string.IsNullOrWhiteSpace(v) &&
                    v != "UNKNOWN" && v != "GENERIC" &&
                    !subject.Contains(v, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return string.Join(" · ", new[] { subject }.Concat(details));
        }
    }

    /// <summary>
    /// Replaceable list/table title. When absent, preserve the imported contractor wording rather
    /// than reconstructing scheduler metadata (item family/type/size/material/unit) into the
    /// estimator's main line. Engineer working notes and supplier/source metadata remain excluded
    /// from this visible description.
    /// </summary>
    [JsonIgnore]
    public string TenderDisplayTitle
    {
        // A working description wins outright. Next comes the scheduler summary, and last the
        // imported description flattened to one line.
        get
        {
            if (WorkingDescription is { Length: > 0 }) return WorkingDescription;
            // The summary is used only when ItemType and SizeOrCapacity are both non-empty and
            // ItemType is neither placeholder value.
            bool hasSchedulerScopeMetadata =
                ItemType is { Length: > 0 } &&
                SizeOrCapacity is { Length: > 0 } &&
                ItemType is not ("GENERIC" or "UNKNOWN");
            if (hasSchedulerScopeMetadata)
            {
                // For example, "GATE_VALVE", "DN100", "DUCTILE_IRON" and "PN16" give "GATE VALVE ·
                // DN100 · DUCTILE IRON · PN16". Placeholder and blank parts are dropped, along
                // with case-insensitive repeats.
                return string.Join(" · ", new[]
                {
                    ItemType.Replace('_', ' '),
                    SizeOrCapacity,
                    Material.Replace('_', ' '),
                    PressureOrRating
                }.Where(value => !string.IsNullOrWhiteSpace(value) && value is not ("GENERIC" or "UNKNOWN")).Distinct(StringComparer.OrdinalIgnoreCase));
            }
            // Carriage returns and line feeds become spaces so a multi-line Excel cell shows on
            // one line.
            return Description.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }

    /// <summary>
    /// True only when the engineering analysis holds a component with this scope id that
    /// participates as Additional. A missing analysis gives false.
    /// </summary>
    private bool HasConfirmedTenderComponent(string scopeId)
    {
        var analysis = EngineeringAnalysis;
        return analysis?.Components.Any(component => component.ScopeId == scopeId && component.Participation == EngineeringCostParticipation.Additional) == true;
    }
    /// <summary>
    /// Counts add-ons still in Review, plus Recommended ones not yet backed by an additional
    /// analysis component. No add-on state gives 0.
    /// </summary>
    [JsonIgnore]
    public int PendingTenderAddOns => ScopeAddOns?.Items
        .Count(scope => scope.Status == ScopeAddOnStatus.Review ||
            (scope.Status == ScopeAddOnStatus.Recommended && !HasConfirmedTenderComponent(scope.Id))) ?? 0;
    /// <summary>
    /// The checks run in precedence order, and the first that matches decides the state.
    /// </summary>
    [JsonIgnore]
    public TenderPricingState TenderPricingStatus
    {
        get
        {
            // Work outside the base tender is reported as such before any review or rate check.
            if (!IsBaseTenderScope) return TenderPricingState.OutsideBaseScope;
            // A missing unit or an unresolved source quantity forces review, even when a rate
            // exists.
            if (RequiresExceptionalRowReview) return TenderPricingState.NeedsReview;

            var analysis = EngineeringAnalysis;
            var scopes = ScopeAddOns;
            // Stale recommendations, stale add-on evidence, add-ons in Review, or accepted
            // Recommended add-ons without a matching additional component all force review.
            if (analysis?.RecommendationIsStale == true ||
                scopes?.Items.Any(scope =>
                    scope.EvidenceIsStale ||
                    scope.Status == ScopeAddOnStatus.Review ||
                    scope.Status == ScopeAddOnStatus.Recommended && scope.Accepted && !HasConfirmedTenderComponent(scope.Id)) == true)
            {
                return TenderPricingState.NeedsReview;
            }

            // An entered rate counts as priced even when it is zero. Without one, a calculated
            // rate of zero or less means unpriced.
            if (EnteredRate is null && FinalUnitRate <= 0m)
                return TenderPricingState.Unpriced;
            return TenderPricingState.Priced;
        }
    }

    /// <summary>
    /// Called by code that changes ScopeAddOns in place. It re-announces the add-on projections and
    /// the pricing status that read them.
    /// </summary>
    public void NotifyScopeChanged()
    {
        OnPropertyChanged(nameof(ScopeAddOns));
        OnPropertyChanged(nameof(ScopeAddOnChip));
        OnPropertyChanged(nameof(ScopeAddOnCount));
        OnPropertyChanged(nameof(PendingTenderAddOns));
        OnPropertyChanged(nameof(TenderPricingStatus));
    }

    /// <summary>
    /// An empty property name is the INotifyPropertyChanged signal that every property may have
    /// changed, so bindings refresh all values.
    /// </summary>
    public void NotifyEngineeringChanged()
    {
        // A family/scope title affects group headers, variant text, and a possible source key.
        OnPropertyChanged(string.Empty);
    }

    public string EngineeringIdentityStamp { get; set; } = "";
    /// <summary>
    /// Its count drives HasEngineeringOverrides. EngineeringOverrideService reads it to supply Size
    /// and Hierarchy values.
    /// </summary>
    public List<EngineeringOverride> EngineeringOverrides { get; set; } = [];

    /// <summary>Stable supplier projection of I/TC/Tx behaviour. Null means the safe item default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RenriRio.Core.Analysis.QsAppliedCosts QsAppliedCosts { get; set; }
    public string ClassificationSubdiscipline { get; set; } = string.Empty;
    public string ClassificationFamily { get; set; } = string.Empty;
    public string ClassificationReason { get; set; } = string.Empty;
    public string ClassifierVersion { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string PoNumber { get; set; } = string.Empty;

    /// <summary>
    /// Preserves an explicit final rate entered after the calculated build-up. The original
    /// formula, scenario changes and PO detail remain re-derivable from the immutable inputs.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TenderRateOverride EnteredRate
    {
        // Returns null when no manual final rate is set.
        get => _enteredRate;
        set
        {
            // A negative rate throws before any state changes. Null is accepted and clears the
            // override.
            if (value is not null && value.UnitRate < 0m)
                throw new ArgumentOutOfRangeException(nameof(value), "A final rate cannot be negative.");
            // Only a real change re-announces the pricing projections and the entered-rate views.
            if (!SetField(ref _enteredRate, value)) return;
            RaisePricingChanged();
            OnPropertyChanged(nameof(HasEnteredRate));
            OnPropertyChanged(nameof(EditableFinalUnitRate));
            OnPropertyChanged(nameof(TenderPricingStatus));
        }
    }
    /// <summary>
    /// Backing field for EnteredRate.
    /// </summary>
    private TenderRateOverride _enteredRate;
    [JsonIgnore] public bool HasEnteredRate => EnteredRate is not null;
    /// <summary>Source-of-truth calculated row before an explicit manual rate replaces the final projection.</summary>
    [JsonIgnore] public decimal CalculatedUnitRate => Pricing.FinalUnitRate;
    /// <summary>
    /// Reading shows the effective final rate, entered or calculated.
    /// </summary>
    [JsonIgnore]
    public decimal EditableFinalUnitRate
    {
        get => FinalUnitRate;
        // Every assignment stores a new override stamped with the current user name and UTC time,
        // even one equal to the calculated rate. A zero value becomes an entered rate of zero.
        set => EnteredRate = new(
            value,
            Environment.UserName,
            DateTimeOffset.UtcNow,
            "Explicit final unit rate entered by the estimator; calculated build-up retained.");
    }

    /// <summary>True when the imported work stage is the base tender scope, not a resolved engineering state.</summary>
    [JsonIgnore] public bool IsBaseTenderScope => EngineeringCommercialSafety.ParticipatesInBaseTender(this);
    /// <summary>Base-stage participation regardless of rate state; no-price work remains visible.</summary>
    [JsonIgnore] public decimal BaseTenderAmount => IsBaseTenderScope ? FinalAmount : 0m;

    /// <summary>Effective supplier material rate including accepted correction components.</summary>
    [JsonIgnore]
    public decimal EffectiveMaterialSupplyRate
    {
        // Calls Allocate afresh and applies the same replace-or-add rule the Pricing getter uses
        // for material.
        get
        {
            var allocation = EngineeringPriceAnalysisService.Allocate(this);
            return (allocation.ReplaceMaterial ? 0 : MaterialSupplyRate) + allocation.Material;
        }
    }

    [JsonIgnore]
    public decimal EffectiveInstallationLabour
    {
        get
        {
            // The labour counterpart of the material rule, also with a fresh allocation on each
            // read.
            var allocation = EngineeringPriceAnalysisService.Allocate(this);
            return (allocation.ReplaceLabour ? 0 : InstallationLabour) + allocation.Labour;
        }
    }

    [JsonIgnore]
    public decimal EffectivePlantAndEquipment
    {
        get
        {
            // Plant follows the same replace-or-add rule, independent of the plant factor rate.
            var allocation = EngineeringPriceAnalysisService.Allocate(this);
            return (allocation.ReplacePlant ? 0 : PlantAndEquipment) + allocation.Plant;
        }
    }
    [JsonIgnore]
    public decimal EffectiveAccessories
    {
        get
        {
            // Accessories follow the same replace-or-add rule used in the Pricing inputs.
            var allocation = EngineeringPriceAnalysisService.Allocate(this);
            return (allocation.ReplaceAccessories ? 0 : Accessories) + allocation.Accessories;
        }
    }

    /// <summary>
    /// An entered rate always wins over the calculated one.
    /// </summary>
    [JsonIgnore] public decimal FinalUnitRate => EnteredRate?.UnitRate ?? Pricing.FinalUnitRate;
    /// <summary>
    /// For example, a Quantity of 12 at a final rate of 45.50 gives 546.00.
    /// </summary>
    [JsonIgnore] public decimal FinalAmount => Quantity * FinalUnitRate;

    [JsonIgnore] public decimal VatCost => Pricing.VatCost;
    [JsonIgnore] public decimal TotalMaterialCost => Pricing.TotalMaterialCost;
    [JsonIgnore] public decimal TransportationCost => Pricing.TransportationCost;
    [JsonIgnore] public decimal MaterialWastageCost => Pricing.MaterialWastageCost;
    [JsonIgnore] public decimal ToolsAndEquipmentCost => Pricing.ToolsAndEquipmentCost;
    [JsonIgnore] public decimal TotalDirectCost => Pricing.TotalDirectCost;
    [JsonIgnore] public decimal TestingAndCommissioningCost => Pricing.TestingAndCommissioningCost;
    [JsonIgnore] public decimal HseQaQcBimCost => Pricing.HseQaQcBimCost;
    [JsonIgnore] public decimal DryCost => Pricing.DryCost;
    [JsonIgnore] public decimal StorageHandlingCost => Pricing.StorageHandlingCost;
    [JsonIgnore] public decimal PlantEquipmentFactorCost => Pricing.PlantEquipmentFactorCost;
    [JsonIgnore] public decimal DirectBaseCost => Pricing.DirectBaseCost;
    /// <summary>
    /// Clamped at zero. If CostBeforeProfit is 900 and DirectBaseCost is 1000, the result is 0, not
    /// -100.
    /// </summary>
    [JsonIgnore] public decimal TotalIndirectCost => Math.Max(0m, Pricing.CostBeforeProfit - Pricing.DirectBaseCost);
    [JsonIgnore] public decimal RiskContingencyCost => Pricing.RiskContingencyCost;
    [JsonIgnore] public decimal CorporateOverheadCost => Pricing.CorporateOverheadCost;
    [JsonIgnore] public decimal CostBeforeProfit => Pricing.CostBeforeProfit;
    [JsonIgnore] public decimal TargetProfitAmount => Pricing.TargetProfitAmount;

    /// <summary>
    /// Uses Location, then the first source occurrence with a sheet name, then the item's own
    /// SourceSheet. When all of these are blank it gives "All Buildings".
    /// </summary>
    [JsonIgnore] public string DisplayLocation =>
        !string.IsNullOrWhiteSpace(Location)
            ? Location
            : SourceOccurrences.FirstOrDefault(source => !string.IsNullOrWhiteSpace(source.SourceSheet))?.SourceSheet ??
              (string.IsNullOrWhiteSpace(SourceSheet) ? "All Buildings" : SourceSheet);

    /// <summary>
    /// An explicit BuildingType wins. Otherwise the type is guessed from the display location text.
    /// </summary>
    [JsonIgnore] public string DisplayBuildingType =>
        string.IsNullOrWhiteSpace(BuildingType) ? InferBuildingType(DisplayLocation) : BuildingType;

    /// <summary>
    /// CallerMemberName supplies the calling property's name. An equal value returns false without
    /// raising, which lets callers skip their dependent notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Lists every projection derived from Pricing or the entered rate. A new derived cost property
    /// stays stale in bindings unless it is added here.
    /// </summary>
    private void RaisePricingChanged()
    {
        OnPropertyChanged(nameof(CapturedAmount));
        OnPropertyChanged(nameof(EditableFinalUnitRate));
        OnPropertyChanged(nameof(CalculatedUnitRate));
        OnPropertyChanged(nameof(TenderPricingStatus));
        OnPropertyChanged(nameof(Pricing));
        OnPropertyChanged(nameof(FinalUnitRate));
        OnPropertyChanged(nameof(FinalAmount));
        OnPropertyChanged(nameof(VatCost));
        OnPropertyChanged(nameof(TotalMaterialCost));
        OnPropertyChanged(nameof(TransportationCost));
        OnPropertyChanged(nameof(MaterialWastageCost));
        OnPropertyChanged(nameof(ToolsAndEquipmentCost));
        OnPropertyChanged(nameof(TotalDirectCost));
        OnPropertyChanged(nameof(TestingAndCommissioningCost));
        OnPropertyChanged(nameof(HseQaQcBimCost));
        OnPropertyChanged(nameof(DryCost));
        OnPropertyChanged(nameof(StorageHandlingCost));
        OnPropertyChanged(nameof(PlantEquipmentFactorCost));
        OnPropertyChanged(nameof(DirectBaseCost));
        OnPropertyChanged(nameof(TotalIndirectCost));
        OnPropertyChanged(nameof(RiskContingencyCost));
        OnPropertyChanged(nameof(CorporateOverheadCost));
        OnPropertyChanged(nameof(CostBeforeProfit));
        OnPropertyChanged(nameof(TargetProfitAmount));
    }

    /// <summary>
    /// With no subscribers, nothing is raised and no error occurs.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Checks run in a fixed order and the first match wins, ignoring case. For example, "Villa
    /// Tower Block" gives "Villa" and "External Works" gives "Infrastructure".
    /// </summary>
    private static string InferBuildingType(string value)
    {
        if (value.Contains("villa", StringComparison.OrdinalIgnoreCase)) return "Villa";
        if (value.Contains("tower", StringComparison.OrdinalIgnoreCase)) return "Tower";
        if (value.Contains("hotel", StringComparison.OrdinalIgnoreCase)) return "Hotel";
        if (value.Contains("office", StringComparison.OrdinalIgnoreCase)) return "Office";
        if (value.Contains("retail", StringComparison.OrdinalIgnoreCase)) return "Retail";
        if (value.Contains("podium", StringComparison.OrdinalIgnoreCase)) return "Podium";
        if (value.Contains("commercial", StringComparison.OrdinalIgnoreCase)) return "Commercial";
        if (value.Contains("residential", StringComparison.OrdinalIgnoreCase)) return "Residential";
        if (value.Contains("infrastructure", StringComparison.OrdinalIgnoreCase) || value.Contains("external", StringComparison.OrdinalIgnoreCase)) return "Infrastructure";
        // Text matching none of the keywords is labelled "Other".
        return "Other";
    }

    /// <summary>
    /// Confirmation overrides unresolved source quantities, so a change re-announces the captured
    /// values and the status that depend on it.
    /// </summary>
    public bool QuantityConfirmedByEngineer
    {
        get => quantityConfirmedByEngineer;
        set
        {
            if (SetField(ref quantityConfirmedByEngineer, value))
            {
                OnPropertyChanged(nameof(CapturedQuantity));
                OnPropertyChanged(nameof(CapturedAmount));
                OnPropertyChanged(nameof(TenderPricingStatus));
            }
        }
    }

    /// <summary>
    /// True while any source occurrence has an unresolved quantity and no engineer has confirmed
    /// the quantity.
    /// </summary>
    [JsonIgnore]
    public bool HasUnresolvedSourceQuantity =>
        !QuantityConfirmedByEngineer &&
        SourceOccurrences.Any(s => s.QuantityUnresolved);

    /// <summary>
    /// Null while the source quantity is unresolved, so it is not shown as a real figure.
    /// </summary>
    [JsonIgnore]
    public decimal? CapturedQuantity => HasUnresolvedSourceQuantity ? null : Quantity;

    /// <summary>
    /// A unit of length zero triggers review. Whitespace-only units do not.
    /// </summary>
    [JsonIgnore]
    public bool RequiresExceptionalRowReview =>
        Unit.Length == 0 ||
        HasUnresolvedSourceQuantity;

    /// <summary>
    /// Follows CapturedQuantity: null while unresolved, otherwise FinalAmount.
    /// </summary>
    [JsonIgnore]
    public decimal? CapturedAmount => HasUnresolvedSourceQuantity ? null : FinalAmount;

    /// <summary>
    /// Overwrites the supplier only when no manual approval exists. Null input becomes an empty
    /// string after trimming.
    /// </summary>
    public void ApplySourceSupplier(string supplier)
    {
        if (!SupplierManuallyApproved)
        {
            Supplier = supplier?.Trim() ?? "";
        }
    }

    /// <summary>
    /// WorksheetInput describes an arbitrary worksheet expression as Model = Expression * Scale.
    /// The evaluated invariant remains checked, but callers that understand the worksheet model
    /// may keep compact BOQ expressions when Scale is deliberately not positive one.
    /// </summary>
    public void RememberNumericInput(string property, RenriRio.Core.Analysis.NumericExpressionResult result, decimal scale = 1m)
    {
        // Entering a quantity by hand counts as engineer confirmation. The two extra notifications
        // fire even when the flag was already set.
        if (property == nameof(Quantity))
        {
            // Goes through the property setter, which also re-announces TenderPricingStatus when
            // the flag actually changes.
            QuantityConfirmedByEngineer = true;
            OnPropertyChanged(nameof(CapturedQuantity));
            OnPropertyChanged(nameof(CapturedAmount));
        }
        // Keeps the worksheet input when the result carries one, drops any stored input when there
        // is no formula, and otherwise stores the formula with its value times the scale. For
        // example, a value of 2.5 with a scale of 1000 records a model value of 2500.
        if (result.WorksheetInput is { } input) ManualNumericInputs[property]=input;
        else if (result.ExcelFormula is null) ManualNumericInputs.Remove(property);
        else ManualNumericInputs[property] = new(result.OriginalText, result.Value * scale, result.ExcelFormula, scale);
    }

    public ManualNumericInput CurrentNumericInput(string property, decimal modelValue)
    {
        // Returns the stored input only when its model value still equals the current value. After
        // the value changes elsewhere, the stale formula is ignored and null comes back.
        return ManualNumericInputs.TryGetValue(property, out var input) && input.ModelValue == modelValue
            ? input
            : null;
    }

    public string NumericInputExcelFormula(string property, decimal modelValue)
    {
        var input = CurrentNumericInput(property, modelValue);
        // A scale of 1 returns the formula as stored. Any other scale wraps it with
        // invariant-culture formatting, so the formula "A1+B1" with a scale of 0.001 becomes
        // "(A1+B1)*0.001".
        return input is null
            ? null
            : input.InputScale == 1m
                ? input.ExcelFormula
                : $"({input.ExcelFormula})*{input.InputScale.ToString(global::System.Globalization.CultureInfo.InvariantCulture)}";
    }
}
