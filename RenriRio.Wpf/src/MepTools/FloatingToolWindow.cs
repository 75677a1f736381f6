/*
 * Hosts one engineering tool in a borderless, resizable floating window. It builds an input form
 * from a ToolDefinition's choices and numeric fields, adds its own editors for the currency, words
 * and units tools, and shows computed outputs in a result card. User input lives in the _raw,
 * _selected, _units and _invalidCurrency dictionaries rather than in controls. This lets Build
 * throw away and recreate the whole visual tree when the language, pin state, a layout breakpoint
 * or a currency or unit selection changes, and the values survive. A completed Build ends by
 * calling Recalculate, and Show renders outputs and captures the copyable text. For the currency
 * tool, rates load after the window appears, refresh every minute and on shared-rate changes, and
 * all of this stops when the window closes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using RenriRio.Core.Domain;
using RenriRio.Core.Tools;
using RenriRio.Infrastructure.Tools;
using RenriRio.Wpf;
using RenriRio.Wpf.MepTools;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
namespace RenriRio.Wpf.MepTools;

public sealed partial class FloatingToolWindow : Window
{
    private AppLanguage _language;
    /// <summary>
    /// Keeps the untranslated bilingual status text so Build can translate it again after a
    /// language switch.
    /// </summary>
    private string _statusMessage = "";
    /// <summary>
    /// Raw text of each numeric input, keyed by field key. It is kept exactly as typed, so a
    /// rebuild restores partial or invalid entries unchanged.
    /// </summary>
    private readonly Dictionary<string, string> _raw = new();
    /// <summary>
    /// Selected option index per choice key. AddChoice seeds missing keys with 0, which
    /// IsOutputField relies on when it reads by indexer.
    /// </summary>
    private readonly Dictionary<string, int> _selected = new();
    /// <summary>
    /// Chosen unit symbol for each numeric field that has a unit category.
    /// </summary>
    private readonly Dictionary<string, string> _units = new();
    /// <summary>
    /// Holds "from" and/or "to" while the text in the editable currency box does not match a
    /// selected currency.
    /// </summary>
    private readonly HashSet<string> _invalidCurrency = new();
    /// <summary>
    /// _form and _result are created once and moved into new containers on every Build. Build
    /// detaches them from their previous container first, because a WPF element can have only one
    /// parent.
    /// </summary>
    private readonly StackPanel _form = new();
    private readonly StackPanel _result = new();
    private readonly Func<bool> _accessAllowed;
    /// <summary>
    /// Reused across rebuilds like _form; Build removes it from its old footer panel before adding
    /// it to the new one.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = ToolVisuals.Muted,
        Margin = new(0, 6, 0, 0)
    };
    private readonly ExchangeRateService _exchange;
    /// <summary>
    /// Cancelled when the window closes, which aborts any rate load still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Current currency pair and unit-converter state. Reset restores these same defaults, and
    /// _from goes back to the project currency.
    /// </summary>
    private string _from, _to = "USD", _unitCategory = "Length", _fromUnit = "m", _toUnit = "ft";
    /// <summary>
    /// Text that the Copy button puts on the clipboard, also exposed as ResultForVerification. Show
    /// replaces it only after every output has rendered.
    /// </summary>
    private string _copiedText = "";
    private readonly string _projectCurrency;
    /// <summary>
    /// _building suppresses size-driven rebuilds and currency text handlers while Build replaces
    /// controls. _closed stops rebuilds and rate work after Closed. The three layout flags record
    /// which breakpoints the current tree was built for.
    /// </summary>
    private bool _building, _busy, _closed, _twoColumns, _compactHeader, _sideBySide;
    private ConverterQuote? _displayedRate;
    /// <summary>
    /// Periodic rate refresh; started only for the currency tool, after the first load and refresh.
    /// </summary>
    private readonly DispatcherTimer _rateTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1)
    };
    private Button _copy = null!;

    public ToolDefinition Definition { get; }
    private bool Ar => _language == AppLanguage.Arabic;
    public AppLanguage LanguagePreference => _language;
    public bool IsPinned => Topmost;
    public string ResultForVerification => _copiedText;
    /// <summary>
    /// Passes a bilingual "English|Arabic" string and the Arabic flag to ToolCatalog.Text.
    /// </summary>
    private string T(string s) => ToolCatalog.Text(s, Ar);

    internal FloatingToolWindow(
        ToolDefinition definition,
        AppLanguage initialLanguage,
        string projectCurrency,
        ExchangeRateService exchange,
        Func<bool> accessAllowed,
        Rect workArea)
    {
        _accessAllowed = accessAllowed ?? throw new ArgumentNullException(nameof(accessAllowed));
        Definition = definition;
        _language = initialLanguage;
        _from = projectCurrency;
        _projectCurrency = projectCurrency;
        _exchange = exchange;
        // Only the currency tool listens for shared rate changes. The Closed handler unsubscribes
        // unconditionally, which does nothing for other tools because removing an absent handler
        // has no effect.
        if (definition.Id == "currency")
        {
            _exchange.Rates.Changed += SharedRatesChanged;
        }

        // Loads the styles the buttons reference (ToolPrimaryAction, ToolAction,
        // ToolHeaderAction), using a relative pack URI built from the application assembly name.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                $"/{typeof(App).Assembly.GetName().Name};component/MepTools/ToolResources.xaml",
                UriKind.Relative)
        });
        // Example: with a 1366 x 728 work area, the width is 900 and the height is min(740 or 820,
        // 688) = 688.
        Width = Math.Min(900, workArea.Width - 40);
        Height = Math.Min(definition.Fields.Length >= 5 ? 820 : 740, workArea.Height - 40);
        MinWidth = 440; MinHeight = 420;
        MaxWidth = workArea.Width;
        MaxHeight = workArea.Height;
        // There is no native frame; the WindowChrome below supplies dragging, resizing and rounded
        // corners.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The top 110 units act as a drag caption, so header buttons must opt back in with
        // SetIsHitTestVisibleInChrome before they receive clicks.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 110,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            UseAeroCaptionButtons = false
        });
        NativeToolWindowShadow.Attach(this);
        Background = new SolidColorBrush(Color.FromRgb(245, 249, 255));
        Foreground = ToolVisuals.Navy; FontFamily = new("Segoe UI"); FontSize = 14; UseLayoutRounding = true;
        DpiChanged += (_, _) =>
        {
            // Re-read the monitor bounds so the window neither overflows the screen nor
            // leaves an empty gap after moving to a display with a different DPI.
            Rect area = ToolMonitorBounds.WorkArea(this);
            MaxWidth = area.Width;
            MaxHeight = area.Height;
            // The minimum size stays 440 x 420 unless the new monitor's work area is smaller than
            // that.
            MinWidth = Math.Min(440, area.Width);
            MinHeight = Math.Min(420, area.Height);
        };
        SizeChanged += (_, _) =>
        {
            // Rebuild when the width crosses a layout breakpoint so the controls never clip.
            if (!_building && (_twoColumns != ActualWidth >= 650 || _compactHeader != ActualWidth < 750
                || _sideBySide != (Definition.Fields.Length >= 4 && ActualWidth >= 850)))
            {
                // Example: shrinking from 700 to 640 px flips _twoColumns (true versus 640 >= 650,
                // which is false) and rebuilds. Resizing within 650 to 749 px changes none of the
                // three flags, so nothing is rebuilt.
                Build();
            }
        };
        Closed += (_, _) =>
        {
            // Set first so pending async continuations and queued rate callbacks bail out.
            _closed = true;
            _rateTimer.Stop();
            _exchange.Rates.Changed -= SharedRatesChanged;
            _lifetime.Cancel();
        };
        Build();
        // Rates load after the window is shown, so the form appears at once. The currency list is
        // only filled once LoadAsync completes, which is why Build runs again after it.
        Loaded += async (_, _) =>
        {
            // Cancellation is swallowed only when it came from closing the window; any other
            // cancellation still propagates.
            try
            {
                if (Definition.Id == "currency")
                {
                    await _exchange.LoadAsync(_lifetime.Token);
                    // The window may have closed during the await. Continuing would rebuild, or
                    // start a timer, on a closed window.
                    if (_closed)
                        return;
                    Build();

                    await RefreshRatesAsync();
                    if (_closed)
                        return;

                    _rateTimer.Tick += async (_, _) => await RefreshRatesAsync();
                    _rateTimer.Start();
                }
            }
            catch (OperationCanceledException) when (_closed)
            {
            }
        };
    }
    /// <summary>
    /// Rebuilds only on an actual change, because Build recreates every control.
    /// </summary>
    public void SetLanguage(AppLanguage language)
    {
        if (_language != language)
        {
            _language = language;
            Build();
        }
    }
    /// <summary>
    /// Rebuilds so the pin button's highlight follows the new Topmost state.
    /// </summary>
    public void SetPinned(bool pinned)
    {
        if (Topmost != pinned)
        {
            Topmost = pinned;
            Build();
        }
    }

    /// <summary>
    /// Recreates the whole window content from the stored state and finishes with Recalculate. It
    /// returns at once if the window has closed.
    /// </summary>
    private void Build()
    {
        if (_closed)
            return;

        _building = true;
        Title = $"{T(Definition.Title)} — MEP RalviNo";
        FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _status.Text = T(_statusMessage);
        // Detach the reused panels from whichever container held them, so adding them to the new
        // tree does not fail.
        if (_form.Parent is ScrollViewer oldFormScroll)
            oldFormScroll.Content = null;
        if (_form.Parent is Border oldFormBorder)
            oldFormBorder.Child = null;
        if (_result.Parent is ScrollViewer oldResultScroll)
            oldResultScroll.Content = null;
        if (_result.Parent is Border oldResultBorder)
            oldResultBorder.Child = null;
        if (_status.Parent is Panel oldStatusPanel)
            oldStatusPanel.Children.Remove(_status);
        // Before the first layout ActualWidth is 0, so the requested Width decides the
        // breakpoints.
        double available = ActualWidth > 0 ? ActualWidth : Width;
        // Example: at 900 px, a tool with five fields gets two-column inputs, the full header and
        // the result card beside the inputs. At 700 px the same tool stacks the card below the
        // inputs.
        _twoColumns = available >= 650;
        // Tools with four or more fields show the output card beside the inputs on wide windows; stacked otherwise.
        _sideBySide = Definition.Fields.Length >= 4 && available >= 850;
        // Rows: header (auto), scrolling content (fills the rest), footer (auto).
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition());
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(BuildHeader(available));
        var content = new StackPanel { Margin = new(22, 14, 22, 8) };
        var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };

        // Inputs and output sit side by side when there is room, otherwise the output is stacked below.
        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition());
        // Side by side: an input column plus a result column at 0.72 of its width. Stacked: two
        // auto rows, inputs first and results second.
        if (_sideBySide)
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.72, GridUnitType.Star) });
        else
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (!_sideBySide)
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.Children.Add(main);

        var leftColumn = new StackPanel();
        main.Children.Add(leftColumn);
        // The old input controls are discarded. Their values live in the state dictionaries, and
        // AddChoice and AddNumber read them back.
        _form.Children.Clear();

        leftColumn.Children.Add(ToolVisuals.Section(T("INPUTS|المدخلات")));
        var inputCard = ToolVisuals.Surface(_form);
        inputCard.Padding = new(18, 16, 18, 8);
        inputCard.Margin = new(0, 0, 0, 18);
        leftColumn.Children.Add(inputCard);

        // Choice and number inputs go side by side in two columns when there is room; currency and
        // engineering-units editors use their own layout below.

        if (_twoColumns && Definition.Choices.Length >= 2)
        {
            // Each choice gets its own StackPanel cell, so its label and combo stay together in
            // the two-column grid.
            Panel secondColumnPanel = new UniformGrid { Columns = 2 };
            _form.Children.Add(secondColumnPanel);
            foreach (var choice in Definition.Choices)
            {
                Panel container = new StackPanel { Margin = new(0, 0, 12, 0) };
                secondColumnPanel.Children.Add(container);
                AddChoice(choice.Key, choice.Label, choice.Options, container);
            }
        }
        else
        {
            foreach (var choice in Definition.Choices)
            {
                AddChoice(choice.Key, choice.Label, choice.Options);
            }
        }
        if (_twoColumns && Definition.Fields.Length >= 2)
        {
            Panel secondColumnPanel = new UniformGrid { Columns = 2 };
            _form.Children.Add(secondColumnPanel);
            foreach (var field in Definition.Fields)
            {
                Panel container = new StackPanel { Margin = new(0, 0, 12, 0) };
                secondColumnPanel.Children.Add(container);
                AddNumber(field.Key, field.Label, field.Default, field.Category, field.Unit, container);
            }
        }
        else
        {
            foreach (var field in Definition.Fields)
            {
                AddNumber(field.Key, field.Label, field.Default, field.Category, field.Unit);
            }
        }

        // The money and units editors add their inputs after the definition's own fields.
        if (Definition.Id is "currency" or "words")
            BuildMoney();
        if (Definition.Id == "units")
            BuildUnits();

        _form.Children.Add(new Expander
        {
            Header = T("Formulas & assumptions|المعادلات والافتراضات"),
            Margin = new(0, 6, 0, 8),
            Content = ToolVisuals.Label(T(Definition.Assumptions), 12, ToolVisuals.Muted)
        });
        // Cleared here and refilled by the Recalculate call at the end of Build, so the card
        // always matches the new tree.
        _result.Children.Clear();
        var resultCard = ToolVisuals.Surface(_result);
        resultCard.Background = new LinearGradientBrush(Color.FromRgb(235, 245, 255),
            Color.FromRgb(221, 235, 255), 25);
        resultCard.BorderBrush = new SolidColorBrush(Color.FromRgb(161, 196, 247));
        resultCard.Padding = new(20, 16, 20, 16);
        resultCard.Margin = _sideBySide ? new(16, 0, 0, 0) : new(0);
        resultCard.VerticalAlignment = VerticalAlignment.Top;
        if (_sideBySide)
            Grid.SetColumn(resultCard, 1);
        else
            Grid.SetRow(resultCard, 1);
        main.Children.Add(resultCard);

        Grid.SetRow(scroll, 1);
        body.Children.Add(scroll);
        Panel footerContent = new StackPanel
        {
            Margin = new(22, 4, 22, 16)
        };
        Panel actions = new WrapPanel();
        // _copy is replaced on every Build.
        _copy = ToolVisuals.Button(T("Copy result|نسخ النتيجة"), () =>
        {
            // Nothing is copied until a result has been shown.
            if (_copiedText.Length == 0)
            {
                return;
            }
            try
            {
                // SetText throws a COMException, which is an ExternalException, when another
                // process holds the clipboard; the status then asks the user to retry.
                Clipboard.SetText(_copiedText);
                SetStatus("Copied|تم النسخ");
            }
            catch (ExternalException)
            {
                SetStatus("Clipboard is busy; retry.|الحافظة مشغولة؛ أعد المحاولة.");
            }
        });
        _copy.SetResourceReference(FrameworkElement.StyleProperty, "ToolPrimaryAction");
        _copy.Foreground = Brushes.White;
        actions.Children.Add(_copy);
        var reset = ToolVisuals.Button(T("Reset|إعادة ضبط"), () =>
        {
            // Clearing the dictionaries lets AddNumber and AddChoice seed their defaults again
            // during the rebuild.
            _raw.Clear(); _selected.Clear(); _units.Clear(); _invalidCurrency.Clear();
            _from = _projectCurrency; _to = "USD"; _unitCategory = "Length";
            _fromUnit = "m"; _toUnit = "ft";
            SetStatus("");
            Build();
        });
        reset.SetResourceReference(FrameworkElement.StyleProperty, "ToolAction");
        actions.Children.Add(reset);
        footerContent.Children.Add(actions);
        _status.FontSize = 12;
        footerContent.Children.Add(_status);
        Grid.SetRow(footerContent, 2);
        body.Children.Add(footerContent);
        // The outer border reuses the window brush, so the area inside the rounded corners has the
        // same colour.
        Content = new Border
        {
            Child = body,
            CornerRadius = new(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(147, 182, 225)),
            BorderThickness = new(1),
            Background = Background
        };
        // Cleared before Recalculate so the rate and text handlers run normally again.
        _building = false;
        Recalculate();
    }

    /// <summary>
    /// Builds the gradient header with icon, titles, language pair and window buttons. It also
    /// records _compactHeader, which the SizeChanged handler compares against.
    /// </summary>
    private FrameworkElement BuildHeader(double width)
    {
        var grid = new Grid { Margin = new(20, 14, 16, 16) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Below 750 px the icon and title shrink, and the buttons move to a second row that spans
        // all three columns.
        bool compact = width < 750;
        _compactHeader = compact;
        var icon = PremiumToolArt.Icon(Definition.Id, compact ? 60 : 80);
        icon.Margin = new(0, 0, 14, 0); grid.Children.Add(icon);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = ToolVisuals.Label(T(Definition.Title), compact ? 22 : 26, Brushes.White);
        title.FontWeight = FontWeights.Bold;
        titles.Children.Add(title);
        titles.Children.Add(ToolVisuals.Label(T(Definition.Description), 14,
            new SolidColorBrush(Color.FromRgb(205, 224, 248))));
        Grid.SetColumn(titles, 1); if (compact) Grid.SetColumnSpan(titles, 2);
        grid.Children.Add(titles);
        // Language pair: both labels always visible, current state highlighted (never hidden).
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            FlowDirection = FlowDirection.LeftToRight
        };
        var language = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, symbol) in new[] { (AppLanguage.English, "EN"), (AppLanguage.Arabic, "AR") })
        {
            // A per-iteration copy is captured by the click lambda.
            AppLanguage captured = value;
            bool active = _language == captured;
            Button item = ToolVisuals.Button(symbol, () => SetLanguage(captured));
            item.SetResourceReference(FrameworkElement.StyleProperty, "ToolHeaderAction");
            item.Padding = new(10, 5, 10, 5);
            item.MinWidth = 40;
            item.Margin = new(0);
            item.BorderThickness = new(0);
            item.Foreground = active ? ToolVisuals.Navy : Brushes.White;
            item.Background = active ? Brushes.White : Brushes.Transparent;
            // Screen readers get each language's own name, whatever the current UI language.
            AutomationProperties.SetName(item, value == AppLanguage.Arabic ? "العربية" : "English");
            WindowChrome.SetIsHitTestVisibleInChrome(item, true);
            language.Children.Add(item);
        }
        controls.Children.Add(new Border
        {
            Child = language,
            CornerRadius = new(10),
            BorderBrush = new SolidColorBrush(Color.FromRgb(76, 131, 194)),
            BorderThickness = new(1),
            Padding = new(3),
            Margin = new(8, 0, 12, 0)
        });
        // Pin toggles Topmost through SetPinned, which rebuilds the header; the pin button then
        // shows the Blue background while pinned.
        foreach (var (iconName, tip, click) in new (string, string, Action)[]
        {
            ("pin", "Stay on top|تثبيت في المقدمة", () => SetPinned(!Topmost)),
            ("minimize", "Minimize|تصغير", () => WindowState = WindowState.Minimized),
            ("close", "Close|إغلاق", Close)
        })
        {
            var item = ToolVisuals.Button("", click);
            item.SetResourceReference(FrameworkElement.StyleProperty, "ToolHeaderAction");
            var image = ToolVisuals.Icon(iconName, 16);
            image.Margin = new(0); ((Control)image).Foreground = Brushes.White;
            item.Content = image;
            item.Width = 34;
            item.MinHeight = 34;
            item.Padding = new(8);
            item.Margin = new(1, 0, 1, 0);
            item.Background = iconName == "pin" && Topmost ? ToolVisuals.Blue : Brushes.Transparent;
            item.BorderThickness = new(0);
            item.ToolTip = T(tip); AutomationProperties.SetName(item, T(tip));
            WindowChrome.SetIsHitTestVisibleInChrome(item, true);
            controls.Children.Add(item);
        }
        Grid.SetColumn(controls, compact ? 0 : 2);
        if (compact)
        {
            Grid.SetRow(controls, 1);
            Grid.SetColumnSpan(controls, 3);
            controls.Margin = new(0, 8, 0, 0);
        }
        grid.Children.Add(controls);
        var layeredHeader = new Grid();
        // The blueprint drawing sits behind the header content at 45% opacity.
        layeredHeader.Children.Add(new UtilitiesBlueprint { Opacity = 0.45 });
        layeredHeader.Children.Add(grid);
        return new Border
        {
            Child = layeredHeader,
            CornerRadius = new(13, 13, 0, 0),
            Background = new LinearGradientBrush(Color.FromRgb(17, 54, 96), Color.FromRgb(6, 31, 64), 15)
        };
    }

    /// <summary>
    /// Adds a labelled combo for a choice key, either into target or onto the form. The stored
    /// index is applied before the handler is attached, so building does not trigger Recalculate.
    /// </summary>
    private void AddChoice(string key, string label, string[] options, Panel? target = null)
    {
        Panel parent = target ?? _form;
        parent.Children.Add(ToolVisuals.Label(T(label), 13, ToolVisuals.Muted));
        var combo = new ComboBox
        {
            ItemsSource = options.Select(T).ToArray(),
            SelectedIndex = _selected.GetValueOrDefault(key),
            MinHeight = 40,
            Margin = new(0, 0, 0, 12)
        };
        combo.SelectionChanged += (_, _) =>
        {
            // An index of -1 (no selection) is not stored, so the last valid choice is kept.
            if (combo.SelectedIndex >= 0)
                _selected[key] = combo.SelectedIndex;
            Recalculate();
        };
        parent.Children.Add(combo);
        // Makes sure the key exists even if the user never changes it, so indexer lookups such as
        // those in IsOutputField find it.
        _selected.TryAdd(key, 0);
    }

    /// <summary>
    /// Adds a labelled text box for a numeric key, plus a unit picker when a category is given. The
    /// text is stored raw; Number parses it later.
    /// </summary>
    private void AddNumber(string key, string label, double value, string? category = null,
        string? defaultUnit = null, Panel? target = null)
    {
        Panel parent = target ?? _form;
        // New keys start at "1" for the currency, words and units tools and empty for the rest.
        // Text that already exists is kept across rebuilds.
        _raw.TryAdd(key, Definition.Id is "currency" or "words" or "units" ? "1" : "");
        parent.Children.Add(ToolVisuals.Label(T(label), 13, ToolVisuals.Muted));
        // Stays left-to-right even in Arabic, so numbers and unit symbols keep Latin order.
        var row = new DockPanel { Margin = new(0, 0, 0, 8), FlowDirection = FlowDirection.LeftToRight };
        if (category != null)
        {
            // A field with a category is expected to come with a default unit.
            _units.TryAdd(key, defaultUnit!);
            var units = RenriRio.Core.Tools.EngineeringUnits.All.Where(u => u.Category == category)
                .Select(u => u.Symbol).ToArray();
            // The picker is slightly narrower inside a two-column cell (when target is set) than
            // directly on the form.
            var picker = new ComboBox { ItemsSource = units, SelectedItem = _units[key],
                Width = target == null ? 115 : 100, Margin = new(6, 0, 0, 0), MinHeight = 40, IsTextSearchEnabled = true };
            DockPanel.SetDock(picker, Dock.Right); row.Children.Add(picker);
            picker.SelectionChanged += (_, _) => {
                if (picker.SelectedItem is string unit)
                    _units[key] = unit;
                Recalculate();
            };
        }
        var box = new TextBox { Text = _raw[key], MinHeight = 40,
            Padding = new(12, 7, 12, 7), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(box, T(label));
        // Every keystroke stores the text and recalculates. Text was set before this handler was
        // attached, so building raises nothing.
        box.TextChanged += (_, _) => { _raw[key] = box.Text; Recalculate(); };
        row.Children.Add(box);
        parent.Children.Add(row);
    }

    /// <summary>
    /// Adds the amount and currency pickers for the money tools. The words tool also gets a mode
    /// choice and a single currency; the currency tool gets From and To plus Swap and Refresh
    /// buttons.
    /// </summary>
    private void BuildMoney()
    {
        AddNumber("amount", "Amount|المبلغ", 1);
        if (Definition.Id == "words")
            AddChoice("wordmode", "Mode|الوضع", new[] { "Currency to words|تفقيط العملة", "Number to words|تفقيط الرقم" });
        var row = new UniformGrid { Columns = _twoColumns && Definition.Id == "currency" ? 2 : 1 };
        _form.Children.Add(row);
        var from = new StackPanel { Margin = new(0, 0, _twoColumns && Definition.Id == "currency" ? 10 : 0, 0) };
        row.Children.Add(from);
        AddCurrency("from", Definition.Id == "words" ? "Currency|العملة" : "From|من", _from, from);
        if (Definition.Id != "currency")
            return;
        var to = new StackPanel();
        row.Children.Add(to);
        AddCurrency("to", "To|إلى", _to, to);
        var actions = new WrapPanel { Margin = new(0, 0, 0, 10) };
        // Swapping changes only the stored codes; the rebuild recreates both pickers with their
        // new selections.
        actions.Children.Add(ToolVisuals.Button(T("Swap|تبديل"), () => {
            (_from, _to) = (_to, _from); Build();
        }));
        var refresh = ToolVisuals.Button(T("Refresh / retry|تحديث / إعادة المحاولة"), async () => await RefreshRatesAsync());
        // The enabled state is fixed at build time from _busy.
        refresh.IsEnabled = !_busy;
        actions.Children.Add(refresh);
        _form.Children.Add(actions);
    }

    /// <summary>
    /// Adds an editable, searchable currency combo with a flag beside it. The flag follows the
    /// selection, and manual typing filters the list and marks that side invalid.
    /// </summary>
    private void AddCurrency(string key, string label, string code, Panel target)
    {
        target.Children.Add(ToolVisuals.Label(T(label), 13, ToolVisuals.Muted));
        // A fresh array on each build gives the combo its own default collection view, so a filter
        // from an earlier build does not carry over.
        var combo = new ComboBox
        {
            ItemsSource = _exchange.Currencies.ToArray(),
            DisplayMemberPath = nameof(ToolCurrency.DisplayName),
            IsEditable = true,
            IsTextSearchEnabled = true,
            MinHeight = 44,
            Margin = new(0, 0, 0, 12),
            MaxDropDownHeight = 260,
            FlowDirection = FlowDirection.LeftToRight
        };
        TextSearch.SetTextPath(combo, nameof(ToolCurrency.DisplayName));

        // The flag sits beside the currency box and follows the selected currency.
        var flag = new CurrencyFlagMark
        {
            CurrencyCode = code,
            Width = 26,
            Height = 18,
            Margin = new(0, 0, 10, 12),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // Selecting before the handlers are attached avoids a SelectionChanged event. A code not
        // in the list leaves the box empty and the invalid mark untouched.
        combo.SelectedItem = _exchange.Currencies.FirstOrDefault(c => c.Code == code);
        if (combo.SelectedItem is ToolCurrency)
            _invalidCurrency.Remove(key);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ToolCurrency selected)
            {
                flag.CurrencyCode = selected.Code;
                _invalidCurrency.Remove(key);
                if (key == "from")
                    _from = selected.Code;
                else
                    _to = selected.Code;
                Recalculate();
            }
        };
        // Typing in the editable box raises the inner TextBox's TextChanged event, which bubbles
        // up to the combo.
        combo.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            if (_building)
                return;

            // Picking an item also sets the text to its DisplayName; that case is not a manual
            // edit.
            if (combo.SelectedItem is ToolCurrency selected
                && combo.Text == selected.DisplayName)
            {
                return;
            }
            // Any other text marks this side invalid until a real item is selected.
            _invalidCurrency.Add(key);
            Recalculate();
            var query = combo.Text;
            // Example: typing "eur" keeps only currencies whose ToString text contains "eur",
            // ignoring case.
            CollectionViewSource.GetDefaultView(combo.ItemsSource).Filter = item =>
                item is ToolCurrency c && c.ToString().Contains(
                    query, StringComparison.OrdinalIgnoreCase);
            // Show the filtered list while typing.
            combo.IsDropDownOpen = true;
        }));

        // Currency identifiers remain Latin even in Arabic.
        var row = new DockPanel { FlowDirection = FlowDirection.LeftToRight };
        row.Children.Add(flag);
        row.Children.Add(combo);
        target.Children.Add(row);
    }

    /// <summary>
    /// Adds the unit converter: a category picker, a value, From and To unit pickers and a Swap
    /// button. Both unit lists come from _unitCategory at build time, which is why a category
    /// change rebuilds.
    /// </summary>
    private void BuildUnits()
    {
        _form.Children.Add(ToolVisuals.Label(T("Category|الفئة"), 11, ToolVisuals.Muted));
        // Distinct keeps the order of first appearance.
        var categories = RenriRio.Core.Tools.EngineeringUnits.All.Select(u => u.Category).Distinct().ToArray();
        // Arabic names are matched to categories by position, so they must follow the order of
        // first appearance in EngineeringUnits.All, with one name per category.
        var arCats = new[] { "الطول", "المساحة", "الحجم", "التدفق", "السرعة",
            "الضغط", "درجة الحرارة", "القدرة الفعلية", "القدرة الظاهرية", "الطاقة",
            "التبريد", "الكتلة", "التدفق الكتلي", "الكثافة", "القوة", "العزم" };
        // Each item carries the English category in Tag, and SelectedValuePath points at Tag, so
        // SelectedValue is the English key in either language.
        var combo = new ComboBox
        {
            MinHeight = 32, Margin = new(0, 0, 0, 12),
            SelectedValuePath = nameof(ComboBoxItem.Tag)
        };
        for (int i = 0; i < categories.Length; i++)
            combo.Items.Add(new ComboBoxItem { Tag = categories[i], Content = Ar ? arCats[i] : categories[i] });
        combo.SelectedValue = _unitCategory;
        combo.SelectionChanged += (_, _) => {
            if (combo.SelectedValue is string category && category != _unitCategory)
            {
                _unitCategory = category;
                var selected = RenriRio.Core.Tools.EngineeringUnits.All.Where(u => u.Category == category).ToArray();
                // Example: a category with one unit uses it for both sides (Math.Min(1, 0) = 0).
                // With several units, the first two become From and To.
                _fromUnit = selected[0].Symbol; _toUnit = selected[Math.Min(1, selected.Length - 1)].Symbol;
                Build();
            }
        };
        _form.Children.Add(combo);
        AddNumber("value", "Value|القيمة", 1);
        void AddUnit(string label, string selected, Action<string> assign)
        {
            _form.Children.Add(ToolVisuals.Label(T(label), 11, ToolVisuals.Muted));
            var box = new ComboBox {
                ItemsSource = RenriRio.Core.Tools.EngineeringUnits.All.Where(u => u.Category == _unitCategory).Select(u => u.Symbol).ToArray(),
                SelectedItem = selected, MinHeight = 32, Margin = new(0, 0, 0, 12), IsTextSearchEnabled = true,
                FlowDirection = FlowDirection.LeftToRight
            };
            box.SelectionChanged += (_, _) => { if (box.SelectedItem is string s) assign(s); Recalculate(); };
            _form.Children.Add(box);
        }
        AddUnit("From|من", _fromUnit, s => _fromUnit = s);
        AddUnit("To|إلى", _toUnit, s => _toUnit = s);
        _form.Children.Add(ToolVisuals.Button(T("Swap|تبديل"), () => {
            (_fromUnit, _toUnit) = (_toUnit, _fromUnit); Build();
        }));
    }

    /// <summary>
    /// Parses a stored entry with EngineeringUnits.TryParse. A key that was never added throws
    /// KeyNotFoundException from the indexer, and unparsable text throws ArgumentException with a
    /// user-facing message.
    /// </summary>
    private double Number(string key)
    {
        if (!RenriRio.Core.Tools.EngineeringUnits.TryParse(_raw[key], out double value))
            throw new ArgumentException("Enter a valid number.");
        return value;
    }

    /// <summary>
    /// Appends one row per output to _result, the first row styled as the primary result, and
    /// collects the copyable lines.
    /// </summary>
    private void Show(IEnumerable<ToolOutput> outputs)
    {
        var copied = new List<string>();
        int index = 0;
        foreach (var output in outputs)
        {
            // A non-finite value aborts the loop. Rows already added stay in _result, while
            // _copiedText keeps its previous text because it is only assigned after the loop.
            if (!double.IsFinite(output.Value))
                throw new OverflowException("Result exceeds the supported range.");
            // The copied text uses EngineeringUnits.Format, while the card shows invariant G6, so
            // the two can differ; for example, 1234567.89 is displayed as 1.23457E+06.
            copied.Add(T(output.Label) + ": " +
                RenriRio.Core.Tools.EngineeringUnits.Format(output.Value) + " " + output.Unit);
            bool primary = index++ == 0;
            var line = new Grid { Margin = new(0, primary ? 0 : 4, 0, primary ? 5 : 1) };
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock value = ToolVisuals.Label(
                output.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + output.Unit,
                primary ? 28 : 15,
                ToolVisuals.Blue);
            value.FlowDirection = FlowDirection.LeftToRight;
            value.FontWeight = FontWeights.SemiBold;
            value.Margin = new(10, 0, 0, 0);
            Grid.SetColumn(value, 1); line.Children.Add(value);
            TextBlock label = ToolVisuals.Label(T(output.Label), 12,
                primary ? ToolVisuals.Navy : ToolVisuals.Muted);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new(0);
            line.Children.Add(label);
            // The first output stacks its label over its value across both columns, and so does
            // every output when the card is a narrow side column. Otherwise label and value share
            // one row in two equal columns.
            if (primary || _sideBySide)
            {
                // The primary value dominates the card; secondary results sit beside their
                // labels so they never collide with the primary number.
                line.RowDefinitions.Add(new() { Height = GridLength.Auto });
                line.RowDefinitions.Add(new() { Height = GridLength.Auto });
                Grid.SetColumnSpan(label, 2);
                Grid.SetColumn(value, 0);
                Grid.SetColumnSpan(value, 2);
                Grid.SetRow(value, 1);
                value.Margin = new(0, 4, 0, 6);
            }
            _result.Children.Add(line);
        }
        _copiedText = string.Join(Environment.NewLine, copied);
    }

    /// <summary>
    /// Stores the bilingual text so a later Build can show it in the new language.
    /// </summary>
    private void SetStatus(string bilingualMessage)
    {
        _statusMessage = bilingualMessage;
        _status.Text = T(bilingualMessage);
    }

    /// <summary>
    /// Queues the recalculation onto the window's dispatcher. The closed check is repeated because
    /// the window may close before the queued call runs. The call is skipped during Build, which
    /// recalculates at its end anyway.
    /// </summary>
    private void SharedRatesChanged(object? sender, EventArgs args)
    {
        if (_closed || Dispatcher.HasShutdownStarted)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_closed && !_building)
                Recalculate();
        }));
    }

    /// <summary>
    /// Presets 1 USD to the target currency. AddNumber's TryAdd keeps the "1" set here during the
    /// rebuild.
    /// </summary>
    internal void InitializeReferencePair(string target)
    {
        _from = "USD";
        _to = target;
        _raw["amount"] = "1";
        Build();
    }

    /// <summary>
    /// Reports whether a numeric field is a result for the current mode rather than an input. For
    /// pipe, mode 0 makes velocity the output and mode 1 makes diameter the output; for duct, shape
    /// 0 makes height the output; for labor, mode 0 makes days the output and mode 1 makes
    /// productivity the output. Other tools have none. It reads _selected by indexer, so the
    /// matching choice must already have been built.
    /// </summary>
    private bool IsOutputField(string key)
    {
        switch (Definition.Id)
        {
            case "pipe":
                if (key == "velocity")
                    return _selected["mode"] == 0;
                if (key == "diameter")
                    return _selected["mode"] == 1;
                return false;
            case "duct":
                if (key == "height")
                    return _selected["shape"] == 0;
                return false;
            case "labor":
                if (key == "days")
                    return _selected["mode"] == 0;
                if (key == "productivity")
                    return _selected["mode"] == 1;
                return false;
            default:
                return false;
        }
    }
}
