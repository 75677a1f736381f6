/*
 * Builds a modal, borderless filter window for one discipline's breakdown, with one combo box per
 * filter dimension seeded from the supplied option lists and current selection. The caller reads
 * Selection after the dialog closes. Apply packs the five chosen strings into a new selection and
 * sets DialogResult to true, while Cancel only sets it to false. In Arabic, layout flows right to
 * left, and the item templates translate a few fixed values for display while the items themselves
 * stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using ViewModels = RenriRio.Wpf.ViewModels;
namespace RenriRio.Wpf;
public sealed class BreakdownFilterDialog : Window {
    readonly ComboBox _system, _location, _building, _unit, _rfq;
    /// <summary>
    /// Starts as all "All", not as the current selection passed in, and Cancel leaves it that way,
    /// so callers should use it only when DialogResult is true.
    /// </summary>
    public ViewModels.BreakdownFilterSelection Selection { get; private set; } = new("All","All","All","All","All");
    public BreakdownFilterDialog(MepDiscipline discipline, ViewModels.BreakdownFilterLists options, ViewModels.BreakdownFilterSelection current, AppLanguage language) {
        bool ar = language == AppLanguage.Arabic;
        Title = ar ? "تصفية تحليل الأسعار" : $"{discipline} Breakdown Filters"; Width = 500; Height = 520; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.Transparent; FontFamily = new FontFamily("Segoe UI");
        // A window with no chrome needs transparency allowed here, so the transparent background
        // lets the rounded white border define the visible shape.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; FlowDirection = ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var root = new Grid { Margin = new Thickness(25) }; root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var panel = new StackPanel(); Grid.SetRow(panel,0);
        panel.Children.Add(new TextBlock { Text = ar ? "تصفية تحليل الأسعار" : "FILTER BREAKDOWN", Foreground=Brush("#08244A"), FontSize=21, FontWeight=FontWeights.SemiBold, Margin=new Thickness(0,0,0,4) });
        panel.Children.Add(new TextBlock { Text = ar ? "تؤثر التصفية على العرض فقط، ولا تغيّر الكميات أو الحسابات المحفوظة." : "Filters change the visible presentation only. Stored quantities and calculations are unchanged.", Foreground=Brush("#60738B"), FontSize=10.5, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,14) });
        _system=Add(panel, ar?"الحزمة / النظام":"Package / System", options.Systems, current.System);
        _location=Add(panel, ar?"الموقع (المبنى / المنطقة)":"Location (Building / Area)", options.Locations, current.Location);
        _building=Add(panel, ar?"نوع المبنى":"Type of Building", options.BuildingTypes, current.BuildingType);
        _unit=Add(panel, ar?"الوحدة":"Unit", options.Units, current.Unit);
        _rfq=Add(panel, ar?"حالة طلب السعر":"RFQ Status", options.RfqStatuses, current.RfqStatus);
        // Each box gets a template whose binding has no path, so the converter receives the whole
        // item string; only the displayed text changes, and Value still returns the untranslated
        // item.
        foreach (var box in new[]{_system,_location,_building,_unit,_rfq}) { var factory = new FrameworkElementFactory(typeof(TextBlock)); factory.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding{Converter=new FilterLabel(ar,box==_rfq)}); box.ItemTemplate = new DataTemplate{VisualTree=factory}; }
        root.Children.Add(panel);
        var buttons = new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right }; Grid.SetRow(buttons,1);
        // IsCancel lets Escape close the dialog as a cancel, and IsDefault on the apply button
        // lets Enter apply.
        var cancel = new Button { Content = ar ? "إلغاء" : "Cancel", Width=92, Height=36, Margin=new Thickness(0,0,8,0), IsCancel=true }; cancel.Click += (_,_)=>DialogResult=false;
        var apply = new Button { Content = ar ? "تطبيق التصفية" : "Apply Filters", Width=126, Height=36, FontWeight=FontWeights.SemiBold, IsDefault=true }; apply.Click += (_,_)=>{ Selection=new ViewModels.BreakdownFilterSelection(Value(_system),Value(_location),Value(_building),Value(_unit),Value(_rfq)); DialogResult=true; };
        cancel.SetResourceReference(StyleProperty,"ModalSecondaryButton"); apply.SetResourceReference(StyleProperty,"ModalPrimaryButton");
        buttons.Children.Add(cancel); buttons.Children.Add(apply); root.Children.Add(buttons);
        Content = PremiumDialogSurface.Wrap(new Border { Child=root, Background=Brushes.White, BorderBrush=Brush("#CBD5E0"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(14) });
    }
    static ComboBox Add(Panel panel, string label, IEnumerable<string> values, string selected) {
        panel.Children.Add(new TextBlock { Text=label, Foreground=Brush("#536A82"), FontWeight=FontWeights.SemiBold, FontSize=10.5, Margin=new Thickness(0,6,0,4) });
        // A blank or whitespace current value selects "All"; a value not found among the options
        // leaves nothing selected.
        var box = new ComboBox { ItemsSource=values, Height=34, SelectedItem=string.IsNullOrWhiteSpace(selected)?"All":selected, Padding=new Thickness(7,3,7,3) };
        // Falls back to the first option when the requested value was not in the list, for example
        // a stored filter value that the options no longer offer.
        if (box.SelectedIndex < 0) box.SelectedIndex=0; panel.Children.Add(box); return box;
    }
    /// <summary>
    /// Reads back the chosen item, or "All" when nothing is selected.
    /// </summary>
    static string Value(ComboBox box) => box.SelectedItem?.ToString() ?? "All";
    /// <summary>
    /// Parses a hex colour string such as "#08244A" into a new solid brush on each call.
    /// </summary>
    static System.Windows.Media.SolidColorBrush Brush(string value) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value)!);
    /// <summary>
    /// Outside Arabic, and for non-string values, items pass through unchanged. In Arabic, "All" is
    /// replaced in every box, but "Selected" and "Not Selected" only in the RFQ box, so the same
    /// words in other lists stay as they are. This is display only, so ConvertBack does nothing.
    /// </summary>
    sealed class FilterLabel : System.Windows.Data.IValueConverter { private readonly bool _arabic,_rfq; public FilterLabel(bool arabic,bool rfq){_arabic=arabic;_rfq=rfq;} public object Convert(object value,Type type,object parameter,System.Globalization.CultureInfo culture)=>!_arabic?value:value as string==null?value:(value as string==("All")?"الكل":value as string==("Selected")&&_rfq?"محدد":value as string==("Not Selected")&&_rfq?"غير محدد":value)!; public object ConvertBack(object value,Type type,object parameter,System.Globalization.CultureInfo culture)=>System.Windows.Data.Binding.DoNothing; }
}
