/*
 * Builds the electrical panels of the analysis editor. The first panel records who is responsible
 * for an entry's scope and turns typed driver values, a rate and evidence into a resource-based
 * pricing mode. The second is the average-length take-off, where point groups, circuits, route
 * segments and resources are edited in grids. ElectricalEdit copies a saved binding into
 * observable rows, ElectricalGrid shows each row collection, and ElectricalNetwork turns the rows
 * back into a network record for checking or saving. Accepted changes replace records through
 * `with` copies and then close the overlay and re-render. Rejected input leaves the panel open
 * with a message.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Analysis;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor
{
    /// <summary>
    /// Nothing is added for non-electrical entries. An id starting with "el-route:" marks a
    /// resource that the route take-off owns, so only a note is shown in place of the
    /// responsibility controls. Either way, the resource calculation section follows when exactly
    /// one template component matches the entry.
    /// </summary>
    private void AddElectricalResource(Panel panel, UnitRateCostEntry entry)
    {
        if (!entry.Electrical) return;
        var isResource = entry.Id.StartsWith("el-route:");
        if (!isResource)
        {
            // With no saved decision, the choice starts at Unassigned when the entry needs a scope
            // decision, and at BoqAllowance otherwise.
            var responsibility = ElectricalChoice(panel, L("Activity responsibility", "مسؤولية النشاط"),
                entry.ElectricalDecision?.Responsibility ?? (entry.RequiresScopeDecision ? ElectricalResponsibility.Unassigned : ElectricalResponsibility.BoqAllowance),
                ElectricalResponsibilityLabel);
            var basis = Field(panel, L("Contract / supplier / other BOQ reference", "مرجع العقد أو المورد أو بند المقايسة الآخر"), entry.ElectricalDecision?.Reference ?? "");
            panel.Children.Add(Button(L("Save activity responsibility", "حفظ مسؤولية النشاط"), () =>
            {
                // A blank reference makes Save do nothing and show no message. A saved decision
                // carries the trimmed reference, the current user name and a UTC timestamp.
                if (basis.Text.Trim().Length == 0) return;
                SetEntry(entry with
                {
                    ElectricalDecision = new ElectricalScopeDecision(
                        ElectricalSelected<ElectricalResponsibility>(responsibility), basis.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow),
                });
                CloseOverlay();
                Render();
            }, false));
        }
        else panel.Children.Add(Text(L("Quantity and responsibility are owned by the route take-off. Edit them in Average Length Analysis.", "تُحدد الكمية والمسؤولية في حصر المسارات. عدلهما من تحليل متوسط الأطوال."), 12));

        // If no component id matches, the panel ends here. SingleOrDefault throws if more than one
        // component matches.
        var component = Mode.SourceTemplate.Components.SingleOrDefault(c => entry.ComponentIds.Contains(c.Id));
        if (component is null) return;
        var fields = new List<(AnalysisDriver Driver, TextBox Input)>();
        var dependencies = new AnalysisQuantityDependencies(Mode.SourceTemplate);
        // A driver field is filled only when its cell is confirmed, so unconfirmed defaults start
        // empty. "G29" writes the decimal without trailing zeros, for example 2.50 shows as "2.5".
        foreach (var d in dependencies.DriversFor(component, Mode.SourceInputs))
            fields.Add((d, Field(panel, d.Label.Display(arabic ? "ar" : "en") + " [" + d.Unit + "]",
                Mode.SourceInputs.ConfirmedDrivers.Contains(d.Cell) ? Mode.SourceInputs.Drivers.GetValueOrDefault(d.Cell).ToString("G29") : "")));
        if (isResource) panel.Children.Add(Text(component.QuantityFormula, 12));
        var rate = Field(panel, L("Resource rate excluding VAT", "سعر المورد بدون الضريبة") + " / " + component.Unit,
            Mode.SourceInputs.Rates.TryGetValue(component.Id, out var existingRate) ? existingRate.ToString("G29") : "");
        var proof = Field(panel, L("Quantity / productivity and price evidence", "دليل الكمية والإنتاجية والسعر"), Mode.SourceInputs.RateEvidence.GetValueOrDefault(component.Id)?.Source ?? "");
        var zero = Field(panel, L("Reason for any zero quantity / rate", "مبرر أي كمية أو سعر صفري"), Mode.SourceInputs.ZeroCostReasons.GetValueOrDefault(component.Id, ""));
        var error = Text("", 12);
        panel.Children.Add(error);
        panel.Children.Add(Button(L("Use resource calculation", "استخدام حساب المورد"), () =>
        {
            // Every driver must parse and reach its own Minimum, the rate must parse and be zero
            // or more, and evidence must not be blank. The zero-reason field is not required at
            // this stage. It is only checked after the calculation shows a zero.
            if (fields.Any(p => !Parse(p.Input.Text, out var v) || v < p.Driver.Minimum) || !Parse(rate.Text, out var resourceRate) || resourceRate < 0 || proof.Text.Trim().Length == 0)
            {
                error.Text = L("Enter valid inputs and evidence.", "أدخل قيمًا صالحة ودليل الحساب."); return;
            }
            // The drivers, confirmations and the other dictionaries are copies, so
            // Mode.SourceInputs stays unchanged unless every later check passes.
            var drivers = new Dictionary<string, decimal>(Mode.SourceInputs.Drivers);
            var confirmed = Mode.SourceInputs.ConfirmedDrivers.ToHashSet();
            foreach (var p in fields)
            {
                // Parse already succeeded for every field in the check above, so its result is not
                // tested again.
                Parse(p.Input.Text, out var v);
                drivers[p.Driver.Cell] = v;
                confirmed.Add(p.Driver.Cell);
            }
            var quantities = new Dictionary<string, decimal>(Mode.SourceInputs.Quantities);
            // A component without a per-BOQ override drops any stored quantity, so the calculator
            // derives it from the formula. A component that needs the override must already hold a
            // quantity, because this panel has no field to enter one.
            if (!component.RequiresPerBoqQuantityOverride)
                quantities.Remove(component.Id);
            else if (!quantities.ContainsKey(component.Id))
            {
                error.Text = L("Enter the resource quantity per BOQ unit.", "أدخل كمية المورد لكل وحدة مقايسة.");
                return;
            }
            var inputs = Mode.SourceInputs with
            {
                Drivers = drivers,
                ConfirmedDrivers = confirmed.ToList(),
                Quantities = quantities,
                Rates = new Dictionary<string, decimal>(Mode.SourceInputs.Rates) { [component.Id] = resourceRate },
                RateEvidence = new Dictionary<string, AnalysisRateEvidence>(Mode.SourceInputs.RateEvidence)
                { [component.Id] = new(proof.Text.Trim(), Environment.UserName, DateTimeOffset.UtcNow, vm.State.PricingCurrency, component.Unit, true) },
                ZeroCostReasons = new Dictionary<string, string>(Mode.SourceInputs.ZeroCostReasons) { [component.Id] = zero.Text.Trim() },
            };
            try
            {
                // With no stored quantity, every input the component's expression depends on must
                // be known. Otherwise the thrown InvalidDataException is caught below and shown as
                // the quantity basis message.
                if (!quantities.ContainsKey(component.Id) &&
                    !dependencies.Known(dependencies.Expression(component), inputs))
                    throw new InvalidDataException();
                var result = QsAnalysisCalculator.Calculate(Mode.SourceTemplate, inputs).Components.Single(c => c.Component.Id == component.Id);
                // A zero result needs a written reason, and so does a zero rate. For example,
                // quantity 0 at a rate of 45 with an empty reason field stops here, and the mode
                // is not saved.
                if ((result.Quantity == 0 || resourceRate == 0) && zero.Text.Trim().Length == 0)
                {
                    error.Text = L("Document the reason for zero.", "وثق مبرر القيمة الصفرية."); return;
                }
                // Only the mode stored under the current scope is replaced. The modes of other
                // scopes are copied into the new dictionary unchanged.
                var mode = UnitRateBuildUpService.UseResourceInputs(Mode, inputs, entry.Id, vm.State.PricingCurrency);
                buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = mode } };
            }
            catch (Exception ex) when (ex is ArithmeticException or InvalidDataException)
            {
                // ArithmeticException also covers DivideByZeroException and OverflowException
                // raised by the calculation.
                error.Text = L("Check the quantity basis and divisor inputs.", "راجع أساس الكمية وقيم المقسوم عليه."); return;
            }
            CloseOverlay(); Render();
        }, false));
    }

    /// <summary>
    /// Splits a node list on commas, semicolons or newlines, trims each piece and drops empty
    /// pieces. For example, "N1, N2;;N3" gives N1, N2 and N3.
    /// </summary>
    private static string[] ElectricalIds(string text) => text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Converts a saved binding into editable row collections. With no binding it starts a new
    /// network with a single group "G1" taken from the current BOQ item's description, quantity and
    /// unit, and defaults to route-network measurement.
    /// </summary>
    private ElectricalLengthEdit ElectricalEdit(ElectricalLengthBinding? binding)
    {
        var network = binding?.Network ?? new ElectricalLengthNetwork();
        var edit = new ElectricalLengthEdit
        {
            Network = network,
            Measurement = binding?.Measurement ?? ElectricalMeasurement.RouteNetwork,
            Reference = binding?.Reference ?? "",
            Group = binding?.GroupId ?? "G1",
        };
        edit.Groups = new(network.Groups.Length == 0
            ? [new ElectricalGroupRow { Id = "G1", Name = item.Description, Quantity = item.Quantity, Unit = item.Unit }]
            : network.Groups.Select(g => new ElectricalGroupRow
            {
                Id = g.Id, Name = g.Name, Unit = g.BoqUnit, Quantity = g.BoqQuantity, Points = g.PhysicalPoints,
                Building = g.Building, Floor = g.Floor, Zone = g.Zone,
            }));
        // The circuit's point nodes are joined with commas for display. ElectricalIds splits them
        // again when the network is rebuilt.
        edit.Circuits = new(network.Circuits.Select(c => new ElectricalCircuitRow
        {
            Id = c.Id, Origin = c.Origin, Topology = c.Topology,
            Nodes = string.Join(",", c.PointNodes), Reference = c.Reference,
        }));
        edit.Routes = new(network.Routes.Select(r => new ElectricalSegmentRow
        {
            Id = r.Id, From = r.From, To = r.To, Horizontal = r.HorizontalM,
            Vertical = r.VerticalM, Basis = r.Basis, Reference = r.Reference,
        }));
        // The resources go into a new collection, so adding or removing rows in the grid leaves
        // the saved network's resource list as it was.
        edit.Resources = new(network.Resources);
        return edit;
    }

    /// <summary>
    /// Each column name must be a public property of T, because the lookup below is dereferenced
    /// without a check. Enum properties become combo boxes whose items pair a value with its label.
    /// Other properties become text columns that write back on every keystroke, and a failed
    /// conversion shows as a cell validation error. With editable false the grid is read-only and
    /// rows cannot be added or deleted.
    /// </summary>
    private DataGrid ElectricalGrid<T>(Panel panel, string title, ObservableCollection<T> rows,
        (string Property, string Header)[] columns, bool editable = true)
    {
        var grid = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = editable, CanUserDeleteRows = editable,
            IsReadOnly = !editable, MinHeight = 120, MaxHeight = 240, Margin = new Thickness(0, 8, 0, 8),
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
        };
        foreach (var spec in columns)
        {
            var property = typeof(T).GetProperty(spec.Property)!;
            if (property.PropertyType.IsEnum)
            {
                grid.Columns.Add(new DataGridComboBoxColumn
                {
                    Header = spec.Header,
                    SelectedValueBinding = new Binding(spec.Property),
                    SelectedValuePath = "Value",
                    DisplayMemberPath = "Label",
                    ItemsSource = Enum.GetValues(property.PropertyType).Cast<object>()
                        .Select(v => new ElectricalEnumOption(v, ElectricalEnumLabel(v))),
                    MinWidth = 110,
                });
                continue;
            }
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = spec.Header,
                Binding = new Binding(spec.Property) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true },
                MinWidth = 90,
            });
        }
        panel.Children.Add(new Expander { Header = title, Content = grid, IsExpanded = true, Margin = new Thickness(0, 8, 0, 0) });
        return grid;
    }

    /// <summary>
    /// With no edit passed in, the panel starts from the template's saved binding, or from a new
    /// network if there is none.
    /// </summary>
    private void OpenElectricalLengths(ElectricalLengthEdit? edit = null)
    {
        edit ??= ElectricalEdit(Mode.SourceTemplate.ElectricalLength);
        var panel = OpenPanel(L("Average Length Analysis", "تحليل متوسط الأطوال"));
        panel.Children.Add(Text(L("Enter actual routes once. Cable runs may share them; containment is registered once. Explicit return segments are required for rings and loops. Core count never multiplies multicore cable length.",
            "أدخل المسارات الفعلية مرة واحدة. يمكن أن تشترك الكابلات فيها مع تسجيل الحوامل مرة واحدة. تتطلب الحلقات مسار عودة صريحًا. لا يضاعف عدد القلوب طول الكابل متعدد القلوب."), 12));
        var measurement = ElectricalChoice(panel, L("Wiring measurement", "قياس التمديدات"), edit.Measurement);
        var reference = Field(panel, L("Drawing / revision / contract measurement reference", "مرجع الرسم وإصداره وقياس العقد"), edit.Reference);
        var selectedGroup = Field(panel, L("Point group allocated to this BOQ item", "مجموعة النقاط المخصصة لهذا البند"), edit.Group);
        var reuse = new ComboBox { MinHeight = 34 };
        // The list offers every network saved in another analysis snapshot, one entry per network
        // id. When several analyses share an id, the first one wins.
        foreach (var existing in vm.State.QsAnalyses.Where(a => a.TemplateSnapshot?.ElectricalLength?.Network is not null)
            .Select(a => a.TemplateSnapshot!.ElectricalLength!).DistinctBy(b => b.Network.Id))
            reuse.Items.Add(new ComboBoxItem { Content = existing.Network.Id + " · " + existing.Reference, Tag = existing });
        if (reuse.Items.Count > 0)
        {
            panel.Children.Add(reuse);
            // Choosing a shared network rebuilds the whole panel from that binding. Rows typed
            // into the current edit are not carried over.
            panel.Children.Add(Button(L("Use an existing shared network", "استخدام شبكة مشتركة محفوظة"), () =>
            {
                if (reuse.SelectedItem is ComboBoxItem { Tag: ElectricalLengthBinding binding })
                    OpenElectricalLengths(ElectricalEdit(binding));
            }, false));
        }
        // Only the three editable grids go into this list. The resource grid is checked on its own
        // and takes priority when a selected row is looked up.
        var grids = new List<DataGrid>();
        grids.Add(ElectricalGrid(panel, L("1 • Point groups and BOQ denominators", "١ • مجموعات النقاط وكميات المقايسة"), edit.Groups, [
            ("Id", L("ID", "المعرف")), ("Name", L("Name", "الاسم")), ("Unit", L("BOQ unit", "الوحدة")),
            ("Quantity", L("BOQ quantity", "كمية المقايسة")), ("Points", L("Physical points", "النقاط الفعلية")),
            ("Building", L("Building", "المبنى")), ("Floor", L("Floor", "الطابق")), ("Zone", L("Zone", "المنطقة")),
        ]));
        grids.Add(ElectricalGrid(panel, L("2 • Circuits / origins / topology", "٢ • الدوائر ومصادرها وطوبولوجيتها"), edit.Circuits, [
            ("Id", L("ID", "المعرف")), ("Origin", L("Origin node", "نقطة المصدر")), ("Topology", L("Topology", "الطوبولوجيا")),
            ("Nodes", L("Served nodes, comma-separated", "نقاط الخدمة مفصولة بفاصلة")), ("Reference", L("Schedule reference", "مرجع الجدول")),
        ]));
        grids.Add(ElectricalGrid(panel, L("3 • Physical segments, metres", "٣ • أجزاء المسار الفعلية بالمتر"), edit.Routes, [
            ("Id", L("ID", "المعرف")), ("From", L("From", "من")), ("To", L("To", "إلى")), ("Horizontal", L("Horizontal m", "أفقي م")),
            ("Vertical", L("Vertical m", "رأسي م")), ("Basis", L("Basis", "الأساس")), ("Reference", L("Evidence", "الدليل")),
        ]));
        var resources = ElectricalGrid(panel, L("4 • Physical resources and allocations", "٤ • الموارد الفعلية وتوزيعها"), edit.Resources, [
            ("Id", L("ID", "المعرف")), ("Material", L("Material / size", "المادة والمقاس")), ("Kind", L("Kind", "النوع")),
            ("CircuitId", L("Circuit", "الدائرة")), ("ParallelCount", L("Runs", "المسارات المتوازية")),
        ], false);
        var error = Text("", 12); panel.Children.Add(error);
        var rowActions = new WrapPanel();
        rowActions.Children.Add(Button(L("Add resource", "إضافة مورد"), () =>
            OpenElectricalRouteResource(edit, new ElectricalRouteResource { Kind = ElectricalResourceKind.ConductorOrTrunking, CircuitId = "C1" }, false), false));
        rowActions.Children.Add(Button(L("Edit selected", "تعديل المحدد"), () =>
        {
            var selected = resources.SelectedItem ?? grids.Select(g => g.SelectedItem).OfType<object>().FirstOrDefault();
            // Writing the row back at the same index raises a replace notification, so the grid
            // re-reads and revalidates it; a resource opens in its own panel.
            if (selected is ElectricalCircuitRow r) edit.Circuits[edit.Circuits.IndexOf(r)] = r;
            else if (selected is ElectricalSegmentRow s) edit.Routes[edit.Routes.IndexOf(s)] = s;
            else if (selected is ElectricalRouteResource res) OpenElectricalRouteResource(edit, res, true);
            else error.Text = L("Select a row to validate and revise it.", "حدد صفًا للتحقق منه وتعديله.");
        }, false));
        rowActions.Children.Add(Button(L("Remove selected", "حذف المحدد"), () =>
        {
            // The selection is looked up in this order: the resource grid first, then the first of
            // the groups, circuits and segments grids that has a selected row.
            var selected = resources.SelectedItem ?? grids.Select(g => g.SelectedItem).OfType<object>().FirstOrDefault();
            if (selected is ElectricalCircuitRow r) edit.Circuits.Remove(r);
            else if (selected is ElectricalSegmentRow seg) edit.Routes.Remove(seg);
            else if (selected is ElectricalGroupRow grp) edit.Groups.Remove(grp);
            else if (selected is ElectricalRouteResource res) edit.Resources.Remove(res);
            else error.Text = L("Select a row in any table to remove it.", "حدد صفًا من أي جدول لحذفه.");
        }, false));
        panel.Children.Add(rowActions);
        var result = Text("", 12); panel.Children.Add(result);
        panel.Children.Add(Button(L("Check quantities and allocations", "فحص الكميات والتوزيع"), () =>
        {
            // The network arithmetic and its review list come from the route take-off evaluation;
            // a structural fault is reported as the row error.
            try
            {
                var network = ElectricalNetwork(edit);
                var evaluated = ElectricalLengthAnalysis.Evaluate(network);
                // Review messages use the error line. The result shows the status first, then one
                // line per evaluated quantity.
                error.Text = string.Join(Environment.NewLine, evaluated.Reviews);
                result.Text = string.Join(Environment.NewLine, evaluated.Quantities.Select(q => ElectricalQuantityText(network, q)).Prepend(evaluated.Status));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or KeyNotFoundException or DivideByZeroException)
            { error.Text = ex.Message; result.Text = ""; }
        }, false));
        panel.Children.Add(Text(L("Supply and installation allocations are independent. Procurement waste does not increase installation length. Update all affected saved items when changing a shared network.",
            "توزيع التوريد مستقل عن التركيب. لا يضاف هالك الشراء إلى طول التنفيذ. حدّث البنود المحفوظة المتأثرة عند تغيير شبكة مشتركة."), 12));
        // Saving binds the network to this item through ApplyElectricalLengths, which evaluates
        // it and checks the group's BOQ denominator against the item. A failure keeps the edit and
        // shows the reason.
        PanelActions(panel, L("Use this measurement", "استخدام هذا القياس"), () =>
        {
            // A rejected measurement keeps the edit, so the panel can be corrected and saved again.
            edit.Measurement = ElectricalSelected<ElectricalMeasurement>(measurement);
            // The form values are copied into the edit before applying, so a retry after a
            // rejection starts from what was typed.
            edit.Reference = reference.Text.Trim();
            edit.Group = selectedGroup.Text.Trim();
            // The network is passed as a delegate, so it is built inside ApplyElectricalLengths.
            // Row faults found while building it or evaluating it land in the catch below.
            try { ApplyElectricalLengths(edit, () => ElectricalNetwork(edit)); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or KeyNotFoundException or DivideByZeroException)
            { error.Text = ex.Message; result.Text = ""; }
        });
    }

    /// <summary>The network the edited rows describe, under the edit's network id and reference.</summary>
    private static ElectricalLengthNetwork ElectricalNetwork(ElectricalLengthEdit edit) => edit.Network with
    {
        Reference = edit.Reference,
        Engineer = Environment.UserName,
        Groups = [.. edit.Groups.Select(g => new ElectricalPointGroup(g.Id.Trim(), g.Name.Trim(), g.Unit.Trim(), g.Quantity, g.Points, g.Building.Trim(), g.Floor.Trim(), g.Zone.Trim()))],
        Circuits = [.. edit.Circuits.Select(c => new ElectricalCircuit(c.Id.Trim(), c.Origin.Trim(), c.Topology, ElectricalIds(c.Nodes), c.Reference.Trim()))],
        Routes = [.. edit.Routes.Select(r => new ElectricalRouteSegment(r.Id.Trim(), r.From.Trim(), r.To.Trim(), r.Horizontal, r.Vertical, r.Basis, r.Reference.Trim()))],
        Resources = [.. edit.Resources]
    };
}
