/*
 * Rebuilds the second procurement panel as the Recommended Vendors stage by lifting its existing
 * controls out of fixed child positions and re-hosting them in a staged surface. The surface holds
 * a metrics row, a filter bar, a vendor table and a footer. Row visibility comes from a
 * MultiBinding that passes each recommendation and the search text to
 * QuotationVendorFilterConverter. The select-all box and UpdateVendorPresentation call the same
 * Matches test, so "visible" means the same thing in all three places. UpdateVendorPresentation
 * refreshes the metric texts and caption and syncs the select-all box under the
 * _syncVendorSelection flag.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    private void InstallRecommendedVendorStage()
    {
        // The casts below depend on the panel's layout: a DockPanel, a ScrollViewer over a
        // StackPanel, a WrapPanel and a Border at root children 0 to 3. The StackPanel must hold
        // exactly one CheckBox, or Single throws.
        var panel = _procurementPanels[1];
        var root = (Grid)panel.Child!;
        var sourceStack = (StackPanel)((ScrollViewer)root.Children[1]).Content!;
        var plan = sourceStack.Children.OfType<CheckBox>().Single();
        var actionButtons = ((WrapPanel)root.Children[2]).Children.OfType<Button>().ToArray();
        var warning = (Border)root.Children[3];
        var nextVendors = ((DockPanel)root.Children[0]).Children.OfType<Button>().First();
        var surface = Stage(panel, "QcVendorsSurface", "Recommended Vendors", "الموردون المقترحون", "Review suppliers matched to the selected RFQ scope and procurement market", "مراجعة الموردين المطابقين لنطاق طلب الأسعار وسوق الشراء");
        Unparent(actionButtons[1]); StageButton(actionButtons[1], "QcAddVendor", true, false); surface.Actions.Children.Add(actionButtons[1]);
        // Every action button except indexes 1, 6 and 7 goes into the overflow menu, together with
        // the first DockPanel button and three tab shortcuts. Button 1 stays as the visible stage
        // action, and 6 and 7 move to the footer.
        surface.Actions.Children.Add(StageMore("QcVendorsMore", actionButtons.Where((_, i) => i is not 1 and not 6 and not 7).Append(nextVendors),
            ("Vendor Database", "قاعدة الموردين", () => CenterTabs.SelectedItem = VendorsTab),
            ("RFQ history", "سجل طلبات الأسعار", () => CenterTabs.SelectedItem = RfqsTab),
            ("History & Audit", "السجل والتدقيق", () => CenterTabs.SelectedItem = HistoryTab)));
        // The four rows hold the metrics, the filter bar, the star-sized table and the hint,
        // matching the Put row indexes 0 to 3 below.
        var layout = StageRows(GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto);
        Put(surface.Layout, layout, 1, 0);
        Put(layout, Metrics("QcVendorMetric", (_vendorMetrics[0], "Recommended suppliers", "موردون مقترحون", EngineeringIconKind.Vendor), (_vendorMetrics[1], "Selected suppliers", "موردون محددون", EngineeringIconKind.Success),
            (_vendorMetrics[2], "International options", "خيارات دولية", EngineeringIconKind.Language), (_vendorMetrics[3], "Procurement markets", "أسواق الشراء", EngineeringIconKind.Currency)), 0, 0);
        var filterBar = new DockPanel { Margin = new(0, 0, 0, 9) };
        // The callback is a no-op because the real TextChanged handler is attached at the end of
        // this method, once _vendorSelectAll exists.
        _vendorSearch = StageSearch("QcVendorSearch", "Search supplier, family or contact…", "بحث عن مورد أو عائلة أو جهة اتصال…", () => { });
        var search = SearchField(_vendorSearch, "Search supplier, family or contact…", "بحث عن مورد أو عائلة أو جهة اتصال…");
        // The search box is added first with Dock.Right. The market box and plan checkbox then
        // dock left, and the last child fills the remaining width.
        DockPanel.SetDock(search, Dock.Right); filterBar.Children.Add(search);
        Unparent(_market); _market.Width = 190; _market.MinHeight = 36; _market.Margin = new(0, 2, 10, 4); _market.ItemTemplate = CountryTemplate(); ItemId(_market, "QcVendorMarket"); filterBar.Children.Add(_market);
        Unparent(plan); plan.VerticalAlignment = VerticalAlignment.Center; plan.FontSize = 11; plan.Style = QStyle("QcItemsCheck"); plan.HorizontalAlignment = HorizontalAlignment.Left; filterBar.Children.Add(plan);
        Put(layout, filterBar, 1, 0);
        var tableHost = StageRows(GridLength.Auto, new(1, GridUnitType.Star));
        var columns = VendorColumns(); columns.Height = 38; columns.Background = ItemBrush("#535E6D");
        var headers = new[] { ("", ""), ("Supplier / Identity", "المورد / الهوية"), ("RFQ Family", "عائلة طلب الأسعار"), ("Market", "السوق"), ("Contact / Evidence", "الاتصال / التحقق") };
        // The loop starts at 1 so the 40-pixel first column keeps no header text.
        for (var i = 1; i < headers.Length; i++)
        {
            var text = ItemLabel(headers[i].Item1, headers[i].Item2, 12, true);
            text.Foreground = Brushes.White; text.Margin = new(8, 0, 4, 0); Put(columns, text, 0, i);
        }
        Put(tableHost, columns, 0, 0);
        // A Height of NaN returns the list to automatic sizing so the star row can size it.
        // AlternationCount 2 gives items alternating AlternationIndex values 0 and 1.
        Unparent(_recommended); _recommended.Height = double.NaN; _recommended.MinHeight = 0; _recommended.Margin = new(0); _recommended.Padding = new(0); _recommended.AlternationCount = 2;
        var style = new Style(typeof(ListBoxItem), QStyle("QcStageVendorItem"));
        var multi = new MultiBinding { Converter = new QuotationVendorFilterConverter() };
        // An empty Binding passes the item itself, as the container's data context, to the
        // converter. The second binding re-evaluates visibility whenever the search text changes.
        multi.Bindings.Add(new Binding());
        multi.Bindings.Add(new Binding("Text") { Source = _vendorSearch });
        style.Setters.Add(new Setter(UIElement.VisibilityProperty, multi)); _recommended.ItemContainerStyle = style;
        var template = new FrameworkElementFactory(typeof(QuotationVendorRow));
        // Each row learns right-to-left layout from this control's FlowDirection through the
        // converter.
        template.SetBinding(QuotationVendorRow.RightToLeftTextProperty, new Binding("FlowDirection") { Source = this, Converter = new QuotationRtlConverter() });
        _recommended.ItemTemplate = new DataTemplate { VisualTree = template }; ItemId(_recommended, "QcRecommendedVendors"); Put(tableHost, _recommended, 1, 0);
        Put(layout, StageTable(tableHost), 2, 0);
        Unparent(_vendorHint); _vendorHint.FontSize = 10; _vendorHint.TextWrapping = TextWrapping.Wrap; _vendorHint.Margin = new(2, 5, 2, 0); Put(layout, _vendorHint, 3, 0);
        var footer = StageRows(GridLength.Auto, GridLength.Auto); footer.Margin = new(0, 10, 0, 0);
        var selectionBar = new DockPanel();
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right }; DockPanel.SetDock(actions, Dock.Right); selectionBar.Children.Add(actions);
        foreach (var index in new[] { 6, 7 })
        {
            Unparent(actionButtons[index]); StageButton(actionButtons[index], "QcVendorAction" + index, false, false); actions.Children.Add(actionButtons[index]);
        }
        actions.Children.Add(ItemButton("QcNextMail", "Next: RFQ & Email", "التالي: طلب الأسعار والبريد", EngineeringIconKind.Forward, () => ActivateStage(3), true));
        _vendorSelectAll = new CheckBox { Style = QStyle("QcItemsCheck"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // The label is supplied through a localizer entry rather than assigned directly, so it
        // follows the same language switching as the other texts.
        _localizers.Add(() => _vendorSelectAll.Content = Lq("Select visible", "تحديد الظاهر"));
        _vendorSelectAll.Click += (_, _) =>
        {
            // This skips the handler while UpdateVendorPresentation is writing IsChecked.
            if (_syncVendorSelection)
            {
                return;
            }
            // Only rows passing the current search are affected. Hidden rows keep their selection
            // state.
            var visible = _recommended.Items.OfType<VendorRecommendation>()
                .Where(v => QuotationVendorFilterConverter.Matches(v, _vendorSearch?.Text ?? ""))
                .ToArray();
            SelectRecommendedVendors(visible, _vendorSelectAll.IsChecked == true);
        };
        selectionBar.Children.Add(_vendorSelectAll);
        _vendorSelectionCaption.FontSize = 11;
        _vendorSelectionCaption.VerticalAlignment = VerticalAlignment.Center;
        _vendorSelectionCaption.Margin = new(10, 0, 4, 0);
        selectionBar.Children.Add(_vendorSelectionCaption);
        Put(footer, selectionBar, 0, 0);
        Unparent(warning); warning.Height = double.NaN; warning.MinHeight = 32; Put(footer, warning, 1, 0);
        Put(surface.Layout, footer, 2, 0);
        // This is attached last so the handler finds the select-all box and caption fully set up.
        _vendorSearch.TextChanged += (_, _) => UpdateVendorPresentation();
    }

    private static Grid VendorColumns()
    {
        var grid = new Grid();
        // The five widths line up with the five header entries. Fixed columns take 40 and 95
        // pixels, and the rest is split 2.2 : 1.25 : 2.
        foreach (var width in new[] { new GridLength(40), new GridLength(2.2, GridUnitType.Star), new GridLength(1.25, GridUnitType.Star), new GridLength(95), new GridLength(2, GridUnitType.Star) })
        {
            grid.ColumnDefinitions.Add(new() { Width = width });
        }
        return grid;
    }

    private void UpdateVendorPresentation()
    {
        var rows = _recommended.Items.OfType<VendorRecommendation>().ToArray();
        // Counts use distinct vendor Ids. Rows for vendor A under two families plus one row for B
        // give 2, not 3.
        _vendorMetrics[0].Text = rows.Select(v => v.Vendor.Id).Distinct().Count().ToString("N0");
        _vendorMetrics[1].Text = _recommended.SelectedItems.OfType<VendorRecommendation>().Select(v => v.Vendor.Id).Distinct().Count().ToString("N0");
        _vendorMetrics[2].Text = rows.Where(v => v.CrossBorder).Select(v => v.Vendor.Id).Distinct().Count().ToString("N0");
        // This shows the size of the whole market list, not the markets present in the rows.
        _vendorMetrics[3].Text = ProcurementMarkets.All.Count.ToString("N0");
        // The caption counts selected rows, not distinct vendors, so two selected rows for one
        // vendor show "2 selected" while the metric shows 1.
        _vendorSelectionCaption.Text = Lq($"{_recommended.SelectedItems.Count:N0} selected", $"تم تحديد {_recommended.SelectedItems.Count:N0}");
        // The early return lets this run before the stage is installed, while the metrics above
        // still update.
        if (_vendorSelectAll is null)
        {
            return;
        }
        var visible = rows.Where(v => QuotationVendorFilterConverter.Matches(v, _vendorSearch?.Text ?? "")).ToArray();
        _syncVendorSelection = true;
        // The box is checked only when at least one row is visible and all visible rows are
        // selected. An empty filter result leaves it unchecked.
        _vendorSelectAll.IsChecked = visible.Length > 0 && visible.All(_recommended.SelectedItems.Contains);
        _syncVendorSelection = false;
    }

    private bool Ar => _localization.Language == AppLanguage.Arabic;
    private string Lq(string en, string ar) => Ar ? ar : en;
    /// <summary>
    /// The style is looked up by key in this control's Resources dictionary and cast to Style.
    /// </summary>
    private Style QStyle(string name) => (Style)Resources[name]!;
}
