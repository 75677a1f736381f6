/*
 * Builds and refreshes the tender-pricing surfaces of the main window's mechanical and electrical
 * breakdown grids, and handles the save-then-close step for a customer update. Dictionaries keyed
 * by grid (`_tenderRates`, `_complexWorkspaces`, `_tenderFilters`, `_tenderAnalyses`,
 * `_tenderBuildButtons`) connect each grid to its side panels. The status column's add-on button
 * routes to `SelectTenderItem`, which focuses a cell and configures either the grid's complex
 * workspace or its rate build-up. `RefreshTenderWorkspace` first releases panels whose item has
 * left the discipline's collection, then relabels every surface in the current language.
 * `CloseForCustomerUpdateAsync` commits pending edits and saves with the window disabled, guarded
 * by the `_updateSavePending` and `_updateCloseSaved` flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each row gets its own copy of this factory tree, so every binding resolves against that
    /// row's `BoqItem`. The cell shows the status text and an add-on count button, and the column
    /// is read-only.
    /// </summary>
    private DataGridColumn CreateTenderStatusColumn()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.FontSizeProperty, 10.5);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The converter receives a delegate rather than a bool, so `IsArabic` is read each time
        // the binding converts, not fixed when the column is built.
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(BoqItem.TenderPricingStatus))
        { Converter = new TenderStatusTextConverter(() => IsArabic) });
        text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(BoqItem.TenderPricingStatus))
        { Converter = new TenderStatusBrushConverter() });
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(MarginProperty, new Thickness(10, 0, 4, 0));
        panel.AppendChild(text);
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(StyleProperty, TenderWorkspaceUi.Style("TenderButton"));
        button.SetValue(PaddingProperty, new Thickness(5, 2, 5, 2));
        button.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
        // The derived style keeps the TenderButton setters and adds a trigger that collapses the
        // button while `PendingTenderAddOns` equals 0.
        var hiddenStyle = new Style(typeof(Button), TenderWorkspaceUi.Style("TenderButton"));
        var trigger = new DataTrigger { Binding = new Binding(nameof(BoqItem.PendingTenderAddOns)), Value = 0 };
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        hiddenStyle.Triggers.Add(trigger);
        button.SetValue(StyleProperty, hiddenStyle);
        button.SetValue(ToolTipProperty, "Recommended add-ons · not included");
        button.SetBinding(ContentControl.ContentProperty,
            new Binding(nameof(BoqItem.PendingTenderAddOns))
            { Converter = new TenderAddOnCountConverter() });
        // The click opens the row's item in its own discipline grid with the rate build-up
        // expanded. Marking the event handled stops it from bubbling on to ancestors such as the
        // grid.
        button.AddHandler(Button.ClickEvent, new RoutedEventHandler((object sender, RoutedEventArgs e) =>
        {
            // Any discipline other than Mechanical is sent to the electrical grid.
            if (sender is Button source && source.DataContext is BoqItem item)
                SelectTenderItem(item.Discipline == MepDiscipline.Mechanical
                    ? MechanicalBreakdownGrid : ElectricalBreakdownGrid, item, true);
            e.Handled = true;
        }));
        panel.AppendChild(button);
        // The template column has no bound member, so `SortMemberPath` is what makes sorting by
        // status possible.
        return new DataGridTemplateColumn
        {
            Header = "Status",
            SortMemberPath = nameof(BoqItem.TenderPricingStatus),
            Width = 142,
            MinWidth = 125,
            IsReadOnly = true,
            HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader"),
            CellStyle = TenderWorkspaceUi.Style("TenderGridCell"),
            CellTemplate = new DataTemplate { VisualTree = panel }
        };
    }

    /// <summary>
    /// Any grid other than `MechanicalBreakdownGrid` is treated as electrical, both for the tab
    /// control here and in the later branches. Tab 0 is the Breakdown tab, as labelled in
    /// `RefreshTenderWorkspace`. A grid with a complex workspace focuses its Quantity column and
    /// ignores `expanded`. Other grids focus their stored description column and configure, then
    /// expand or collapse, their rate build-up.
    /// </summary>
    private void SelectTenderItem(DataGrid grid, BoqItem item, bool expanded)
    {
        var tabs = grid == MechanicalBreakdownGrid ? MechanicalWorkspaceTabs : ElectricalWorkspaceTabs;
        if (_complexWorkspaces.TryGetValue(grid, out var complex))
        {
            tabs.SelectedIndex = 0;
            // `First` throws if no visible Quantity column exists, for example after the user
            // hides it through the view menu.
            var quantity = grid.Columns.First(column =>
                column.Visibility == Visibility.Visible &&
                column.SortMemberPath == nameof(BoqItem.Quantity));
            SelectBreakdownCell(grid, item, quantity);
            complex.Configure(item, IsArabic);
            return;
        }
        tabs.SelectedIndex = 0;
        // These indexers throw `KeyNotFoundException` for a grid that was never registered in the
        // tender dictionaries.
        SelectBreakdownCell(grid, item, _tenderDescriptions[grid]);
        _tenderRates[grid].Configure(item, IsArabic);
        _tenderRates[grid].SetExpanded(expanded);
    }

    /// <summary>
    /// A rate build-up or complex workspace still holding an item that is no longer in its
    /// discipline's active collection is released. Panels whose `Item` is null are left alone.
    /// </summary>
    private void ClearDetachedTenderItems()
    {
        foreach (var (grid, rateBuildUp) in _tenderRates)
        {
            var active = grid == MechanicalBreakdownGrid ? _viewModel.MechanicalItems : _viewModel.ElectricalItems;
            if (rateBuildUp.Item is { } rateItem && !active.Contains(rateItem))
                rateBuildUp.Release();
            if (_complexWorkspaces.TryGetValue(grid, out var complex) && complex.Item is { } item && !active.Contains(item))
                complex.Release();
        }
    }

    /// <summary>
    /// Does nothing until `_tenderReady` is set. Detached items are cleared first, so the
    /// `Configure(rateBuildUp.Item, …)` calls below re-apply the language to the panel's current
    /// state rather than to a removed item.
    /// </summary>
    private void RefreshTenderWorkspace()
    {
        if (!_tenderReady) return;
        ClearDetachedTenderItems();
        foreach (var action in _complexToolbarLocalization) action();
        foreach (var (block, en, ar) in _tenderLabels)
            block.Text = EngineeringWorkspaceUi.L(IsArabic, en, ar);
        foreach (var (grid, rateBuildUp) in _tenderRates)
        {
            var mechanical = grid == MechanicalBreakdownGrid;
            var tabs = mechanical ? MechanicalWorkspaceTabs : ElectricalWorkspaceTabs;
            // Labels are assigned by index to the first four tab items. The cast assumes those are
            // `TabItem`s, and a tab control with fewer than four items throws.
            string[] tabs_ = { "Breakdown", "Analysis", "Imported BOQs", "Cost Factors" };
            string[] tabsAr = { "المقايسة", "التحليل", "المقايسات المستوردة", "عوامل التكلفة" };
            var labels = IsArabic ? tabsAr : tabs_;
            for (var i = 0; i < labels.Length; i++)
                ((TabItem)tabs.Items[i]).Header = labels[i];
            rateBuildUp.Configure(rateBuildUp.Item, IsArabic);
            _tenderAnalyses[grid].Refresh(IsArabic);
            if (_complexWorkspaces.TryGetValue(grid, out var complex))
                complex.Configure(complex.Item, IsArabic);
            _tenderBuildButtons[grid].Content = EngineeringWorkspaceUi.L(IsArabic, "Rate Build-Up", "تحليل سعر البند");
            var filters = _tenderFilters[grid];
            // The filter buttons are rebuilt on every refresh, so their text follows the language
            // and the highlight follows the current filter.
            filters.Children.Clear();
            var discipline = mechanical ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
            foreach (var entry in new[] {
                (Key: "All", En: "All items", Ar: "كل البنود"),
                (Key: "Priced", En: "Priced", Ar: "مسعّر"),
                (Key: "Unpriced", En: "Unpriced", Ar: "غير مسعّر"),
                (Key: "NeedsReview", En: "Needs review", Ar: "يحتاج مراجعة"),
                (Key: "AddOns", En: "Has add-ons", Ar: "له إضافات") })
            {
                // Each lambda captures its own `entry`, because a foreach variable is scoped to
                // each iteration. Each button therefore sets its own key, for example "Unpriced"
                // for the third button.
                var button = TenderWorkspaceUi.Button(
                    EngineeringWorkspaceUi.L(IsArabic, entry.En, entry.Ar),
                    () => _viewModel.SetTenderPricingFilter(discipline, entry.Key));
                button.MinHeight = 27;
                button.Height = 28;
                button.FontSize = 10.5;
                button.Padding = new Thickness(9, 3, 9, 3);
                // Only the button whose key matches the discipline's current filter is
                // highlighted. If the mechanical filter is "Priced", only the mechanical "Priced"
                // button turns blue and semibold.
                if (_viewModel.TenderPricingFilter(discipline) == entry.Key)
                {
                    button.Background = EngineeringWorkspaceUi.Brush("#EDF5FF");
                    button.Foreground = EngineeringWorkspaceUi.Brush("#086CFF");
                    button.FontWeight = FontWeights.SemiBold;
                }
                filters.Children.Add(button);
            }
            // The generic styles are re-applied to every column, including columns added after
            // creation. The spreadsheet restore runs afterwards so its numeric styles are not
            // replaced by the generic cell style.
            foreach (var column in grid.Columns)
            {
                column.HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader");
                column.CellStyle = TenderWorkspaceUi.Style("TenderGridCell");
            }
            if (_complexWorkspaces.TryGetValue(grid, out var spreadsheet))
                spreadsheet.RestoreNumericSpreadsheetStyles();
        }
    }

    private void ModernizeTenderSecondarySurfaces()
    {
        if (!_tenderReady) return;
        foreach (DependencyObject parent in new DependencyObject[]
        {
            MechanicalFactorsHost, ElectricalFactorsHost,
            MechanicalSourceTabs, ElectricalSourceTabs, ContextDrawer
        })
            TenderWorkspaceUi.Modernize(parent);
        // A NaN width means auto size. Together with `Stretch`, the drawer fills its container
        // inside the 22-unit side margins.
        ContextDrawer.Width = double.NaN;
        ContextDrawer.HorizontalAlignment = HorizontalAlignment.Stretch;
        ContextDrawer.Margin = new Thickness(22, 90, 22, 12);
        ContextDrawer.CornerRadius = new CornerRadius(14);
        ContextDrawer.Background = System.Windows.Media.Brushes.White;
        ContextDrawer.BorderBrush = EngineeringWorkspaceUi.Brush("#B3D5FF");
        ContextDrawer.BorderThickness = new Thickness(1);
        ContextDrawer.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromRgb(6, 25, 66), BlurRadius = 30,
            ShadowDepth = 8, Opacity = .24
        };
        // Only `Border`s that are direct children of the drawer's root `Grid` are flattened into
        // white sections, each with a one-unit bottom divider.
        if (ContextDrawer.Child is Grid root)
            foreach (var panel in root.Children.OfType<Border>())
            {
                panel.Background = System.Windows.Media.Brushes.White;
                panel.BorderThickness = new Thickness(0, 0, 0, 1);
                panel.CornerRadius = new CornerRadius(0);
            }
    }

    internal void SelectUpdateLanguage(bool arabic) =>
        _localization.SetLanguage(arabic ? AppLanguage.Arabic : AppLanguage.English);

    internal bool UpdateArabic => _localization.Language == AppLanguage.Arabic;

    /// <summary>
    /// If the current `App` or its `CustomerUpdates` is null, the click does nothing.
    /// </summary>
    private void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
        (Application.Current as App)?.CustomerUpdates?.Show(this);

    /// <summary>
    /// While the view model is busy, mail is being submitted or another update save is running,
    /// this shows a notice and returns. The scheduled update is not cancelled in that case. Any
    /// exception during commit or save cancels the scheduled update, shows a warning and leaves the
    /// window open.
    /// </summary>
    internal async Task CloseForCustomerUpdateAsync()
    {
        if (_viewModel.IsBusy || (_quotationCenterControl?.IsSubmittingMail ?? false) || _updateSavePending)
        {
            RenriRio.Updates.Presentation.UpdateMessageWindow.Show(this,
                UpdateArabic ? "التحديث جاهز" : "Update ready",
                UpdateArabic
                    ? "أنهِ العملية الحالية قبل تثبيت التحديث. يمكنك متابعة العمل ثم إغلاق التطبيق عندما تكون جاهزًا."
                    : "Finish the current operation before installing the update. You can keep working and close the application when ready.",
                UpdateArabic, RenriRio.Updates.Presentation.UpdateMessageTone.Information);
            return;
        }

        var wasEnabled = IsEnabled;
        try
        {
            _updateSavePending = true;
            // A TextBox pushes its text to the source on lost focus by default, so the text being
            // typed is pushed explicitly before saving.
            if (Keyboard.FocusedElement is TextBox focusedText)
                focusedText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Walks up the visual tree from the focused element. A validation error aborts the
            // update, and each DataGrid ancestor must commit its cell edit and then its row edit.
            // Any failure throws into the catch below.
            for (DependencyObject current = Keyboard.FocusedElement as DependencyObject; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (Validation.GetHasError(current))
                    throw new InvalidOperationException("Correct the current editor before updating.");
                if (current is DataGrid grid)
                {
                    if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
                        throw new InvalidOperationException("The current row could not be committed.");
                }
            }
            // Focus is cleared and the window is disabled, so no new edit can start while the
            // awaits below yield to the dispatcher.
            Keyboard.ClearFocus();
            IsEnabled = false;
            if (_quotationCenterControl is { } mailSurface)
                await mailSurface.SaveMailBeforeUpdateAsync();
            await _viewModel.SaveStateAsync();
            // This is checked again because the awaits let other work run, and an operation
            // started during them would otherwise be cut off by the close.
            if (_viewModel.IsBusy || (_quotationCenterControl?.IsSubmittingMail ?? false))
                throw new InvalidOperationException("An operation started while saving.");
            // The flag is raised just before `Close`. If the window is still visible afterwards,
            // the close was cancelled, so the flag is lowered again and a later ordinary close
            // does not see it set.
            _updateCloseSaved = true;
            Close();
            if (IsVisible) _updateCloseSaved = false;
        }
        catch (Exception)
        {
            (Application.Current as App)?.CustomerUpdates?.CancelScheduled();
            RenriRio.Updates.Presentation.UpdateMessageWindow.Show(this,
                UpdateArabic ? "تم تأجيل التحديث" : "Update postponed",
                UpdateArabic
                    ? "تعذر حفظ العمل. يظل التطبيق مفتوحًا؛ احفظ مشروعك قبل محاولة التحديث مجددًا."
                    : "Your work could not be saved. The app remains open; save your project before trying the update again.",
                UpdateArabic, RenriRio.Updates.Presentation.UpdateMessageTone.Warning);
        }
        finally
        {
            // The window is re-enabled only if it is still open, and it returns to whatever
            // enabled state it had before.
            _updateSavePending = false;
            if (IsVisible) IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// Location captions show the filter's location and Building captions show its building type.
    /// Any other name shows the discipline's name, which is never empty, so only Location and
    /// Building reach the fallbacks. Example: Building with an empty `BuildingType` reads "Mixed /
    /// Multiple". The tooltip repeats the translated text.
    /// </summary>
    private void RefreshContextCaptions()
    {
        foreach (var (discipline, name, block) in _contextCaptions)
        {
            var snapshot = _viewModel.CurrentBreakdownFilters(discipline);
            var value = name == "Location" ? snapshot.Location : name == "Building" ? snapshot.BuildingType : discipline.ToString();
            if (string.IsNullOrEmpty(value))
                value = name == "Location" ? UCaption("All Buildings", "كل المباني") : UCaption("Mixed / Multiple", "مختلط / متعدد");
            block.Text = _localization.TranslateVisible(value);
            block.ToolTip = block.Text;
        }
    }

    private string UCaption(string en, string ar) => EngineeringWorkspaceUi.L(IsArabic, en, ar);

    private void ConfigureEngineeringContextSelectors()
    {
        // The three name strings passed here are the same ones `RefreshContextCaptions` compares
        // against.
        foreach (var (discipline, location, building, stage) in new[]
        {
            (MepDiscipline.Mechanical, MechanicalLocationContext, MechanicalBuildingContext, MechanicalDisciplineContext),
            (MepDiscipline.Electrical, ElectricalLocationContext, ElectricalBuildingContext, ElectricalDisciplineContext)
        })
        {
            ConfigureDisciplineContextSelector(location, discipline, "Location");
            ConfigureDisciplineContextSelector(building, discipline, "Building");
            ConfigureDisciplineContextSelector(stage, discipline, "Discipline");
        }
    }

    private void SetEngineeringGrouping(MepDiscipline discipline, bool grouped)
    {
        var view = discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalView : _viewModel.ElectricalView;
        var grid = discipline == MepDiscipline.Mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
        // `DeferRefresh` turns the clear and the two adds into a single view refresh. Groups nest
        // system first, then family.
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            if (grouped)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BoqItem.EngineeringSystemGroup)));
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BoqItem.EngineeringFamilyGroup)));
            }
        }
        // Collapsed-row ids are discarded because they belong to the previous grouping.
        if (_collapsedBreakdownItemIds.TryGetValue(grid, out var collapsed))
            collapsed.Clear();
    }

    /// <summary>
    /// The menu is rebuilt on each click, so every check mark reflects the current column
    /// visibility and grouping. The handler returns silently if the sender is not a button or no
    /// discipline can be resolved from it.
    /// </summary>
    private void OpenEngineeringViewMenu_Click(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || !TryDiscipline(sender, out var discipline)) return;
        var grid = discipline == MepDiscipline.Mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
        var view = discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalView : _viewModel.ElectricalView;
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FlowDirection = _localization.FlowDirection };
        var detailed = new MenuItem { Header = UCaption("Detailed cost inputs", "مدخلات التكلفة التفصيلية"), IsCheckable = true, IsChecked = DetailedEngineeringColumns(grid).Any(c => c.Visibility == Visibility.Visible) };
        detailed.Click += (_, _) => SetEngineeringDetailedColumns(grid, detailed.IsChecked);
        menu.Items.Add(detailed);
        var hierarchy = new MenuItem { Header = UCaption("Group by system and family", "تجميع حسب النظام والعائلة"), IsCheckable = true, IsChecked = view.GroupDescriptions.Count > 0 };
        hierarchy.Click += (_, _) => SetEngineeringGrouping(discipline, hierarchy.IsChecked);
        menu.Items.Add(hierarchy);
        var full = new MenuItem { Header = UCaption("Full Screen", "ملء الشاشة") };
        full.Click += (_, _) => ToggleEngineeringWorkspaceFullScreen(discipline);
        menu.Items.Add(full);
        menu.Items.Add(new Separator());
        // Only bound and template columns are offered as show/hide entries.
        foreach (var column in grid.Columns.Where(c => c is DataGridBoundColumn or DataGridTemplateColumn))
        {
            var entry = new MenuItem { Header = WorksheetColumnCaption(column), IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
            entry.Click += (_, _) => Toggle(grid, column);
            menu.Items.Add(entry);
        }
        menu.IsOpen = true;
        args.Handled = true;
    }

    /// <summary>
    /// The `stage` flag selects blue styling and `WorkStageUiConverter`, while other columns use
    /// teal styling and show the raw value. The tooltip binds the property without a converter, so
    /// a stage cell's tooltip shows the unconverted value.
    /// </summary>
    private void AddEngineeringPillColumn(DataGrid grid, string header, string property, double width, bool stage = false)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, EngineeringWorkspaceUi.Brush(stage ? "#E8F3FF" : "#E5F3F1"));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));
        border.SetValue(MarginProperty, new Thickness(8, 0, 8, 0));
        border.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        border.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(property)
        { Converter = stage ? new WorkStageUiConverter(_localization) : null });
        text.SetValue(TextBlock.ForegroundProperty, EngineeringWorkspaceUi.Brush(stage ? "#086CFF" : "#007C68"));
        text.SetValue(TextBlock.FontSizeProperty, 11d);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetBinding(ToolTipProperty, new Binding(property));
        border.AppendChild(text);
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = header, Width = width, MinWidth = 80, IsReadOnly = true, SortMemberPath = property,
            CellTemplate = new DataTemplate { VisualTree = border }
        });
    }
}
