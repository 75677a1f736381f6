using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// The side drawer for the scope add-ons of one BOQ item: each recommended scope with its evidence
/// and reason, and the engineer decision (include, exclude, by others, covered elsewhere) that is
/// recorded through the view model.
/// </summary>
public sealed class ScopeAddOnDrawer : UserControl
{
    private readonly MainViewModel _vm;
    private readonly Action _close;
    private readonly Action<BoqItem> _openSource;
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(8, 43, 88)) };
    private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), Foreground = new SolidColorBrush(Color.FromRgb(43, 93, 140)) };
    private readonly ListBox _scopes = new() { MinHeight = 140, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _reason = new() { MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _reasonLabel = new();
    private readonly TextBlock _feedback = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24)) };
    private readonly WrapPanel _actions = new();
    private readonly StackPanel _header = new();
    private BoqItem? _item;
    private bool _arabic;

    /// <summary>
    /// close and openSource come from the host; the drawer only invokes them.
    /// </summary>
    public ScopeAddOnDrawer(MainViewModel vm, Action close, Action<BoqItem> openSource)
    {
        _vm = vm;
        _close = close;
        _openSource = openSource;
        // Each selection change rewrites the detail text, including when nothing is selected.
        _scopes.SelectionChanged += (_, _) => ShowDetail();
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(_header);
        body.Children.Add(_subtitle);
        body.Children.Add(_scopes);
        body.Children.Add(_detail);
        body.Children.Add(_reasonLabel);
        body.Children.Add(_reason);
        body.Children.Add(_actions);
        body.Children.Add(_feedback);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
    }

    /// <summary>
    /// Rebuilds the list for item and selects scopeId, falling back to the first scope when the id
    /// is null or absent. It also clears the reason and any earlier feedback.
    /// </summary>
    public void Configure(BoqItem item, bool arabic, string? scopeId)
    {
        _item = item;
        SetLanguage(arabic);
        var scopes = item.ScopeAddOns?.Items ?? [];
        _scopes.ItemsSource = scopes.Select(scope => new ScopeChoice(scope)).ToList();
        // FindIndex returns -1 when no id matches, and Math.Max turns that into 0.
        _scopes.SelectedIndex = Math.Max(0, scopes.ToList().FindIndex(scope => scope.Id == scopeId));
        _feedback.Text = "";
        _reason.Text = "";
        ShowDetail();
    }

    /// <summary>
    /// Can run before Configure, in which case the subtitle stays empty.
    /// </summary>
    public void SetLanguage(bool arabic)
    {
        _arabic = arabic;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The header and actions are cleared first, so repeated calls never duplicate buttons or
        // stack close handlers.
        _header.Children.Clear();
        var top = new DockPanel();
        var close = new Button { Content = "×", FontSize = 18, Width = 32, Height = 32, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        close.Click += (_, _) => _close();
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(_title);
        _header.Children.Add(top);
        _title.Text = L("Scope add-ons", "إضافات النطاق");
        _subtitle.Text = _item is null ? "" : _item.Description;
        _reasonLabel.Text = L("Reason or covering item", "السبب أو البند المغطي");
        _actions.Children.Clear();
        // Only Include uses the primary style and records accepted as true.
        _actions.Children.Add(Decision(L("Include", "تضمين"), ScopeAddOnStatus.Included, true));
        _actions.Children.Add(Decision(L("Exclude", "استبعاد"), ScopeAddOnStatus.Excluded, false));
        _actions.Children.Add(Decision(L("By others", "بواسطة آخرين"), ScopeAddOnStatus.ByOthers, false));
        _actions.Children.Add(Decision(L("Covered elsewhere", "مغطى في بند آخر"), ScopeAddOnStatus.CoveredElsewhere, false));
        var source = Action(L("Open source", "فتح المصدر"), false);
        source.Click += (_, _) => { if (_item is not null) _openSource(_item); };
        _actions.Children.Add(source);
    }

    private void ShowDetail()
    {
        if (_scopes.SelectedItem is not ScopeChoice { Scope: var scope })
        {
            _detail.Text = L("No scope add-ons for this item.", "لا توجد إضافات نطاق لهذا البند.");
            return;
        }
        // N2 gives two decimals in the current culture, so 12.5 with unit m shows as "12.50 m".
        var quantity = scope.RecommendedQuantity is { } value ? $"{value:N2} {scope.Unit}" : L("quantity by engineer", "الكمية يحددها المهندس");
        var evidence = string.Join(Environment.NewLine, scope.Evidence.Select(item => "· " + item));
        _detail.Text = $"{scope.Name} · {scope.SuggestedStatus} · {quantity}{Environment.NewLine}{scope.Reason}" +
            (scope.PricingBlockReason.Length > 0 ? Environment.NewLine + scope.PricingBlockReason : "") +
            (evidence.Length > 0 ? Environment.NewLine + evidence : "") +
            (scope.Decision is { } decision ? Environment.NewLine + L("Decision: ", "القرار: ") + $"{decision.Status} · {decision.Engineer} · {decision.AtUtc.LocalDateTime:g}" : "");
    }

    /// <summary>
    /// Records the decision for the selected scope with the reason text, then reloads the drawer at
    /// that scope so the list shows the new status.
    /// </summary>
    private Button Decision(string text, ScopeAddOnStatus status, bool accepted)
    {
        var button = Action(text, accepted);
        button.Click += async (_, _) =>
        {
            if (_item is null || _scopes.SelectedItem is not ScopeChoice { Scope: var scope }) return;
            // Only ArgumentException and InvalidOperationException are shown in the feedback line;
            // other exceptions are not caught here.
            try
            {
                await _vm.ConfirmScopeDecisionAsync(_item, scope.Id, new ScopeEngineerDecision(
                    status, accepted, null, null, null, _reason.Text, _reason.Text, true, false, Environment.UserName, DateTimeOffset.UtcNow));
                Configure(_item, _arabic, scope.Id);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { _feedback.Text = ex.Message; }
        };
        return button;
    }

    private static Button Action(string text, bool primary)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 6) };
        // The default button look stays when there is no application or no matching style
        // resource.
        if (Application.Current?.TryFindResource(primary ? "PrimaryActionButton" : "SecondaryActionButton") is Style style) button.Style = style;
        return button;
    }

    /// <summary>
    /// Returns the string for the current language.
    /// </summary>
    private string L(string english, string arabic) => _arabic ? arabic : english;

    private sealed record ScopeChoice(ScopeAddOn Scope)
    {
        /// <summary>
        /// The list shows the engineer's decision once one exists, and the suggested status before
        /// that.
        /// </summary>
        public override string ToString() => $"{(Scope.Decision?.Status ?? Scope.SuggestedStatus)} · {Scope.Name}";
    }
}
