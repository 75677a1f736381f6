/*
 * Supports the quotation and vendor screens in WPF. An edit buffer copies a vendor and one of its
 * contacts into plain properties, checks them, and writes them back with an audit entry. Value
 * converters turn flow directions, vendor ids, logo keys, indexes and market codes into
 * alignments, images, labels and visibility. A code-built Grid row lays out one vendor
 * recommendation and rebuilds itself whenever its data context or text direction changes.
 * Observable row models expose scope lines with an inclusion flag, and quotation lines whose
 * normalized rate and total follow an editable per-unit adjustment.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

/// <summary>
/// Holds editable copies of a vendor's fields. Apply does not call Validate, so the checks only
/// take effect if the caller runs Validate first.
/// </summary>
public sealed class VendorContactEdit
{
    /// <summary>
    /// original is null when adding an alternate contact, or when the vendor has no contacts; in
    /// both cases Apply creates and appends a new contact.
    /// </summary>
    private readonly VendorRecord vendor; private readonly VendorContact? original; private readonly bool alternate;
    public string Company { get; set; }
    public string Country { get; set; }
    public string Department { get; set; }
    public string Email { get; set; }
    public string Office { get; set; }
    public string Mobile { get; set; }
    public string WhatsApp { get; set; }
    public string Source { get; set; } = "Engineer Entry";
    public VendorContactEdit(VendorRecord v, bool add)
    {
        vendor = v;
        alternate = add;
        // An edit targets the primary contact, falling back to the first listed contact.
        original = add ? null : v.PrimaryContact ?? v.Contacts.FirstOrDefault();
        Company = v.SupplierName;
        Country = v.Country;
        // With no existing contact, the department defaults to "Sales" and every number and
        // address starts empty.
        Department = original?.Department ?? "Sales";
        Email = original?.Email ?? "";
        Office = original?.Telephone ?? "";
        Mobile = original?.Mobile ?? "";
        WhatsApp = original?.WhatsApp ?? "";
    }
    public void Validate()
    {
        if (Company.Trim().Length == 0)
            throw new InvalidOperationException("Company name is required.");
        // An empty email or WhatsApp value is allowed; only non-empty values are checked.
        if (Email.Length>0 && !CountryAwareManufacturerVendorEngine.UsableEmail(Email))
            throw new InvalidOperationException("Invalid email: "+Company);
        if (WhatsApp.Length>0 && !VendorContactPresentation.UsableWhatsApp(WhatsApp))
            throw new InvalidOperationException("Use an international WhatsApp number: "+Company);
    }
    public void Apply()
    {
        vendor.SupplierName = Company;
        // The country is normalized before the comparison below, so an entry that differs from the
        // stored value only in form it normalizes to is not counted as a change.
        vendor.Country = ProcurementMarkets.Normalize(Country);
        vendor.ManualOverride = true;
        var c = original ?? new VendorContact { VendorId = vendor.Id, VendorName = Company, FirstSeenDate = DateTimeOffset.UtcNow };
        // Adding always counts as a change. An edit counts only if a contact field differs.
        // Renaming only the company leaves changed false, so the contact's evidence and
        // classification are kept.
        bool changed = alternate || c.Email != Email || c.Telephone != Office || c.Mobile != Mobile || c.WhatsApp != WhatsApp || c.Department != Department || c.Country != vendor.Country;
        if (changed)
        {
            // Changed contacts lose their earlier evidence: both evidence fields become
            // engineer-entry records and the classification resets to UNKNOWN_CONTACT.
            c.Evidence = VendorContactPolicy.EngineerEntry(Source);
            c.WhatsAppEvidence = VendorContactPolicy.EngineerEntry(Source);
            c.ManualOverride = true;
            c.ContactClassification = VendorContactClassification.UNKNOWN_CONTACT;
        }
        // The values are written even when unchanged, which is how a company rename reaches
        // VendorName without touching the evidence.
        c.Email = Email; c.Telephone = Office; c.Mobile = Mobile; c.WhatsApp = WhatsApp; c.Department = Department; c.Country = vendor.Country; c.VendorName = Company;
        // Only a newly created contact is appended; an edited one is already in the list.
        if (original is null) vendor.Contacts.Add(c);
        // An audit entry is added on every Apply, including one where nothing changed.
        vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "ENGINEER_ENTRY", Details = alternate ? "Alternate contact added" : "Vendor/contact edited; existing history retained" });
    }
}

/// <summary>
/// Returns Right only when given exactly two FlowDirection values that differ, for example a
/// right-to-left row holding left-to-right text. Any other input gives Left.
/// </summary>
public sealed class QuotationCellAlignment : IMultiValueConverter
{
    public object Convert(object[] values, Type type, object parameter, CultureInfo culture)
        => values.Length==2 && values[0] is FlowDirection a && values[1] is FlowDirection b && a!=b ? TextAlignment.Right : TextAlignment.Left;
    public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Maps a vendor id to a logo key through the supplied function, then renders it with a private
/// VendorLogoConverter. A value that is not a Guid passes null to the function.
/// </summary>
public sealed class VendorIdLogoConverter : IValueConverter
{
    private Func<Guid?, string> logoKeyOf;
    private readonly VendorLogoConverter converter;
    public VendorIdLogoConverter(Func<Guid?, string> key) { logoKeyOf = key; converter = new(); }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => converter.Convert(logoKeyOf(value is Guid g ? g : null), targetType, parameter, culture);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Turns a zero-based index into a one-based label, so 0 shows as "1". A value that is not an int
/// shows as an empty string.
/// </summary>
internal sealed class ScopeOrdinalConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i ? (i + 1).ToString(culture) : "";
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class QuotationCountryImageConverter : IValueConverter
{
    /// <summary>
    /// A static cache keyed by normalized ISO code, shared by every instance, so each flag bitmap
    /// is created only once.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Images = [];
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Codes that are not in ProcurementMarkets.All give null rather than a guessed image path.
        var iso = ProcurementMarkets.Normalize(value?.ToString()); return ProcurementMarkets.All.Any(m => m.Iso==iso) ? Image(iso) : null;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    private static ImageSource? Image(string iso)
    {
        // The file name is the lower-cased ISO code. The bitmap is frozen before caching so one
        // instance can be shared.
        if (!Images.TryGetValue(iso, out ImageSource? image)) { var b = new BitmapImage(new Uri($"pack://application:,,,/MEP RalviNo;component/Assets/QuotationFlags/{iso.ToLowerInvariant()}.png", UriKind.Absolute)); b.Freeze(); Images[iso] = image = b; }
        return image;
    }
}

/// <summary>
/// Accepts three kinds of key: "initials:" text, pack URIs under the vendor assets folder, and
/// rooted paths to existing files. Anything else gets the placeholder. Each instance keeps its own
/// cache.
/// </summary>
public sealed class VendorLogoConverter : IValueConverter
{
    /// <summary>
    /// Drawn and frozen once, then shared by every caller as the fallback image.
    /// </summary>
    public static ImageSource CompanyPlaceholder { get; } = CreatePlaceholder();
    private readonly Dictionary<string, ImageSource?> cache = new(StringComparer.OrdinalIgnoreCase);
    private static ImageSource CreatePlaceholder()
    {
        var g = new DrawingGroup();
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(237, 246, 255)), null, new RectangleGeometry(new Rect(0,0,64,40),8,8)));
        g.Children.Add(new GeometryDrawing(null, new(new SolidColorBrush(Color.FromRgb(51,120,200)),1.5), Geometry.Parse("M20,32 L20,8 L44,8 L44,32 Z M25,14 L29,14 M35,14 L39,14 M25,20 L29,20 M35,20 L39,20 M29,32 L29,26 L35,26 L35,32")));
        var d = new DrawingImage(g); d.Freeze(); return d;
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string initials && initials.StartsWith("initials:", StringComparison.Ordinal))
        {
            // The full key, prefix included, is the cache key, so an "initials:AB" entry cannot
            // collide with a file path.
            if (cache.TryGetValue(initials, out var cachedInitials)) return cachedInitials!;
            // Drops the nine-character "initials:" prefix, so "initials:AB" renders as "AB".
            string text = initials[9..];
            var drawing = new DrawingGroup();
            using (var dc = drawing.Open())
            {
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(237,246,255)), null, new Rect(0,0,70,40),8,8);
                dc.DrawText(new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Semibold"),18,new SolidColorBrush(Color.FromRgb(26,75,132)),1.0),new Point(12,8));
            }
            var image = new DrawingImage(drawing); image.Freeze();
            // When the cache reaches 100 entries it is emptied completely rather than trimmed.
            if (cache.Count >= 100) cache.Clear();
            cache[initials] = image;
            return image;
        }
        bool packLogo = value is string src && src.StartsWith("pack://application:,,,/Assets/Vendors/", StringComparison.Ordinal);
        // Non-string values, blank strings, relative paths and missing files all fall through to
        // the placeholder. The existence check is skipped only for pack URIs.
        if (string.IsNullOrWhiteSpace(value as string) || (!packLogo && (!Path.IsPathRooted((string)value) || !File.Exists((string)value)))) return CompanyPlaceholder;
        string path = (string)value;
        if (cache.TryGetValue(path, out var cached)) return cached!;
        try
        {
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards. DecodePixelWidth 180 limits the decoded size.
            var image = new BitmapImage(); image.BeginInit(); image.UriSource=new Uri(path); image.CacheOption=BitmapCacheOption.OnLoad; image.DecodePixelWidth=180; image.EndInit(); image.Freeze();
            if (cache.Count>=100) cache.Clear(); cache[path]=image; return image;
        }
        catch { return CompanyPlaceholder; }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class QuotationRtlConverter : IValueConverter
{
    /// <summary>
    /// Yields true only for RightToLeft; any other value, including null, yields false.
    /// </summary>
    public object Convert(object value, Type type, object parameter, CultureInfo culture) => value is FlowDirection d && d == FlowDirection.RightToLeft;
    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class QuotationVendorFilterConverter : IMultiValueConverter
{
    /// <summary>
    /// A blank query matches everything. Otherwise the trimmed query is matched without regard to
    /// case against all the fields joined by spaces, so "  pump " matches "Pump Co", and a query
    /// can run across two adjacent fields.
    /// </summary>
    public static bool Matches(VendorRecommendation v, string query)
        => string.IsNullOrWhiteSpace(query) || $"{v.Vendor.SupplierName} {v.Identity} {v.RfqFamilyName} {v.Coverage} {v.PublicEmailDisplay} {v.OfficialWebsiteDisplay}".Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    public object Convert(object[] values, Type type, object parameter, CultureInfo culture)
        => values[0] is not VendorRecommendation v || !Matches(v, values[1]?.ToString() ?? "") ? Visibility.Collapsed : Visibility.Visible;
    public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Five columns: selection box, company, RFQ family, market and evidence. All children are thrown
/// away and rebuilt on each data-context change and each RightToLeftText change.
/// </summary>
public sealed class QuotationVendorRow : Grid
{
    public bool RightToLeftText { get => (bool)GetValue(RightToLeftTextProperty); set => SetValue(RightToLeftTextProperty, value); }
    public QuotationVendorRow() { DataContextChanged += (_, _) => Build(); MinHeight = 74; }
    private void Build()
    {
        // Children are cleared before the type check, so a data context that is not a
        // recommendation leaves the row empty.
        FlowDirection = RightToLeftText ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; Children.Clear(); ColumnDefinitions.Clear();
        if (DataContext is not VendorRecommendation v) return;
        foreach (var width in new[]{new GridLength(40),new GridLength(2.2,GridUnitType.Star),new GridLength(1.25,GridUnitType.Star),new GridLength(95),new GridLength(2,GridUnitType.Star)}) ColumnDefinitions.Add(new ColumnDefinition{Width=width});
        // The check box is bound two-way to the containing ListBoxItem's IsSelected, so selection
        // is kept by the list box, not by the recommendation.
        var check = new CheckBox { Style = TryFindResource("QcItemsCheck") as Style }; check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1), Mode=BindingMode.TwoWay });
        Add(check,0);
        // Every rebuild creates a new logo converter, so logo caches are not shared between rows.
        // The Arabic identity is used only for that exact English directory string.
        var company = new DockPanel(); var logo = new Image { Width=35,MaxHeight=30,Margin=new Thickness(0,0,8,0),Stretch=Stretch.Uniform }; logo.SetBinding(Image.SourceProperty,new Binding("LogoKey"){Converter=new VendorLogoConverter()}); company.Children.Add(logo); company.Children.Add(Texts(v.Vendor.SupplierName, RightToLeftText && v.Identity=="Manufacturer / official market directory" ? "مصنّع / دليل السوق الرسمي" : v.Identity)); Add(company,1);
        Add(Texts(v.RfqFamilyName, v.Coverage),2);
        // The flag is converted once here rather than bound, so a later change to Market shows
        // only after the next rebuild.
        var country = new StackPanel { VerticalAlignment=VerticalAlignment.Center }; var flag = new Image { Width=25,Height=17,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,4) }; flag.Source = new QuotationCountryImageConverter().Convert(v.Market,typeof(ImageSource),null,CultureInfo.InvariantCulture) as ImageSource; country.Children.Add(flag); country.Children.Add(Text(v.Market,true)); Add(country,3);
        var source = Texts(RightToLeftText && v.PublicEmailDisplay == "Public Email Not Verified" ? "البريد العام غير موثق" : v.PublicEmailDisplay, RightToLeftText && v.OfficialWebsiteDisplay == "Official Website Not Verified" ? "الموقع الرسمي غير موثق" : v.OfficialWebsiteDisplay);
        // The badge shows project approval before verified capability, and review otherwise. The
        // right-to-left tooltip localizes the states and adds the evidence source type and
        // verification date.
        var badge = Text(RightToLeftText ? v.ProjectApproved ? "معتمد بالمشروع" : v.VerifiedFamily ? "تخصص موثق" : "مراجعة الأدلة" : v.ProjectApproved ? "Project approved" : v.VerifiedFamily ? "Verified capability" : "Review evidence",false);badge.Foreground = new SolidColorBrush(Color.FromRgb(62,104,135)); source.Children.Add(badge);source.ToolTip = !RightToLeftText ? $"{v.ContactState}\n{v.Verification}\n{v.Reason}" : $"{LocalizationService.Ui(v.ContactState)}\n{LocalizationService.Ui(VendorContactPolicy.DisplayStatus(v.FamilyEvidence,false))} · {v.FamilyEvidence.SourceType} · {v.FamilyEvidence.LastVerifiedAtUtc:yyyy-MM-dd}\n{new ProcurementReasonConverter(() => true).Convert(v.Reason, typeof(string), null, CultureInfo.InvariantCulture)}";
        Add(source,4);
    }
    private TextBlock Text(string value,bool strong)
    {
        var direction = RenriRio.Wpf.Controls.QuotationTextDirection.Of(value);
        // This is the same rule as QuotationCellAlignment: left-to-right text in a right-to-left
        // row is aligned Right.
        return new TextBlock { Text=value,TextWrapping=TextWrapping.Wrap,FontSize=strong?12:10,FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal,Foreground=new SolidColorBrush(strong?Color.FromRgb(17,28,56):Color.FromRgb(82,98,123)),Margin=new Thickness(0,2,0,1), FlowDirection=direction, TextAlignment=RightToLeftText && direction==FlowDirection.LeftToRight?TextAlignment.Right:TextAlignment.Left };
    }
    private StackPanel Texts(string title,string subtitle)
    {
        var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};panel.Children.Add(Text(title,true));panel.Children.Add(Text(subtitle,false));return panel;
    }
    private void Add(FrameworkElement element,int column)
    {
        element.Margin=new Thickness(8,7,5,7);Grid.SetColumn(element,column);Children.Add(element);
    }
    /// <summary>
    /// Defaults to false. Each change calls Build, so flipping the direction rebuilds the whole
    /// row.
    /// </summary>
    public static readonly DependencyProperty RightToLeftTextProperty = DependencyProperty.Register(nameof(RightToLeftText), typeof(bool), typeof(QuotationVendorRow), new PropertyMetadata(false,(d,_)=>((QuotationVendorRow)d).Build()));
}

/// <summary>
/// Row model for one procurement line whose inclusion the user can toggle.
/// </summary>
public sealed class QuotationScopeRow(ProcurementLine line) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public ProcurementLine Line { get; } = line;
    public Action<QuotationScopeRow>? InclusionChanged { get; set; }
    private bool _included = true;
    /// <summary>
    /// Rows start included. Setting the same value does nothing; otherwise PropertyChanged fires
    /// before InclusionChanged, so the callback already sees the new value.
    /// </summary>
    public bool Included { get => _included; set { if (_included==value) return; _included=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Included))); InclusionChanged?.Invoke(this); } }
    public string Description => Line.OriginalDescription;
}

/// <summary>
/// Copies quotation and line values once at construction; only Adjustment can change afterwards.
/// </summary>
public sealed class ComparisonLineView(SupplierQuotationRecord quotation,
    SupplierQuotationLine line, string description) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private decimal _adjustment = line.AdjustmentTotal;
    /// <summary>
    /// The default key renders through VendorLogoConverter as an initials badge showing a dash.
    /// </summary>
    public string LogoKey { get; set; } = "initials:—";

    public Guid QuotationId { get; } = quotation.Id;
    public Guid RfqItemId { get; } = line.RfqItemId;
    public string ItemDescription { get; } = description;
    public string SupplierName { get; } = quotation.SupplierName;
    public int QuotationRevision { get; } = quotation.Revision;
    public string Currency { get; } = quotation.Currency;
    public string BrandModel { get; } = line.BrandModel;
    public decimal OriginalRate { get; } = line.OriginalUnitRate;
    public decimal Quantity { get; } = line.Quantity;
    public string DeliveryPeriod { get; } = line.DeliveryPeriod;
    /// <summary>
    /// Joins the non-blank deviation and remark texts, so "A", "" and "B" give "A; B".
    /// </summary>
    public string Deviation { get; } = string.Join("; ", new[] { line.TechnicalDeviation,
        line.CommercialDeviation, line.Remarks }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public decimal VatRate { get; } = quotation.VatRate;
    public decimal Discount { get; } = quotation.Discount;
    public string PaymentTerms { get; } = quotation.PaymentTerms;
    public string Validity { get; } = quotation.Validity;
    public decimal Adjustment { get => _adjustment; set {
        // The derived rate and total are announced as well, so bindings to them refresh.
        if (_adjustment == value) return; _adjustment = value; OnPropertyChanged(nameof(Adjustment));
        OnPropertyChanged(nameof(NormalizedRate)); OnPropertyChanged(nameof(NormalizedTotal)); } }

    /// <summary>
    /// The adjustment is added per unit: an original rate of 100 with an adjustment of -5 gives 95.
    /// </summary>
    public decimal NormalizedRate => OriginalRate + Adjustment;
    /// <summary>
    /// With a quantity of 3 that gives 285. VatRate and Discount are not applied here.
    /// </summary>
    public decimal NormalizedTotal => Quantity * NormalizedRate;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
