/*
 * Lets a user edit a cost evidence record and returns the edits as a CostEvidenceCorrection. The
 * constructor builds a two-column form: text boxes filled from the evidence and optional source
 * metadata on the left, and a source evidence preview on the right. Each text box is stored under
 * its English field name, and Save_Click reads the values back through V. Saving needs a
 * correction reason, valid optional numbers and a passing commercial check. Only then are
 * Correction and DialogResult set; all labels switch between English and Arabic.
 */
using System.Windows.Media;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Captures an immutable user correction.
/// </summary>
public sealed class CostCorrectionDialog : Window
{
    /// <summary>
    /// Keys are always the English field names, even when Arabic labels are shown, so Save_Click
    /// can look fields up by fixed strings; adding an existing name replaces its box.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new(StringComparer.Ordinal);
    private readonly DatePicker _date = new();
    /// <summary>
    /// Stays null when the dialog is closed or cancelled, so callers should read it only after a
    /// true DialogResult.
    /// </summary>
    public CostEvidenceCorrection? Correction { get; private set; }
    private readonly RenriRio.Core.Domain.CostEvidence _evidence;
    private readonly RenriRio.Core.Domain.AppLanguage _language;

    /// <summary>
    /// Quantity and line total exist only in the optional metadata; without metadata those boxes
    /// start empty.
    /// </summary>
    public CostCorrectionDialog(RenriRio.Core.Domain.CostEvidence evidence, RenriRio.Core.Domain.AppLanguage language = RenriRio.Core.Domain.AppLanguage.English, RenriRio.Core.Domain.CostEvidenceSourceMetadata? metadata = null)
    {
        _evidence = evidence;
        // Must be set before the first call to L or FieldLabel below, since both read it to choose
        // the language.
        _language = language;
        Title = L("Correct cost evidence", "تصحيح سجل التكلفة");
        Width = 1140; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // With no system chrome, the header close button and Cancel are the only ways to dismiss
        // the window from its own controls.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Background = System.Windows.Media.Brushes.Transparent;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FlowDirection = language == RenriRio.Core.Domain.AppLanguage.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // This merge must happen before Add and the date picker look up CostTextField and
        // CostDateField in the window's own Resources; the button styles come from application
        // resources instead.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Resources/CostDatabaseStyles.xaml", UriKind.Relative) });

        var grid = new Grid { Margin = new Thickness(28) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Column 0 holds the form and column 1 a fixed 440-pixel preview; the rows are header,
        // scrolling content and action buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        header.Children.Add(new TextBlock { Text = L("Engineer correction", "تصحيح هندسي موثق"), FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(9, 44, 84)) });
        var close = new Button { Content = "×", FontSize = 23, Style = (Style)Application.Current.Resources["ModalCloseButton"] };
        Grid.SetColumn(close, 1);
        // Assigning DialogResult closes a window shown with ShowDialog and leaves Correction null.
        close.Click += (_, _) => DialogResult = false;
        header.Children.Add(close);
        Grid.SetColumnSpan(header, 2);
        grid.Children.Add(header);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 18, 0, 14) };
        Grid.SetRow(scroll, 1);
        var stack = new StackPanel();
        scroll.Content = stack;
        grid.Children.Add(scroll);
        Add(stack, "Description", evidence.OriginalDescription);
        // Invariant formatting writes the rate with a '.' decimal separator whatever the user's
        // culture.
        Add(stack, "Unit price", evidence.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Add(stack, "Supplier", evidence.Supplier);
        Add(stack, "Product code", evidence.ProductCode);
        // A null metadata, a null Fields or a missing "Quantity" key all fall back to an empty
        // string.
        Add(stack, "Quantity", metadata?.Fields?.GetValueOrDefault("Quantity", "") ?? "");
        Add(stack, "Line total", metadata?.Fields?.GetValueOrDefault("Amount", "") ?? "");
        Add(stack, "VAT %", evidence.VatPercentage?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
        Add(stack, "Canonical family ID", evidence.CanonicalFamilyId);
        Add(stack, "Material", evidence.Material);
        Add(stack, "Size", evidence.Size);
        Add(stack, "Capacity", evidence.Capacity);
        Add(stack, "Rating", evidence.Rating);
        Add(stack, "Voltage", evidence.Voltage);
        Add(stack, "Power", evidence.Power);
        Add(stack, "Brand", evidence.Brand);
        Add(stack, "Model", evidence.Model);
        Add(stack, "Unit", evidence.Unit);
        Add(stack, "Currency", evidence.Currency);
        // Starts empty on purpose; Save_Click refuses to continue until it has text.
        Add(stack, "Correction reason", "");
        stack.Children.Add(new TextBlock { Text = L("Price date","تاريخ السعر"), Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 8, 0, 4) });
        // The stored offset is dropped here, and on save the date is rebuilt as a DateTimeOffset
        // from the picked DateTime.
        _date.SelectedDate = evidence.PriceDate?.LocalDateTime;
        _date.Height = 38; _date.Style = (Style)Resources["CostDateField"];
        stack.Children.Add(_date);

        var preview = new SourceEvidenceView(evidence, metadata) { Margin = new Thickness(16, 16, 0, 12) };
        Grid.SetColumn(preview, 1); Grid.SetRow(preview, 1);
        grid.Children.Add(preview);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(actions, 2); Grid.SetColumnSpan(actions, 2);
        var cancel = new Button { Content = L("Cancel","إلغاء"), Width = 100, Height = 40, Margin = new Thickness(0, 0, 10, 0), Style = (Style)Application.Current.Resources["ModalSecondaryButton"] };
        cancel.Click += (_, _) => DialogResult = false;
        var save = new Button { Content = L("Save verified correction","حفظ التصحيح المعتمد"), Width = 190, Height = 40, Style = (Style)Application.Current.Resources["ModalPrimaryButton"] };
        save.Click += Save_Click;
        actions.Children.Add(cancel); actions.Children.Add(save);
        grid.Children.Add(actions);
        var hit = new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(216,227,238)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = grid };
        Content = PremiumDialogSurface.Wrap(hit);
    }

    /// <summary>
    /// Adds a label and a text box for one field and registers the box under the English name used
    /// by V.
    /// </summary>
    private void Add(Panel panel, string name, string value)
    {
        panel.Children.Add(new TextBlock { Text = FieldLabel(name), Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 8, 0, 4) });
        var box = new TextBox { Text = value, Height = 38, VerticalContentAlignment = VerticalAlignment.Center, Style = (Style)Resources["CostTextField"] };
        // Numbers and codes stay left-to-right inside an Arabic right-to-left layout so digits and
        // identifiers read correctly.
        if (name is "Unit price" or "Quantity" or "Line total" or "VAT %" or "Product code" or "Canonical family ID") box.FlowDirection = FlowDirection.LeftToRight;
        panel.Children.Add(box);
        _fields[name] = box;
    }

    private string L(string english, string arabic) => _language == RenriRio.Core.Domain.AppLanguage.Arabic ? arabic : english;

    /// <summary>
    /// In English the key itself is the label; in Arabic known keys are translated and any other
    /// key is shown unchanged.
    /// </summary>
    private string FieldLabel(string field) => _language != RenriRio.Core.Domain.AppLanguage.Arabic ? field : field switch
    {
        "Description" => "الوصف", "Unit price" => "سعر الوحدة", "Supplier" => "المورد", "Product code" => "كود المنتج",
        "Quantity" => "الكمية إن وجدت", "Line total" => "إجمالي السطر إن وجد", "VAT %" => "الضريبة %", "Canonical family ID" => "معرف العائلة القياسي",
        "Material" => "الخامة", "Size" => "المقاس", "Capacity" => "السعة", "Rating" => "التصنيف", "Voltage" => "الجهد", "Power" => "القدرة", "Brand" => "الماركة", "Model" => "الموديل", "Unit" => "الوحدة", "Currency" => "العملة", "Correction reason" => "سبب التصحيح", _ => field
    };

    /// <summary>
    /// Trims surrounding whitespace, so a reason of only spaces counts as empty; an unregistered
    /// key throws KeyNotFoundException.
    /// </summary>
    private string V(string key) => _fields[key].Text.Trim();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in a fixed order and stop at the first failure: reason, optional numbers,
        // then commercial validation.
        if (V("Correction reason").Length == 0)
        {
            ModernDialogWindow.ShowMessage(this, L("Enter a correction reason for the audit trail.","أدخل سبب التصحيح ليُحفظ في سجل المراجعة."), L("Correction","التصحيح"), MepDialogTone.Warning, _language);
            return;
        }
        // Empty values pass here because these fields are optional; only non-empty text that does
        // not parse is rejected. For example, "12,5x" in VAT % stops the save.
        foreach (var field in new[] { "Quantity", "Line total", "VAT %" })
        {
            if (V(field).Length > 0 && CostTechnicalNormalizer.ParseDecimal(V(field)) is null)
            {
                ModernDialogWindow.ShowMessage(this, L("Invalid number: ","رقم غير صالح: ") + FieldLabel(field), L("Review values","مراجعة القيم"), MepDialogTone.Warning, _language);
                return;
            }
        }
        // Unit price is not checked above, so an unparseable price reaches the commercial check as
        // null.
        var rate = CostTechnicalNormalizer.ParseDecimal(V("Unit price"));
        var commercialCheck = CommercialPriceIntelligenceEngine.ValidateCommercialRow(V("Description"), V("Unit"), V("Currency"), CostTechnicalNormalizer.ParseDecimal(V("Quantity")), rate, CostTechnicalNormalizer.ParseDecimal(V("Line total")), CostTechnicalNormalizer.ParseDecimal(V("VAT %")), 1m, "");
        if (commercialCheck.RequiresReview)
        {
            // Each validation issue is shown on its own line, and the user can edit and save
            // again.
            ModernDialogWindow.ShowMessage(this, string.Join("\n", commercialCheck.Issues), L("Review values","مراجعة القيم"), MepDialogTone.Warning, _language);
            return;
        }
        // The author is the current Windows user name; an unselected date becomes null.
        Correction = new CostEvidenceCorrection(
            _evidence.EvidenceId, V("Canonical family ID"), V("Material"), V("Size"), V("Capacity"), V("Rating"), V("Voltage"), V("Power"), V("Brand"), V("Model"), V("Unit"), V("Currency"), _date.SelectedDate is null ? null : new DateTimeOffset(_date.SelectedDate.Value), Environment.UserName, V("Correction reason"),
            V("Description"), rate, V("Supplier"), V("Product code"), CostTechnicalNormalizer.ParseDecimal(V("Quantity")), CostTechnicalNormalizer.ParseDecimal(V("Line total")), CostTechnicalNormalizer.ParseDecimal(V("VAT %")));
        // Set only after Correction is assigned, so a true result always comes with a correction.
        DialogResult = true;
    }
}
