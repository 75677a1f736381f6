/*
 * Builds the cost rail for the current BoQ item and handles the worksheet selection, RFQ flags,
 * zoom and ribbon hand-off around it. BuildRail clears the rail containers and editor lists and
 * then rebuilds them, registering each editable field in _railEditors and storing a closure in
 * _refreshRateMode. That closure later re-applies button and editor state as the busy flags or the
 * rate mode change. Selection flows one way: RFQ flags set on items are read back through
 * SelectedWorksheetItems, and SyncWorksheetSelection pushes them to the view model and updates
 * counts and button enablement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    /// <summary>
    /// Rebuilds the whole rail on each call, so every container and list is cleared first to avoid
    /// duplicated children; with no current item it stops after clearing and leaves the rail empty.
    /// </summary>
    private void BuildRail()
    {
        // Dropped so that no closure holding the previous build's buttons stays active when no
        // item is shown.
        _refreshRateMode = null;
        _editors.RemoveAll(editor => editor.Box.FlowDirection == FlowDirection.LeftToRight);
        _railEditors.Clear();
        _rail.Children.Clear();
        _railActions.Children.Clear();
        _directSummary.Children.Clear();
        _indirectSummary.Children.Clear();
        var item = _item;
        if (item is null) return;

        // Six equal columns, one per summary tile; only the last one, the direct total, passes
        // true.
        var directGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6 };
        AddSummary(directGrid, "Material", "المواد", nameof(BoqItem.EffectiveMaterialSupplyRate), false);
        AddSummary(directGrid, "Labour", "العمالة", nameof(BoqItem.EffectiveInstallationLabour), false);
        AddSummary(directGrid, "Equipment", "المعدات", nameof(BoqItem.EffectivePlantAndEquipment), false);
        AddSummary(directGrid, "Accessories", "الملحقات", nameof(BoqItem.EffectiveAccessories), false);
        AddSummary(directGrid, "Material VAT", "ضريبة المواد", nameof(BoqItem.VatCost), false);
        AddSummary(directGrid, "Direct total", "إجمالي مباشر", nameof(BoqItem.DirectBaseCost), true);
        _directSummary.Children.Add(new Border
        {
            Child = directGrid,
            Background = EngineeringWorkspaceUi.Brush("#ECF3FF"),
            BorderBrush = EngineeringWorkspaceUi.Brush("#CADBFA"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        });

        var indirectBand = GradientHeading(L("INDIRECT COST / ITEM LOADINGS", "التكلفة غير المباشرة / محمّلات البند"), "#0548EF", "#087DF2");
        _indirectSummary.Children.Add(indirectBand);

        var loadings = new Grid { Margin = new Thickness(8, 6, 2, 0) };
        // Four equal star columns hold the three loadings and the indirect total, and a fixed
        // 100-pixel column holds the All factors button.
        foreach (var width in new GridLength[] { new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(100, GridUnitType.Pixel) })
            loadings.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // Only the first three Factors entries get inline editors here; each one gets a label, a
        // 54-pixel rate editor whose tooltip gives its basis, and a bound amount to its right.
        for (var index = 0; index < 3; index++)
        {
            var factor = Factors.Single(candidate => ReferenceEquals(candidate.Property, Factors[index].Property));
            var panel = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
            var label = EngineeringWorkspaceUi.Text(L(factor.En, factor.Ar), 10.5, false, "#082B58");
            label.Margin = new Thickness(0, 0, 6, 0);
            panel.Children.Add(label);
            // Registered in _railEditors so the rail's editable fields can be found again after
            // the build.
            var rate = ValueEditor(item, factor.Property, () => BoqMetricText(item, factor.Property), true, true);
            rate.Width = 54;
            rate.ToolTip = L(factor.BasisEn, factor.BasisAr);
            _railEditors.Add(rate);
            panel.Children.Add(rate);
            var amount = Bound(factor.Amount, 11, true, "N2");
            amount.Margin = new Thickness(6, 0, 0, 0);
            panel.Children.Add(amount);
            Grid.SetColumn(panel, index);
            loadings.Children.Add(panel);
        }
        var totalIndirect = new StackPanel();
        totalIndirect.Children.Add(EngineeringWorkspaceUi.Text(L("Indirect total", "إجمالي غير مباشر"), 9.5, false, "#5A7393"));
        var totalIndirectText = Bound("TotalIndirectCost", 13, true, "N2");
        totalIndirect.Children.Add(totalIndirectText);
        Grid.SetColumn(totalIndirect, 3);
        loadings.Children.Add(totalIndirect);
        var all = TenderWorkspaceUi.Button(L("All factors", "كل العوامل"), () => OpenFactors(true));
        all.FontSize = 11;
        Grid.SetColumn(all, 4);
        loadings.Children.Add(all);
        _indirectSummary.Children.Add(loadings);

        var advanced = new WrapPanel { Margin = new Thickness(10, 4, 10, 0) };
        // These six rates get no editor, only a bound amount; the " %" suffix is stripped from the
        // label, which becomes the format string, for example "Transport {0:N2}".
        foreach (var factor in Factors.Where(f => f.Property is nameof(BoqItem.TransportationRate) or nameof(BoqItem.StorageHandlingRate) or nameof(BoqItem.WastageRate) or nameof(BoqItem.ToolsRate) or nameof(BoqItem.PlantEquipmentRate) or nameof(BoqItem.TestingRate)))
        {
            var amountProperty = (decimal)typeof(BoqItem).GetProperty(factor.Amount)!.GetValue(item)!;
            var text = Bound(factor.Amount, 10, false, L(factor.En.Replace(" %", ""), factor.Ar.Replace(" %", "")) + " {0:N2}");
            text.Margin = new Thickness(0, 0, 14, 0);
            advanced.Children.Add(text);
        }
        _indirectSummary.Children.Add(advanced);

        var editor = new Grid { Margin = new Thickness(8, 8, 8, 8) };
        // Columns hold, in order, the three cost summaries, a 98-pixel profit editor, the final
        // rate and a 112-pixel column for the mode buttons.
        foreach (var width in new GridLength[] { new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1.2, GridUnitType.Star), new(98, GridUnitType.Pixel), new(1.7, GridUnitType.Star), new(112, GridUnitType.Pixel) })
            editor.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        string[] labels = { "Direct", "Indirect", "Cost before profit" }; string[] arabic = { "مباشر", "غير مباشر", "التكلفة قبل الربح" };
        string[] properties = { nameof(BoqItem.DirectBaseCost), nameof(BoqItem.TotalIndirectCost), nameof(BoqItem.CostBeforeProfit) };
        // Direct, indirect and cost-before-profit are laid out as one summary per column, at
        // indices 0 to 2.
        for (int i = 0; i < 3; i++) { var panel = new StackPanel(); AddSummary(panel, labels[i], arabic[i], properties[i], true); Grid.SetColumn(panel, i); editor.Children.Add(panel); }
        var profitPanel = new StackPanel { Margin = new Thickness(4, 4, 10, 3) };
        profitPanel.Children.Add(EngineeringWorkspaceUi.Text(L("Profit margin %", "هامش الربح %"), 10, false, "#082B58"));
        var profit = ValueEditor(item, nameof(BoqItem.TargetProfitMarginRate), () => BoqMetricText(item, nameof(BoqItem.TargetProfitMarginRate)), true, true);
        _railEditors.Add(profit); profitPanel.Children.Add(profit);
        Grid.SetColumn(profitPanel, 3); editor.Children.Add(profitPanel);
        // Prefilled with the reason already stored on the entered rate, or empty when the item has
        // no entered rate.
        var reasonBox = TenderWorkspaceUi.Input(item.EnteredRate?.Reason ?? "", L("Manual rate reason", "سبب السعر اليدوي"));
        reasonBox.Margin = new Thickness(10, 0, 10, 7);
        reasonBox.ToolTip = L("Required for an explicit final-rate override", "مطلوب لاعتماد السعر اليدوي");
        var finalRatePanel = new StackPanel { Margin = new Thickness(10, 3, 10, 0) };
        finalRatePanel.Children.Add(EngineeringWorkspaceUi.Text(L("FINAL UNIT RATE", "سعر الوحدة النهائي") + $" · {_vm.ProjectCurrency}", 10, true, "#0052FF"));
        // The commit lambda reads reasonBox.Text at commit time, so the reason typed after the
        // rate but before committing is the one sent with the value.
        var final = Editor(L("Final unit rate", "سعر الوحدة النهائي"), () => BoqMetricText(item, nameof(BoqItem.FinalUnitRate)), value => _vm.DirectFinalRateFromWorksheetAsync(item, value!, reasonBox.Text), true);
        // This starting read-only state comes from HasEnteredRate, but the refresher called below
        // replaces it with one based on the entered rate and the busy flags.
        final.FontSize = 22; final.Height = 39; final.FontWeight = FontWeights.SemiBold; final.Foreground = EngineeringWorkspaceUi.Brush("#054CFA"); final.Tag = "ManualRate"; final.IsReadOnly = !item.HasEnteredRate; _railEditors.Add(final);
        finalRatePanel.Children.Add(final); Grid.SetColumn(finalRatePanel, 4); editor.Children.Add(finalRatePanel);
        var rateMode = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
        // Each mode button asks for confirmation only when it would change the mode: Calculated
        // passes a prompt only while a manual rate exists, and Manual passes one only while the
        // rate is calculated, warning that RFQs will be cleared.
        var calculated = TenderWorkspaceUi.Button(L("Calculated", "محسوب"), () => _vm.RequestConfirmed(item.HasEnteredRate ? L("Switch back to Calculated rate?", "الرجوع إلى السعر المحسوب؟") : null, () => _vm.SetWorksheetRateModeAsync(_discipline, item.Id, manual: false))); var manual = TenderWorkspaceUi.Button(L("Manual", "يدوي"), () => _vm.RequestConfirmed(item.HasEnteredRate ? null : L("Unlock final unit rate? The placed calculation will be preserved and RFQs will be cleared.", "فتح السعر النهائي؟ سيتم حفظ الحساب الحالي وحذف طلبات الأسعار."), () => _vm.SetWorksheetRateModeAsync(_discipline, item.Id, manual: true))); calculated.FontSize = manual.FontSize = 10.5; calculated.MinHeight = manual.MinHeight = 27; rateMode.Children.Add(calculated); rateMode.Children.Add(manual); Grid.SetColumn(rateMode, 5); editor.Children.Add(rateMode);
        // Captures this build's buttons and editors and derives everything from HasEnteredRate and
        // the two busy flags; for example, in manual mode with neither flag set, both buttons are
        // enabled, Manual shows the yellow fill, and the final rate and reason box become editable
        // with the green-tinted background.
        _refreshRateMode = () => { calculated.IsEnabled = !_vm.IsBusy && !_vm.IsBreakdownEditBusy; manual.IsEnabled = calculated.IsEnabled; calculated.Background = EngineeringWorkspaceUi.Brush(item.HasEnteredRate ? "#F8FAFC" : "#0B55F5"); calculated.Foreground = EngineeringWorkspaceUi.Brush(item.HasEnteredRate ? "#0B3F84" : "#FFFFFF"); manual.Background = EngineeringWorkspaceUi.Brush(item.HasEnteredRate ? "#F7C948" : "#F1F7FF"); manual.Foreground = EngineeringWorkspaceUi.Brush(item.HasEnteredRate ? "#0B3F84" : "#0B55F5"); final.IsReadOnly = !item.HasEnteredRate || _vm.IsBusy || _vm.IsBreakdownEditBusy; reasonBox.IsReadOnly = final.IsReadOnly; reasonBox.Background = EngineeringWorkspaceUi.Brush(final.IsReadOnly ? "#F3F7FF" : "#EEF8F0"); };
        // Applied once here so the new controls start in the right state before any later refresh.
        RefreshRateMode();
        // Visibility is set only at build time and not in the refresher, so switching the mode
        // shows or hides the reason box only after the rail is rebuilt.
        reasonBox.Visibility = item.HasEnteredRate ? Visibility.Visible : Visibility.Collapsed;
        var entryModel = new StackPanel(); entryModel.Children.Add(editor); entryModel.Children.Add(reasonBox);
        _rail.Children.Add(new Border { Child = entryModel, Background = new LinearGradientBrush(Colors.White, Color.FromRgb(236, 244, 255), 0), BorderBrush = EngineeringWorkspaceUi.Brush("#C5D8F8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) });
        _railActions.Children.Add(_message);
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Save asks for confirmation and then starts SaveStateAsync without awaiting it.
        var save = TenderWorkspaceUi.Button(L("Save item", "حفظ البند"), () => _vm.RequestConfirmed(L("Save the current engineering workspace changes?", "حفظ تعديلات مساحة العمل الهندسية؟"), () => _ = _vm.SaveStateAsync()), primary: true); DockPanel.SetDock(save, Dock.Right); footer.Children.Add(save);
        var close = TenderWorkspaceUi.Button(L("Close", "إغلاق"), () => _analysisPopup?.Close(commitEdit: true)); DockPanel.SetDock(close, Dock.Right); footer.Children.Add(close);
        var finalAmount = Bound("FinalAmount", 18, true, "N2");
        finalAmount.Margin = new Thickness(12, 0, 14, 0);
        // Right-docked children stack leftward in the order they are added: Save is rightmost,
        // then Close, the amount and its label, and the undo hint added last fills the remaining
        // space.
        DockPanel.SetDock(finalAmount, Dock.Right);
        footer.Children.Add(finalAmount);
        var totalLabel = EngineeringWorkspaceUi.Text(L("ITEM TOTAL", "إجمالي البند") + $" · {_vm.ProjectCurrency}", 11, true, "#082B58");
        DockPanel.SetDock(totalLabel, Dock.Right);
        footer.Children.Add(totalLabel);
        footer.Children.Add(EngineeringWorkspaceUi.Text(L("Edits apply immediately · Ctrl+Z to undo", "تطبيق مباشر للتعديلات · Ctrl+Z للتراجع"), 10, false, "#44698F"));
        _railActions.Children.Add(footer);
    }

    /// <summary>
    /// Detaches each ribbon control from its parent panel so the caller can place it elsewhere,
    /// hides the first layout child, and returns the same dictionary.
    /// </summary>
    internal IReadOnlyDictionary<string, FrameworkElement> TakeRibbonControls()
    {
        foreach (var control in _ribbonControls.Values)
            if (control.Parent is Panel panel) panel.Children.Remove(control);
        _layout.Children[0].Visibility = Visibility.Collapsed;
        return _ribbonControls;
    }
    internal void SetWorksheetDisplayZoom(double factor)
    {
        // Out-of-range factors are clamped, for example 2.0 becomes 1.50 and 0.5 becomes 0.75;
        // exactly 1 uses the identity transform instead of a scale.
        factor = Math.Clamp(factor, 0.75, 1.50);
        _boqSurface.LayoutTransform = factor == 1 ? Transform.Identity : new ScaleTransform(factor, factor);
        QueueBands();
    }
    /// <summary>
    /// False when the delete button has not been created, and otherwise follows that button's
    /// enabled state.
    /// </summary>
    internal bool CanDeleteWorksheetSelection => _deleteSelectedButton?.IsEnabled == true;

    /// <summary>
    /// Selection is the SelectedForRfq flag on items in the current discipline's list, taken as a
    /// fresh array on each read.
    /// </summary>
    public IReadOnlyList<BoqItem> SelectedWorksheetItems => (_discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems).Where(item => item.SelectedForRfq).ToArray();

    private void SyncWorksheetSelection()
    {
        // Ids of saved families for this discipline, compared without case; the set is empty when
        // there is no saved presentation.
        var savedFamilies = _vm.State.BreakdownPresentation?.Families.Where(f => f.Discipline == _discipline).Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        // Empty-family selections whose family is no longer saved are pruned before counting.
        selectedEmptyFamilies.RemoveWhere(id => !savedFamilies.Contains(id));
        var selected = SelectedWorksheetItems;
        // Folder-member selections are limited to items that are still checked.
        if (selectedFolderMembers.Count > 0) selectedFolderMembers.IntersectWith(selected.Select(item => item.Id));
        _vm.UpdateBreakdownSelection(_discipline, selected);
        _refreshEngineeringActions?.Invoke();
        // Counts checked items plus selected empty families; 3 items and 1 family show "Selected:
        // 4".
        _selectionCount!.Text = L($"Selected: {selected.Count + selectedEmptyFamilies.Count}", $"المحدد: {selected.Count + selectedEmptyFamilies.Count}");
        var editable = !_vm.IsBusy && !_vm.IsBreakdownEditBusy;
        // Delete needs at least one item or empty family, Combine needs at least one item, and
        // Undo needs the view model's undo flag, and all three are disabled while either busy flag
        // is set.
        if (_deleteSelectedButton is not null) _deleteSelectedButton.IsEnabled = (selected.Count > 0 || selectedEmptyFamilies.Count > 0) && editable;
        if (_combineSelectedButton is not null) _combineSelectedButton.IsEnabled = selected.Count > 0 && editable;
        if (_undoBreakdownButton is not null) _undoBreakdownButton.IsEnabled = _vm.CanUndoBreakdownEdit && editable;
    }

    internal Task SetWorksheetRfqAsync(IEnumerable<BoqItem> selected, bool marked)
    {
        // When the commercial feature request is refused, no flags change and the task completes
        // at once.
        if (!_vm.RequestCommercialFeature(CommercialFeature.RfqMailCenter)) return Task.CompletedTask;
        // Only rows of this control's discipline are touched, and a row passed more than once is
        // handled once.
        var rows = selected.Where(item => item.Discipline == _discipline).Distinct().ToArray();
        if (rows.Length == 0) return Task.CompletedTask;
        foreach (var row in rows) row.SelectedForRfq = marked;
        SyncWorksheetSelection();
        // All the work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    private void OpenWorksheetRfqMenu(Button owner)
    {
        // Taken when the menu opens, so the mark and clear items act on this snapshot even if the
        // selection changes before a click.
        var selected = SelectedWorksheetItems.ToArray();
        var menu = new ActionContextMenu { PlacementTarget = owner, Placement = PlacementMode.Bottom, FlowDirection = FlowDirection };
        var command = _discipline == MepDiscipline.Mechanical ? _vm.MechanicalRfqCommand : _vm.ElectricalRfqCommand;
        // The enabled state is fixed when the menu opens, so CanExecute is checked again at click
        // time before executing.
        var direct = new MenuItem { Header = L("Send checked items to Quotation Center", "إرسال البنود المؤشر عليها لمركز عروض الأسعار"), IsEnabled = command.CanExecute(null) };
        direct.Click += (_, _) => { if (command.CanExecute(null)) command.Execute(null); };
        menu.Items.Add(direct);
        menu.Items.Add(new Separator());
        // Builds a mark item and a clear item, both disabled when nothing is selected.
        foreach (var mark in new[] { true, false })
        {
            var item = new MenuItem { Header = mark ? L($"Mark selected ({selected.Length}) for RFQ", $"إضافة المحدد ({selected.Length}) لطلب الأسعار") : L($"Clear selected ({selected.Length}) RFQ flags", $"إلغاء طلب الأسعار للمحدد ({selected.Length})"), IsEnabled = selected.Length > 0 };
            item.Click += (_, _) => _ = SetWorksheetRfqAsync(selected, mark);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

}
