/*
 * Builds a launcher panel for engineering tools: a heading with a live exchange-rate view, a
 * toolbar with a favorites switch and a search box, and a wrapping area of tool cards grouped by
 * category and filtered by the search text and favorites. RefreshAll rebuilds all of this and then
 * calls RenderFx and RenderCards; RenderCards rebuilds only the cards and hands layout to
 * ResizeCards, which sizes cards and moves the market view to fit the current width. OpenTool
 * opens one floating window per tool id, or reuses one that is already open, and remembers each
 * tool's bounds, language and pin state between closes. Handlers for load, timer ticks, network
 * changes and a manual currency choice refresh the market through one lifetime token. OwnerClosed
 * cancels that token when the host window closes, closes every tool window and disposes the
 * network resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Tools;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using WpfMedia = System.Windows.Media;

namespace RenriRio.Wpf.MepTools;

public sealed partial class MepToolsControl : UserControl
{
    /// <summary>
    /// Open tool windows keyed by tool id. OpenTool reuses an entry, each window's Closed handler
    /// removes its own entry, and OpenToolCount reports how many are open.
    /// </summary>
    private readonly Dictionary<string, FloatingToolWindow> _windows = [];
    /// <summary>
    /// Last usable bounds per tool id, saved on Closing and applied by the next OpenTool for that
    /// id after clamping to the work area.
    /// </summary>
    private readonly Dictionary<string, Rect> _bounds = [];
    /// <summary>
    /// Per-tool language and pin state, saved on Closing so a reopened tool comes back as the user
    /// left it.
    /// </summary>
    private readonly Dictionary<string, AppLanguage> _toolLanguages = [];
    private readonly Dictionary<string, bool> _toolPins = [];
    /// <summary>
    /// Compared ordinally, so ids must match exactly in case; Filtered and the star colour both
    /// read this set.
    /// </summary>
    private HashSet<string> _favorites = new(StringComparer.Ordinal);
    private MainViewModel? _vm;
    private LocalizationService? _localization;
    private readonly StackPanel _content = new();
    private readonly WrapPanel _cards = new();
    /// <summary>
    /// Disposed in OwnerClosed, after the lifetime token has been cancelled.
    /// </summary>
    private readonly HttpClient _fxHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Cancelled once, when the owner window closes; every FX path checks it or passes its token,
    /// so no refresh or render does work after teardown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _fxTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    private Grid? _heading;
    private FrameworkElement? _hero;
    private FrameworkElement? _toolbar;
    private ExchangeRateService? _exchange;
    private FxMarketService? _market;
    private LiveFxMarket? _marketView;
    /// <summary>
    /// _ownerHooked keeps the owner's Closed subscription to one even if Loaded fires again;
    /// _fxStarted makes only the first load force a refresh.
    /// </summary>
    private bool _ownerHooked;
    private bool _fxStarted;
    /// <summary>
    /// _query outlives each rebuild, so RefreshAll can put the previous search text back into the
    /// new box.
    /// </summary>
    private string _query = "", _preferences = "";
    private bool _favoritesOnly;
    private TextBox? _search;

    /// <summary>
    /// False while no localization service is set, so English text is used.
    /// </summary>
    private bool Ar => _localization?.Language == AppLanguage.Arabic;

    internal int OpenToolCount => _windows.Count;

    /// <summary>
    /// The strings passed in this file hold an English and an Arabic part separated by a bar; the
    /// current language flag goes along to pick one.
    /// </summary>
    private string T(string text)
    {
        return ToolCatalog.Text(text, Ar);
    }

    /// <summary>
    /// Does nothing until the view model is set; after that it assumes _localization is set too,
    /// because of the null-forgiving access below.
    /// </summary>
    public void RefreshAll()
    {
        if (_vm == null) return;
        FlowDirection = _localization!.FlowDirection;
        Background = new WpfMedia.LinearGradientBrush(WpfMedia.Colors.White, WpfMedia.Color.FromRgb(240, 247, 255), 45);
        UseLayoutRounding = true;
        // Clearing the old heading, toolbar and cards is why the fields are reassigned below:
        // ResizeMarket must move the new elements, not detached ones.
        _content.Children.Clear();

        _heading = new Grid { Margin = new Thickness(0, 0, 12, 8) };
        _heading.ColumnDefinitions.Add(new ColumnDefinition());
        _heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _heading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _heading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Spans both rows and columns so it sits behind the hero text and the market view.
        var brand = new UtilitiesBlueprint { Opacity = .8 };
        Grid.SetColumnSpan(brand, 2);
        Grid.SetRowSpan(brand, 2);
        _heading.Children.Add(brand);

        var hero = new StackPanel { Margin = new Thickness(6, 6, 6, 6) };
        _hero = hero;
        var heroTag = ToolVisuals.Label(T("ENGINEERING TOOLS|الأدوات الهندسية"), 12, ToolVisuals.Muted);
        heroTag.FontWeight = FontWeights.SemiBold;
        hero.Children.Add(heroTag);
        var heroTitle = ToolVisuals.Label(T("MEP Engineering Utilities|أدوات MEP الهندسية"), Ar ? 34 : 38);
        heroTitle.FontWeight = FontWeights.Bold;
        heroTitle.Margin = new Thickness(0, 2, 0, 8);
        hero.Children.Add(heroTitle);
        hero.Children.Add(ToolVisuals.Label(T("Essential calculators and reference tools for MEP engineers, estimators and project professionals.|حاسبات وأدوات مرجعية أساسية لمهندسي الأعمال الكهروميكانيكية والتسعير وإدارة المشروعات."), 15, ToolVisuals.Muted));
        _heading.Children.Add(hero);

        // Callback for a manual currency pick. It stores the choice and then refreshes. A
        // cancellation is swallowed only when it comes from the lifetime token; any other
        // cancellation still propagates.
        _marketView = new LiveFxMarket(Ar, async currency =>
        {
            if (_market != null && !_lifetime.IsCancellationRequested)
            {
                try
                {
                    await _market.SetManualAsync(currency, _lifetime.Token);
                    await RefreshFxAsync();
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            }
        });
        // Added with no row or column set; ResizeMarket places it once a width is known.
        _heading.Children.Add(_marketView);
        _content.Children.Add(_heading);

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 12, 12) };
        _toolbar = toolbar;
        // The label names the mode a click switches to. Because the label is fixed when the button
        // is created, a click flips the flag and rebuilds the whole content.
        var favButton = ToolVisuals.Button(T(_favoritesOnly ? "All tools|كل الأدوات" : "Favorites|المفضلة"), () =>
        { _favoritesOnly = !_favoritesOnly; RefreshAll(); });
        favButton.SetResourceReference(FrameworkElement.StyleProperty, "ToolAction");
        DockPanel.SetDock(favButton, Dock.Right);
        toolbar.Children.Add(favButton);
        _search = new TextBox
        {
            Text = _query,
            MinHeight = 38,
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 7, 12, 7),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _search.ToolTip = T("Search tools · Ctrl+F|بحث الأدوات · Ctrl+F");
        AutomationProperties.SetName(_search, T("Search tools|بحث الأدوات"));
        var searchHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 240
        };
        searchHost.Children.Add(_search);
        // Overlaid in the same grid cell as the box and not hit-testable, so clicks reach the
        // TextBox. It shows only while the query is empty.
        var placeholder = ToolVisuals.Label(T("Search tools…  Ctrl+F|ابحث عن أداة…  Ctrl+F"), 13, ToolVisuals.Muted);
        placeholder.Margin = new Thickness(14, 0, 14, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        placeholder.IsHitTestVisible = false;
        placeholder.Visibility = _query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        searchHost.Children.Add(placeholder);
        // Each keystroke rebuilds only the cards, not the whole content, so the TextBox is not
        // replaced and keeps focus while the user types.
        _search.TextChanged += (_, _) => { _query = _search.Text; placeholder.Visibility = _query.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RenderCards(); };
        _search.KeyDown += (_, e) =>
        {
            // Enter opens the first match in catalog order and marks the key handled; with no
            // match, the key passes on.
            if (e.Key == Key.Enter)
            {
                var first = Filtered().FirstOrDefault();
                if (first != null) { OpenTool(first.Id); e.Handled = true; }
            }
        };
        toolbar.Children.Add(searchHost);
        _content.Children.Add(toolbar);
        _content.Children.Add(_cards);
        RenderFx();
        RenderCards();
    }

    /// <summary>
    /// A tool matches when it passes the favorites filter and its title, keywords and description,
    /// joined with spaces, contain the trimmed query in any letter case. A blank query matches
    /// every tool, because every string contains the empty string. For example, " pipe " becomes
    /// "pipe" and matches keywords holding "Pipe".
    /// </summary>
    private IEnumerable<ToolDefinition> Filtered()
    {
        return ToolCatalog.All.Where(d => (!_favoritesOnly || _favorites.Contains(d.Id)) &&
            $"{d.Title} {d.Keywords} {d.Description}".Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private void RenderCards()
    {
        _cards.Children.Clear();
        // GroupBy keeps groups in the order they first appear in the filtered catalog.
        foreach (var group in Filtered().GroupBy(d => d.Group))
        {
            // The group key's prefix picks the accent colour (QUICK blue, MEP teal, anything else
            // purple), and the same prefix picks the icon below.
            var accent = group.Key.StartsWith("QUICK") ? ToolVisuals.Blue :
                new WpfMedia.SolidColorBrush(group.Key.StartsWith("MEP") ? WpfMedia.Color.FromRgb(0, 157, 164) :
                    WpfMedia.Color.FromRgb(103, 57, 231));
            var groupHeader = new DockPanel { LastChildFill = true };
            var groupIcon = ToolVisuals.Icon(group.Key.StartsWith("QUICK") ? "margin" : group.Key.StartsWith("MEP") ? "tools" : "rate", 20);
            ((Control)groupIcon).Foreground = WpfMedia.Brushes.White;
            groupIcon.Margin = new Thickness(0);
            groupHeader.Children.Add(new Border
            {
                Background = accent,
                CornerRadius = new CornerRadius(8),
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 12, 0),
                Child = groupIcon
            });
            var groupTitle = ToolVisuals.Label(T(group.Key), Ar ? 17 : 16);
            groupTitle.FontWeight = FontWeights.Bold;
            groupTitle.VerticalAlignment = VerticalAlignment.Center;
            groupTitle.Margin = new Thickness(0, 0, 14, 0);
            groupHeader.Children.Add(groupTitle);
            // Counts only the tools that passed the current filter, not the whole group in the
            // catalog.
            var groupCount = ToolVisuals.Label(group.Count() + T(" TOOLS| أدوات"), 11.0, accent);
            groupCount.VerticalAlignment = VerticalAlignment.Center;
            groupCount.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(groupCount, Dock.Right);
            groupHeader.Children.Add(groupCount);
            // Added last, so the DockPanel stretches it as a faint rule between the title and the
            // count.
            groupHeader.Children.Add(new Border { Height = 1, Background = accent, Opacity = .25, VerticalAlignment = VerticalAlignment.Center });
            // The "group" tag tells ResizeCards to give this header the full row width.
            _cards.Children.Add(new Border
            {
                Child = groupHeader,
                Tag = "group",
                Margin = new Thickness(0, 6, 12, 8)
            });
            foreach (var tool in group)
            {
                var body = new Grid();
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                body.ColumnDefinitions.Add(new ColumnDefinition());
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var previewImage = PremiumToolArt.Icon(tool.Id, 78);
                previewImage.Margin = new Thickness(0, 0, 10, 0);
                body.Children.Add(previewImage);
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var titleText = ToolVisuals.Label(T(tool.Title), Ar ? 15 : 14);
                titleText.FontWeight = FontWeights.SemiBold;
                titleText.Margin = new Thickness(0, 0, 0, 6);
                textStack.Children.Add(titleText);
                var descriptionText = ToolVisuals.Label(T(tool.Description), 12, ToolVisuals.Muted);
                descriptionText.Margin = new Thickness(0);
                textStack.Children.Add(descriptionText);
                Grid.SetColumn(textStack, 1);
                body.Children.Add(textStack);
                var launch = ToolVisuals.Icon("arrow", 13);
                launch.Margin = new Thickness(0);
                // Mirrors the arrow so it points toward the reading direction in Arabic.
                if (Ar) launch.RenderTransform = new WpfMedia.ScaleTransform(-1, 1);
                var launchBadge = new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Child = launch,
                    BorderBrush = new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(208, 226, 252)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(8, 20, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(launchBadge, 2);
                body.Children.Add(launchBadge);

                var cardButton = ToolVisuals.Button("", () => OpenTool(tool.Id));
                cardButton.Style = (Style)FindResource("ToolCard");
                cardButton.Content = body;
                previewImage.RenderTransformOrigin = new Point(.5, .5);
                var iconScale = new WpfMedia.ScaleTransform(1, 1);
                previewImage.RenderTransform = iconScale;
                var arrowMotion = new WpfMedia.TranslateTransform();
                launchBadge.RenderTransform = arrowMotion;
                // Skipped when the system turns client-area animations off. Over 180 ms, the
                // preview grows to 104.5% and the badge moves 3 px toward the reading direction
                // (−3 in Arabic); leaving the card animates both back.
                void animateMicroMotion(bool active)
                {
                    if (!SystemParameters.ClientAreaAnimation) return;
                    var duration = TimeSpan.FromMilliseconds(180);
                    iconScale.BeginAnimation(WpfMedia.ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(active ? 1.045 : 1, duration));
                    iconScale.BeginAnimation(WpfMedia.ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(active ? 1.045 : 1, duration));
                    arrowMotion.BeginAnimation(WpfMedia.TranslateTransform.XProperty,
                        new DoubleAnimation(active ? (Ar ? -3 : 3) : 0, duration));
                }
                cardButton.MouseEnter += (_, _) => animateMicroMotion(true);
                cardButton.MouseLeave += (_, _) => animateMicroMotion(false);
                cardButton.Padding = new Thickness(12, 16, 12, 16);
                cardButton.Margin = new Thickness(0);
                cardButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                AutomationProperties.SetName(cardButton, T(tool.Title));
                var card = new Grid
                {
                    Tag = "card",
                    Margin = new Thickness(0, 0, 12, 10)
                };
                card.Children.Add(cardButton);
                // Shares the card's grid cell, so it floats at the top-right over the launch
                // button.
                var favorite = ToolVisuals.Button("", () => ToggleFavorite(tool.Id));
                favorite.SetResourceReference(FrameworkElement.StyleProperty, "ToolAction");
                var star = ToolVisuals.Icon("star", 12);
                star.Margin = new Thickness(0);
                ((Control)star).Foreground = _favorites.Contains(tool.Id) ? ToolVisuals.Blue : ToolVisuals.Muted;
                favorite.Content = star;
                favorite.Width = 24; favorite.MinHeight = 24; favorite.Padding = new Thickness(4);
                favorite.Margin = new Thickness(0, 4, 4, 0);
                favorite.HorizontalAlignment = HorizontalAlignment.Right;
                favorite.VerticalAlignment = VerticalAlignment.Top;
                favorite.Background = WpfMedia.Brushes.Transparent;
                favorite.BorderThickness = new Thickness(0);
                favorite.ToolTip = T("Toggle favorite|تبديل المفضلة");
                AutomationProperties.SetName(favorite, T("Toggle favorite|تبديل المفضلة") + ": " + T(tool.Title));
                card.Children.Add(favorite);
                // Stores the group's filtered size for ResizeCards to read back as the preferred
                // column count, so a group of 2 lays out as two wider cards instead of sitting in
                // a narrow grid.
                AutomationProperties.SetHelpText(card, group.Count().ToString(CultureInfo.InvariantCulture));
                _cards.Children.Add(card);
            }
        }
        // Only true when no group was produced, so the message replaces an entirely empty area.
        if (_cards.Children.Count == 0)
            _cards.Children.Add(ToolVisuals.Label(T("No matching tools. Try a different keyword.|لا توجد أدوات مطابقة. جرّب كلمة أخرى."), 13));
        // Sizes the new children right away, without waiting for a size change.
        ResizeCards();
    }

    /// <summary>
    /// Width is the cards panel's width minus 1, or the control's width minus 50 before the panel
    /// is measured, and never under 240. The column limit is width/278, clamped to 1–5. With 1000
    /// px the limit is 3: a group of 2 gets floor(1000/2)−12 = 488 px cards, and a group of 7 gets
    /// floor(1000/3)−12 = 321. Height goes back to auto, with at least 112.
    /// </summary>
    private void ResizeCards()
    {
        ResizeMarket();
        var available = Math.Max(240, _cards.ActualWidth > 0 ? _cards.ActualWidth - 1 : ActualWidth - 50);
        var most = Math.Clamp((int)(available / 278), 1, 5);
        foreach (FrameworkElement child in _cards.Children)
        {
            if (Equals(child.Tag, "group")) child.Width = Math.Max(220, available - 12);
            else if (Equals(child.Tag, "card"))
            {
                var preferred = int.TryParse(AutomationProperties.GetHelpText(child), out var n) ? n : most;
                child.Width = Math.Max(228, Math.Floor(available / Math.Min(preferred, most)) - 12);
                child.MinHeight = 112;
                child.Height = double.NaN;
            }
        }
    }

    /// <summary>
    /// This event may be raised off the UI thread, so the forced refresh is posted to the
    /// dispatcher.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (!_lifetime.IsCancellationRequested)
            Dispatcher.BeginInvoke(new Action(async () => await RefreshFxAsync(true)));
    }

    /// <summary>
    /// Cancels first, so pending FX callbacks stop before anything is disposed. Unsubscribing the
    /// static network event stops it from keeping this control alive. Each tool's Closed handler
    /// still re-renders cards as it closes.
    /// </summary>
    private void OwnerClosed(object? sender, EventArgs e)
    {
        _lifetime.Cancel();
        _fxTimer.Stop();
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        CloseAllTools();
        _market?.Dispose();
        _fxHttp.Dispose();
    }

    /// <summary>
    /// RenderFx marshals to the UI thread itself, so this handler can be called from any thread.
    /// </summary>
    private void MarketStateChanged(object? sender, EventArgs e)
    {
        RenderFx();
    }

    private async void FxTimerTick(object? sender, EventArgs e)
    {
        await RefreshFxAsync();
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        RefreshAll();
    }

    private void ToolsKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            _search?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The owner is looked up on load because the control has no window until then; if none exists
    /// yet, a later load tries again.
    /// </summary>
    private async void ControlLoaded(object? sender, RoutedEventArgs e)
    {
        Window? owner = null;
        if (!_ownerHooked && (owner = Window.GetWindow(this)) != null)
        {
            _ownerHooked = true;
            owner.Closed += OwnerClosed;
        }
        var force = !_fxStarted;
        _fxStarted = true;
        await RefreshFxAsync(force);
    }

    private void ControlSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ResizeCards();
    }

    private void CardsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ResizeCards();
    }

    /// <summary>
    /// Does nothing until the view model and market exist, or once teardown has begun. The current
    /// network availability goes to the market with the force flag; only cancellations caused by
    /// teardown are swallowed.
    /// </summary>
    internal async Task RefreshFxAsync(bool force = false)
    {
        if (_vm == null || _market == null || _lifetime.IsCancellationRequested) return;
        try { await _market.RefreshAsync(NetworkInterface.GetIsNetworkAvailable(), force, _lifetime.Token); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// When called off the UI thread, it posts itself to the dispatcher and returns, so the view is
    /// touched only on its own thread.
    /// </summary>
    private void RenderFx()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RenderFx);
            return;
        }
        if (!_lifetime.IsCancellationRequested && _market != null)
            _marketView?.Render(_market.State);
    }

    private void ResizeMarket()
    {
        if (_heading is null || _hero is null || _marketView is null) return;
        // At 1170 px or more, the market sits beside the hero in column 1; below that, it drops to
        // row 1 and spans both columns.
        var wide = ActualWidth >= 1170;
        Grid.SetColumn(_marketView, wide ? 1 : 0);
        Grid.SetRow(_marketView, wide ? 0 : 1);
        Grid.SetColumnSpan(_marketView, wide ? 1 : 2);
        Grid.SetColumnSpan(_hero, wide ? 1 : 2);
        // 46% of the control width, kept within 550–760: at 1400 px that is 644, and at 1170 px
        // the 538.2 result rises to 550.
        var width = Math.Clamp(ActualWidth * .46, 550, 760);
        _marketView.Width = wide ? width : double.NaN;
        _marketView.MaxWidth = wide ? width : 760;
        _marketView.HorizontalAlignment = wide ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        _marketView.Margin = new Thickness(wide ? 18 : 0, 0, 0, wide ? 0 : 6);
    }

    /// <summary>
    /// Checks the commercial feature before anything else. An open window for the id is restored if
    /// minimized, brought forward and returned, so each tool id has at most one window.
    /// </summary>
    public FloatingToolWindow OpenTool(string id)
    {
        _vm?.RequireCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.MepTools);
        if (_windows.TryGetValue(id, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return existing;
        }
        // Throws if the control is not inside a window, because positioning needs the owner and
        // its monitor's work area.
        var owner = Window.GetWindow(this) ?? throw new InvalidOperationException("Tools require the application window.");
        var area = ToolMonitorBounds.WorkArea(owner);
        var language = _toolLanguages.GetValueOrDefault(id, _localization!.Language);
        // Single throws unless exactly one catalog entry has this id. The window gets a delegate,
        // not a flag, so it can ask again later whether the feature is allowed.
        var window = new FloatingToolWindow(ToolCatalog.All.Single(t => t.Id == id), language,
            _vm!.ProjectCurrency, _exchange!,
            () => _vm.AllowsCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.MepTools),
            area);
        window.SetPinned(_toolPins.GetValueOrDefault(id));
        if (_bounds.TryGetValue(id, out var rect))
        {
            // The size is capped to the work area. The Math.Max guards keep each clamp's upper
            // bound from falling below its lower one, which Math.Clamp rejects, when the window is
            // as wide or tall as the area.
            window.Width = Math.Min(rect.Width, area.Width);
            window.Height = Math.Min(rect.Height, area.Height);
            window.Left = Math.Clamp(rect.Left, area.Left, Math.Max(area.Left, area.Right - window.Width));
            window.Top = Math.Clamp(rect.Top, area.Top, Math.Max(area.Top, area.Bottom - window.Height));
        }
        else
        {
            // Default placement is aligned to the owner's right edge with a 32 px gap and 95 px
            // below its top. For example, an owner at Left 100 and width 1200 with a 500 px window
            // gives 100+668 = 768, before clamping.
            window.Left = Math.Clamp(owner.Left + Math.Max(0, owner.ActualWidth - window.Width - 32),
                area.Left, Math.Max(area.Left, area.Right - window.Width));
            window.Top = Math.Clamp(owner.Top + 95, area.Top, Math.Max(area.Top, area.Bottom - window.Height));
        }
        window.Closing += (_, _) =>
        {
            // In the normal state the live position and size are used; when maximized or
            // minimized, RestoreBounds holds the normal-state rectangle instead.
            var snapshot = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            // Bounds are kept only if they are non-empty, finite and not below the window's
            // minimum size, so a bad snapshot cannot shrink the next window.
            if (!snapshot.IsEmpty && double.IsFinite(snapshot.Width) && double.IsFinite(snapshot.Height) &&
                snapshot.Width >= window.MinWidth && snapshot.Height >= window.MinHeight)
                _bounds[id] = snapshot;
            _toolLanguages[id] = window.LanguagePreference;
            _toolPins[id] = window.IsPinned;
        };
        // Removes the entry so the next OpenTool builds a new window, then re-renders the cards.
        window.Closed += (_, _) => { _windows.Remove(id); RenderCards(); };
        // Registered before Show, so a second OpenTool for the same id finds this window.
        _windows[id] = window;
        window.Show();
        RenderCards();
        return window;
    }

    internal void CloseAllTools()
    {
        // Copied to an array first, because each Close raises Closed, which removes from _windows
        // during the loop.
        foreach (var window in _windows.Values.ToArray()) window.Close();
    }
}
