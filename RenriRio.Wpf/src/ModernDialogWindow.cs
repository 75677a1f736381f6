/*
 * Builds a borderless, transparent modal window that draws its own card with a header, a scrolling
 * body and a right-aligned button row, and exposes static helpers for message, confirmation,
 * choice and About dialogs. Every helper goes through CreateOwned, which picks an owner and either
 * applies the compact content-sized layout or stretches the window over its owner. Helpers then
 * fill _content and add buttons in a fixed order: the cancel-style button first, then the primary
 * one, because AddPrimary looks for the existing cancel button and for radio buttons already in
 * _content. Button clicks and Escape set DialogResult, which closes the ShowDialog call and gives
 * the helper its return value.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Media = System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

/// <summary>Product-standard modal surface used instead of native Windows message dialogs.</summary>
public sealed class ModernDialogWindow : Window
{
    /// <summary>
    /// The rounded card that holds the whole dialog; the import layout later resizes it and changes
    /// its margin, padding and corner radius.
    /// </summary>
    private readonly Border _card;
    private readonly StackPanel _content;
    private readonly StackPanel _actions;
    private readonly Grid _header;
    private readonly Border _symbol;
    /// <summary>
    /// True only for Arabic; it mirrors the layout and picks the Arabic close tooltip and
    /// automation name.
    /// </summary>
    private readonly bool _rtl;

    /// <summary>
    /// Lays out the window as a full transparent layer with the card centred inside it; cardWidth
    /// is the card's own width, not the window's, which starts at 760 by 520 until CreateOwned
    /// resizes it.
    /// </summary>
    private ModernDialogWindow(string title, string subtitle, AppLanguage language, double cardWidth = 540)
    {
        _rtl = language == AppLanguage.Arabic;
        Title = title;
        Width = 760;
        Height = 520;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FlowDirection = _rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // The semi-transparent root fill dims whatever lies under the window around the card;
        // ApplyImportPresentation clears it again.
        var root = new Grid
        {
            Background = new SolidColorBrush(Media.Color.FromArgb(0x3E, 0x04, 0x14, 0x2B))
        };

        // MaxHeight caps the card in the stretched layout, so long content scrolls inside the
        // middle row instead of growing the card.
        _card = new Border
        {
            Width = cardWidth,
            MaxHeight = 680,
            Padding = new Thickness(30, 26, 30, 24),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Media.Color.FromRgb(0xCA, 0xD4, 0xDF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The shadow is bound to the card's ActualWidth and ActualHeight, so it follows the card
        // when the card's width is changed later.
        var shadow = PremiumDialogSurface.Shadow();
        shadow.SetBinding(WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = _card });
        shadow.SetBinding(HeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = _card });
        // Grid children later in the collection draw on top, so adding the shadow before the card
        // keeps it underneath.
        root.Children.Add(shadow);
        root.Children.Add(_card);
        // The three rows are header (auto), scrolling content (star, takes the rest) and action
        // buttons (auto).
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _card.Child = grid;

        // The header columns are a 54-wide symbol slot, a flexible title column and a 38-wide slot
        // for the close button.
        _header = new Grid { Margin = new Thickness(0, 0, 0, 22) };
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
        _header.ColumnDefinitions.Add(new ColumnDefinition());
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        _symbol = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Every dialog starts with the Information symbol; AddToneMessage replaces it when a
        // message with another tone is added.
        SetSymbol(MepDialogTone.Information);
        _header.Children.Add(_symbol);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titleStack, 1);
        titleStack.Children.Add(ArabicHeaderTypography.Apply(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontFamily = new FontFamily("Segoe UI Semibold"),
            Foreground = new SolidColorBrush(Media.Color.FromRgb(0x08, 0x24, 0x4A)),
            TextWrapping = TextWrapping.Wrap
        }, _rtl));
        // The subtitle line is only added when it has visible text; CreateOwned passes an empty
        // string when there is none, so no blank gap is left under the title.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            titleStack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(0x66, 0x70, 0x85)),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }
        _header.Children.Add(titleStack);

        // The header close button has no IsCancel; Escape is handled by the window's
        // PreviewKeyDown handler instead.
        var close = new Button
        {
            Content = "×",
            FontSize = 22,
            Style = (Style)Application.Current.Resources["ModalCloseButton"],
            ToolTip = _rtl ? "إغلاق" : "Close"
        };
        AutomationProperties.SetName(close, _rtl ? "إغلاق" : "Close");
        Grid.SetColumn(close, 2);
        // Setting DialogResult closes a window shown with ShowDialog, and ShowDialog then returns
        // false.
        close.Click += (_, _) => DialogResult = false;
        _header.Children.Add(close);
        grid.Children.Add(_header);

        // Horizontal scrolling is disabled, so the content is measured at the card's width and
        // wrapping text breaks lines instead of scrolling sideways.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 1);
        _content = new StackPanel();
        scroll.Content = _content;
        grid.Children.Add(scroll);

        // Buttons are appended left to right in call order and the row is right-aligned, so in
        // left-to-right layout the first button added sits to the left of the primary one.
        _actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0)
        };
        Grid.SetRow(_actions, 2);
        grid.Children.Add(_actions);

        Content = root;
        // Cycle navigation wraps Tab from the last focusable element back to the first, so focus
        // stays inside the dialog.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        // PreviewKeyDown tunnels from the window before the focused control sees the key, so
        // Escape closes with false from anywhere; marking it handled stops it going any further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Shows a single-button notice and returns nothing, so there is no need to know how it was
    /// closed.
    /// </summary>
    public static void ShowMessage(Window? owner, string message, string title, MepDialogTone tone = MepDialogTone.Information, AppLanguage language = AppLanguage.English)
    {
        var dialog = CreateOwned(owner, title, null, language);
        dialog.AddToneMessage(message, tone);
        dialog.AddSecondary(language == AppLanguage.Arabic ? "إغلاق" : "Close", cancel: true);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Returns true only when the primary button was clicked; Cancel, the header close button and
    /// Escape all set DialogResult to false. A destructive call switches both the symbol and the
    /// button style and moves default focus to Cancel.
    /// </summary>
    public static bool ShowConfirmation(Window? owner, string message, string title, AppLanguage language = AppLanguage.English, bool destructive = false, string? confirmLabel = null)
    {
        var dialog = CreateOwned(owner, title, null, language);
        dialog.AddToneMessage(message, destructive ? MepDialogTone.Destructive : MepDialogTone.Confirmation);
        dialog.AddSecondary(language == AppLanguage.Arabic ? "إلغاء" : "Cancel", cancel: true);
        dialog.AddPrimary(confirmLabel ?? (language == AppLanguage.Arabic ? "متابعة" : "Continue"), destructive);
        // ShowDialog returns bool?, and comparing it with true turns a null result into false as
        // well.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Same flow as ShowConfirmation but with fixed No and Yes labels and no custom confirm label.
    /// </summary>
    public static bool ShowYesNoConfirmation(Window? owner, string message, string title, AppLanguage language = AppLanguage.English, bool destructive = false)
    {
        var dialog = CreateOwned(owner, title, null, language);
        dialog.AddToneMessage(message, destructive ? MepDialogTone.Destructive : MepDialogTone.Confirmation);
        dialog.AddSecondary(language == AppLanguage.Arabic ? "لا" : "No", cancel: true);
        dialog.AddPrimary(language == AppLanguage.Arabic ? "نعم" : "Yes", destructive);
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Shows one radio card per choice and returns the value of the checked card, or null when the
    /// dialog is closed any other way. T is restricted to structs so that T? is a Nullable&lt;T&gt;
    /// that can hold "nothing chosen".
    /// </summary>
    public static T? ShowChoice<T>(
        Window? owner, string title, string subtitle, AppLanguage language,
        params (T Value, string Title, string Description, string Icon)[] choices) where T : struct
    {
        var dialog = CreateOwned(owner, title, subtitle, language, 560);
        // selection is captured by the Checked handlers below and by the canExecute delegate, so
        // all of them read and write the same variable.
        T? selection = null;
        var group = new StackPanel();
        foreach (var choice in choices)
        {
            // Every card shares one GroupName, so checking one card unchecks the others; Tag holds
            // the boxed choice value that the Checked handler unboxes.
            var radio = new RadioButton
            {
                GroupName = "MepDialogChoices",
                Tag = choice.Value,
                Style = (Style)Application.Current.Resources["MepChoiceCard"],
                Margin = new Thickness(0, 0, 0, 10)
            };

            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            content.Children.Add(new Controls.EngineeringIcon
            {
                Kind = ResolveChoiceIcon(choice.Icon),
                Width = 23,
                Height = 23,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(0x08, 0x6C, 0xFF)),
                VerticalAlignment = VerticalAlignment.Center
            });

            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock
            {
                Text = choice.Title,
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 15,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(0x08, 0x24, 0x4A))
            });
            text.Children.Add(new TextBlock
            {
                Text = choice.Description,
                FontSize = 12,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(0x66, 0x70, 0x85)),
                Margin = new Thickness(0, 3, 0, 0)
            });
            content.Children.Add(text);

            var indicator = new TextBlock
            {
                Text = "○",
                FontSize = 20,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(0x70, 0x84, 0x99)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indicator, 2);
            content.Children.Add(indicator);
            radio.Content = content;
            // The cast unboxes Tag back to T; it works because Tag was set from choice.Value of
            // the same T.
            radio.Checked += (_, _) => selection = (T)radio.Tag;
            group.Children.Add(radio);
        }
        dialog._content.Children.Add(group);
        dialog.AddSecondary(language == AppLanguage.Arabic ? "إلغاء" : "Cancel", cancel: true);
        // The canExecute delegate keeps the primary button disabled until a card is checked; with
        // an empty choices array it never becomes enabled and only Cancel can close the dialog.
        var primary = dialog.AddPrimary(language == AppLanguage.Arabic ? "بدء التشغيل الآلي" : "Start Automation", false, () => selection.HasValue);
        // These handlers also set IsEnabled from selection.HasValue when a card is checked, so
        // they agree with the canExecute wiring inside AddPrimary.
        foreach (var radio in group.Children.OfType<RadioButton>())
            radio.Checked += (_, _) => primary.IsEnabled = selection.HasValue;

        // The selection is only returned when the primary button set DialogResult to true; closing
        // after picking a card still returns null.
        return dialog.ShowDialog() == true ? selection : null;
    }

    /// <summary>
    /// Maps the glyph string passed with a choice to an EngineeringIcon kind; any string not listed
    /// falls back to the Projects icon.
    /// </summary>
    private static EngineeringIconKind ResolveChoiceIcon(string glyph) => glyph switch
    {
        "\uE8B7" => EngineeringIconKind.ImportBoq,
        "\uE90F" => EngineeringIconKind.Mechanical,
        "\uE945" => EngineeringIconKind.Electrical,
        "\uE8C7" => EngineeringIconKind.Pricing,
        "\uE898" => EngineeringIconKind.ExportPackage,
        _ => EngineeringIconKind.Projects
    };

    /// <summary>
    /// Builds a fully custom product panel inside _content and hides the standard header and button
    /// row, so this dialog has its own close controls and always returns nothing.
    /// </summary>
    public static void ShowAbout(Window? owner, AppLanguage language)
    {
        bool arabic = language == AppLanguage.Arabic;
        // importWorkflow is false, so the window is stretched over a visible owner instead of
        // using the compact content-sized layout.
        var dialog = CreateOwned(owner, "MEP RalviNo", null, language, 650, importWorkflow: false);
        var releaseDetail = "MEP RalviNo · v1.0.8\n" + ProductPresentation.ReleaseDescription(arabic);

        // Collapsed rather than hidden, so the header and button rows take up no space and the
        // shell fills the card.
        dialog._header.Visibility = Visibility.Collapsed;

        // Remove the global dialog actions row; the brand block owns its close/open actions.
        dialog._actions.Visibility = Visibility.Collapsed;
        // Zero padding lets the accent strip and shell run to the card's edges; inner spacing
        // comes from the shell's own margins.
        dialog._card.Padding = new Thickness(0);
        dialog._card.CornerRadius = new CornerRadius(18);
        dialog._card.BorderBrush = ProductBrush(164, 197, 230);
        dialog._card.BorderThickness = new Thickness(1);
        dialog._card.Background = new LinearGradientBrush(
            Media.Color.FromRgb(0xFF, 0xFF, 0xFF), Media.Color.FromRgb(0xF7, 0xFB, 0xFF), new Point(0, 0), new Point(1, 1));

        // The shell mirrors for Arabic on its own, and some sub-grids below force left-to-right
        // again.
        var shell = new Grid { FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        // Row 0 is a fixed 4-pixel strip for the gradient accent border added next, which has no
        // row set and so lands in row 0.
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Media.Color.FromRgb(0x08, 0x6C, 0xFF), Media.Color.FromRgb(0x27, 0xBE, 0xEB), new Point(0, 0.5), new Point(1, 0.5))
        });

        var titleBar = new Grid { Margin = new Thickness(30, 21, 24, 17) };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition());
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock { Text = arabic ? "حول / ملف النظام" : "ABOUT / PRODUCT SYSTEM", Foreground = ProductBrush(8, 108, 255), FontSize = 8.5, FontWeight = FontWeights.Bold });
        titleStack.Children.Add(new TextBlock { Text = "MEP RalviNo", Foreground = ProductBrush(8, 36, 74), FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 18, Margin = new Thickness(0, 4, 0, 0) });
        titleBar.Children.Add(titleStack);
        var close = new Button { Content = "×", FontSize = 22, Style = (Style)Application.Current.Resources["ModalCloseButton"], ToolTip = arabic ? "إغلاق" : "Close", IsCancel = true };
        close.Click += (_, _) => dialog.DialogResult = false;
        Grid.SetColumn(close, 1);
        titleBar.Children.Add(close);
        Grid.SetRow(titleBar, 1);
        shell.Children.Add(titleBar);

        var body = new StackPanel { Margin = new Thickness(30, 0, 30, 26) };
        Grid.SetRow(body, 2);

        var hero = new Border
        {
            Background = ProductBrush(247, 251, 255),
            BorderBrush = ProductBrush(198, 219, 241),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(22, 19, 22, 19)
        };
        // The hero grid is forced left-to-right, so the logo stays in the first column on the left
        // even when the shell is mirrored.
        var hero_grid = new Grid { FlowDirection = FlowDirection.LeftToRight };
        hero_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(122) });
        hero_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        hero_grid.ColumnDefinitions.Add(new ColumnDefinition());

        var official_logo_frame = new Border
        {
            Width = 104,
            Height = 104,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = ProductBrush(206, 222, 238),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14)
        };
        var official_logo = new RalviNoBrandLogo
        {
            Width = 92,
            Height = 92,
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(official_logo, BitmapScalingMode.HighQuality);
        official_logo_frame.Child = official_logo;
        hero_grid.Children.Add(official_logo_frame);

        var hero_divider = new Border { Background = ProductBrush(194, 211, 229), Margin = new Thickness(0, 8, 0, 8) };
        Grid.SetColumn(hero_divider, 1);
        hero_grid.Children.Add(hero_divider);

        var hero_copy = new StackPanel { Margin = new Thickness(22, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        hero_copy.Children.Add(new TextBlock { Text = arabic ? "منصة هندسية لسطح المكتب" : "ENGINEERING DESKTOP PLATFORM", Foreground = ProductBrush(8, 108, 255), FontSize = 8.5, FontWeight = FontWeights.Bold });
        hero_copy.Children.Add(new TextBlock { Text = "MEP RalviNo", Foreground = ProductBrush(8, 36, 74), FontSize = 29, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0) });
        hero_copy.Children.Add(new TextBlock { Text = arabic ? "نظام المناقصات والتقدير المتكامل لأعمال MEP" : "Controlled tendering, estimation and commercial traceability", Foreground = ProductBrush(84, 105, 128), FontSize = 11.5, Margin = new Thickness(0, 5, 0, 0) });
        var release_row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0)
        };
        release_row.Children.Add(new TextBlock { Text = arabic ? "الإصدار" : "RELEASE", Foreground = ProductBrush(111, 132, 153), FontSize = 8.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        release_row.Children.Add(new Border { Width = 1, Height = 16, Background = ProductBrush(198, 214, 231), Margin = new Thickness(12, 0, 12, 0) });
        release_row.Children.Add(new TextBlock { Text = releaseDetail, Foreground = ProductBrush(8, 36, 74), FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        release_row.Children.Add(new TextBlock { Text = "  /  WINDOWS x64", Foreground = ProductBrush(8, 108, 255), FontSize = 9.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        hero_copy.Children.Add(release_row);
        Grid.SetColumn(hero_copy, 2);
        hero_grid.Children.Add(hero_copy);
        hero.Child = hero_grid;
        body.Children.Add(hero);

        var capabilityHeader = new Grid { Margin = new Thickness(2, 21, 2, 8) };
        capabilityHeader.ColumnDefinitions.Add(new ColumnDefinition());
        capabilityHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        capabilityHeader.Children.Add(new TextBlock { Text = arabic ? "قدرات النظام" : "CAPABILITY MATRIX", Foreground = ProductBrush(8, 36, 74), FontSize = 9, FontWeight = FontWeights.Bold });
        var capabilityStatus = new TextBlock { Text = arabic ? "سير عمل منضبط" : "CONTROLLED WORKFLOW", Foreground = ProductBrush(104, 129, 153), FontSize = 8, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(capabilityStatus, 1);
        capabilityHeader.Children.Add(capabilityStatus);
        body.Children.Add(capabilityHeader);

        // Local helper that builds one capability row with a top rule and three columns: index,
        // name and detail.
        Border Capability(string index, string name, string detail)
        {
            var row = new Border { BorderBrush = ProductBrush(217, 230, 242), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(4, 10, 4, 10) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = index, Foreground = ProductBrush(8, 108, 255), FontSize = 9, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            var label = new TextBlock { Text = name, Foreground = ProductBrush(8, 36, 74), FontSize = 10, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            var value = new TextBlock { Text = detail, Foreground = ProductBrush(92, 113, 136), FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
            row.Child = grid;
            return row;
        }

        var stack = new StackPanel();
        stack.Children.Add(Capability("01", arabic ? "التحكم في التقدير" : "ESTIMATION CONTROL", arabic ? "تحليل بنود الأعمال الميكانيكية والكهربائية" : "Mechanical + electrical BOQ breakdown"));
        stack.Children.Add(Capability("02", arabic ? "معالجة المستندات" : "DOCUMENT PROCESSING", arabic ? "معالجة مستندات قائمة على المصدر" : "Source-led document processing"));
        stack.Children.Add(Capability("03", arabic ? "التتبع التجاري" : "COMMERCIAL TRACE", arabic ? "سجل المناقصات وأدلة التكلفة" : "Tender history + cost evidence"));
        // Each row draws only its top border, so this extra 1-pixel line closes the last row.
        stack.Children.Add(new Border { Height = 1, Background = ProductBrush(217, 230, 242) });
        body.Children.Add(stack);

        // Local helper that builds a label over a value for the dark system strip.
        StackPanel SystemCell(string label, string value)
        {
            var cell = new StackPanel();
            cell.Children.Add(new TextBlock { Text = label, Foreground = ProductBrush(123, 177, 232), FontSize = 7.8, FontWeight = FontWeights.Bold });
            cell.Children.Add(new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            return cell;
        }
        // Five columns: three equal cells with 1-pixel separator columns between them.
        var systemGrid = new Grid();
        systemGrid.ColumnDefinitions.Add(new ColumnDefinition());
        systemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        systemGrid.ColumnDefinitions.Add(new ColumnDefinition());
        systemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        systemGrid.ColumnDefinitions.Add(new ColumnDefinition());
        systemGrid.Children.Add(SystemCell(arabic ? "المنصة" : "PLATFORM", "Native Windows x64"));
        var separatorA = new Border { Background = ProductBrush(55, 87, 122), Margin = new Thickness(0, 0, 16, 0) };
        Grid.SetColumn(separatorA, 1); systemGrid.Children.Add(separatorA);
        var deliveryCell = SystemCell(arabic ? "التشغيل" : "DELIVERY", arabic ? "لا يعتمد على Office" : "Office-independent");
        Grid.SetColumn(deliveryCell, 2); deliveryCell.Margin = new Thickness(16, 0, 0, 0); systemGrid.Children.Add(deliveryCell);
        var separatorB = new Border { Background = ProductBrush(55, 87, 122), Margin = new Thickness(0, 0, 16, 0) };
        Grid.SetColumn(separatorB, 3); systemGrid.Children.Add(separatorB);
        var assuranceCell = SystemCell(arabic ? "الضبط" : "ASSURANCE", arabic ? "سياق هندسي قابل للتتبع" : "Traceable MEP context");
        Grid.SetColumn(assuranceCell, 4); assuranceCell.Margin = new Thickness(16, 0, 0, 0); systemGrid.Children.Add(assuranceCell);
        var system = new Border
        {
            Background = ProductBrush(8, 36, 74),
            BorderBrush = ProductBrush(27, 72, 119),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 18, 0, 0),
            Padding = new Thickness(17, 12, 17, 12)
        };
        system.Child = systemGrid;
        body.Children.Add(system);

        // One boundary-aligned support-and-close row.
        var boundaryRow = new Grid { Margin = new Thickness(2, 19, 0, 0) };
        boundaryRow.ColumnDefinitions.Add(new ColumnDefinition());
        boundaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identityColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        identityColumn.Children.Add(new TextBlock { Text = arabic ? "هوية النظام" : "SYSTEM IDENTITY", Foreground = ProductBrush(112, 135, 158), FontSize = 7.8, FontWeight = FontWeights.Bold });
        identityColumn.Children.Add(new TextBlock { Text = arabic ? "© م. جوردان هيل — جميع الحقوق محفوظة" : "© Eng. Jordan Hale — All Rights Reserved", Foreground = ProductBrush(8, 36, 74), FontSize = 10.8, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        // The contact line is forced left-to-right so the Latin address text keeps its order in
        // the Arabic layout.
        var contactLine = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 8, 0, 0) };
        contactLine.Children.Add(CopyableAction("product.example", "https://www.product.example", arabic ? "فتح موقع MEP RalviNo" : "Open MEP RalviNo website"));
        contactLine.Children.Add(new TextBlock { Text = "  •  ", Foreground = ProductBrush(149, 166, 184), VerticalAlignment = VerticalAlignment.Center });
        contactLine.Children.Add(CopyableAction("support@product.example", "mailto:support@product.example?subject=MEP%20Estimate-X%20Support", arabic ? "التواصل مع دعم MEP RalviNo" : "Contact MEP RalviNo Support", copyEmail: true));
        identityColumn.Children.Add(contactLine);
        boundaryRow.Children.Add(identityColumn);
        // IsCancel lets the framework close this button's dialog on Escape, and the window's
        // PreviewKeyDown handler already does the same.
        var closeAction = new Button { Content = arabic ? "إغلاق" : "Close", MinWidth = 108, Height = 40, Style = (Style)Application.Current.Resources["ModalSecondaryButton"], IsCancel = true };
        closeAction.Click += (_, _) => dialog.DialogResult = false;
        Grid.SetColumn(closeAction, 1);
        boundaryRow.Children.Add(closeAction);
        body.Children.Add(boundaryRow);

        shell.Children.Add(body);
        dialog._content.Children.Add(shell);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Creates a dialog and picks its owner and layout; importWorkflow is true by default, so the
    /// message, confirmation and choice helpers all use the compact layout.
    /// </summary>
    private static ModernDialogWindow CreateOwned(Window? owner, string title, string? subtitle, AppLanguage language, double cardWidth = 540, bool importWorkflow = true)
    {
        // With no owner given, the active application window is preferred, then the main window;
        // outside a running application both can be null.
        owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        var dialog = new ModernDialogWindow(title, subtitle ?? string.Empty, language, cardWidth);
        // WPF does not allow a window that has never been shown to be an owner, so only a visible
        // window is attached; otherwise the dialog has no owner.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;
        // In the compact layout the window fits its content; otherwise, when there is an owner, it
        // takes the owner's size so the dimmed layer covers it.
        if (importWorkflow)
        {
            dialog.ApplyImportPresentation(cardWidth);
        }
        else if (dialog.Owner is not null)
        {
            // Remain inside the elegant main-window shell for ordinary dialogs.
            dialog.Width = Math.Max(480, owner!.ActualWidth);
            dialog.Height = Math.Max(360, owner.ActualHeight);
        }
        return dialog;
    }

    /// <summary>
    /// Turns the stretched layer into a window sized to its content: no dimming, and a card pinned
    /// to the top with a 10-pixel margin. Example: cardWidth 540 gives a 564-wide window, 20 of
    /// which go to the card's side margins.
    /// </summary>
    private void ApplyImportPresentation(double originalWidth)
    {
        if (Content is Grid root) root.Background = Brushes.Transparent;
        // Resets any render transform on the card so it is laid out and measured at its natural
        // size.
        _card.RenderTransform = Media.Transform.Identity;
        Width = originalWidth + 24;
        // Height is cleared so that SizeToContent.Height can set it from the card's measured
        // height.
        Height = double.NaN;
        SizeToContent = SizeToContent.Height;
        // The card's height cap is lifted and the content row is made auto-sized, so the card
        // grows with its content and ConstrainImportContent's scroll height limit takes over.
        _card.MaxHeight = double.PositiveInfinity;
        _card.HorizontalAlignment = HorizontalAlignment.Center;
        _card.VerticalAlignment = VerticalAlignment.Top;
        ((Grid)_card.Child).RowDefinitions[1].Height = GridLength.Auto;
        _card.Margin = new Thickness(10);
        _card.Padding = new Thickness(26, 22, 26, 22);
        _card.CornerRadius = new CornerRadius(16);
        _header.Margin = new Thickness(0, 0, 0, 12);
        _actions.Margin = new Thickness(0, 18, 0, 0);
        // Re-measure after the wider content has been placed, then keep the
        // header/content/action composition entirely inside the available main view.
        ImportBoqsDialogPresentation.AttachContentSized(this, _header, Width, ConstrainImportContent);
    }

    /// <summary>
    /// Callback given to AttachContentSized: it fits the card to the given width and caps the
    /// scroll area so that the header, content and buttons together fit within availableHeight.
    /// </summary>
    private void ConstrainImportContent(double width, double availableHeight)
    {
        // The margins are subtracted because the card's Width does not include them; Math.Max
        // keeps the width at least 1 for very narrow inputs. Example: width 564 minus 10 and 10
        // gives 544.
        _card.Width = Math.Max(1, width - _card.Margin.Left - _card.Margin.Right);
        // The width the header and button row can use inside padding and border; continuing the
        // example, 544 minus 26, 26, 1 and 1 gives 490.
        double contentWidth = Math.Max(1, _card.Width - _card.Padding.Left - _card.Padding.Right - _card.BorderThickness.Left - _card.BorderThickness.Right);
        _header.Measure(new Size(contentWidth, double.PositiveInfinity));
        _actions.Measure(new Size(contentWidth, double.PositiveInfinity));
        // DesiredSize includes each element's own margin, so the header's 12 and the button row's
        // 18 are counted here. Example: header 60 and buttons 58, plus 20 margin, 44 padding and 2
        // border, gives 184.
        var chrome = _header.DesiredSize.Height + _actions.DesiredSize.Height + _card.Margin.Top + _card.Margin.Bottom + _card.Padding.Top + _card.Padding.Bottom + _card.BorderThickness.Top + _card.BorderThickness.Bottom;
        // Single() expects exactly one ScrollViewer among the card grid's direct children, which
        // the constructor creates.
        var scroll = ((Grid)_card.Child).Children.OfType<ScrollViewer>().Single();
        // With availableHeight 600 and chrome 184 the scroll area gets 600 - 184 - 2 = 414; a
        // negative result is clamped to 0.
        scroll.MaxHeight = Math.Max(0, availableHeight - chrome - 2);
    }

    /// <summary>
    /// Replaces the header symbol to match the tone and appends the message as wrapped body text;
    /// calling it twice would add two paragraphs.
    /// </summary>
    private void AddToneMessage(string message, MepDialogTone tone)
    {
        SetSymbol(tone);
        _content.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 14,
            LineHeight = 23,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Media.Color.FromRgb(0x35, 0x45, 0x59))
        });
    }

    /// <summary>
    /// Picks a glyph and a foreground and background colour for the tone; Information and any value
    /// not listed use the last row.
    /// </summary>
    private void SetSymbol(MepDialogTone tone)
    {
        // The glyphs are drawn with the Segoe MDL2 Assets font below, and the colours are hex
        // strings parsed by BrushConverter.
        var (glyph, foreground, background) = tone switch
        {
            MepDialogTone.Success => ("\uE73E", "#17654E", "#E7F4ED"),
            MepDialogTone.Warning => ("\uE7BA", "#805409", "#FBF1DB"),
            MepDialogTone.Error => ("\uEA39", "#9C3138", "#FAEAEA"),
            MepDialogTone.Destructive => ("\uE74D", "#885033", "#F7EEE7"),
            MepDialogTone.Confirmation => ("\uE8FB", "#235793", "#EAF1FA"),
            _ => ("\uE946", "#235793", "#EAF1FA")
        };
        // ConvertFromString parses the hex string into a brush; the null-forgiving operator relies
        // on the literals in the table being valid.
        _symbol.Background = (Brush)new BrushConverter().ConvertFromString(background)!;
        _symbol.Child = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 19,
            Foreground = (Brush)new BrushConverter().ConvertFromString(foreground)!,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Adds a button that closes with false; when cancel is true, IsCancel also marks it as the
    /// button AddPrimary looks for in destructive dialogs.
    /// </summary>
    private void AddSecondary(string text, bool cancel)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 104,
            Height = 40,
            Margin = new Thickness(0, 0, 10, 0),
            Style = (Style)Application.Current.Resources["ModalSecondaryButton"],
            IsCancel = cancel
        };
        // False from this button, Escape and the close button all look the same to the caller.
        button.Click += (_, _) => DialogResult = false;
        _actions.Children.Add(button);
    }

    /// <summary>
    /// Adds the button that closes with true and returns it so a caller can change its enabled
    /// state later.
    /// </summary>
    private Button AddPrimary(string text, bool destructive, Func<bool>? canExecute = null)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 132,
            Height = 40,
            Style = (Style)Application.Current.Resources[destructive ? "ModalDangerButton" : "ModalPrimaryButton"],
            IsDefault = !destructive
        };
        // For destructive actions Enter must not confirm, so the primary button is not the default
        // and the existing cancel button becomes default and gets focus once the window loads.
        // This only works when AddSecondary with cancel was called first.
        if (destructive)
        {
            // Only buttons already in the row are searched, so calling this before AddSecondary
            // finds nothing and leaves no default button.
            var secondary = _actions.Children.OfType<Button>().FirstOrDefault(b => b.IsCancel);
            if (secondary is not null)
            {
                secondary.IsDefault = true;
                Loaded += (_, _) => secondary.Focus();
            }
        }
        // The initial enabled state comes from canExecute; afterwards it is only re-checked when a
        // radio button in _content is checked.
        if (canExecute is not null)
        {
            button.IsEnabled = canExecute();
            // Only radio buttons already placed under _content when this runs get the handler, so
            // choices must be added before AddPrimary.
            foreach (var radio in Descendants<RadioButton>(_content)) radio.Checked += (_, _) => button.IsEnabled = canExecute();
        }
        // True reaches the caller as ShowDialog() == true.
        button.Click += (_, _) => DialogResult = true;
        _actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Walks the visual tree depth first, yielding a parent before its descendants; it is lazy and
    /// only sees elements that are already visual children.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            // Recursing into every child, matching or not, finds controls nested inside
            // non-matching panels.
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Creates a new solid brush for each call, so callers never share one brush instance.
    /// </summary>
    internal static Media.SolidColorBrush ProductBrush(byte red, byte green, byte blue) =>
        new(Media.Color.FromRgb(red, green, blue));

    /// <summary>
    /// Builds a flat link-style button that hands target to the shell, for example to open a web
    /// page or a mail client. When that fails and copyEmail is set, the address is copied to the
    /// clipboard instead.
    /// </summary>
    internal static Button CopyableAction(string text, string target, string tooltip, bool copyEmail = false)
    {
        var button = new Button
        {
            Content = text,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 2, 0, 2),
            Foreground = ProductBrush(8, 91, 171),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            ToolTip = tooltip
        };
        button.Click += (_, _) =>
        {
            // UseShellExecute lets the operating system choose the handler for the URL or mailto
            // target rather than starting it as an executable.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.FileNotFoundException)
            {
                // Only the listed launch errors are caught; clipboard failures are then ignored,
                // so a failed click does nothing visible and does not throw.
                if (copyEmail) { try { Clipboard.SetText("support@product.example"); } catch (Exception clipboardError) when (clipboardError is System.Runtime.InteropServices.ExternalException or InvalidOperationException) { } }
            }
        };
        return button;
    }
}
