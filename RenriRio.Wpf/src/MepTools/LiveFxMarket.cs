/*
 * Builds a WPF panel that shows indicative exchange rates of USD, SAR and AED against a quote
 * currency, in English or Arabic. Each Render call takes an FxMarketState snapshot and rebuilds
 * the whole body: a header with the status, three rate tiles, a footer with the currency picker
 * and a status note, a daily-history line and an attribution link. The last snapshot is kept so
 * that a repeated state is skipped and a changed history fades the tiles in. A currency picked in
 * the footer goes back to the host through the select callback and is not applied locally. Small
 * nested elements draw the background map, the logo bars, the sparklines and the flags in
 * OnRender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace RenriRio.Wpf.MepTools;

/// <summary>
/// A Border whose content is a Grid layering a decorative MarketGrid under the StackPanel that
/// Render refills.
/// </summary>
public sealed class LiveFxMarket : Border
{
    /// <summary>
    /// Shared palette. Each brush is frozen by the Brush helper, so the static instances can be
    /// reused by every control.
    /// </summary>
    private static readonly Brush Ink = Brush("#EAF5FF");
    private static readonly Brush Muted = Brush("#9CB8D3");
    private static readonly Brush Cyan = Brush("#61D7F7");
    private static readonly Brush Up = Brush("#56E3AE");
    private static readonly Brush Down = Brush("#FF8F9E");
    private static readonly Brush Line = Brush("#27465E");
    /// <summary>
    /// Chooses Arabic text and right-to-left flow through T and Text.
    /// </summary>
    private readonly bool _ar;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Called with the picked currency code, or with null for Auto. The host is expected to produce
    /// a new state and call Render again.
    /// </summary>
    private readonly Func<string, Task> _select;
    /// <summary>
    /// The previous snapshot, used for the equality skip and for detecting history changes.
    /// </summary>
    private RenriRio.Infrastructure.Tools.FxMarketState? _last;
    /// <summary>
    /// Parses a hex colour and freezes the brush. It is also called inside OnRender, so each draw
    /// makes new brushes.
    /// </summary>
    private static Brush Brush(string value) { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!; brush.Freeze(); return brush; }
    private string T(string en, string ar) => _ar ? ar : en;
    public LiveFxMarket(bool ar, Func<string, Task> select)
    {
        _ar = ar; _select = select; CornerRadius = new(14); Padding = new(10, 10, 10, 8); BorderBrush = Brush("#227BA8"); BorderThickness = new(1); Background = new LinearGradientBrush(Color.FromRgb(6,40,66), Color.FromRgb(3,18,33), 75); Effect = new DropShadowEffect { Color = Color.FromRgb(0,104,187), BlurRadius = 12, ShadowDepth = 2, Opacity = .23 }; SnapsToDevicePixels = true; UseLayoutRounding = true;
        // The grid pattern is not hit-test visible, so mouse input reaches the tiles and the
        // picker above it.
        var root = new Grid(); root.Children.Add(new MarketGrid { IsHitTestVisible = false, Opacity = .6 }); root.Children.Add(_body); Child = root; AutomationProperties.SetName(this, T("FX MARKET", "سوق الصرف"));
    }
    /// <summary>
    /// Common text factory. Callers override the flow direction to left-to-right for codes and
    /// numbers so that digits and slashes keep their order in Arabic.
    /// </summary>
    private TextBlock Text(string value, double size = 12, Brush? brush = null) => new() { Text = value, FontSize = size, Foreground = brush ?? Ink, FontFamily = new FontFamily("Segoe UI"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FlowDirection = _ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
    /// <summary>
    /// Rebuilds the entire visual tree from the snapshot. No incremental update is made, so every
    /// handler and timer below belongs to the current render.
    /// </summary>
    public void Render(RenriRio.Infrastructure.Tools.FxMarketState state)
    {
        // An identical snapshot needs no re-render.
        if (object.Equals(state, _last)) return;
        // The fade runs only when both the old and the new snapshot have a history and either the
        // quote currency or the day list differs. On the first render _last is null, so the result
        // is false.
        bool historyChanged = _last?.History != null && state.History != null && (_last.Quote != state.Quote || !_last.History.Days.SequenceEqual(state.History.Days));
        // Clearing the body unloads the previous selector, and its Unloaded handler stops its
        // pending timer.
        _last = state; _body.Children.Clear();
        var head = new DockPanel { LastChildFill = true, Margin = new(3, 0, 3, 9) };
        var selector = new ComboBox { Width = 112, MinHeight = 28, FontSize = 12, MaxDropDownHeight = 280, Background = Brush("#142F49"), Foreground = Ink, BorderBrush = Line, FlowDirection = FlowDirection.LeftToRight, IsTextSearchEnabled = true, ToolTip = T("FX display currency only. Auto uses internet country (VPNs can differ). Project prices are unchanged.", "عملة عرض الصرف فقط. تلقائي حسب بلد الإنترنت وقد يتأثر بـ VPN. لا تتغير أسعار المشروع.") };
        AutomationProperties.SetName(selector, T("FX local currency", "عملة الصرف المحلية"));
        selector.Items.Add(new ComboBoxItem { Content = T("Auto", "تلقائي"), Tag = null, Foreground = ToolVisuals.Navy });
        foreach (var currency in RenriRio.Infrastructure.Tools.FxCountryCurrency.Currencies) selector.Items.Add(new ComboBoxItem { Content = currency, Tag = currency, Foreground = ToolVisuals.Navy });
        // Index 0 is Auto, so each listed currency sits at its list position plus one. For
        // example, if the currency is third in the list, its index is 3. A manual currency missing
        // from the list gives IndexOf -1, which plus one is 0, so Auto is shown.
        selector.SelectedIndex = state.ManualCurrency == null ? 0 : RenriRio.Infrastructure.Tools.FxCountryCurrency.Currencies.ToList().IndexOf(state.ManualCurrency) + 1;
        var selectionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        // Sends the choice only when it differs from the snapshot's current manual currency. The
        // Auto item's null tag is passed as null.
        async Task Commit() { selectionTimer.Stop(); if (selector.SelectedItem is ComboBoxItem item && item.Tag as string != state.ManualCurrency) await _select((item.Tag as string)!); }
        selectionTimer.Tick += async (_, _) => await Commit();
        selector.DropDownClosed += async (_, _) => await Commit();
        // Debounce: each selection change restarts a 220 ms timer, so arrowing through a closed
        // box commits only the value it settles on. While the list is open, DropDownClosed commits
        // instead.
        selector.SelectionChanged += (_, _) => { selectionTimer.Stop(); if (!selector.IsDropDownOpen) selectionTimer.Start(); };
        selector.Unloaded += (_, _) => selectionTimer.Stop();
        // Unknown or missing status values fall to Unavailable, and a refresh overrides any
        // status.
        var status = Text(state.Refreshing ? T("● Refreshing","● جارٍ التحديث") : state.Status switch { "updated" => T("● Updated","● محدّث"), "stale" => T("● Stale / cached","● قديم / محفوظ"), "daily" => T("● Daily reference","● مرجع يومي"), "delayed" => T("● Delayed ≥15 min","● متأخر ١٥ دقيقة على الأقل"), _ => T("● Unavailable","● غير متاح") }, 12, Muted);
        DockPanel.SetDock(status, Dock.Right); head.Children.Add(status);
        var title = new StackPanel { Orientation = Orientation.Horizontal }; title.Children.Add(new MarketBars { Width = 24, Height = 22, Margin = new(0,0,9,0) });
        var name = Text(T("FX MARKET","سوق الصرف"), 17, Ink); name.FontWeight = FontWeights.Bold; name.FlowDirection = _ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight; name.Margin = new(0,0,10,0); title.Children.Add(name); head.Children.Add(title);
        _body.Children.Add(head);
        // Forced left-to-right so the tile order stays USD, SAR, AED in the Arabic layout as well.
        var top = new Grid { FlowDirection = FlowDirection.LeftToRight }; for (int i = 0; i < 3; i++) top.ColumnDefinitions.Add(new());
        int source = 0;
        foreach (var c in new[] { "USD", "SAR", "AED" })
        {
            // When a tile's currency is the quote currency, its rate is shown as 1 with zero
            // change, whatever the quote data holds.
            var q = state.CurrentQuotes.GetValueOrDefault(c); decimal? rate = q?.Rate; bool baseCur = c == state.Quote; if (baseCur) rate = 1;
            var change = baseCur ? 0m : state.Change(c); var percent = baseCur ? 0m : state.Percent(c);
            // A null change is neither above nor below zero, so it gets the muted tone, like zero
            // does.
            Brush tone = change is > 0m ? Up : change is < 0m ? Down : Muted;
            // The tooltip has three cases: identity quotes, missing quotes, or provider details.
            // The details add mixed effective times only when the quote reports mixed
            // observations.
            var content = new Grid { ToolTip = q?.Source == "identity" ? T("Same-currency identity (1:1); no market observation is needed.", "نفس العملة (١:١)؛ لا يلزم سعر من السوق.") : q == null ? T("Current quote unavailable", "السعر الحالي غير متاح") : $"{q.Provider} · {q.QuoteType}\nSource UTC: {q.UpdatedUtc:u}\nRetrieved UTC: {q.RetrievedUtc:u}\nSnapshot: {q.SnapshotId}{(q.MixedObservations ? $"\nMixed source times: {q.BaseEffectiveUtc:u} / {q.QuoteEffectiveUtc:u}" : "")}" };
            // Column 1 is a 58-wide slot for the sparkline. Four auto rows hold the code, the
            // rate, the delta, and the chart when the layout is narrow.
            content.ColumnDefinitions.Add(new()); content.ColumnDefinitions.Add(new() { Width = new(58) }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var codeRow = new DockPanel { Margin = new(0,0,0,3) }; codeRow.Children.Add(new FxFlag(c) { Width = 32, Height = 23, Margin = new(0,0,9,0) });
            var code = Text(c + " / " + (state.Quote ?? "—"), 13); code.FlowDirection = FlowDirection.LeftToRight; code.FontWeight = FontWeights.SemiBold; codeRow.Children.Add(code); Grid.SetColumnSpan(codeRow, 2); content.Children.Add(codeRow);
            // Long formatted rates drop to 19 pt. Rates of 1 or more show two to four decimals,
            // smaller rates five.
            var number = Text(rate is { } value ? RenriRio.Infrastructure.Tools.ToolCurrencyContext.Display(value) : "—", 26); number.FontFamily = new FontFamily("Bahnschrift"); number.FontWeight = FontWeights.SemiBold; number.FlowDirection = FlowDirection.LeftToRight; number.TextWrapping = TextWrapping.NoWrap; if (number.Text.Length > 8) number.FontSize = 19; if (rate is > 0m and < .000001m) number.Text = rate.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
            number.Margin = new(0,0,6,0);
            // After the font size is chosen, rates between 0 and 0.000001 are replaced with six
            // significant digits, so a tiny rate keeps visible digits instead of the display
            // format.
            Grid.SetRow(number, 1); content.Children.Add(number);
            // Builds text such as "▼ -0.0123 (-0.50%)", with the minus sign coming from the number
            // format. Nonzero changes below 0.00001 and percents below 0.005 switch to three
            // significant digits, because "0.#####" and "0.00" would round them to 0.
            string delta = change == null ? T("No comparison yet","لا توجد مقارنة بعد") : $"{(change > 0 ? "▲ +" : change < 0 ? "▼ " : "— ")}{change.Value.ToString(change != 0 && Math.Abs(change.Value) < .00001m ? "G3" : "0.#####", System.Globalization.CultureInfo.InvariantCulture)} ({(percent > 0 ? "+" : "")}{percent?.ToString(percent != 0 && Math.Abs(percent.Value) < .005m ? "G3" : "0.00", System.Globalization.CultureInfo.InvariantCulture)}%)";
            var deltaText = Text(delta, 12, tone); deltaText.ToolTip = T("Daily history comparison, not movement of the current indicative quote.", "مقارنة التاريخ اليومي وليست حركة السعر الاسترشادي الحالي."); deltaText.FlowDirection = FlowDirection.LeftToRight; deltaText.FontWeight = FontWeights.SemiBold; deltaText.Margin = new(0,5,0,0); Grid.SetRow(deltaText, 2); Grid.SetColumnSpan(deltaText, 2); content.Children.Add(deltaText);
            // A sparkline needs at least two history days. If there are fewer or there is no
            // history, a placeholder text takes its place: Identity for the quote currency, a dash
            // otherwise.
            FrameworkElement chart = state.History?.Days.Length >= 2 ? new MarketSparkline(state.History.Days, c, tone) { Height = 32, Margin = new(0,0,1,0) } : Text(baseCur ? T("Identity", "ثابت") : "—", 11, Muted);
            Grid.SetColumn(chart, 1); Grid.SetRow(chart, 1); content.Children.Add(chart);
            // Every tile after the first gets a 6-unit left gap.
            var tile = new Border { Child = content, Background = new LinearGradientBrush(Color.FromRgb(5,35,55), Color.FromRgb(4,23,39), 90), BorderBrush = Brush("#225A75"), BorderThickness = new(1), CornerRadius = new(10), Padding = new(10,9,10,6), Margin = new(source == 0 ? 0 : 6, 0, 0, 0) };
            // The narrow check uses the whole control's width, not the tile's. Below 640, the
            // chart column collapses to 0 and the chart moves to row 3 across both columns at
            // height 18. The number spans both columns, and its size is recomputed with the same
            // over-8-characters rule.
            tile.SizeChanged += (_, _) => { bool narrow = ActualWidth < 640; content.ColumnDefinitions[1].Width = narrow ? new(0) : new(58); Grid.SetRow(chart, narrow ? 3 : 1); Grid.SetColumn(chart, narrow ? 0 : 1); Grid.SetColumnSpan(chart, narrow ? 2 : 1); chart.Height = narrow ? 18 : 32; Grid.SetColumnSpan(number, narrow ? 2 : 1); number.FontSize = number.Text.Length > 8 ? 19 : 26; }; tile.MouseEnter += (_, _) => tile.BorderBrush = Cyan; tile.MouseLeave += (_, _) => tile.BorderBrush = Line;
            // Shown only when the system allows client-area animation. With FillBehavior Stop,
            // opacity goes back to its base value of 1 when the animation ends.
            if (historyChanged && SystemParameters.ClientAreaAnimation) content.BeginAnimation(OpacityProperty, new DoubleAnimation(.45, 1, TimeSpan.FromMilliseconds(200)) { FillBehavior = FillBehavior.Stop });
            // source counts tiles, so it doubles as the column index 0, 1, 2 and marks the first
            // tile for the margin.
            Grid.SetColumn(tile, source++);
            top.Children.Add(tile);
        }
        _body.Children.Add(top);
        // Same mapping as the header status, except that Unavailable also asks the user to choose
        // a currency.
        var status2 = state.Refreshing ? T("Refreshing","جارٍ التحديث") : state.Status switch { "updated" => T("Updated","محدّث"), "stale" => T("Stale / cached","قديم / محفوظ"), "daily" => T("Daily reference","مرجع يومي"), "delayed" => T("Delayed ≥15 min","متأخر ١٥ دقيقة على الأقل"), _ => T("Unavailable · choose a currency", "غير متاح · اختر العملة") };
        var footer = new DockPanel() { Margin = new(3,6,3,0), LastChildFill = true };
        DockPanel.SetDock(selector, Dock.Right); selector.Margin = new(10,0,0,0); footer.Children.Add(selector);
        // The dot turns green only for an updated state that is not refreshing.
        var dot = Text("●", 11, state.Status == "updated" && !state.Refreshing ? Up : Muted); dot.Margin = new(0,0,6,0); footer.Children.Add(dot);
        // Fades from 0.3 to 1 and back, two times, then drops the animation.
        if (state.Refreshing && SystemParameters.ClientAreaAnimation) dot.BeginAnimation(OpacityProperty, new DoubleAnimation(.3,1,TimeSpan.FromMilliseconds(200)) { AutoReverse = true, RepeatBehavior = new(2), FillBehavior = FillBehavior.Stop });
        // Identity quotes have no market time, so they are excluded. DefaultIfEmpty makes an empty
        // set yield default(DateTimeOffset), which the next line treats as "no source time".
        DateTimeOffset oldest = state.CurrentQuotes.Values.Where(q => q.Source != "identity").Select(q => q.UpdatedUtc).DefaultIfEmpty().Min();
        string oldestText = oldest == default ? "" : T(" · Oldest source: ", " · أقدم مصدر: ") + oldest.ToString("yyyy-MM-dd HH:mm 'UTC'");
        // Joins the status, the oldest source time, Auto or Manual, the country, the quote
        // currency and a cached-country flag into one muted line, using dashes for nulls.
        var note = Text(status2 + oldestText + " · " + (state.ManualCurrency == null ? T("Auto","تلقائي") : T("Manual","يدوي")) + " " + (state.Country ?? "—") + " / " + (state.Quote ?? "—") + (state.LocationStale ? T(" (cached country)"," (بلد محفوظ)") : ""), 11, Muted);
        note.ToolTip = T("Indicative rates; not a bank quote. History is daily, separate from current rates.","أسعار استرشادية وليست عرض بنك. التاريخ يومي ومنفصل عن السعر الحالي.");
        footer.Children.Add(note);
        _body.Children.Add(footer);
        // Takes the last day in the history as its latest date. An offline history status is
        // marked as cached.
        string latest = state.History is { } h ? T("Daily history / change: ","التاريخ / التغير اليومي: ") + h.Days[^1].Date.ToString("yyyy-MM-dd") + (state.HistoryStatus=="offline"?T(" · Cached"," · محفوظ"):"") : T("Daily history unavailable","التاريخ اليومي غير متاح");
        var timeline = Text(latest, 10, Muted); _body.Children.Add(timeline);
        var attributionText = new TextBlock { FontSize = 10, Margin = new(3,2,3,0) };
        var attribution = new Hyperlink(new Run("Rates by Exchangerate.dev")) { NavigateUri = new Uri("https://exchangerate.dev"), Foreground = Muted };
        // Opens the address through the shell so the system browser handles it, and marks the
        // event handled.
        attribution.RequestNavigate += (_, e) => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); e.Handled = true; };
        attributionText.Inlines.Add(attribution);
        _body.Children.Add(attributionText);
    }
    /// <summary>
    /// Draws a 32-unit line grid, then a dotted map over the right part of the control: 56% wide,
    /// starting at 32% of the width, at most 75 high. Each sample point on a 3.5 step is scaled
    /// into the 100 by 80 space of the World path and gets a dot when it falls inside it. The dots
    /// stop when either size is zero.
    /// </summary>
    private sealed class MarketGrid : FrameworkElement { protected override void OnRender(DrawingContext dc) { var pen = new Pen(Line, .3); pen.Freeze(); for (double x=0;x<ActualWidth;x+=32)dc.DrawLine(pen,new Point(x,0),new Point(x,ActualHeight)); for (double y=0;y<ActualHeight;y+=32)dc.DrawLine(pen,new Point(0,y),new Point(ActualWidth,y)); double w=ActualWidth*.56, left=ActualWidth*.32, h=Math.Min(ActualHeight,75); var dots=Brush("#22729D"); if(w<=0||h<=0)return; for(double x=0;x<w;x+=3.5)for(double y=0;y<h;y+=3.5) if(World.FillContains(new Point(x/w*100,y/h*80)))dc.DrawEllipse(dots,null,new Point(left+x,y),.7,.7); } private static readonly Geometry World=Geometry.Parse("M8,20 L18,11 31,9 41,18 35,28 29,29 26,40 20,36 15,28 Z M28,43 L39,44 45,53 40,64 37,77 32,68 30,55 Z M40,7 L48,5 47,16 43,21 40,14 Z M51,22 L57,15 65,16 70,11 83,12 96,22 89,34 82,35 78,44 72,38 67,35 61,32 56,29 Z M53,33 L63,31 69,40 65,53 60,63 55,52 50,42 Z M77,49 L84,47 87,52 83,55 Z M82,61 L92,58 98,65 92,72 83,70 Z"); }
    /// <summary>
    /// Three bottom-aligned bars with heights 9, 15 and 21 at x = 0, 8 and 16. The tallest one is
    /// cyan.
    /// </summary>
    private sealed class MarketBars : FrameworkElement { protected override void OnRender(DrawingContext dc) { for(int i=0;i<3;i++) dc.DrawRoundedRectangle(i==2?Cyan:Brush("#03C1C7"),null,new Rect(i*8,ActualHeight-(9+i*6),5,9+i*6),.5,.5); } }
    /// <summary>
    /// The x position follows the calendar distance from the first day, so gaps in dates keep their
    /// spacing, and span is at least 1 to avoid dividing by zero. The y axis is inverted with 2
    /// units of padding. For example, with a minimum of 3.6, a maximum of 3.7 and a value of 3.65
    /// at a height of 32, y = 2 + 0.5 × 28 = 16. A flat series is drawn along the middle, and the
    /// last value gets a dot at the right edge.
    /// </summary>
    private sealed class MarketSparkline(RenriRio.Infrastructure.Tools.FxDay[] days, string source, Brush color) : FrameworkElement { protected override void OnRender(DrawingContext dc) { var values=days.Select(x=>x.Rate(source)).ToArray(); decimal min=values.Min(), range=values.Max()-min; int span=Math.Max(1, days[^1].Date.DayNumber - days[0].Date.DayNumber); var geo=new StreamGeometry(); using(var ctx=geo.Open()){for(int i=0;i<values.Length;i++){var p=new Point((days[i].Date.DayNumber-days[0].Date.DayNumber)*ActualWidth/span, range==0?ActualHeight/2:2+(1-(double)((values[i]-min)/range))*Math.Max(0,ActualHeight-4)); if(i==0)ctx.BeginFigure(p,false,false);else ctx.LineTo(p,true,false);}} geo.Freeze(); dc.DrawGeometry(null,new Pen(color,1.6),geo); var last=values[^1]; var y=range==0?ActualHeight/2:2+(1-(double)((last-min)/range))*Math.Max(0,ActualHeight-4); dc.DrawEllipse(color,null,new Point(ActualWidth,y),2,2); } }
    /// <summary>
    /// Draws a small flag for the given code: USD and AED have their own designs, and every other
    /// code falls to the last branch.
    /// </summary>
    private sealed class FxFlag(string source) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            // Clips all drawing to a rectangle with rounded corners of radius 2. It is matched by
            // the Pop at the end.
            dc.PushClip(new RectangleGeometry(new Rect(0,0,ActualWidth,ActualHeight), 2, 2));
            if (source == "USD")
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0,0,ActualWidth,ActualHeight));
                // Draws the stripes at indexes 0, 2 and so on up to 12, which is 7 stripes, each
                // 1/13 of the height.
                for (int i=0;i<13;i+=2) dc.DrawRectangle(Brush("#CE4056"), null, new Rect(0,i*ActualHeight/13,ActualWidth,ActualHeight/13));
                // The canton covers 45% of the width and 55% of the height.
                dc.DrawRectangle(Brush("#29446D"), null, new Rect(0,0,ActualWidth*.45,ActualHeight*.55));
                // Draws a 4 by 3 grid of dots at fixed 2-unit steps that do not scale with the
                // flag's size.
                for (int y=1;y<=3;y++) for (int x=1;x<=4;x++) dc.DrawEllipse(Brushes.White, null, new Point(x*2,y*2), .45,.45);
            }
            else if (source == "AED")
            {
                dc.DrawRectangle(Brush("#218968"), null, new Rect(0,0,ActualWidth,ActualHeight/3));
                dc.DrawRectangle(Brushes.White, null, new Rect(0,ActualHeight/3,ActualWidth,ActualHeight/3));
                dc.DrawRectangle(Brush("#121B26"), null, new Rect(0,ActualHeight*2/3,ActualWidth,ActualHeight/3));
                // A vertical band over the left 25% of the width, drawn last so that it covers the
                // three horizontal bands.
                dc.DrawRectangle(Brush("#E34B5C"), null, new Rect(0,0,ActualWidth*.25,ActualHeight));
            }
            else
            {
                dc.DrawRectangle(Brush("#087443"), null, new Rect(0,0,ActualWidth,ActualHeight));
                // Right-to-left text in the "ar" culture at 26% of the height, centred within the
                // width minus 4. The width has a floor of 1 so a collapsed element still gives a
                // valid text width.
                var arabic = new FormattedText("لا إله إلا الله", System.Globalization.CultureInfo.GetCultureInfo("ar"), FlowDirection.RightToLeft, new Typeface("Segoe UI"), ActualHeight*.26, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, ActualWidth - 4), TextAlignment = TextAlignment.Center };
                dc.DrawText(arabic, new Point(2,ActualHeight*.13));
                // A thin line under the text at 73% of the height, from 24% to 78% of the width.
                dc.DrawLine(new Pen(Brushes.White, .7), new Point(ActualWidth*.24,ActualHeight*.73), new Point(ActualWidth*.78,ActualHeight*.73));
            }
            dc.Pop();
        }
    }
}
