/*
 * Restyles WPF context menus and popover buttons from one resource dictionary, loaded from the
 * assembly's ActionMenuStyles.xaml on first use and then shared. ActionContextMenu calls Apply
 * from its constructor. Apply merges the dictionary, sets the container style and subscribes to
 * Opened. Each opening walks the items recursively: it styles separators and menu items, adds an
 * icon chosen from the label, and wires a pressed flag. A private Applied attached flag keeps a
 * menu or item from being set up twice. The button overload stores an icon kind taken from the
 * argument, from the label, or else Tools.
 */
using RenriRio.Wpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenriRio.Wpf;
public sealed class ActionContextMenu : ContextMenu { public ActionContextMenu(){ActionMenus.Apply(this);} }
public static class ActionMenus
{
    /// <summary>
    /// Marks menus and items already set up, so that repeated Apply and Prepare calls do not merge
    /// the dictionary again or stack duplicate event handlers.
    /// </summary>
    private static readonly DependencyProperty AppliedProperty = DependencyProperty.RegisterAttached("Applied", typeof(bool), typeof(ActionMenus), new PropertyMetadata(false));
    /// <summary>
    /// Set true on left-button down only while the item is enabled, and cleared on button up, on
    /// mouse leave and on each preparation pass.
    /// </summary>
    public static readonly DependencyProperty IsPressedProperty = DependencyProperty.RegisterAttached("IsPressed", typeof(bool), typeof(ActionMenus), new PropertyMetadata(false));
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(EngineeringIconKind), typeof(ActionMenus), new PropertyMetadata(EngineeringIconKind.Tools));
    public static bool GetIsPressed(DependencyObject obj) => (bool)obj.GetValue(IsPressedProperty);
    public static void SetIsPressed(DependencyObject obj, bool value) => obj.SetValue(IsPressedProperty, value);
    public static EngineeringIconKind GetIcon(DependencyObject obj) => (EngineeringIconKind)obj.GetValue(IconProperty);
    public static void SetIcon(DependencyObject obj, EngineeringIconKind value) => obj.SetValue(IconProperty, value);
    private static ResourceDictionary? _styles;
    /// <summary>
    /// Loaded once and shared by every menu and button. Pack URI built from the assembly name, e.g.
    /// "/RenriRio.Wpf;component/Resources/ActionMenuStyles.xaml".
    /// </summary>
    private static ResourceDictionary Styles => _styles ??= new ResourceDictionary { Source = new Uri("/" + typeof(App).Assembly.GetName().Name + ";component/Resources/ActionMenuStyles.xaml", UriKind.Relative) };
    public static void Apply(ContextMenu menu)
    {
        // The account menu keeps its own layout.
        if (menu.Name == "AccountMenu" || (bool)menu.GetValue(AppliedProperty)) return;
        menu.SetValue(AppliedProperty,true);
        menu.Resources.MergedDictionaries.Add(Styles);
        menu.Style=(Style)Styles["ActionMenuContainer"];
        // Items are styled each time the menu opens rather than here, so items added after
        // construction are still covered.
        menu.Opened+=(_,_)=>Prepare(menu);
    }
    private static void Prepare(ItemsControl container)
    {
        foreach(var item in container.Items)
        {
            if(item is Separator sep){ sep.Style=(Style)Styles["ActionMenuSeparator"]; continue; }
            if(item is not MenuItem m) continue;
            m.Style=(Style)Styles["ActionMenuItem"];
            // Only items with no icon that are not checkable get one. The label is the header's
            // ToString text, and when IconFor finds no match the item stays without an icon.
            if(m.Icon is null && !m.IsCheckable && IconFor(m.Header?.ToString()??"") is {} kind) m.Icon=new EngineeringIcon{Kind=kind,Width=19,Height=19,Foreground=new SolidColorBrush(Color.FromRgb(52,79,108)),AccentOpacity=0};
            // Handlers are attached once per item, because Prepare runs again on every Opened and
            // SubmenuOpened.
            if(!(bool)m.GetValue(AppliedProperty))
            {
                m.SetValue(AppliedProperty,true);
                m.PreviewMouseLeftButtonDown+=(_,_)=>SetIsPressed(m,m.IsEnabled);
                m.PreviewMouseLeftButtonUp+=(_,_)=>SetIsPressed(m,false);
                m.MouseLeave+=(_,_)=>SetIsPressed(m,false);
                m.SubmenuOpened+=(_,_)=>Prepare(m);
            }
            // Clears a pressed state that could be left over if the menu closed before the button
            // was released.
            SetIsPressed(m,false);
            // Recurses into nested items now, and SubmenuOpened repeats the pass later.
            Prepare(m);
        }
    }
    public static void Apply(Button button, EngineeringIconKind? icon = null)
    {
        // Order of choice: explicit icon, then label match, then Tools. For example, Content
        // "Export list" gives ExportPackage, and null Content becomes "" and falls through to
        // Tools.
        SetIcon(button, icon ?? IconFor(button.Content?.ToString() ?? "") ?? EngineeringIconKind.Tools);
        button.Style=(Style)Styles["ActionPopoverButton"];
    }
    private static EngineeringIconKind? IconFor(string label)
    {
        // Matching is by case-insensitive substring, and the first rule that hits wins. So "Delete
        // vendor" gives Delete, not Vendor, and "Send RFQ" gives RibbonSend, not Rfq. Substrings
        // also match inside words: "Address" contains "add" and gives Add.
        var t=label.ToLowerInvariant();
        // Uses ordinal string.Contains on the lower-cased label and is true if any term appears.
        bool has(params string[] terms)=>terms.Any(t.Contains);
        if(has("send","إرسال")) return EngineeringIconKind.RibbonSend;
        if(has("clear selected","إلغاء طلب")) return EngineeringIconKind.Close;
        if(has("mark selected","إضافة المحدد","verify","review","اعتماد","مراجعة")) return EngineeringIconKind.Review;
        if(has("delete","remove","حذف")) return EngineeringIconKind.Delete;
        if(has("restore","undo","reset","استعادة","إعادة","تراجع")) return EngineeringIconKind.Undo;
        if(has("copy","clipboard","نسخ")) return EngineeringIconKind.Specification;
        if(has("import","استيراد")) return EngineeringIconKind.ImportBoq;
        if(has("export","تصدير",".eml")) return EngineeringIconKind.ExportPackage;
        if(has("save","حفظ")) return EngineeringIconKind.Save;
        if(has("refresh","rescan","retry","تحديث","محاولة","فحص")) return EngineeringIconKind.Refresh;
        if(has("edit","rename","تعديل","تحرير","تسمية")) return EngineeringIconKind.Edit;
        if(has("add","new","create","إضافة","إنشاء","جديد")) return EngineeringIconKind.Add;
        if(has("rfq","quotation","طلب","عروض")) return EngineeringIconKind.Rfq;
        if(has("vendor","supplier","مورد")) return EngineeringIconKind.Vendor;
        if(has("project","folder","مشروع","مجلد")) return EngineeringIconKind.Projects;
        if(has("setting","إعداد")) return EngineeringIconKind.Settings;
        if(has("history","audit","سجل")) return EngineeringIconKind.History;
        if(has("filter","تصفية")) return EngineeringIconKind.Filter;
        if(has("full screen","ملء")) return EngineeringIconKind.FullScreen;
        if(has("move","نقل")) return EngineeringIconKind.RibbonTransfer;
        if(has("combine","merge","دمج")) return EngineeringIconKind.RibbonLink;
        if(has("collapse","طي")) return EngineeringIconKind.ChevronUp;
        if(has("expand","فتح المجموعات")) return EngineeringIconKind.ChevronDown;
        if(has("rate","pricing","cost","سعر","تكلفة","تسعير")) return EngineeringIconKind.Pricing;
        if(has("source","original","document","مصدر","أصل","مستند")) return EngineeringIconKind.Specification;
        if(has("knowledge","technical","معرفة","فنية")) return EngineeringIconKind.Info;
        if(has("open","resume","فتح","متابعة")) return EngineeringIconKind.Forward;
        // Null lets each caller decide: menu items stay without an icon, while buttons fall back
        // to Tools.
        return null;
    }
}
