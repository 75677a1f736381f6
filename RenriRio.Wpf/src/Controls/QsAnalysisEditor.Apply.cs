/*
 * Reads values from overlay controls, validates them, and stores the result as new immutable
 * copies of the editor's unit-rate build-up state. Most handlers either replace the active scope's
 * mode by copying buildUp.Modes and overwriting the buildUp.Scope key, or pass a with-expression
 * copy of a cost entry to SetEntry. Failures show a localized message in an error block, turn a
 * basis box red, or throw InvalidDataException. Most successful paths finish with CloseOverlay
 * then Render, so the screen redraws from the new state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using RenriRio.Core.Analysis;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    void ApplyElectricalLengths(ElectricalLengthEdit edit, Func<ElectricalLengthNetwork> network)
    {
        // An unresolved measurement or an empty reference rejects the edit before any network is
        // built; the exception goes to the caller rather than being shown here.
        if (edit.Measurement==ElectricalMeasurement.Unresolved || edit.Reference.Length==0) throw new InvalidDataException(L("Select and document the measurement basis.","حدد ووثق أساس القياس."));
        // Only the route-network basis builds the network; other bases bind with no measured
        // network.
        var measured = edit.Measurement==ElectricalMeasurement.RouteNetwork ? network() : null;
        var binding = new ElectricalLengthBinding(edit.Measurement, edit.Reference, edit.Group, measured);
        var analysis = ElectricalLengthAnalysis.Attach(Mode, binding, vm.State.PricingCurrency);
        // The ownership check runs only with a measured network. It pairs every source BOQ id with
        // its template snapshot, across all QS analyses that have a snapshot, and checks them
        // against this item's id, quantity and unit.
        if (measured is not null)
            ElectricalLengthAnalysis.ValidateOwnership(vm.State.QsAnalyses.Where(a => a.TemplateSnapshot is not null).SelectMany(a => a.SourceBoqIds.Select(id => (id, a.TemplateSnapshot!))), item.Id, analysis.SourceTemplate, item.Quantity, item.Unit);
        // Copying the dictionary before overwriting leaves the previous buildUp's Modes untouched;
        // only the active scope's key changes.
        buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = analysis } };
        CloseOverlay(); Render();
    }
    /// <summary>
    /// Produces text such as "R1 → G1: 120 / 40 = 3 supply per BOQ; installation 2", with up to
    /// eight significant digits. Single throws if the group id is missing or appears more than once
    /// in the network.
    /// </summary>
    string ElectricalQuantityText(ElectricalLengthNetwork network, ElectricalLengthQuantity q) =>
        $"{q.ResourceId} → {q.GroupId}: {q.AllocatedPurchased:G8} / {network.Groups.Single(g => g.Id == q.GroupId).BoqQuantity:G8} = {q.PurchasedPerBoq:G8} " + L("supply per BOQ; installation ", "توريد لكل وحدة؛ تركيب ") + $"{q.InstalledPerBoq:G8}";
    /// <summary>
    /// Every failure, including parse, allocation and duplicate-ID errors, is caught and written to
    /// the error block, so the resource form stays open for correction.
    /// </summary>
    void SaveElectricalResource(ElectricalLengthEdit edit, ElectricalRouteResource resource, bool exists, TextBox id, TextBox material, ComboBox kind, TextBox circuit, TextBox role, TextBox cores, TextBox runs, TextBox routes, TextBox slack, TextBox pulling, TextBox waste, TextBox count, CheckBox measured, TextBox evidence, TextBox allocations, ComboBox supply, TextBox supplyRef, ComboBox install, TextBox installRef, TextBlock error)
    {
        try
        {
            // Counts use current-culture integer parsing, and zero or negative values are
            // rejected. For example, "0" or "2.5" fails.
            if (!int.TryParse(cores.Text, out var coreCount) || !int.TryParse(runs.Text, out var runCount) || coreCount <= 0 || runCount <= 0) throw new InvalidDataException(L("Core and run counts must be positive integers.", "عدد القلوب والمسارات يجب أن يكون عددًا صحيحًا موجبًا."));
            var allocated = ElectricalIds(allocations.Text).Select(s =>
            {
                // Each allocation token must be "group=share". For example, "G1=0.5" gives group
                // "G1" and share 0.5, parsed with the invariant culture so the decimal separator
                // is '.'. "G1=0.5=x" splits into three parts and fails.
                var parts = s.Split('=');
                if (parts.Length != 2 || !decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var share)) throw new InvalidDataException("Group=share");
                return new ElectricalAllocation(parts[0].Trim(), share);
            }).ToArray();
            // Both scope decisions are restamped with the current OS user and UTC time on every
            // save, even when the responsibility is unchanged.
            var updated = resource with
            {
                Id = id.Text.Trim(), Material = material.Text.Trim(), Kind = ElectricalSelected<ElectricalResourceKind>(kind), CircuitId = circuit.Text.Trim(), Role = role.Text.Trim(),
                CoreCount = coreCount, ParallelCount = runCount, RouteIds = ElectricalIds(routes.Text),
                SlackM = ElectricalNumber(slack), PullingAllowanceM = ElectricalNumber(pulling), WasteFraction = ElectricalNumber(waste), ActualCount = ElectricalNumber(count),
                AllowancesAlreadyMeasured = measured.IsChecked == true, AllowanceReference = evidence.Text.Trim(), Allocations = allocated,
                Supply = new ElectricalScopeDecision(ElectricalSelected<ElectricalResponsibility>(supply), supplyRef.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow),
                Installation = new ElectricalScopeDecision(ElectricalSelected<ElectricalResponsibility>(install), installRef.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow)
            };
            // The resource being edited is excluded from the uniqueness test, so keeping its own
            // ID passes.
            if (updated.Id.Length == 0 || edit.Resources.Any(r => r.Id == updated.Id && r != resource)) throw new InvalidDataException(L("Use a unique resource ID.", "استخدم معرف مورد فريدًا."));
            // An existing resource is replaced at its original index so list order is kept; a new
            // one is appended.
            if (exists) edit.Resources[edit.Resources.IndexOf(resource)] = updated;
            else edit.Resources.Add(updated);
            // Reopening the electrical editor shows the updated resource list instead of closing
            // the overlay.
            OpenElectricalLengths(edit);
        }
        catch (Exception ex) { error.Text = ex.Message; }
    }
    decimal ElectricalNumber(TextBox box)
    {
        // Any text that Parse rejects throws here, so the caller's catch reports it.
        if (!Parse(box.Text, out var value)) throw new InvalidDataException(L("Enter valid non-negative numbers.", "أدخل أرقامًا صحيحة غير سالبة."));
        return value;
    }
    void ApplyMechanicalDecision(UnitRateCostEntry entry, ComboBox choices, TextBox basis)
    {
        // Both a tagged responsibility item and a non-blank basis are required; otherwise only the
        // basis border turns red and nothing is saved.
        if (choices.SelectedItem is not ComboBoxItem { Tag: MechanicalCostResponsibility responsibility } || string.IsNullOrWhiteSpace(basis.Text)) { basis.BorderBrush = Brush("#B32636"); return; }
        SetEntry(entry with { MechanicalDecision = new MechanicalScopeDecision(responsibility, basis.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow) });
        CloseOverlay(); Render();
    }
    void ApplyResourceInputs(UnitRateCostEntry entry, AnalysisComponent component, AnalysisQuantityDependencies dependencies, List<(AnalysisDriver Driver, TextBox Box)> inputs, TextBox rate, TextBox proof, TextBlock error)
    {
        // Each driver value must parse and reach its driver's Minimum, the rate must be strictly
        // positive, and evidence must be non-blank. A rate of "0" is rejected.
        if (inputs.Any(p => !Parse(p.Box.Text, out var value) || value < p.Driver.Minimum) || !Parse(rate.Text, out var amount) || amount <= 0 || string.IsNullOrWhiteSpace(proof.Text))
        {
            error.Text = L("Enter valid inputs, rate and evidence.", "أدخل مدخلات وسعرًا ودليلًا صالحًا.");
            return;
        }
        // Copies of the source input collections are made so Mode.SourceInputs stays unchanged if
        // a later step fails.
        var drivers = new Dictionary<string, decimal>(Mode.SourceInputs.Drivers);
        var confirmed = Mode.SourceInputs.ConfirmedDrivers.ToHashSet();
        // Re-parsing cannot fail because every box was checked above. Each entered driver
        // overwrites its cell's value and is marked confirmed.
        foreach (var (driver, box) in inputs) { Parse(box.Text, out var value); drivers[driver.Cell] = value; confirmed.Add(driver.Cell); }
        var quantities = new Dictionary<string, decimal>(Mode.SourceInputs.Quantities);
        // Without a required override, any stored quantity is dropped so the quantity comes from
        // the component expression. With a required override, a quantity must already be stored,
        // because this dialog does not collect one.
        if (!component.RequiresPerBoqQuantityOverride) quantities.Remove(component.Id);
        else if (!quantities.ContainsKey(component.Id)) { error.Text = L("Enter the resource quantity per BOQ unit.", "أدخل كمية المورد لكل وحدة مقايسة."); return; }
        // Rate and evidence are keyed by component id. The evidence records the user, UTC time,
        // pricing currency and component unit.
        var overrides = Mode.SourceInputs with
        {
            Drivers = drivers, ConfirmedDrivers = confirmed.ToList(), Quantities = quantities,
            Rates = new Dictionary<string, decimal>(Mode.SourceInputs.Rates) { [component.Id] = amount },
            RateEvidence = new Dictionary<string, AnalysisRateEvidence>(Mode.SourceInputs.RateEvidence) { [component.Id] = new AnalysisRateEvidence(proof.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow, vm.State.PricingCurrency, component.Unit, true, "") }
        };
        try
        {
            // Without an explicit quantity, the component's expression must be resolvable from the
            // overrides; otherwise the same divisor message is shown.
            if (!quantities.ContainsKey(component.Id) && !dependencies.Known(dependencies.Expression(component), overrides)) throw new InvalidDataException();
            // An ArithmeticException from the build-up service, such as a division by zero, is
            // caught below and keeps the overlay open.
            var updated = UnitRateBuildUpService.UseResourceInputs(Mode, overrides, entry.Id, vm.State.PricingCurrency);
            buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = updated } };
        }
        catch (Exception ex) when (ex is ArithmeticException or InvalidDataException)
        {
            error.Text = L("Check the quantity basis and divisor inputs.", "راجع أساس الكمية وقيم المقسوم عليه.");
            return;
        }
        CloseOverlay(); Render();
    }
    void ApplyCommercialScope(UnitRateCostEntry entry, ComboBox responsibility, TextBox scopeReason)
    {
        // This uses the same rule as the mechanical decision: a tagged scope and a non-blank
        // reason, or a red border and no change.
        if (responsibility.SelectedItem is not ComboBoxItem { Tag: UnitRateCostScope scope } || string.IsNullOrWhiteSpace(scopeReason.Text)) { scopeReason.BorderBrush = Brush("#B32636"); return; }
        SetEntry(entry with { CommercialScope = scope, ScopeReason = scopeReason.Text.Trim(), ScopeEngineer = Environment.UserName, ScopeAtUtc = DateTimeOffset.UtcNow });
        CloseOverlay(); Render();
    }
    /// <summary>
    /// Shows a live preview. For example, 3 × 12.5 gives "37.50 " plus the currency, formatted by
    /// the current culture; "—" appears when either box fails to parse.
    /// </summary>
    void UpdateDirectTotal(TextBlock sum, TextBox quantity, TextBox rate) =>
        sum.Text = Parse(quantity.Text, out var amount) && Parse(rate.Text, out var price) ? (amount * price).ToString("N2") + " " + vm.State.PricingCurrency : "—";
    void UseTemplateAmount(UnitRateCostEntry entry, string id)
    {
        // Rebuilds the template build-up from the source template and inputs, and takes the amount
        // of the entry with the matching id. If there is no match, Amount becomes null.
        SetEntry(entry with { Direct = false, DetailQuantity = null, DetailRate = null, Amount = UnitRateBuildUpService.Create(Mode.SourceTemplate, Mode.SourceInputs, vm.State.PricingCurrency).Entries.FirstOrDefault(e => e.Id == id)?.Amount });
        CloseOverlay(); Render();
    }
    void RemoveEntry(string id)
    {
        // Every entry with this id is removed from the active scope's mode.
        buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = Mode with { Entries = Mode.Entries.Where(e => e.Id != id).ToList() } } };
        CloseOverlay(); Render();
    }
    void ApplyDirectCost(UnitRateCostEntry entry, TextBox quantity, TextBox rate, TextBox unit, TextBox proof, TextBox zero, TextBlock error)
    {
        // A zero total, such as quantity 0 × rate 50, is accepted only with a zero reason, because
        // && binds tighter than ||.
        if (!Parse(quantity.Text, out var amount) || !Parse(rate.Text, out var price) || string.IsNullOrWhiteSpace(unit.Text) || string.IsNullOrWhiteSpace(proof.Text) || amount * price == 0 && string.IsNullOrWhiteSpace(zero.Text))
        {
            error.Text = L("Enter valid quantity, rate, unit and pricing basis; justify a zero total.", "أدخل كمية وسعرًا ووحدة وأساس تسعير صالحًا؛ ووضح مبرر التكلفة الصفرية.");
            return;
        }
        // The expression and quotation links are cleared so the entry is no longer derived, and
        // Amount becomes quantity × rate. For example, 4 × 25 = 100.
        SetEntry(entry with
        {
            Direct = true, Amount = amount * price, DetailQuantity = amount, DetailRate = price, DetailUnit = unit.Text.Trim(), Expression = "", QuotationLineKey = "", QuotationCoveredEntries = new List<string>(),
            Evidence = new AnalysisRateEvidence(proof.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow, vm.State.PricingCurrency, unit.Text.Trim(), true, ""), ZeroReason = zero.Text.Trim()
        });
        CloseOverlay(); Render();
    }
}
