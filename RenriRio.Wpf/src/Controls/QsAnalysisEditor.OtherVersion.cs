// Kept out of the build: bodies of another version of the rate build-up editor, which call members
// that exist nowhere in this program (route models, length validator, quantity-input rebuild, history
// and auto-save calls, asset classes, developer diagnostics, responsibility entries). Their jobs are
// done by the current pieces: the route-resource save by SaveElectricalResource (.Apply), the length
// check by ElectricalLengthAnalysis.Evaluate and the measurement by ApplyElectricalLengths (.Apply), the
// supplier-quotation choice by OpenQuote (.SupplierQuote). It also holds the inline repeats of the mechanical
// environment and joining panels, built once as ShowEnvironmentPanel and ShowJoiningPanel (.Panels).
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor
{
    // QsAnalysisEditor.Methods.cs OpenElectricalRouteResource: the save action of the route-resource panel.
    private void SaveRouteResourceOtherVersion(ElectricalLengthEdit edit, ElectricalRouteResource resource, TextBox id, TextBox material, ComboBox kind, TextBox circuit, TextBox role, TextBox cores, TextBox runs, TextBox routes, TextBox slack, TextBox pulling, TextBox waste, TextBox count, CheckBox measured, TextBox evidence, TextBox allocations, ComboBox supply, TextBox supplyRef, ComboBox install, TextBox installRef, TextBlock error)
    {
    // On save, the allocations are parsed, then the numeric fields are parsed and range-checked,
    // and only if all pass is the resource replaced, the overlay closed and the body rebuilt. On
    // any failure the message is shown and the panel stays open.
    PanelActions(panel, L("Save resource and return", "حفظ المورد والعودة"), () =>
    {
      var parsedAllocations = new List<ElectricalAllocation>();
      string? entryError = null;
      // Each number stays 0 unless its TryParse below succeeds.
      decimal parallelCount = 0, measuredSlack = 0, pullingAllowance = 0, wasteFraction = 0, accessoryCount = 0;
      // Blank allocation text is allowed and saves an empty allocation list.
      if (!string.IsNullOrWhiteSpace(allocations.Text))
      {
        // The text is a comma-separated list of key=share pairs. For example, "G1=0.6,G2=0.4"
        // gives two allocations with shares 0.6 and 0.4.
        foreach (var part in allocations.Text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
          // Splitting into at most two parts keeps any further "=" inside the share, where it then
          // fails to parse. TrimEntries strips spaces around both key and share.
          var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
          // The first malformed pair stops the loop, and entryError becomes
          // ElectricalAllocation.Fgr002; pairs parsed before it are not used.
          if (pair.Length != 2 || !NumberOk(pair[1])
            || !decimal.TryParse(pair[1], NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var share))
          { entryError = ElectricalAllocation.Fgr002; break; }
          parsedAllocations.Add(new ElectricalAllocation(pair[0], share));
        }
      }
      // The checks short-circuit in order: every numeric box must parse and pass NumberOk. Slack
      // and pulling allowance must then lie in 0–1000, waste in 0–0.25, the accessory count in
      // 0–100, and the parallel count must not be negative. A waste of 0.3 is rejected while 0.25
      // passes. Cores is only checked with NumberOk and is stored as its trimmed text.
      if (entryError is null && (!decimal.TryParse(runs.Text, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parallelCount)
        || !decimal.TryParse(slack.Text, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out measuredSlack)
        || !decimal.TryParse(pulling.Text, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pullingAllowance)
        || !decimal.TryParse(waste.Text, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out wasteFraction)
        || !decimal.TryParse(count.Text, NumberStyles.Float|NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out accessoryCount)
        || !NumberOk(runs.Text) || !NumberOk(slack.Text) || !NumberOk(pulling.Text) || !NumberOk(waste.Text)
        || !NumberOk(count.Text) || !NumberOk(cores.Text)
        || !(measuredSlack >= 0 && measuredSlack <= 1000 && pullingAllowance >= 0 && pullingAllowance <= 1000 && wasteFraction >= 0 && wasteFraction <= .25m
          && accessoryCount >= 0 && accessoryCount <= 100 && parallelCount >= 0)))
        entryError = L("Enter non-negative quantities, conservative allowances/wastage and a structured allocation.", "ذ ذر€ذ¬ذ ذ°ذ+ذ? ذ ذر€ذ?ذ ذ¬ذ ذ ذ ذ ذر€ذ?ذ ذ?ذ<ذ ذ°ذ ذ أ· ذ أ³ذ ذ ذ أ· ذ ذر€ذ ذر€ذ ذر€ذ ذ ذ ذ ۰ذ ذ ذ ذ¢ ذ ذ  نذ ¬ذذ ذ ذ أ·ذ ذر€ذ أ¢ ذ ذ ذ¢ذ ذر€ذ ذر€ذ ذ ذ ذ ذ أ·ذ ذ ذ ذ ذ°ذ½ذ ذ ذ½ذ ذ¹ذذ£ذ ذ¢ذ ذ°ذ½ذ ذ¢ذ ذر؛ذذ ذ ذ ذ ذ أ· ذ ذر€ذ ذ°ذ?ذ¬ذ أ· ذ ذ ذ أ· ذ«ذ ذ ذ°ذ ذ ذر€ذ ذ ذ ذ ر«ذ«ذ ذ«ذ ذ ذ ذ أ·/ذ ذ ذ ذر€ذ 0.25.");
      if (entryError is null)
      {
        // Removal uses the old ID and the edited ID that the record added below takes. For a new
        // resource the ID stays editable, and any existing resource with the same ID is replaced
        // rather than duplicated.
        edit.Resources.RemoveAll(r => r.Id == resource.Id || r.Id == id.Text.Trim());
        // The with-copy keeps every field of the resource not listed here. Kind, supply and
        // installation come from each combo's SelectedIndex cast to its enum, so the combo items
        // must follow the enum's order. Route ids are split on commas, trimmed and stripped of
        // empties, and an indeterminate checkbox counts as not measured.
        edit.Resources.Add(resource with {
          Id = id.Text.Trim(),
          Material = material.Text.Trim(), Kind = (ElectricalResourceKind)kind.SelectedIndex,
          CircuitId = circuit.Text.Trim(), Role = role.Text.Trim(), CoreCount = cores.Text.Trim(),
          ParallelCount = parallelCount, RouteIds = routes.Text.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries),
          SlackM = measuredSlack, PullingAllowanceM = pullingAllowance, WasteFraction = wasteFraction,
          AllowancesAlreadyMeasured = measured.IsChecked == true, ActualCount = accessoryCount,
          AllowanceReference = evidence.Text.Trim(), Allocations = parsedAllocations,
          Supply = new ElectricalResponsibilityEntry((ElectricalResponsibility)supply.SelectedIndex, supplyRef.Text.Trim()),
          Installation = new ElectricalResponsibilityEntry((ElectricalResponsibility)install.SelectedIndex, installRef.Text.Trim())
        });
        // The body is rebuilt after the overlay closes, so it reflects the replaced resource.
        CloseOverlay();
        Render();
      }
      else error.Text = entryError;
    });
    }

    // QsAnalysisEditor.Panels.cs AddSupplierQuotations: the per-option target, scope and verification controls.
    private void SupplierQuotationOptionOtherVersion(StackPanel stack, (SupplierQuotationRecord quote, SupplierQuotationLine line) option)
    {
            // Only cost entries whose asset class takes quotation input are offered as targets,
            // and the first one starts selected; with none, nothing is selected and the use button
            // does nothing.
            var choice = new ComboBox { MinHeight = 34, Margin=new Thickness(0,10,0,8) };
            foreach (var entry in Mode.Entries.Where(e=>AssetClasses.TryGet(e.AssetClassId)?.InputType==EconomicInputType.Quotation))
                choice.Items.Add(new ComboBoxItem{Content = entry.Label.Display(arabic ? "ar":"en"),Tag=entry.Id});
            choice.SelectedIndex = 0;
            stack.Children.Add(choice);
            // No quoted scope is preselected, so the engineer must choose Supply, Installation or
            // Combined.
            var quoteScope = new ComboBox { MinHeight=34,Margin=new Thickness(0,6,0,6) };
            foreach (var value in new[] { (UnitRateCostScope.Supply,L("Supply quotation","عرض توريد")),
                (UnitRateCostScope.Installation,L("Installation quotation","عرض تركيب")),
                (UnitRateCostScope.Combined,L("Combined supply and installation quotation","عرض توريد وتركيب شامل")) })
                quoteScope.Items.Add(new ComboBoxItem{Content=value.Item2,Tag=value.Item1});
            stack.Children.Add(Text(L("Select the actual quoted scope","حدد نطاق عرض السعر الفعلي"),12,false));
            stack.Children.Add(quoteScope);
            var verified = new CheckBox { Content = Text(L("I verified the quotation validity, inclusions and VAT-exclusive basis.","راجعت صلاحية العرض والمشمولات وأساس السعر بدون الضريبة."),12,false), Margin=new Thickness(0,6,0,6) };
            stack.Children.Add(verified);
            stack.Children.Add(Button(L("Use quotation rate","استخدام سعر العرض"),()=>
            {
                // The button returns without a message unless the verification box is ticked and
                // both combos have a selected item whose Tag is of the expected type.
                if (!verified.IsChecked==true || choice.SelectedItem is not ComboBoxItem { Tag: Guid id } ||
                    quoteScope.SelectedItem is not ComboBoxItem { Tag: UnitRateCostScope costScope }) return;
                // The mode before the change is kept so the developer-mode diagnostic can compare
                // it with the result.
                var old = Mode;
                // The quotation line's effective normalized rate becomes the price applied to the
                // chosen entry.
                var selected = option.line.EffectiveNormalizedRate;
                // A new Modes dictionary is copied with only the current scope replaced, so the
                // previous build-up's dictionary is left untouched. The evidence source reads
                // "quote reference; line anchor" and is tagged as an engineer-verified supplier
                // quotation with the chosen cost scope.
                buildUp = buildUp with { Modes = new Dictionary<string,UnitRateMode>(buildUp.Modes)
                    { [Scope] = ApplyAsset(Mode,id,selected,vm.State.PricingCurrency,true,option.quote.SourceReference+"; "+option.line.SourceAnchor,
                        "engineer-verified-supplier-quotation",foreignReference:option.line.SourceCurrency>0?option.line.SourceCurrency+" "+option.line.SourceCurrency:null,
                        transformationBasis:"Normalized by supplier unit, quantity, time, VAT treatment, scope and delivery basis.",costScope:costScope) } };
                // The overlay closes, the action state refreshes and the body is rebuilt; the
                // before-and-after diagnostic is written only in developer mode.
                CloseOverlay(); UpdateActionState(); Render();if(vm.Developer.IsDeveloperModeEnabled)Diagnostic(L("Supply-and-install rate transformed","تحويل السعر من توريد وتركيب"),old,buildUp.Modes[Scope]);
            }));
    }

    // QsAnalysisEditor.Electrical.cs OpenElectricalLengths: the check and save actions.
    private void ElectricalLengthActionsOtherVersion(StackPanel panel, ElectricalLengthEdit edit, ComboBox measurement, TextBox reference, TextBox selectedGroup, TextBlock error, TextBlock result)
    {
        // The check saves nothing. Every failure fills the error line and clears the result line,
        // and the success text appears only when all steps pass.
        panel.Children.Add(Button(L("Check quantities and allocations", "فحص الكميات والتوزيع"), () =>
        {
            // A blank reference stops the check before any row is parsed.
            if (!double.TryParse(reference.Text, out _) && reference.Text.Trim().Length == 0)
            { error.Text = L("Enter the wire-length / route-length reference quantity.", "أدخل كمية الطول للسلك أو طول المسار."); result.Text = ""; return; }
            List<ElectricalPointGroup> groups;
            List<ElectricalCircuit> circuits;
            List<ElectricalRouteSegment> segmentsToUse;
            List<ElectricalRouteResource> resourcesToUse;
            try
            {
                // A point count that is not a whole number throws InvalidDataException. The catch
                // below treats it like a format or overflow error, so "12" passes while "12.5"
                // aborts with one general message.
                var toInt = (string t, string label) => int.TryParse(t.Trim(), out var v) ? v :
                    throw new InvalidDataException(label);
                // Each group, circuit, route and resource row is copied with its text fields
                // trimmed.
                groups = edit.Groups.Select(g => new ElectricalPointGroup(g.Id.Trim(), g.Name.Trim(), g.Unit.Trim(), g.Quantity,
                    toInt(g.Points, "bad points"), g.Building.Trim(), g.Floor.Trim(), g.Zone.Trim())).ToList();
                circuits = edit.Circuits.Select(c => new ElectricalCircuit(c.Id.Trim(), c.Origin.Trim(), c.Topology, ElectricalIds(c.Nodes), c.Reference.Trim())).ToList();
                segmentsToUse = edit.Routes.Select(r => new ElectricalRouteSegment(r.Id.Trim(), r.From.Trim(), r.To.Trim(), r.Horizontal, r.Vertical, r.Basis, r.Reference.Trim())).ToList();
                resourcesToUse = edit.Resources.Select(r => r with { Id = r.Id.Trim(), Material = r.Material.Trim(), CircuitId = r.CircuitId.Trim() }).ToList();
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidDataException)
            { error.Text = L("Check row values and whole-number allocations.", "راجع قيم الصفوف والتوزيعات بالأعداد الصحيحة."); result.Text = ""; return; }
            // A blank network id is replaced by "LEN-" plus the first eight hex digits of a new
            // Guid in upper case, such as "LEN-3F9A0C12". A fresh one is drawn on each call, so
            // the check and the save can produce different ids.
            var parsed = new ElectricalLengthNetwork(edit.Network.Id.Trim() is { Length: > 0 } id ? id : "LEN-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                groups.ToArray(), circuits.ToArray(), segmentsToUse.ToArray(), resourcesToUse, edit.Network.Alignments);
            var binding = new ElectricalLengthBinding(parsed, ElectricalSelected<ElectricalMeasurement>(measurement), selectedGroup.Text.Trim(), reference.Text.Trim());
            var validation = ElectricalLengthValidator.Validate(binding);
            // Validator issues are listed one per line in the editor's language.
            if (!validation.Valid) { error.Text = string.Join(Environment.NewLine, validation.Issues.Select(i => i.Message.Display(arabic ? "ar" : "en"))); result.Text = ""; return; }
            // Measurement index 0 sums, over circuits with the bound circuit id, the single
            // conductor length plus slack plus termination; a length of 42.3, slack of 1.5 and
            // termination of 0.4 give 44.2 m. Any other index takes the total route length.
            var quantityFormula = measurement.SelectedIndex == 0
                ? parsed.Circuits.Where(c => c.Id == binding.CircuitId)
                    .Sum(c => ElectricalRouteModel.ConductorLengths(c, parsed.Routes).Single().LengthM + c.SlackM + c.TerminationM)
                : ElectricalRouteModel.RouteLength(parsed.Routes);
            // A reference that parses must agree with the breakdown within 0.005. A reference of
            // 44.2 against a breakdown of 44.204 passes, while 44.21 fails; a reference that does
            // not parse skips this comparison.
            if (decimal.TryParse(reference.Text.Trim(), out var referenceQuantity) && Math.Abs(referenceQuantity - quantityFormula) > 0.005m)
            { error.Text = string.Format(L("Quantity breakdown is {0}, but the BOQ reference is {1}.", "تفصيل الكمية {0}، بينما مرجع المقايسة {1}."), quantityFormula.ToString("N3"), referenceQuantity.ToString("N3")); result.Text = ""; return; }
            // Each conductor or trunking resource's length is its circuit length plus slack,
            // termination and the procurement allowance from AllocateLength at the row's waste
            // percent, rounded up to whole metres. For example, 44.2 plus 2.21 gives 46.41, which
            // becomes 47.
            foreach (var row in parsed.Resources.Where(r => r.Kind == ElectricalResourceKind.ConductorOrTrunking))
            {
                var quantity = Math.Ceiling(ElectricalRouteModel.ConductorLengths(parsed.Circuits.Single(c => c.Id == row.CircuitId), parsed.Routes).Single().LengthM + parsed.Circuits.Single(c => c.Id == row.CircuitId).SlackM + parsed.Circuits.Single(c => c.Id == row.CircuitId).TerminationM
                    + ElectricalRouteModel.AllocateLength(new(NetworkId: parsed.Id, binding.GroupId, row.GroupId, row.CircuitId, ElectricalAllocationPurpose.ProcurementOnly, row.ProcurementWastePercent), ElectricalRouteModel.ConductorLengths(parsed.Circuits.Single(c => c.Id == row.CircuitId), parsed.Routes)).ProcurementLengthM);
                // Under linear-wire measurement, that figure must equal the row's QuantityM
                // rounded up, so a row of 46.0 fails against 47 while 46.5 passes.
                if (binding.Measurement == ElectricalMeasurement.LinearWire && quantity != Math.Ceiling(row.QuantityM))
                { error.Text = string.Format(L("Install + procurement wire for “{0}” equals {1:N3}, not {2:N3}.", "كمية تركيب وتوريد السلك «{0}» تساوي {1:N3}، لا {2:N3}."), row.Material, quantity, row.QuantityM); result.Text = ""; return; }
            }
            result.Text = L("Quantities and allocations are valid.", "الكميات والتوزيعات صحيحة.");
        }, false));
        // Saving repeats the checks on a freshly built binding, then rebuilds the template from
        // the network and applies the measured length as the quantity input.
        PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () =>
        {
            const string marker = "electrical-length:v1 ";
            // The marker text is removed from the existing notes, and lines beginning with
            // "[electrical-length]" or the marker are then dropped before the new marker line is
            // appended at 504.
            var existing = (Mode.SourceTemplate.ComputeNotes ?? "").Replace(marker, "");
            var notes = string.Join(Environment.NewLine, existing.Split(Environment.NewLine)
                .Where(l => !l.StartsWith("[electrical-length]") && !l.StartsWith(marker)));
            // Unlike the check, an unparsable point count becomes -1 here instead of throwing; the
            // group loop at 458 then rejects it with its own message.
            var binding = new ElectricalLengthBinding(
                new ElectricalLengthNetwork(edit.Network.Id.Trim() is { Length: > 0 } id ? id : "LEN-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                    edit.Groups.Select(g => new ElectricalPointGroup(g.Id.Trim(), g.Name.Trim(), g.Unit.Trim(), g.Quantity,
                        int.TryParse(g.Points.Trim(), out var p) ? p : -1,
                        g.Building.Trim(), g.Floor.Trim(), g.Zone.Trim())).ToArray(),
                    edit.Circuits.Select(c => new ElectricalCircuit(c.Id.Trim(), c.Origin.Trim(), c.Topology, ElectricalIds(c.Nodes), c.Reference.Trim())).ToArray(),
                    edit.Routes.Select(r => new ElectricalRouteSegment(r.Id.Trim(), r.From.Trim(), r.To.Trim(), r.Horizontal, r.Vertical, r.Basis, r.Reference.Trim())).ToArray(),
                    edit.Resources.Select(r => r with { Id = r.Id.Trim(), Material = r.Material.Trim(), CircuitId = r.CircuitId.Trim() }).ToList(), edit.Network.Alignments),
                ElectricalSelected<ElectricalMeasurement>(measurement), selectedGroup.Text.Trim(), reference.Text.Trim());
            var validation = ElectricalLengthValidator.Validate(binding);
            // On each failure below, the error is shown, the result is cleared, and a footer row
            // is added whose button reopens OpenElectricalLengths with the same edit.
            if (!validation.Valid)
            {
                error.Text = string.Join(Environment.NewLine, validation.Issues.Select(i => i.Message.Display(arabic ? "ar" : "en")));
                result.Text = "";
                PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () => OpenElectricalLengths(edit));
                return;
            }
            // This is the same breakdown as in the check: conductor length plus slack and
            // termination for index 0, otherwise the total route length.
            var quantityFormula = measurement.SelectedIndex == 0
                ? binding.Network.Circuits.Where(c => c.Id == binding.CircuitId)
                    .Sum(c => ElectricalRouteModel.ConductorLengths(c, binding.Network.Routes).Single().LengthM + c.SlackM + c.TerminationM)
                : ElectricalRouteModel.RouteLength(binding.Network.Routes);
            if (decimal.TryParse(reference.Text.Trim(), out var referenceQuantity) && Math.Abs(referenceQuantity - quantityFormula) > 0.005m)
            {
                error.Text = string.Format(L("Quantity breakdown is {0}, but the BOQ reference is {1}.", "تفصيل الكمية {0}، بينما مرجع المقايسة {1}."), quantityFormula.ToString("N3"), referenceQuantity.ToString("N3"));
                result.Text = "";
                PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () => OpenElectricalLengths(edit));
                return;
            }
            // The index walk relies on binding.Network.Groups having been built from edit.Groups
            // in the same order, so position i refers to the same group in both.
            for (var i = 0; i < binding.Network.Groups.Length; i++)
            {
                var m = binding.Network.Groups[i];
                if (!int.TryParse(edit.Groups[i].Points.Trim(), out _))
                {
                    error.Text = L("Enter a whole-number physical point count for each group.", "أدخل عدد نقاط فعلي صحيح لكل مجموعة.");
                    result.Text = "";
                    PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () => OpenElectricalLengths(edit));
                    return;
                }
                // The selected group must carry the BOQ item's own denominator. The unit is
                // compared case-insensitively against the trimmed item unit, so "m" matches "M",
                // while the quantity must be exactly equal, so 119.5 fails against 120.
                if (m.Id == binding.GroupId &&
                    (!string.Equals(m.BoqUnit, item.Unit.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    m.BoqQuantity != item.Quantity))
                {
                    error.Text = L(
                        "The selected group denominator must exactly match this BOQ item. Edit the item quantity and unit first, then save the network.",
                        "يجب أن يطابق مقام المجموعة المحددة هذا البند تمامًا. عدّل كمية البند ووحدته أولًا ثم احفظ الشبكة.");
                    result.Text = "";
                    PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () => OpenElectricalLengths(edit));
                    return;
                }
            }
            // All circuits must share one origin. A network with no circuits has no distinct
            // origins and passes.
            if (binding.Network.Circuits.Select(c => c.Origin).Distinct().Count() > 1)
            {
                error.Text = L(
                    "Keep the project graph single-origin. Split unrelated sources into separate BOQ items/networks.",
                    "حافظ على مخطط مشروع بمنبع واحد. افصل المنابع غير المرتبطة إلى بنود/شبكات منفصلة.");
                result.Text = "";
                PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () => OpenElectricalLengths(edit));
                return;
            }
            // Only conductor or trunking resources and termination or splice resources become
            // template components, the latter with a suffix on the material name. Each is stamped
            // with the current Windows user and the current UTC time.
            var labels = binding.Network.Resources.Where(r => r.Kind == ElectricalResourceKind.ConductorOrTrunking)
                .Select(r => new AnalysisMaterialResource(r.Id, r.Material,
                    r.LabelEn, r.LabelAr,
                    r.Unit, r.Evidence, r.PriceBasisDate, Environment.UserName, DateTimeOffset.UtcNow, r.PriceReference))
                .Concat(binding.Network.Resources.Where(r => r.Kind == ElectricalResourceKind.TerminationOrSplice)
                    .Select(r => new AnalysisMaterialResource(r.Id, r.Material + " (terminations / splices / transitions)",
                        r.LabelEn, r.LabelAr,
                        r.Unit, r.Evidence, r.PriceBasisDate, Environment.UserName, DateTimeOffset.UtcNow, r.PriceReference)))
                .ToList();
            // The template takes the network id as its name in both languages and a single driver,
            // B2, in metres. B2 defaults to the reference if it parses and 0 otherwise, and it is
            // locked when item.TakeoffLocked parses as true; the binding is also serialized as
            // JSON after the marker in the notes.
            SetTemplate(Mode.SourceTemplate with
            {
                Name = edit.Network.Id, NameAr = edit.Network.Id, Inputs = ["Referenced wire / route length quantity", "Reference quantity (m)"], InputsAr = ["طول السلك أو المسار المرجعي", "الكمية المرجعية (م)"],
                Drivers = [new AnalysisDriver("B2", L("Electrical length", "الطول الكهربائي"), L("Referenced wire or route length quantity", "طول السلك أو المسار المرجعي"), "m", decimal.TryParse(reference.Text, out var defaultQty) ? defaultQty : 0, 0, bool.TryParse(item.TakeoffLocked, out var locked) && locked, Locked: locked)],
                CellLabels = new Dictionary<string, string> { ["B2"] = "Electrical length" }, CellLabelsAr = new Dictionary<string, string> { ["B2"] = "الطول الكهربائي" },
                Components = labels,
                ComputeNotes = notes + Environment.NewLine + marker + System.Text.Json.JsonSerializer.Serialize(binding),
                ElectricalLength = binding,
            });
            PersistHistoryState(L("Electrical length network was changed.", "تم تغيير شبكة الأطوال الكهربائية."));
            // B2 receives the computed breakdown, not the typed reference.
            var inputs = new Dictionary<string, decimal> { ["B2"] = quantityFormula };
            // Include and exclude choices for the network's procurement resources are carried into
            // the inputs. An included id maps to 1, and an excluded id is stored under "-" plus
            // the id, also as 1.
            if (Mode.SourceTemplate.ElectricalLength is not null && Mode.SourceInputs is not null)
                foreach (var old in Mode.SourceTemplate.ElectricalLength.Network.Resources)
                    if (QsAnalysisIdentity.ElectricalProcurementResourceId(edit.Network.Id, old.Id) is { } resourceId)
                    {
                        if (Mode.SourceInputs.IncludedResourceIds.Contains(resourceId)) inputs[resourceId] = 1;
                        if (Mode.SourceInputs.ExcludedResourceIds.Contains(resourceId)) inputs["-" + resourceId] = 1;
                    }
            // UseQuantityInputs builds the new mode for the selected group in the project's
            // pricing currency, and it replaces the current scope's mode in a copied dictionary.
            var mode = UnitRateBuildUpService.UseQuantityInputs(Mode, inputs, binding.GroupId, vm.State.PricingCurrency);
            buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = mode } };
            // State is auto-saved before the overlay closes and the body is rebuilt.
            AutoSaveProjectState(); CloseOverlay(); Render();
        });
    }

    // QsAnalysisEditor.Methods.cs AddMechanicalMethod: inline repeats of ShowEnvironmentPanel and
    // ShowJoiningPanel (.Panels), which the buttons now open.
    private void MechanicalPanelsRepeat(Panel panel)
    {
    panel.Children.Add(Button(L("Project environment and constraints", "بيئة المشروع وقيود التنفيذ"), () =>
    {
      var p = OpenPanel(L("Project environment", "بيئة المشروع"));
      var choice = new ComboBox { MinHeight = 34 };
      // Each catalog environment is offered, with its object kept in the Tag for the guidance and
      // save handlers.
      foreach (var e in MechanicalCostCatalog.Pack.Environments)
        choice.Items.Add(new ComboBoxItem { Content = e.Name.Display(arabic ? "ar" : "en"), Tag = e });
      p.Children.Add(choice);
      var guidance = Text("", 12);
      p.Children.Add(guidance);
      // Selecting an environment shows its required inputs followed by its examples joined with "
      // · ".
      choice.SelectionChanged += (_, _) => { if (choice.SelectedItem is ComboBoxItem c && c.Tag is MechanicalProjectEnvironment e) guidance.Text = e.RequiredInputs + "\n" + string.Join(" · ", e.Examples); };
      // The last "MechanicalEnvironment" override decides the preselection; with none, nothing is
      // selected. The handler is attached first, so this assignment also fills the guidance.
      var selectedId = item.PricingContextOverrides.LastOrDefault(o => o.Field == "MechanicalEnvironment")?.Value;
      choice.SelectedItem = choice.Items.Cast<ComboBoxItem>().FirstOrDefault(c => c.Tag is MechanicalProjectEnvironment e && e.Id == selectedId);
      var reference = Field(p, L("Actual constraints and project reference", "القيود الفعلية ومرجع المشروع"), "");
      p.Children.Add(Text(L("This context creates no prices or productivity multipliers. Confirm each affected activity separately.", "لا ينشئ السياق أسعارًا أو معاملات إنتاجية. أكد كل نشاط متأثر على حدة."), 12));
      PanelActions(p, L("Save context", "حفظ السياق"), () =>
      {
        // Without a selection and a non-blank reference the save returns silently, and the panel
        // stays open.
        if (choice.SelectedItem is not ComboBoxItem selected || selected.Tag is not
          MechanicalProjectEnvironment environment || string.IsNullOrWhiteSpace(reference.Text)) return;
        // Earlier environment overrides are removed before one is added, so the item holds at most
        // one. It is stamped with the user, the UTC time, the trimmed reference and the item's
        // source fingerprint.
        item.PricingContextOverrides.RemoveAll(o => o.Field == "MechanicalEnvironment");
        item.PricingContextOverrides.Add(new RenriRio.Core.PricingIntelligence.EngineerContextOverride(
          "MechanicalEnvironment", environment.Id, Environment.UserName, DateTimeOffset.UtcNow, reference.Text.Trim())
          { SourceFingerprint = FamilyResolution.SourceFingerprint(item) });
        CloseOverlay(); Render();
      });
    }, false));
      panel.Children.Add(Button(L("Select joining method", "تحديد طريقة الربط"), () =>
      {
        var p = OpenPanel(L("Mechanical joining procedure", "إجراء الربط الميكانيكي"));
        var choice = new ComboBox { MinHeight = 34 };
        // The joining choices are the keys of the catalog's method table, and each key is kept as
        // the Tag.
        foreach (var joining in MechanicalCostCatalog.Pack.Methods.Keys)
          choice.Items.Add(new ComboBoxItem { Content = JoiningLabel(joining), Tag = joining });
        p.Children.Add(choice);
        var reference = Field(p, L("Approved specification / procedure reference", "مرجع المواصفة أو الإجراء المعتمد"), "");
        var error = Text("", 12);
        p.Children.Add(error);
        PanelActions(p, L("Use method", "استخدام الطريقة"), async () =>
        {
          if (choice.SelectedItem is not ComboBoxItem c || c.Tag is not string joining || string.IsNullOrWhiteSpace(reference.Text)) { error.Text = L("Select a method and its actual project reference.", "حدد طريقة الربط ومرجعها الفعلي بالمشروع."); return; }
          // The old mode, the build-up and a copy of the override list are kept so the change can
          // be rolled back if the new method cannot be loaded.
          var old = Mode; var oldBuild = buildUp!; var oldOverrides = item.PricingContextOverrides.ToList();
          item.PricingContextOverrides.RemoveAll(o=>o.Field=="MechanicalJoining");
          item.PricingContextOverrides.Add(new RenriRio.Core.PricingIntelligence.EngineerContextOverride("MechanicalJoining", joining, Environment.UserName, DateTimeOffset.UtcNow, reference.Text.Trim()){ SourceFingerprint = FamilyResolution.SourceFingerprint(item) });
          var scope = buildUp!.Scope;
          // The current scope's mode is removed, which makes LoadAsync(true) rebuild it for the
          // new joining method; the check after the load tells whether that succeeded.
          var modes = new Dictionary<string, UnitRateMode>(buildUp.Modes); modes.Remove(scope);
          buildUp = buildUp with { Modes = modes };
          CloseOverlay();
          await LoadAsync(true);
          if (!buildUp!.Modes.ContainsKey(scope))
          {
            // The newly selected method has no valid closed template/evidence chain.
            buildUp = oldBuild;
            // The same override list object is cleared and refilled, so anything holding a
            // reference to it sees the restored overrides.
            item.PricingContextOverrides.Clear();
            item.PricingContextOverrides.AddRange(oldOverrides);
            Render();
            return;
          }
          var current = Mode;
          var ids = current.SourceTemplate.Components.Select(c => c.Id).ToHashSet();
          // Preserve evidence for the same coefficient cell when its meaning is
          // still the same.
          var drivers = new Dictionary<string, decimal>(); var driverConfirmed = new List<string>();
          foreach (var driver in current.SourceTemplate.Drivers)
          {
            // A new driver inherits a value only from an old driver with the same label and unit.
            // For example, an old "Pipe length" in m at cell C4 passes its value and its
            // confirmation to a new "Pipe length" in m at B3; unmatched drivers start with no
            // value.
            var prior = old.SourceTemplate.Drivers.FirstOrDefault(d => d.Label == driver.Label && d.Unit == driver.Unit);
            if (prior != null && old.SourceInputs.Drivers.TryGetValue(prior.Cell, out var priorValue))
            {
              drivers[driver.Cell] = priorValue;
              if (old.SourceInputs.ConfirmedDrivers.Contains(prior.Cell)) driverConfirmed.Add(driver.Cell);
            }
          }
          // Old rates and quantities are kept only for component ids present in the new template,
          // and typed numeric inputs start empty.
          var migrated = old.SourceInputs with { Drivers = drivers, ConfirmedDrivers = driverConfirmed,
            Rates = old.SourceInputs.Rates.Where(p => ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
            Quantities = old.SourceInputs.Quantities.Where(p => ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
            NumericInputs = new Dictionary<string, ManualNumericInput>() };
          // Keep previous user cost entries when a same-ID entry survives; otherwise
          // keep the newly created entry.
          var rebuilt = UnitRateBuildUpService.Create(current.SourceTemplate, migrated, vm.State.PricingCurrency);
          rebuilt = rebuilt with { Entries = rebuilt.Entries.Select(e => old.Entries.FirstOrDefault(o => o.Id == e.Id) ?? e).ToList() };
          // The rebuilt mode is stored under the scope saved before the reload, in a copied
          // dictionary, and the body is rebuilt.
          buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [scope] = rebuilt } };
          Render();
        });
      }, false));
    }
}
