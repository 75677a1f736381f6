/*
 * Builds the small WPF controls and bilingual labels that the engineering workspace screens are
 * assembled from: text blocks, buttons, combo boxes, inputs, cards, icons and status badges with a
 * shared look. Colors are passed as hex strings through Brush, which converts each distinct string
 * once and caches the frozen result, so the factory methods reuse brush instances. The label
 * helpers choose English or Arabic wording from a bool flag through L, and StatusBadge chains
 * StatusColors, Status and Text into one element. The control factories look up styles on
 * Application.Current, so they need a running WPF application.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

internal static class EngineeringWorkspaceUi
{
    /// <summary>
    /// Keys are compared ordinally, so "#FFFFFF" and "#ffffff" are separate entries, each converted
    /// once; the concurrent dictionary lets callers on different threads share the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Brush> Palette = new(StringComparer.Ordinal);
    /// <summary>
    /// If two threads miss on the same key at once, the factory may run twice, but GetOrAdd stores
    /// and returns a single winner. A string the converter cannot parse throws out to the caller
    /// and leaves no entry behind.
    /// </summary>
    public static Brush Brush(string color) => Palette.GetOrAdd(color, value =>
    {
        var converted = (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
        // Freezing is needed because one cached instance is handed to every control using that
        // color: a frozen brush is read-only and usable from any thread, so no caller can recolor
        // the others by changing it.
        converted.Freeze();
        return converted;
    });

    /// <summary>
    /// Default color matches the Input foreground; bold maps to SemiBold, and wrapping means a long
    /// label in a narrow container grows in height rather than being clipped.
    /// </summary>
    public static TextBlock Text(string text, double size = 12, bool bold = false, string color = "#082B58") => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// The style is looked up by key on each call; if the key is absent, TryFindResource yields
    /// null, the as cast keeps it null and the button falls back to the default look. The right
    /// margin of 7 spaces buttons placed side by side.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 7, 14, 7),
            MinHeight = 34,
            Margin = new Thickness(0, 0, 7, 0),
            Style = Application.Current.TryFindResource(primary ? "PrimaryActionButton" : "SecondaryActionButton") as Style
        };
        // Sender and event args are ignored; the button holds a reference to action for as long as
        // the handler stays attached.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The initializer assigns ItemsSource before SelectedItem, so the items are already in place
    /// when the selection is applied; a null selected leaves nothing chosen.
    /// </summary>
    public static ComboBox Combo(System.Collections.Generic.IEnumerable<object> values, object? selected = null) => new()
    {
        ItemsSource = values,
        SelectedItem = selected,
        MinHeight = 34,
        MinWidth = 100,
        Margin = new Thickness(0, 0, 7, 0),
        Style = Application.Current.TryFindResource("EngineeringComboBox") as Style
    };

    /// <summary>
    /// Unlike Button and Combo, the input gets fixed colors and padding here instead of a style
    /// resource, with the same 34 minimum height so it lines up with them in a row.
    /// </summary>
    public static TextBox Input(string value = "") => new()
    {
        Text = value,
        MinHeight = 34,
        Padding = new Thickness(9, 5, 9, 5),
        VerticalContentAlignment = VerticalAlignment.Center,
        Background = Brushes.White,
        Foreground = Brush("#082B58"),
        BorderBrush = Brush("#D7E5F3"),
        BorderThickness = new Thickness(1),
        FontSize = 12
    };

    /// <summary>
    /// padding is applied evenly, e.g. the default 12 gives 12 on every edge; the border color is
    /// fixed while only the background can vary.
    /// </summary>
    public static Border Card(UIElement child, string background = "#FFFFFF", double padding = 12) => new()
    {
        Child = child,
        Background = Brush(background),
        BorderBrush = Brush("#DDE8F4"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(padding)
    };

    /// <summary>
    /// Width and height both take size, so the icon stays square, e.g. 20 by 20 by default.
    /// </summary>
    public static EngineeringIcon Icon(EngineeringIconKind kind, double size = 20) =>
        new() { Kind = kind, Width = size, Height = size, Foreground = Brush("#086CFF") };

    /// <summary>
    /// Every label method below goes through this: arabicText when arabic is true, english
    /// otherwise.
    /// </summary>
    public static string L(bool arabic, string english, string arabicText) => arabic ? arabicText : english;

    /// <summary>
    /// Rejected has no arm of its own; it and any value not listed fall to the last arm.
    /// </summary>
    public static string Status(ScopeAddOnStatus status, bool arabic) => status switch
    {
        ScopeAddOnStatus.Included => L(arabic, "Included", "مشمول"),
        ScopeAddOnStatus.Recommended => L(arabic, "Recommended", "موصى به"),
        ScopeAddOnStatus.Review => L(arabic, "Review", "مراجعة"),
        ScopeAddOnStatus.CoveredByOtherLine => L(arabic, "Covered elsewhere", "مشمول ببند آخر"),
        ScopeAddOnStatus.ByOthers => L(arabic, "By others", "بواسطة الغير"),
        ScopeAddOnStatus.Excluded => L(arabic, "Excluded", "مستبعد"),
        _ => L(arabic, "Rejected", "مرفوض")
    };

    /// <summary>
    /// ByOthers, Excluded, Rejected and any other unlisted status share the fallback pair, so
    /// badges for those statuses look alike and differ only in their text.
    /// </summary>
    public static (string Background, string Foreground) StatusColors(ScopeAddOnStatus status) => status switch
    {
        ScopeAddOnStatus.Included => ("#E4F8ED", "#008847"),
        ScopeAddOnStatus.Recommended => ("#E5F1FF", "#086CFF"),
        ScopeAddOnStatus.Review => ("#FFF3D9", "#A45C00"),
        ScopeAddOnStatus.CoveredByOtherLine => ("#EEE8FF", "#6740B4"),
        _ => ("#EEF2F6", "#52657D")
    };

    public static Border StatusBadge(ScopeAddOnStatus status, bool arabic)
    {
        // Background comes from the first element and the text color from the second; e.g. Review
        // gives a "#FFF3D9" badge with 11 pt semibold text in "#A45C00".
        var colors = StatusColors(status);
        return new()
        {
            Background = Brush(colors.Background),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 5, 11, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Text(Status(status, arabic), 11, true, colors.Foreground)
        };
    }

    /// <summary>
    /// The stored DisplayName wins in English, for manual scopes, or when the decision carries a
    /// non-empty description; only otherwise is ScopeKey matched, exactly and case-sensitively,
    /// against the Arabic table. A null Decision fails the pattern and so does not force
    /// DisplayName, and a key not in the table falls back to DisplayName.
    /// </summary>
    public static string ScopeName(ScopeAddOn scope, bool arabic) => !arabic || scope.IsManual || scope.Decision?.Description is { Length: > 0 }
        ? scope.DisplayName
        : scope.ScopeKey switch
        {
            "valves" => "مجموعة المحابس",
            "nrv" => "صمام عدم رجوع",
            "strainer" => "مصفاة",
            "gauge" => "مقياس ضغط",
            "flexible" => "وصلة مرنة",
            "condensate" => "توصيل صرف التكثيف",
            "thermostat" => "ترموستات",
            "controller" => "وحدة تحكم",
            "bms" => "ربط نظام إدارة المبنى",
            "power" => "واجهة التغذية الكهربائية",
            "support" => "حوامل ودعامات",
            "hanger" => "تعليقات",
            "vibration" => "عزل الاهتزاز",
            "base" => "قاعدة وتثبيت المعدات",
            "fittings" => "قطع خاصة",
            "sleeves" => "جرابات",
            "insulation" => "عزل حراري",
            "cladding" => "تكسوة",
            "flushing" => "غسيل الشبكة",
            "painting" => "دهان وطلاء",
            "labeling" => "تعريف وترقيم",
            "testing" => "اختبارات",
            "commissioning" => "تشغيل تجريبي",
            "accessories" => "الملحقات المطلوبة",
            "sensor" => "حساسات وتحكم",
            "filter" => "فلاتر الهواء",
            "damper" => "بوابات التحكم والحريق",
            "access-door" => "باب كشف",
            "balancing" => "موازنة الهواء",
            "trap" => "سيفون وتوصيل الصرف",
            "sealant" => "مواد إحكام وتثبيت",
            "switch" => "مفتاح تدفق ومراقبة",
            "driver" => "مشغل وحدة الإنارة",
            "emergency-module" => "وحدة طوارئ",
            "wiring" => "تمديد الأسلاك",
            "cable" => "كابلات",
            "conduit" => "مواسير كهربائية",
            "box" => "علب توصيل ومفاتيح",
            "switch-accessory" => "ملحقات مفاتيح الإنارة",
            "earthing" => "تأريض وربط",
            "gland" => "جلاندات ولوح مداخل الكابلات",
            "lugs" => "كوس كابلات",
            "termination" => "أطقم نهايات",
            "cleats" => "مشابك كابلات",
            "fire-stopping" => "سد فتحات الحريق",
            "covers" => "أغطية حوامل الكابلات",
            "programming" => "برمجة وتهيئة",
            "cause-effect" => "مصفوفة السبب والنتيجة والربط",
            "detector-base" => "قواعد كواشف وعوازل",
            "patch-cord" => "وصلات بيانات",
            "connector" => "موصلات وواجهات",
            "patch-panel" => "لوحات توزيع وراك",
            "builders-work" => "أعمال مدنية",
            "lifting" => "أعمال رفع",
            _ => scope.DisplayName
        };

    /// <summary>
    /// Arabic uses the table, with unlisted values getting the last arm; English has no table and
    /// instead spaces the enum name through Split, e.g. SpecialPart becomes "Special Part".
    /// </summary>
    public static string Category(ScopeAddOnCategory value, bool ar) => ar ? value switch
    {
        ScopeAddOnCategory.Accessory => "ملحق",
        ScopeAddOnCategory.Connection => "توصيل",
        ScopeAddOnCategory.Support => "دعم",
        ScopeAddOnCategory.SpecialPart => "قطعة خاصة",
        ScopeAddOnCategory.Valve => "محبس",
        ScopeAddOnCategory.Control => "تحكم",
        ScopeAddOnCategory.Wire => "أسلاك",
        ScopeAddOnCategory.Cable => "كابل",
        ScopeAddOnCategory.Conduit => "ماسورة كهرباء",
        ScopeAddOnCategory.Drain => "توصيل صرف",
        ScopeAddOnCategory.Insulation => "عزل",
        ScopeAddOnCategory.Test => "اختبار",
        ScopeAddOnCategory.Commissioning => "تشغيل تجريبي",
        ScopeAddOnCategory.Programming => "برمجة",
        ScopeAddOnCategory.Termination => "نهاية كابل",
        ScopeAddOnCategory.Sleeve => "جراب",
        ScopeAddOnCategory.Hanger => "تعليقة",
        ScopeAddOnCategory.Flexible => "وصلة مرنة",
        ScopeAddOnCategory.Vibration => "عزل اهتزاز",
        ScopeAddOnCategory.Civil => "أعمال مدنية",
        ScopeAddOnCategory.Interface => "واجهة ربط",
        ScopeAddOnCategory.Protection => "حماية",
        ScopeAddOnCategory.Labeling => "ترقيم",
        ScopeAddOnCategory.Earthing => "تأريض وربط",
        ScopeAddOnCategory.Lifting => "رفع",
        ScopeAddOnCategory.Consumable => "مستهلكات",
        ScopeAddOnCategory.Relationship => "أعمال مرتبطة",
        _ => "أخرى"
    } : Split(value.ToString());

    /// <summary>
    /// Any source not listed, including values added to the enum later, is labeled as another BOQ
    /// item.
    /// </summary>
    public static string Source(ScopeEvidenceSourceType source, bool ar) => source switch
    {
        ScopeEvidenceSourceType.Boq => L(ar, "BOQ", "المقايسة"),
        ScopeEvidenceSourceType.BoqNote => L(ar, "BOQ notes", "ملاحظات المقايسة"),
        ScopeEvidenceSourceType.Specification => L(ar, "Specification", "المواصفات"),
        ScopeEvidenceSourceType.Drawing => L(ar, "Drawing", "رسم"),
        ScopeEvidenceSourceType.Detail => L(ar, "Detail", "تفصيلة"),
        ScopeEvidenceSourceType.EquipmentSchedule => L(ar, "Equipment schedule", "جدول المعدات"),
        ScopeEvidenceSourceType.PanelSchedule => L(ar, "Panel schedule", "جدول اللوحات"),
        ScopeEvidenceSourceType.Sld => L(ar, "SLD", "مخطط أحادي"),
        ScopeEvidenceSourceType.RiserDiagram => L(ar, "Riser diagram", "مخطط رأسي"),
        ScopeEvidenceSourceType.Manufacturer => L(ar, "Manufacturer", "المصنع"),
        ScopeEvidenceSourceType.ProjectDocument => L(ar, "Project document", "مستند المشروع"),
        ScopeEvidenceSourceType.EngineeringRule => L(ar, "Engineering rule", "قاعدة هندسية"),
        ScopeEvidenceSourceType.EngineerInput => L(ar, "Engineer added", "إضافة المهندس"),
        ScopeEvidenceSourceType.CostAssumption => L(ar, "Cost factor", "عامل تكلفة"),
        _ => L(ar, "Other BOQ item", "بند مقايسة آخر")
    };

    /// <summary>
    /// Bases not listed fall back to the project-specific label.
    /// </summary>
    public static string Basis(ScopeQuantityBasis value, bool ar) => value switch
    {
        ScopeQuantityBasis.PerUnit => L(ar, "Per unit", "لكل وحدة"),
        ScopeQuantityBasis.PerSet => L(ar, "Per set", "لكل طقم"),
        ScopeQuantityBasis.PerMetre => L(ar, "Per m", "لكل متر"),
        ScopeQuantityBasis.PerSquareMetre => L(ar, "Per m²", "لكل متر مربع"),
        ScopeQuantityBasis.PerPanel => L(ar, "Per panel", "لكل لوحة"),
        ScopeQuantityBasis.PerPoint => L(ar, "Per point", "لكل نقطة"),
        ScopeQuantityBasis.PerSystem => L(ar, "Per system", "لكل نظام"),
        _ => L(ar, "Project specific", "حسب المشروع")
    };

    /// <summary>
    /// Inserts a space only where a lowercase letter is followed by an uppercase one, e.g.
    /// "CoveredByOtherLine" gives "Covered By Other Line"; a run of capitals or a name with a
    /// single capital such as "Sld" is returned unchanged.
    /// </summary>
    public static string Split(string text) => System.Text.RegularExpressions.Regex.Replace(text, "([a-z])([A-Z])", "$1 $2");
}
