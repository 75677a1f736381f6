using System.Collections.Generic;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Wpf.ViewModels;
using System.Text.Json;

// A single value written to one property of a tender item, with the expression it came from, if any.
internal sealed record TenderValueEdit(BoqItem Item, string Property, object Value, string? Expression = null);

// Field-wise restore for the tender session, chosen over a whole-project JSON clone: the live
// per-item fields (ManualNumericInputs, EngineeringCompletenessReviews, source blocks,
// QsAppliedCosts) must round-trip unchanged, and the tender is exactly this set.
internal sealed record TenderItemEditState(
    decimal Quantity, decimal Material, decimal Accessories, decimal Labour, decimal Plant,
    decimal Civil, decimal Excavation, decimal Backfill, TenderRateOverride? EnteredRate,
    string Description, string Notes, ComplexTenderEditSnapshot Complex, TenderSourceEditState Source,
    QsAppliedCosts? QsCosts)
{
    // Supplier lives on BoqItem itself. Approval is captured alongside, so a restore brings back
    // both the supplier text and whether it was approved.
    public string Supplier { get; init; } = "";
    public bool SupplierApproved { get; init; }
    public bool QuantityConfirmed { get; init; }
    // Serialized, so the snapshot keeps a plain-data copy rather than holding a live reference
    // to the item's own dictionary.
    public string NumericInputsJson { get; init; } = "{}";
    public CommercialTcConfiguration CommercialTc { get; init; }
    // Serialized for the same reason NumericInputsJson above is: the entries must restore
    // field-for-field, whatever happens to the live list afterwards.
    public string CompletenessReviewsJson { get; init; } = "[]";

    // Same serialized-copy rationale as CompletenessReviewsJson above: a JSON serialization makes
    // it a genuine point-in-time copy regardless of how the live list evolves afterwards.
    public string ContextOverridesJson { get; init; } = "[]";

    /// <summary>
    /// Serializing at capture time makes the lists and dictionary point-in-time copies; the
    /// remaining fields are read as they stand on the item.
    /// </summary>
    public static TenderItemEditState Capture(BoqItem item) => new(
        item.Quantity, item.MaterialSupplyRate, item.Accessories, item.InstallationLabour,
        item.PlantAndEquipment, item.CivilWorks, item.Excavation, item.Backfilling, item.EnteredRate,
        item.WorkingDescription, item.WorkingNotes,
        ComplexTenderEditSnapshot.Capture(item), TenderSourceEditState.Capture(item), item.QsAppliedCosts)
    {
        QuantityConfirmed = item.QuantityConfirmedByEngineer,
        Supplier = item.Supplier,
        SupplierApproved = item.SupplierManuallyApproved,
        CommercialTc = item.CommercialTcConfiguration,
        ContextOverridesJson = JsonSerializer.Serialize(item.PricingContextOverrides),
        CompletenessReviewsJson = JsonSerializer.Serialize(item.EngineeringCompletenessReviews),
        NumericInputsJson = JsonSerializer.Serialize(item.ManualNumericInputs),
    };

    /// <summary>
    /// Writes every captured field back onto the item, overwriting its current values.
    /// </summary>
    public void Restore(BoqItem item)
    {
        item.Quantity = Quantity;
        item.MaterialSupplyRate = Material;
        item.Accessories = Accessories;
        item.InstallationLabour = Labour;
        item.PlantAndEquipment = Plant;
        item.CivilWorks = Civil;
        item.Excavation = Excavation;
        item.Backfilling = Backfill;
        item.EnteredRate = EnteredRate;
        item.WorkingDescription = Description;
        item.WorkingNotes = Notes;
        item.QsAppliedCosts = QsCosts;
        Complex.Restore(item);
        Source.Restore(item);
        // This runs after the complex and source state are restored and before supplier, approvals
        // and the JSON-backed lists are written back, so anything reacting to it sees the
        // engineering fields already in place.
        item.NotifyEngineeringChanged();
        item.Supplier = Supplier;
        item.SupplierManuallyApproved = SupplierApproved;
        item.QuantityConfirmedByEngineer = QuantityConfirmed;
        item.CommercialTcConfiguration = CommercialTc;
        // Each restore deserializes a fresh list, so the item never shares an instance with the
        // snapshot and the same snapshot can be restored repeatedly; a JSON null falls back to an
        // empty list.
        item.PricingContextOverrides = JsonSerializer.Deserialize<List<EngineerContextOverride>>(ContextOverridesJson) ?? new();
        item.EngineeringCompletenessReviews = JsonSerializer.Deserialize<List<EngineeringCompletenessReview>>(CompletenessReviewsJson) ?? new();
        item.ManualNumericInputs = JsonSerializer.Deserialize<Dictionary<string, ManualNumericInput>>(NumericInputsJson) ?? new();
    }

    /// <summary>
    /// Recomputes the line total from the snapshot's own values, so history can show a past amount
    /// without touching the live item; the item only supplies the rates and analysis the snapshot
    /// does not hold.
    /// </summary>
    public decimal Amount(BoqItem item)
    {
        // An entered rate takes precedence over every build-up field: for example, a quantity of
        // 12 at an entered unit rate of 150 gives 1800, whatever the cost rates are.
        if (EnteredRate != null) return Quantity * EnteredRate.UnitRate;
        // A throwaway item, so that computing FinalAmount never writes the snapshot's values into
        // the live item.
        BoqItem clone = new()
        {
            Quantity = Quantity,
            MaterialSupplyRate = Material,
            Accessories = Accessories,
            InstallationLabour = Labour,
            PlantAndEquipment = Plant,
            CivilWorks = Civil,
            Excavation = Excavation,
            Backfilling = Backfill,
            EngineeringAnalysis = item.EngineeringAnalysis,
            QsAppliedCosts = QsCosts,
            CommercialTcConfiguration = CommercialTc,
            VatRate = item.VatRate,
            TransportationRate = item.TransportationRate,
            WastageRate = item.WastageRate,
            ToolsRate = item.ToolsRate,
            TestingRate = item.TestingRate,
            HseQaQcBimRate = item.HseQaQcBimRate,
            OverheadsRate = item.OverheadsRate,
            StorageHandlingRate = item.StorageHandlingRate,
            PlantEquipmentRate = item.PlantEquipmentRate,
            RiskContingencyRate = item.RiskContingencyRate,
            TargetProfitMarginRate = item.TargetProfitMarginRate,
        };
        // The complex factors are applied last, after all base rates and markups have been set, so
        // they act on the full snapshot values.
        Complex.Factors.Apply(clone);
        return clone.FinalAmount;
    }
}

// The one change the tender session records: before/after captured around each committed edit.
internal sealed record TenderItemChange(BoqItem Item, TenderItemEditState Before, TenderItemEditState After);
