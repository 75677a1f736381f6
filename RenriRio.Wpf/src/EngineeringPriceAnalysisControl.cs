/*
 * Builds a WPF panel entirely in code that shows one BOQ item's engineering quantity
 * recommendation and lets the user accept, recalculate, override or revert it and manage priced
 * cost components. Configure attaches the control to an item and view model, subscribes to the
 * item's PropertyChanged and draws the summary. The review section is built only the first time it
 * is shown, and each change of the selected rule rebuilds the per-input editors. Every action goes
 * through ActionButton to MainViewModel, using a transform from EngineeringPriceAnalysisService,
 * and then redraws the summary. ReleaseItem and Configure both unsubscribe from the previous item
 * before letting it go.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.Abstractions;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed class EngineeringPriceAnalysisControl : UserControl
{
    /// <summary>
    /// Static, so one rule list is created per process and shared by every instance; BuildReview
    /// filters it per item.
    /// </summary>
    private static readonly IReadOnlyList<IEngineeringEstimationRule> Rules = EngineeringRuleCatalog.Create();
    private MainViewModel? _viewModel;
    private BoqItem? _item;
    private bool _arabic;
    /// <summary>
    /// Initialised only so the fields are non-null before Configure; Configure and BuildReview
    /// replace each with the control actually placed in the tree.
    /// </summary>
    private TextBlock _quantity = new(), _basis = new(), _confidence = new(), _status = new(), _error = new(), _why = new();
    private Button _use = new();
    private StackPanel _review = new(), _inputPanel = new(), _components = new(), _evidenceHost = new();
    private ComboBox _rule = new();
    private TextBox _reason = new(), _overrideQuantity = new(), _overrideUnit = new();
    private CheckBox _lock = new();

    /// <summary>
    /// Ties one required input key and unit to its editing boxes and source label, and keeps the
    /// input it was loaded from so ReadInput can return it unchanged.
    /// </summary>
    private sealed class InputEditor(string key, string unit, TextBox value, TextBox assumption, TextBlock source,
        EngineeringInput? original)
    {
        public string Key { get; } = key;
        public string Unit { get; } = unit;
        public TextBox Value { get; } = value;
        public TextBox Assumption { get; } = assumption;
        public TextBlock Source { get; } = source;
        /// <summary>
        /// Settable because SetInput swaps in evidence the user has just linked.
        /// </summary>
        public EngineeringInput? Original { get; set; } = original;
    }

    /// <summary>
    /// Rebuilt by BuildInputs on every rule selection, in the order of the rule's RequiredEvidence;
    /// Recalculate reads the editors in this order.
    /// </summary>
    private readonly List<InputEditor> _editors = [];
    /// <summary>
    /// Raised with no data by the "Find project evidence" button; a handler can use Item,
    /// SelectedInputs and EvidenceHost, and call SetInput or ReportEvidenceError.
    /// </summary>
    public event EventHandler? EvidenceRequested;

    /// <summary>
    /// BuildReview replaces this panel and BuildInputs clears it, so read the property each time
    /// rather than keeping the panel.
    /// </summary>
    public StackPanel EvidenceHost => _evidenceHost;

    public void ReportEvidenceError(string message) => _error.Text = message;
    public BoqItem? Item => _item;

    /// <summary>
    /// Empty until the review is built, because the placeholder combo box has no selection.
    /// </summary>
    public IReadOnlyList<EngineeringRequiredInput> SelectedInputs =>
        _rule.SelectedItem is IEngineeringEstimationRule rule ? rule.RequiredEvidence : [];

    /// <summary>
    /// Setting Content to null also clears the built marker that Configure checks, so the next
    /// Configure rebuilds everything even for the same item.
    /// </summary>
    public void ReleaseItem()
    {
        if (_item != null)
            _item.PropertyChanged -= ItemChanged;
        _item = null;
        _viewModel = null;
        Content = null;
        _editors.Clear();
        _rule.ItemsSource = null;
        _evidenceHost.Children.Clear();
        _review.Children.Clear();
    }

    public void Configure(MainViewModel viewModel, BoqItem item, bool arabic)
    {
        // Same item instance, same language and UI already built: only refresh the texts, so the
        // open review and any typed values survive. A language change forces a full rebuild
        // because every label is fixed through L at build time.
        if (ReferenceEquals(_item, item) && _arabic == arabic && Content != null)
        {
            RefreshSummary();
            return;
        }
        if (_item != null)
            _item.PropertyChanged -= ItemChanged;
        _viewModel = viewModel;
        _item = item;
        _arabic = arabic;
        // This checkbox is never displayed; it only carries the stored lock state (true when there
        // is no analysis) for the Use button until BuildReview replaces it with a visible one.
        _lock = new CheckBox { IsChecked = item.EngineeringAnalysis?.IsLocked ?? true };
        item.PropertyChanged += ItemChanged;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var root = new StackPanel();
        root.Children.Add(Label(L("ENGINEERING BASIS · PRICE ANALYSIS", "الأساس الهندسي · تحليل السعر"), 10, true));
        _quantity = Label("", 21, true); _quantity.Margin = new Thickness(0, 7, 0, 3);
        root.Children.Add(_quantity);
        _basis = Label("", 11); root.Children.Add(_basis);
        _confidence = Label("", 10, true); _confidence.Margin = new Thickness(0, 7, 0, 0); root.Children.Add(_confidence);
        _status = Label("", 10); _status.Margin = new Thickness(0, 5, 0, 8); root.Children.Add(_status);
        var row = new WrapPanel();
        // Use reads `_lock.IsChecked != false`, so an indeterminate checkbox counts as locked
        // here, while the override action below treats it as unlocked.
        _use = ActionButton(L("Use", "استخدام"), async () =>
        {
            if (_item is not null) await _viewModel.ApplyEngineeringAnalysisAsync(_item,
                value => EngineeringPriceAnalysisService.Accept(value, Environment.UserName,
                L("Reviewed and accepted in Price Analysis.", "تمت المراجعة والاعتماد في تحليل السعر."),
                _lock.IsChecked != false), "Accept recommendation");
        }, true); row.Children.Add(_use);
        row.Children.Add(ActionButton(L("Review", "مراجعة"), () => { ToggleReview(); return Task.CompletedTask; }));
        _why = Label("", 11); _why.Visibility = Visibility.Collapsed; _why.Margin = new Thickness(0, 10, 0, 6);
        row.Children.Add(ActionButton(L("Why?", "لماذا؟"), () => { _why.Visibility = _why.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; return Task.CompletedTask; }));
        root.Children.Add(row); root.Children.Add(_why);
        // Left empty and collapsed; ShowReview fills it on first use.
        _review = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
        root.Children.Add(_review);
        _error = Label("", 11); _error.Foreground = Brush("#A85A00"); _error.Margin = new Thickness(0, 6, 0, 0); root.Children.Add(_error);
        // Content being non-null is the marker that the early return in Configure relies on.
        Content = new Border { Background = Brush("#F4F8FF"), BorderBrush = Brush("#DDE8F5"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 14), Child = root };
        RefreshSummary();
    }

    public void ShowReview()
    {
        // An empty review panel means it has not been built yet. If no item is set, BuildReview
        // adds nothing, so the panel stays empty.
        if (_review.Children.Count == 0) BuildReview();
        _review.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens and builds the review first so that the editors exist. Evidence whose key does not
    /// belong to the selected rule is ignored.
    /// </summary>
    public void SetInput(EngineeringInput input)
    {
        ShowReview();
        var editor = _editors.FirstOrDefault(editor => editor.Key == input.Key);
        if (editor is null) return;
        // From here on ReadInput returns this linked input as it is, unless the user edits its
        // value or assumption.
        editor.Original = input;
        editor.Value.Text = input.Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        editor.Assumption.Text = input.Assumption;
        editor.Source.Text = $"{input.Evidence.Description} · {input.Evidence.Locator}";
    }

    private void ToggleReview()
    {
        if (_review.Visibility == Visibility.Visible)
        { _review.Visibility = Visibility.Collapsed; return; }
        ShowReview();
    }

    private void BuildReview()
    {
        if (_item is null) return;
        _review.Children.Add(Label(L("Calculation basis", "أساس الحساب"), 11, true));
        _rule = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 5, 0, 8),
            ItemTemplate = EngineeringUiLabels.Template(_arabic, "Name") };
        // The context uses the stored inputs and an empty geometry profile. Only rules whose
        // CanApply accepts it are offered, highest Priority first.
        var context = new EngineeringRuleContext(_item, PricingBasisDetector.Detect(_item),
            _item.EngineeringAnalysis?.Inputs ?? [], EngineeringGeometryProfile.Empty);
        _rule.ItemsSource = Rules.Where(rule => rule.CanApply(context))
            .OrderByDescending(rule => rule.Priority).ToArray();
        if (Application.Current.TryFindResource("EngineeringComboBox") is Style comboStyle)
            _rule.Style = comboStyle;
        _review.Children.Add(_rule);
        _inputPanel = new StackPanel();
        _review.Children.Add(_inputPanel);
        // The handler is attached before the selection is set, so the initial selection already
        // builds the editors.
        _rule.SelectionChanged += (_, _) => BuildInputs();
        // PreferredRuleId wins over the recommendation's RuleId through ??. If the matching rule
        // was filtered out, no selection takes effect and the next line falls back to the first
        // entry, which has the highest priority.
        _rule.SelectedItem = Rules.FirstOrDefault(rule => rule.RuleId ==
            (_item.EngineeringAnalysis?.PreferredRuleId ?? _item.EngineeringAnalysis?.Recommendation?.RuleId));
        if (_rule.SelectedIndex < 0) _rule.SelectedIndex = 0;
        // Created after the initial selection, so that BuildInputs' clearing only affected the
        // previous panel. Later rule changes clear this panel and discard any evidence shown in
        // it.
        _evidenceHost = new StackPanel();
        _review.Children.Add(ActionButton(L("Find project evidence", "البحث عن مستندات المشروع"), () =>
        { EvidenceRequested?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }));
        _review.Children.Add(_evidenceHost);
        // Shared text: ReadInput puts it in front of every changed input's assumption, and the
        // override uses it as its reason.
        _reason = Input(L("Reason / project assumptions", "السبب / افتراضات المشروع")); _reason.MinHeight = 44;
        _reason.TextWrapping = TextWrapping.Wrap;
        _review.Children.Add(Label(L("Reason / project assumptions", "السبب / افتراضات المشروع"), 11, true));
        _review.Children.Add(_reason);
        // Each editor is read before the view model is called. A blank or negative value, or a
        // changed input with no assumption, throws, and the whole recalculation is aborted.
        // ActionButton shows the message.
        _review.Children.Add(ActionButton(L("Recalculate", "إعادة الحساب"), async () =>
        {
            if (_item is null || _rule.SelectedItem is not IEngineeringEstimationRule rule)
                throw new InvalidOperationException(L("Choose a supported calculation basis.", "اختر أساس حساب مدعومًا."));
            var inputs = _editors.Select(ReadInput).ToArray();
            await _viewModel.EvaluateEngineeringAnalysisAsync(_item, inputs, rule.RuleId);
        }, true));
        // Replaces the hidden checkbox from Configure, so Use and the override now read this
        // visible one.
        _lock = new CheckBox { Content = L("Lock accepted quantity", "تثبيت الكمية المعتمدة"),
            IsChecked = _item.EngineeringAnalysis?.IsLocked ?? true, Margin = new Thickness(0, 10, 0, 8) };
        _review.Children.Add(_lock);
        var quantityPanel = new StackPanel();
        _overrideQuantity = Input(L("Final analysis quantity", "كمية التحليل النهائية"));
        // Prefilled with the currently applied quantity and unit, so saving without edits keeps
        // them.
        _overrideQuantity.Text = _item.EngineeringAnalysis?.FinalAppliedValue?
            .ToString(CultureInfo.CurrentCulture) ?? "";
        _overrideUnit = Input(L("Analysis unit", "وحدة التحليل"));
        _overrideUnit.Text = _item.EngineeringAnalysis?.AppliedUnit ?? "";
        quantityPanel.Children.Add(Label(L("Final analysis quantity", "كمية التحليل النهائية"), 11, true));
        quantityPanel.Children.Add(_overrideQuantity);
        quantityPanel.Children.Add(Label(L("Unit", "الوحدة"), 11));
        quantityPanel.Children.Add(_overrideUnit);
        quantityPanel.Children.Add(ActionButton(L("Save quantity override", "حفظ تعديل الكمية"), async () =>
        {
            // Parsed before the call, so invalid text fails before any change is sent.
            var quantity = Number(_overrideQuantity.Text);
            if (_item is not null) await _viewModel.ApplyEngineeringAnalysisAsync(_item, value =>
                EngineeringPriceAnalysisService.Override(value, quantity, _overrideUnit.Text.Trim(),
                    Environment.UserName, _reason.Text.Trim(), _lock.IsChecked == true), "Override quantity");
        }));
        quantityPanel.Children.Add(ActionButton(L("Revert to recommendation", "العودة إلى التوصية"), async () =>
        {
            if (_item is not null) await _viewModel.ApplyEngineeringAnalysisAsync(_item, value =>
                EngineeringPriceAnalysisService.Revert(value, Environment.UserName),
                "Revert to recommendation");
        }));
        _review.Children.Add(new Expander { Header = L("Engineer quantity", "كمية المهندس"),
            Content = quantityPanel, Margin = new Thickness(0, 8, 0, 8) });
        _components = new StackPanel();
        var componentPanel = new StackPanel();
        componentPanel.Children.Add(_components);
        // The form appends its fields below the component list inside the same expander.
        BuildComponentForm(componentPanel);
        _review.Children.Add(new Expander { Header = L("Cost components", "مكونات التكلفة"), Content = componentPanel,
            Margin = new Thickness(0, 6, 0, 0) });
        // _components was just replaced, so it is filled here from the item's stored components.
        RefreshComponents();
    }

    /// <summary>
    /// Clears the editors, the inputs and the evidence panel before rebuilding them for the newly
    /// selected rule. With no rule selected, everything stays empty.
    /// </summary>
    private void BuildInputs()
    {
        _inputPanel.Children.Clear();
        _editors.Clear();
        _evidenceHost.Children.Clear();
        if (_rule.SelectedItem is not IEngineeringEstimationRule rule) return;
        foreach (var required in rule.RequiredEvidence)
        {
            // LastOrDefault: when stored inputs repeat a key, the latest entry prefills the
            // editor. A key with no stored input starts blank with a null Original, so a value and
            // an assumption must be typed in.
            var input = _item?.EngineeringAnalysis?.Inputs.LastOrDefault(input => input.Key == required.Key);
            var value = Input(EngineeringUiLabels.Text(required.Key, _arabic)); value.Text = input?.Value?.ToString(CultureInfo.CurrentCulture) ?? "";
            var assumption = Input(L("Input assumption / reference", "افتراض المدخل / المرجع")); assumption.Text = input?.Assumption ?? "";
            var source = Label(input?.Evidence.Description ?? L("Engineer input; verify against the project.", "مدخل مهندس؛ يُراجع وفق مستندات المشروع."), 10);
            _inputPanel.Children.Add(Label($"{EngineeringUiLabels.Text(required.Key, _arabic)} ({required.Unit})", 11, true));
            _inputPanel.Children.Add(value); _inputPanel.Children.Add(assumption); _inputPanel.Children.Add(source);
            _editors.Add(new InputEditor(required.Key, required.Unit, value, assumption, source, input));
        }
    }

    /// <summary>
    /// Builds one input from an editor. Number runs first, so blank or negative text throws even
    /// for unchanged inputs.
    /// </summary>
    private EngineeringInput ReadInput(InputEditor editor)
    {
        var value = Number(editor.Value.Text);
        // Returned unchanged, keeping its linked evidence, only when the stored value is non-null,
        // equals the parsed value and the stored assumption equals the trimmed text.
        if (editor.Original is { Value: { } current } original && current == value &&
            original.Assumption == editor.Assumption.Text.Trim())
            return original;
        // Example: reason "site survey" and assumption "grid C" give "site survey; grid C". With
        // the reason alone it is "site survey"; if both are empty, the next check throws.
        var assumption = string.Join("; ", new[] { _reason.Text.Trim(), editor.Assumption.Text.Trim() }
            .Where(value => value.Length > 0));
        if (assumption.Length == 0)
            throw new InvalidOperationException(L("Record the project basis for each manually entered input.", "سجّل أساس المشروع للمدخلات اليدوية."));
        // Manual inputs are recorded as engineer-input evidence at 0.75, and the locator joins user
        // name, UTC round-trip time and key so each entry can be told apart.
        return new EngineeringInput(editor.Key, value, editor.Unit, new EngineeringEvidenceReference(
            "Engineer input", "", $"{Environment.UserName}; {DateTimeOffset.UtcNow:O}; {editor.Key}",
            assumption, EngineeringEvidenceLevel.EngineerInput, 0.75, true), assumption);
    }

    /// <summary>
    /// The form controls are locals captured by the add action. They are not cleared after a
    /// successful add, so repeated clicks reuse the entered values.
    /// </summary>
    private void BuildComponentForm(StackPanel panel)
    {
        var name = Input(L("Component name", "اسم المكون"));
        var kind = new ComboBox { ItemsSource = Enum.GetValues<EngineeringCostKind>(), SelectedIndex = 0, MinHeight = 32,
            Margin = new Thickness(0, 4, 0, 6), ItemTemplate = EngineeringUiLabels.Template(_arabic, "") };
        if (Application.Current.TryFindResource("EngineeringComboBox") is Style style) kind.Style = style;
        var useAnalysis = new CheckBox { Content = L("Use applied analysis quantity", "استخدام كمية التحليل المعتمدة"), IsChecked = true,
            Margin = new Thickness(0, 7, 0, 7) };
        var fixedQuantity = Input(L("Independent component quantity", "كمية مستقلة للمكون"));
        var unit = Input(L("Component unit", "وحدة المكون"));
        var rate = Input(L("Rate in project currency", "السعر بعملة المشروع"));
        var source = Input(L("Rate source / quote reference", "مصدر السعر / مرجع العرض"));
        var reason = Input(L("Additional scope / replacement reason", "سبب النطاق الإضافي / الاستبدال"));
        var replace = new CheckBox { Content = L("Replace this category's base rate", "استبدال السعر الأساسي لهذه الفئة"),
            Margin = new Thickness(0, 7, 0, 7) };
        void line(string label, UIElement control) { panel.Children.Add(Label(label, 11)); panel.Children.Add(control); }
        line(L("Name", "الاسم"), name); line(L("Category", "الفئة"), kind); panel.Children.Add(useAnalysis);
        line(L("Independent quantity", "الكمية المستقلة"), fixedQuantity); line(L("Unit", "الوحدة"), unit);
        line(L("Unit rate", "سعر الوحدة"), rate); line(L("Rate source", "مصدر السعر"), source);
        line(L("Reason", "السبب"), reason); panel.Children.Add(replace);
        panel.Children.Add(ActionButton(L("Add priced component", "إضافة مكون مسعّر"), async () =>
        {
            if (_item is null) return;
            // The rate source is required. The independent quantity is parsed only when the
            // analysis quantity is not used, so it may be left blank in that case. The rate is
            // always parsed, so a blank rate throws.
            if (string.IsNullOrWhiteSpace(source.Text))
                throw new InvalidOperationException(L("Enter the rate reference.", "أدخل مرجع السعر."));
            var component = new EngineeringCostComponent
            { Name = name.Text.Trim(), Kind = (EngineeringCostKind)kind.SelectedItem!,
                Participation = EngineeringCostParticipation.IndirectIncluded,
                UsesAnalysisQuantity = useAnalysis.IsChecked == true,
                FixedQuantity = useAnalysis.IsChecked == true ? 0 : Number(fixedQuantity.Text),
                Unit = unit.Text.Trim(), UnitRate = Number(rate.Text), AdditionalScopeReason = reason.Text.Trim(),
                ReplacesBaseRate = replace.IsChecked == true, PriceEvidence = new EngineeringEvidenceReference(
                    source.Text.Trim(), "", "Engineer approved rate", reason.Text.Trim(),
                    EngineeringEvidenceLevel.EngineerInput, 0.75, true),
                Engineer = Environment.UserName, ApprovedAtUtc = DateTimeOffset.UtcNow };
            await _viewModel.ApplyEngineeringAnalysisAsync(_item, item => EngineeringPriceAnalysisService.AddComponent(item, component),
                "Add priced component");
        }, true));
    }

    /// <summary>
    /// Redraws every summary text from the item's stored analysis. ActionButton and ItemChanged
    /// both call it after changes.
    /// </summary>
    private void RefreshSummary()
    {
        if (_item is null) return;
        var analysis = _item.EngineeringAnalysis;
        var result = analysis?.Recommendation;
        // Example: a recommendation of 12.5 in m3 shows "≈ 12.50 m3". With no recommended
        // quantity, a prompt is shown instead.
        _quantity.Text = result?.RecommendedQuantity is { } quantity
            ? $"≈ {quantity:N2} {result.RecommendedUnit}" : L("Engineering input required", "يلزم مدخل هندسي");
        _basis.Text = result?.Formula is { Length: > 0 } formula ? EngineeringUiLabels.Formula(formula, _arabic) : (L("Review the project evidence and calculation basis.", "راجع أدلة المشروع وأساس الحساب."));
        _confidence.Text = result == null ? "" : $"{L("Confidence · ", "الثقة · ")}{
            result.ConfidenceLevel switch { EngineeringConfidenceLevel.High => L("HIGH", "مرتفعة"),
            EngineeringConfidenceLevel.Medium => L("MEDIUM", "متوسطة"), _ => L("LOW · REVIEW", "منخفضة · مراجعة") }}";
        // When a value has been applied, it is shown with its lock state, and a stale
        // recommendation is flagged ahead of a pending recalculation. Otherwise the BOQ quantity
        // and unit are shown.
        _status.Text = analysis?.FinalAppliedValue is { } quantity2 ? $"{L("Applied: ", "المعتمد: ")}{quantity2:N2} {analysis.AppliedUnit}{(analysis.IsLocked ? L(" · Locked", " · مثبت") : "")}{(analysis.RecommendationIsStale ? L(" · Evidence changed", " · تغيرت الأدلة") : analysis.NeedsRecalculation ? L(" · New recommendation", " · توصية جديدة") : "")}" :
            L($"BOQ: {_item.Quantity:N2} {_item.Unit}", $"المقايسة: {_item.Quantity:N2} {_item.Unit}");
        // Use is enabled only when there is a recommended quantity and the recommendation is not
        // marked stale; a missing analysis counts as not stale.
        _use.IsEnabled = result?.RecommendedQuantity != null && analysis?.RecommendationIsStale != true;
        // Without a recommendation the panel explains how to start. Otherwise it joins the
        // comment, formula, input lines, assumptions and missing evidence, dropping empty sections
        // and leaving a blank line between the rest.
        _why.Text = result == null ? L("Choose Review to enter or link project inputs. The BOQ quantity remains the commercial quantity.", "اختر مراجعة لإدخال أو ربط بيانات المشروع. تظل كمية المقايسة هي الكمية التجارية.") : string.Join("\n\n",
            new[] { result.EngineeringComment, EngineeringUiLabels.Formula(result.Formula, _arabic), string.Join("\n", result.Inputs.Select(input => $"{EngineeringUiLabels.Text(input.Key, _arabic)}: {input.Value:0.###} {input.Unit} · {input.Evidence.DocumentPath} · {input.Evidence.Locator}")),
              string.Join("\n", result.Assumptions.Select(value => EngineeringUiLabels.Text(value, _arabic))), string.Join("\n", result.MissingEvidence) }
            .Where(value => value.Length > 0));
        // Before the review is built this fills the initial component panel, which is not shown.
        RefreshComponents();
    }

    private void RefreshComponents()
    {
        _components.Children.Clear();
        // A missing analysis or a null component list is treated as no components.
        foreach (var component in _item?.EngineeringAnalysis?.Components
                     ?? Array.Empty<EngineeringCostComponent>())
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(Label(
                $"{component.Name} · {EngineeringUiLabels.Text(component.Participation.ToString(), _arabic)}", 11,
                true));
            row.Children.Add(Label($"{component.UnitRate:N2} / {component.Unit} · {component.PriceEvidence?.DocumentPath}", 10));
            // Each row's remove action captures that component's Id for the service call.
            row.Children.Add(ActionButton(L("Remove", "إزالة"), async () => { if (_item is not null) await _viewModel.ApplyEngineeringAnalysisAsync(_item, item => EngineeringPriceAnalysisService.RemoveComponent(item, component.Id, Environment.UserName), "Remove component"); }));
            _components.Children.Add(row);
        }
    }

    /// <summary>
    /// An empty or null property name signals that all properties changed, so the summary is
    /// redrawn for that case as well as for Quantity.
    /// </summary>
    private void ItemChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is "" or null or nameof(BoqItem.Quantity)) RefreshSummary();
    }

    /// <summary>
    /// Every action runs through this wrapper. The button is disabled while the action is awaited
    /// so it cannot start twice. Any exception is caught and its message shown in the error label,
    /// and the summary is redrawn whether or not the action succeeded.
    /// </summary>
    private Button ActionButton(string label, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 4, 6, 4), MinHeight = 30,
            Padding = new Thickness(10, 5, 10, 5), FontSize = 11 };
        if (Application.Current.TryFindResource(primary ? "PrimaryActionButton" : "SecondaryActionButton") is Style style)
            button.Style = style;
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            _error.Text = "";
            try { await action(); }
            catch (Exception exception) { _error.Text = exception.Message; }
            finally { button.IsEnabled = true; RefreshSummary(); }
        };
        return button;
    }

    /// <summary>
    /// The label is not drawn next to the box, so it is set as both the tooltip and the automation
    /// name.
    /// </summary>
    private TextBox Input(string label)
    {
        var box = new TextBox { MinHeight = 30, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(0, 4, 0, 6), ToolTip = label, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        return box;
    }

    private static TextBlock Label(string text, double size, bool bold = false) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brush(bold ? "#08244A" : "#5B7290"), TextWrapping = TextWrapping.Wrap };

    private static System.Windows.Media.Brush Brush(string hex) =>
        (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
    /// <summary>
    /// Chooses the string by the language fixed at Configure time.
    /// </summary>
    private string L(string english, string arabic) => _arabic ? arabic : english;

    /// <summary>
    /// Parsed in the current culture with NumberStyles.Number. In en-US, "1,250.5" gives 1250.5,
    /// while "-3" and blank text both throw, so an empty box never becomes zero.
    /// </summary>
    private decimal Number(string text)
    {
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) && value >= 0) return value;
        throw new ArgumentException(L("Enter a non-negative number; blank inputs are not zero.", "أدخل رقمًا غير سالب؛ المدخل الفارغ لا يعني صفرًا."));
    }
}
