/*
 * Applies pricing changes to Breakdown items of one discipline. ApplyCostFactorsAsync checks a
 * full set of ten cost-factor percentages, plus an optional VAT, and writes them into the
 * discipline's pricing editor, undoing those writes if one fails. It then applies each factor that
 * changed to the item collection through BreakdownCostFactorApplicator, sets VAT on items, logs
 * the run and saves state. ApplyLibraryRate writes a verified cost-library rate into one item with
 * its source details, commits it as a tender change and records the application. It restores the
 * item if anything throws. Both methods run their checks before the first write.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;
using RenriRio.Core.UseCases;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Percentages arrive on a 0 to 100 scale and become rates rounded to six decimals away from
    /// zero, so 7.5 becomes 0.075 and 12.34567891 becomes 0.123457.
    /// </summary>
    public async Task ApplyCostFactorsAsync(MepDiscipline discipline, CostFactorApplyScope scope, IReadOnlyDictionary<string, decimal> percentages, string? systemOverride = null, IReadOnlyDictionary<string, ManualNumericInput>? numericInputs = null)
    {
        // Each key is also the name of the editor property read and set by reflection below, so it
        // must name a BreakdownPercentageEditor property that holds a decimal.
        var fields = new (string Key, BreakdownCostFactor Factor)[]
        {
            (nameof(BreakdownPercentageEditor.FreightDeliveryPercent),BreakdownCostFactor.FreightDelivery),
            (nameof(BreakdownPercentageEditor.StorageHandlingPercent),BreakdownCostFactor.StorageHandling),
            (nameof(BreakdownPercentageEditor.WastagePercent),BreakdownCostFactor.Wastage),
            (nameof(BreakdownPercentageEditor.SmallToolsPercent),BreakdownCostFactor.SmallTools),
            (nameof(BreakdownPercentageEditor.PlantEquipmentPercent),BreakdownCostFactor.PlantEquipment),
            (nameof(BreakdownPercentageEditor.TestingCommissioningPercent),BreakdownCostFactor.TestingCommissioning),
            (nameof(BreakdownPercentageEditor.SiteIndirectsPercent),BreakdownCostFactor.SiteIndirectsPreliminaries),
            (nameof(BreakdownPercentageEditor.RiskContingencyPercent),BreakdownCostFactor.RiskContingency),
            (nameof(BreakdownPercentageEditor.CorporateOverheadPercent),BreakdownCostFactor.CorporateOverhead),
            (nameof(BreakdownPercentageEditor.TargetProfitMarginPercent),BreakdownCostFactor.TargetProfitMargin)
        };
        // The dictionary must hold exactly these ten keys, or these ten plus VatPercent, and every
        // value, VAT included, must lie between 0 and 100. An eleventh key other than VatPercent
        // or a missing factor fails here.
        if (percentages.Count != fields.Length && (percentages.Count != fields.Length + 1 || !percentages.ContainsKey(nameof(BreakdownPercentageEditor.VatPercent))) ||
            percentages.TryGetValue(nameof(BreakdownPercentageEditor.VatPercent), out var submittedVat) && (submittedVat < 0m || submittedVat > 100m) || fields.Any(field => !percentages.TryGetValue(field.Key, out var value) || value < 0m || value > 100m))
            throw new ArgumentException(L("Enter valid percentages for every cost factor.", "أدخل نسبًا صحيحة لجميع عوامل التكلفة."));
        // Takes a set of the ids selected now, used for Selected scope and passed to every
        // validate and apply call.
        var selected = (discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds).ToHashSet();
        // An explicit systemOverride takes precedence over the system filter shown for the
        // discipline.
        string? system = systemOverride ?? (discipline == MepDiscipline.Mechanical ? MechanicalSystemFilter : ElectricalSystemFilter);
        if (scope == CostFactorApplyScope.Selected && selected.Count == 0) throw new InvalidOperationException(L("Select Breakdown rows first.", "حدد بنود تحليل الأسعار أولًا."));
        if (scope == CostFactorApplyScope.BySystem && string.IsNullOrWhiteSpace(system)) throw new InvalidOperationException(L("Choose a system first.", "اختر النظام أولًا."));
        var editor = discipline == MepDiscipline.Mechanical ? MechanicalPricing : ElectricalPricing;
        var source = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        DisciplineIntegrityGuard.ValidateCollection(source, discipline);
        var oldVat = editor.Model.VatRate;
        // VAT targets are this discipline's items outside the "PC Sum" section, matched in any
        // letter case.
        var targets = source.Where(i => i.Discipline == discipline && !string.Equals(i.Section, "PC Sum", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Snapshot of the editor's current values, used both to spot changed factors and to roll
        // back if writing fails.
        var currentPercentages = fields.ToDictionary(field => field.Key, field => (decimal)(typeof(BreakdownPercentageEditor).GetProperty(field.Key)!.GetValue(editor) ?? 0m));
        var previousInputs = new Dictionary<string, ManualNumericInput>(editor.Model.NumericInputs);
        // Expression metadata is accepted only for VatPercent or for names CostFactorExpression
        // treats as scientific inputs.
        if (numericInputs != null && numericInputs.Any(input => input.Key != nameof(BreakdownPercentageEditor.VatPercent) && !CostFactorExpression.IsScientificInputName(input.Key)))
            throw new ArgumentException("Cost factor expression metadata does not match its validated value.");
        // A factor counts as touched when scope is Selected, its percentage differs or its
        // expression differs. This pass validates the same factors the apply loop below touches,
        // so a bad factor throws before any editor value or item changes.
        foreach (var field in fields) if (scope == CostFactorApplyScope.Selected || currentPercentages[field.Key] != percentages[field.Key] || NumericInputsDiffer(field.Key)) BreakdownCostFactorApplicator.ValidateApply(source, discipline, field.Factor, Math.Round(currentPercentages[field.Key] / 100m, 6, MidpointRounding.AwayFromZero), Math.Round(percentages[field.Key] / 100m, 6, MidpointRounding.AwayFromZero), scope, selected, system);
        // The flag stays true only while editor values are written and is cleared in finally, even
        // on failure.
        _factorBatchActive = true;
        try
        {
            // Only keys in percentages are synced: a submitted expression is stored, and a key
            // with no submitted expression loses its stored one.
            if (numericInputs != null)
                foreach (var key in percentages.Keys)
                {
                    if (numericInputs.TryGetValue(key, out var input)) editor.Model.NumericInputs[key] = input;
                    else editor.Model.NumericInputs.Remove(key);
                }
            // VAT is not written here; the editor's VatPercent is set only after the items get
            // their new VAT.
            foreach (var (key, _) in fields)
                typeof(BreakdownPercentageEditor).GetProperty(key)!.SetValue(editor, percentages[key]);
        }
        catch
        {
            // Restores the expression dictionary and all ten editor values from the snapshots
            // before rethrowing.
            editor.Model.NumericInputs = previousInputs;
            foreach (var (key, _) in fields)
                typeof(BreakdownPercentageEditor).GetProperty(key)!.SetValue(editor, currentPercentages[key]);
            throw;
        }
        finally { _factorBatchActive = false; }
        editor.ApplyScope = scope;
        // Each touched factor gets its old and new rate, together with the stored expression that
        // ExpressionForRate returns for the new rate.
        foreach (var (key, factor) in fields)
            if (scope == CostFactorApplyScope.Selected || currentPercentages[key] != percentages[key] || NumericInputsDiffer(key))
                BreakdownCostFactorApplicator.Apply(
                    source,
                    discipline,
                    factor,
                    Math.Round(currentPercentages[key] / 100m, 6, MidpointRounding.AwayFromZero),
                    Math.Round(percentages[key] / 100m, 6, MidpointRounding.AwayFromZero),
                    scope,
                    selected,
                    system,
                    editor.Model.ExpressionForRate(
                        key,
                        Math.Round(percentages[key] / 100m, 6, MidpointRounding.AwayFromZero)));
        // VAT goes to every target regardless of scope; for example 15 becomes a rate of 0.15 on
        // each item.
        if (percentages.TryGetValue(nameof(BreakdownPercentageEditor.VatPercent), out var vat))
        {
            var vatRate = Math.Round(vat / 100m, 6, MidpointRounding.AwayFromZero);
            foreach (var item in targets)
            {
                item.VatRate = vatRate;
                var input = editor.Model.ExpressionForRate(
                    nameof(BreakdownPercentageEditor.VatPercent),
                    vatRate);
                // The item keeps an expression for VatRate only when the editor holds one matching
                // the new rate; otherwise any old one is removed.
                if (input != null)
                    item.ManualNumericInputs[nameof(BoqItem.VatRate)] = input;
                else
                    item.ManualNumericInputs.Remove(nameof(BoqItem.VatRate));
            }
            editor.VatPercent = vat;
        }
        // Every item in the collection is notified, not only the VAT targets.
        foreach (var item in source)
            item.NotifyEngineeringChanged();
        // The detail field joins discipline, scope, system and user name with bars; the system may
        // be empty for other scopes.
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "COST_FACTORS", "APPLIED", $"{discipline}|{scope}|{system}|{Environment.UserName}"));
        await SaveStateAsync();

        // A submitted expression that differs from the remembered one counts as a change even when
        // the percentage is the same.
        bool NumericInputsDiffer(string key) => numericInputs != null &&
            (numericInputs.TryGetValue(key, out var next) ? !previousInputs.TryGetValue(key, out var prior) || prior != next : previousInputs.ContainsKey(key));
    }
    /// <summary>
    /// Writes a verified library rate into either the final unit rate or the material supply rate,
    /// as finalRate selects.
    /// </summary>
    internal void ApplyLibraryRate(BoqItem item, CostEvidence evidence, decimal appliedRate, bool finalRate)
    {
        // The item must be the same instance indexed under its Id, not just an item with an equal
        // Id.
        if (!_breakdownItemIndex.TryGetValue(item.Id,out var owned) || !ReferenceEquals(owned, item))
            throw new InvalidOperationException("The target item no longer belongs to this project.");
        if (evidence.Status != CostDataStatus.Verified) throw new InvalidOperationException("Only engineer-verified evidence can be applied.");
        // Currency is compared ignoring case, and units are compared after normalization.
        if (!evidence.Currency.Equals(State.PricingCurrency, StringComparison.OrdinalIgnoreCase) || CostTechnicalNormalizer.NormalizeUnit(evidence.Unit) != CostTechnicalNormalizer.NormalizeUnit(item.Unit)) throw new InvalidOperationException("Source currency and unit must match the project item.");
        if (appliedRate < 0m) throw new ArgumentOutOfRangeException(nameof(appliedRate));
        DisciplineIntegrityGuard.ValidatePriceLink(item, evidence.Discipline, evidence.OriginalDescription);
        // Snapshot used to detect whether anything changed and to restore the item on failure.
        var before = TenderItemEditState.Capture(item);
        try
        {
            if (finalRate) item.EditableFinalUnitRate = appliedRate; else item.MaterialSupplyRate = appliedRate;
            item.PricingSource = $"Cost Library:{evidence.SourceType}:{evidence.SourceRecordId}:{evidence.Currency}";
            item.PricingConfidence = evidence.MatchScore;
            item.PriceSourceType = evidence.SourceType.ToString(); item.PriceSourceDocumentPath = evidence.SourceFile; item.PriceSourceSheet = evidence.SourceLocation; item.PriceSourceCell = string.Empty; item.PriceSourcePage = string.Empty; item.PriceSourceVendor = evidence.Supplier; item.PriceSourceReference = evidence.SourceRecordId;
            item.ApplySourceSupplier(evidence.Supplier);
            // Drops any stored manual expression for the field just written, so it does not remain
            // attached to the library value.
            item.ManualNumericInputs.Remove(finalRate ? nameof(BoqItem.EditableFinalUnitRate) : nameof(BoqItem.MaterialSupplyRate));
            var after = TenderItemEditState.Capture(item);
            // When the write changes nothing, it returns without a commit or an application
            // record.
            if (before == after) return;
            // The project name falls back to the supplier when the evidence has none.
            var application = new CostRateApplication(item.Id, evidence.SourceType, evidence.SourceRecordId, string.IsNullOrWhiteSpace(evidence.Project) ? evidence.Supplier : evidence.Project, evidence.PriceDate, evidence.Rate, evidence.Currency, appliedRate, DateTimeOffset.UtcNow, Environment.UserName, finalRate ? "FinalUnitRate" : "MaterialSupplyRate", item.Discipline, evidence.Discipline);
            CommitTenderChanges(new[] { new TenderItemChange(item, before, after) }, "Apply reviewed cost evidence", application);
            // The record is added only after the commit returns; an exception anywhere above
            // restores the item and rethrows.
            State.CostRateApplications.Add(application);
        }
        catch { before.Restore(item); throw; }
    }
}
