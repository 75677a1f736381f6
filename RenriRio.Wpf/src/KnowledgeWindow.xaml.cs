/*
 * Shows what is known about one bill-of-quantities item, using the knowledge item that
 * KnowledgeMatcher picks for it, and lets an engineer replace that match by hand. The constructor
 * runs the match once. Render then rebuilds every text and panel from _item and _match, and it
 * runs again whenever the language changes or a new match is applied. The private helpers build
 * the rows, bullets, tiles and fallback diagram that Render places into the panels. Applying a
 * choice saves the override through a callback before the window swaps in the new item, and the
 * cost-history and diagnostics buttons call back into the caller or the repository.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public partial class KnowledgeWindow : Window
{
    /// <summary>
    /// The BoQ line this window describes; its Unit is used when the matched item has no unit of
    /// its own.
    /// </summary>
    private readonly BoqItem _boqItem;
    private readonly KnowledgeMatcher _matcher;
    private readonly IKnowledgeRepository _repository;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Called with the chosen knowledge item's Id to save a manual override before the window shows
    /// that item.
    /// </summary>
    private readonly Func<string, Task> _saveOverride;
    private readonly Func<Task> _viewCostHistory;
    /// <summary>
    /// Stays true until construction finishes, so that setting LanguageSelector during setup does
    /// not call SetLanguage.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Replaced wholesale by ApplyMatch_Click; Render reads confidence, score, review flag,
    /// candidates and extracted attributes from it.
    /// </summary>
    private KnowledgeMatchResult _match;
    /// <summary>
    /// Null when the matcher found nothing, which makes Render show the unknown-item state and the
    /// choice list.
    /// </summary>
    private KnowledgeItem? _item;

    public KnowledgeWindow(BoqItem boqItem, KnowledgeMatcher matcher, IKnowledgeRepository repository, LocalizationService localization, IReadOnlyList<KnowledgeMatchOverride> overrides, Func<string, Task> saveOverride, Func<Task> viewCostHistory)
    {
        _boqItem = boqItem; _matcher = matcher; _repository = repository; _localization = localization; _saveOverride = saveOverride; _viewCostHistory = viewCostHistory;
        // The match is computed before InitializeComponent, so _match and _item are already set
        // when Render first runs.
        _match = matcher.Match(boqItem, overrides); _item = _match.Item;
        InitializeComponent();
        LanguageSelector.SelectedLanguage = localization.Language;
        _localization.LanguageChanged += Localization_LanguageChanged;
        // Unsubscribing on Closed stops the localization service from holding a reference to this
        // window and calling Render after it has closed.
        Closed += delegate { _localization.LanguageChanged -= Localization_LanguageChanged; };
        _initializing = false;
        Render();
    }

    /// <summary>
    /// Dispatcher.Invoke runs Render on the window's own thread, whichever thread raises
    /// LanguageChanged.
    /// </summary>
    private void Localization_LanguageChanged(object? sender, EventArgs e) => Dispatcher.Invoke(Render);
    private string T(string key) => _localization.T(key);

    /// <summary>
    /// Rebuilds the whole view from _item and _match, so it can be called repeatedly; every panel
    /// is cleared before it is filled again.
    /// </summary>
    private void Render()
    {
        FlowDirection = _localization.FlowDirection;
        // The selector is kept left-to-right even when the window flips to right-to-left for
        // Arabic.
        LanguageSelector.FlowDirection = FlowDirection.LeftToRight;
        LanguageSelector.SelectedLanguage = _localization.Language;
        TitleText.Text = T("MEP Knowledge"); OverviewTitle.Text = T("Overview"); StepsTitle.Text = T("Installation Steps"); DiagramTitle.Text = T("Installation Diagram"); CrewTitle.Text = T("Crew & Productivity"); RiskTitle.Text = T("Risk & Safety"); ChecksTitle.Text = T("Key Checks"); LoadingsTitle.Text = T("Item Loadings"); DetailsTitle.Text = T("Tests & References"); ReviewText.Text = T("Match needs engineer review"); ApplyMatchButton.Content = T("Apply match"); CostHistoryButton.Content = _localization.Language == AppLanguage.Arabic ? "عرض سجل التكلفة" : "View Cost History"; DiagnosticsButton.Content = _localization.Language == AppLanguage.Arabic ? "التغطية" : "Diagnostics";
        var item = _item;
        if (item is null)
        {
            CurrentItemText.Text = T("Unknown item — choose a canonical family below.");
            DescriptionText.Text = T("No verified technical content is available for this family yet.");
            // With no item, only the confidence line and the review banner show; the content
            // panels are emptied and the choice list is filled from the default candidates.
            SystemText.Text = string.Empty; UnitText.Text = string.Empty; ConfidenceText.Text = $"{T("Confidence")}: {_match.Confidence}"; ReviewBanner.Visibility = Visibility.Visible; DiagramImage.Visibility = Visibility.Collapsed; ClearContentPanels(); RefreshChoices(string.Empty);
            return;
        }

        var language = _localization.Language;
        CurrentItemText.Text = DisplayItemName(item, language);
        DescriptionText.Text = item.Description.Get(language);
        SystemText.Text = $"{T("System")}: {LocalizedSystem(item.System, language)} · {LocalizedSource(item.SourceLevel, language)}";
        // Falls back to the BoQ unit when the item's unit is blank; a unit of "m" gets an Arabic
        // form only when the language is Arabic.
        var displayUnit = string.IsNullOrWhiteSpace(item.Unit) ? _boqItem.Unit : item.Unit;
        UnitText.Text = $"{T("Unit")}: {(language == AppLanguage.Arabic && displayUnit == "m" ? "م" : displayUnit)} · {LocalizedVerification(item.VerificationStatus, language)}";
        // Unknown and Low both show as "Limited" instead of their own names, while the raw score
        // is still printed; a score of 0.873 formats with P0 as about 87 %.
        var confidence = _match.Confidence is KnowledgeMatchConfidence.Unknown or KnowledgeMatchConfidence.Low ? (language == AppLanguage.Arabic ? "محدود" : "Limited") : LocalizedConfidence(_match.Confidence, language);
        ConfidenceText.Text = $"{T("Confidence")}: {confidence} · {_match.Score:P0}";
        DiagramCaption.Text = language == AppLanguage.Arabic
            ? "رسم توضيحي مرجعي؛ تُراجع تفاصيل الميل والحوامل طبقاً للمشروع المعتمد."
            : "Reference illustration; validate slope and support details against the approved project.";
        DiagramImage.Visibility = Visibility.Visible;
        // For this one asset id no generic drawing is built, and DiagramImage keeps whatever
        // Source it already has.
        if (item.VisualAssetId != "vis-upvc-drainage-installation") DiagramImage.Source = BuildGenericDiagram(item);
        ReviewBanner.Visibility = _match.RequiresReview ? Visibility.Visible : Visibility.Collapsed;
        // The choice list is refreshed only when the match needs review; otherwise it keeps its
        // earlier contents.
        if (_match.RequiresReview) RefreshChoices(string.Empty);

        FillNumbered(StepsPanel, item.Steps.OrderBy(x => x.Order).Select(x => x.Text.Get(language)), "#087CC1");
        CrewPanel.Children.Clear();
        // The "0.##" format drops trailing zeros and keeps up to two decimals: 3 shows as "3", 2.5
        // as "2.5", 1.256 as "1.26".
        foreach (var c in item.Crew) AddKeyValue(CrewPanel, c.Role.Get(language), c.Quantity.ToString("0.##"));
        // The productivity row and its basis are added only when the productivity text for this
        // language is not empty.
        if (item.Productivity.Get(language).Length > 0) { AddKeyValue(CrewPanel, language == AppLanguage.Arabic ? "الإنتاجية" : "Output", item.Productivity.Get(language), true); CrewPanel.Children.Add(Body(item.ProductivityBasis.Get(language), 11, "#657C8E")); }
        FillBullets(RiskPanel, item.Risks.Select(x => x.Text.Get(language)), "#F28B2C", "•");
        FillBullets(ChecksPanel, item.Checks.OrderBy(x => x.Order).Select(x => x.Text.Get(language)), "#087CC1", "✓");
        LoadingsPanel.Children.Clear();
        foreach (var l in item.Loadings)
        {
            var tile = new Border { Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)), BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 237)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4) };
            var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Only Arabic gets translated applicability labels; English shows the enum name.
            var applicability = language == AppLanguage.Arabic ? LocalizedApplicability(l.Applicability) : l.Applicability.ToString();
            var key = Body(l.Label.Get(language) + " · " + applicability, 12, "#087CC1");
            var value = Body(l.Value.Get(language), 12, "#173F70"); Grid.SetColumn(value, 1);
            grid.Children.Add(key); grid.Children.Add(value); tile.Child = grid; LoadingsPanel.Children.Add(tile);
        }
        DetailsPanel.Children.Clear();
        // An attribute is listed only when EngineeringParameterLabels knows a label for it; a null
        // ExtractedAttributes counts as empty.
        foreach (var attribute in _match.ExtractedAttributes ?? Array.Empty<KnowledgeAttribute>())
        {
            var label = EngineeringParameterLabels.Get(attribute.Name, language);
            if (label is not null) AddKeyValue(DetailsPanel, label, attribute.Value);
        }
        foreach (var check in item.EstimationChecks) DetailsPanel.Children.Add(Body("$  " + check.Get(language), 12, "#087CC1"));
        foreach (var test in item.Tests) DetailsPanel.Children.Add(Body("• " + test.Name.Get(language) + " — " + test.Method.Get(language), 12, "#173F70"));
        foreach (var reference in item.References) DetailsPanel.Children.Add(Body("• " + reference.Title.Get(language) + " — " + reference.Note.Get(language), 12, "#657C8E"));
        // With no steps, AddEmptyState clears every panel, including crew, risks and loadings
        // filled just above, and leaves only the empty message.
        if (item.Steps.Count == 0) AddEmptyState();
    }

    /// <summary>
    /// Adds at most two recognised size or capacity attributes to the item name; for example, a
    /// name "Pipe" with one nominal.dn attribute of 110 becomes "Pipe — &lt;label&gt;: 110".
    /// </summary>
    private string DisplayItemName(KnowledgeItem item, AppLanguage lang)
    {
        var extracted = (_match.ExtractedAttributes ?? Array.Empty<KnowledgeAttribute>())
            .Where(a => a.Name is "capacity.l" or "nominal.dn" or "cooling.kw" or "capacity.m3"
                or "outside-diameter.mm" or "size.mm" or "size.in" or "crosssection.mm2" or "power.kva")
            .Take(2)
            .Select(a => $"{EngineeringParameterLabels.Get(a.Name, lang)}: {a.Value}");
        return string.Join(" — ", new[] { item.Name.Get(lang) }.Concat(extracted));
    }

    /// <summary>
    /// Only "drainage" is translated; any other system string is shown exactly as stored.
    /// </summary>
    private static string LocalizedSystem(string system, AppLanguage lang) => (system, lang) switch
    {
        ("drainage", AppLanguage.Arabic) => "أعمال صحية / صرف",
        ("drainage", _) => "Plumbing / Drainage",
        _ => system
    };

    /// <summary>
    /// English maps only two levels and falls back to the enum name; Arabic maps four levels and
    /// shows one fixed fallback text for every other value.
    /// </summary>
    private static string LocalizedSource(KnowledgeSourceLevel source, AppLanguage lang)
    {
        if (lang == AppLanguage.English) return source switch
        {
            KnowledgeSourceLevel.ProjectApproved => "Project approved",
            KnowledgeSourceLevel.CuratedEngineering => "Curated engineering",
            _ => source.ToString()
        };
        return source switch
        {
            KnowledgeSourceLevel.ProjectApproved => "معتمد بالمشروع",
            KnowledgeSourceLevel.Manufacturer => "المصنع",
            KnowledgeSourceLevel.Specification => "مواصفة",
            KnowledgeSourceLevel.CuratedEngineering => "محتوى هندسي منقح",
            _ => "استدلال هندسي"
        };
    }

    /// <summary>
    /// English uses the enum name; in Arabic any status other than the three listed gets the
    /// needs-review text.
    /// </summary>
    private static string LocalizedVerification(KnowledgeVerificationStatus status, AppLanguage lang)
    {
        if (lang == AppLanguage.English)
            return status.ToString();
        return status switch
        {
            KnowledgeVerificationStatus.Verified => "موثق",
            KnowledgeVerificationStatus.Curated => "منقح",
            KnowledgeVerificationStatus.Provisional => "استرشادي",
            _ => "يحتاج مراجعة"
        };
    }

    private static string LocalizedApplicability(KnowledgeApplicability value) => value switch
    {
        KnowledgeApplicability.Required => "مدرج",
        KnowledgeApplicability.Conditional => "مشروط",
        KnowledgeApplicability.NotApplicable => "غير منطبق",
        _ => "يُراجع"
    };

    /// <summary>
    /// Draws a fallback schematic on a 720×410 canvas: a panel with four rows and cable runs for
    /// electrical items, and a circle with pipe runs and an arrow for any other discipline.
    /// </summary>
    private static ImageSource BuildGenericDiagram(KnowledgeItem item)
    {
        var group = new DrawingGroup();
        var navy = new SolidColorBrush(Color.FromRgb(9, 44, 84));
        var blue = new SolidColorBrush(Color.FromRgb(8, 108, 255));
        var fill = new SolidColorBrush(Color.FromRgb(232, 243, 255));
        var thick = new Pen(blue, 5);
        // The background rectangle is added first, so the shapes after it draw on top; the frame
        // added last sits above everything.
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(247, 250, 253)), null, new RectangleGeometry(new Rect(0, 0, 720, 410))));
        if (item.Discipline == MepDiscipline.Electrical)
        {
            group.Children.Add(new GeometryDrawing(fill, new Pen(navy, 3), new RectangleGeometry(new Rect(270, 75, 180, 240), 12, 12)));
            // Four rows spaced 42 apart start at y 110, giving tops at 110, 152, 194 and 236, all
            // inside the 75–315 panel.
            for (var i = 0; i < 4; i++) group.Children.Add(new GeometryDrawing(Brushes.White, new Pen(blue, 2), new RectangleGeometry(new Rect(300, 110 + i * 42, 120, 25), 4, 4)));
            group.Children.Add(new GeometryDrawing(null, thick, Geometry.Parse("M 120,340 L 120,275 L 270,275 M 450,275 L 600,275 L 600,340")));
        }
        else
        {
            group.Children.Add(new GeometryDrawing(fill, new Pen(navy, 3), new EllipseGeometry(new Point(360, 170), 90, 90)));
            group.Children.Add(new GeometryDrawing(null, thick, Geometry.Parse("M 65,170 L 270,170 M 450,170 L 655,170 M 360,260 L 360,350")));
            group.Children.Add(new GeometryDrawing(blue, null, Geometry.Parse("M 328,128 L 418,170 L 328,212 Z")));
        }
        group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(159, 184, 208)), 1), new RectangleGeometry(new Rect(25, 25, 670, 360), 10, 10)));
        // Freezing makes the drawing read-only, so the image can be rendered without change
        // tracking.
        group.Freeze();
        return new DrawingImage(group);
    }

    private static string LocalizedConfidence(KnowledgeMatchConfidence confidence, AppLanguage lang)
    {
        if (lang == AppLanguage.English)
            return confidence.ToString();
        return confidence switch
        {
            KnowledgeMatchConfidence.Exact => "تامة",
            KnowledgeMatchConfidence.High => "عالية",
            KnowledgeMatchConfidence.Medium => "متوسطة",
            KnowledgeMatchConfidence.Low => "منخفضة",
            KnowledgeMatchConfidence.ManualOverride => "معتمدة يدوياً",
            _ => "غير متاحة"
        };
    }

    private void ClearContentPanels()
    {
        StepsPanel.Children.Clear(); CrewPanel.Children.Clear(); RiskPanel.Children.Clear(); ChecksPanel.Children.Clear(); LoadingsPanel.Children.Clear(); DetailsPanel.Children.Clear();
    }

    /// <summary>
    /// Replaces all content with a single message, so callers must run it after filling the panels,
    /// not before.
    /// </summary>
    private void AddEmptyState()
    {
        ClearContentPanels();
        StepsPanel.Children.Add(Body(T("No verified technical content is available for this family yet."), 12, "#7A8792"));
    }

    /// <summary>
    /// Numbers the values in the order given, starting at 1; a 22×22 border with corner radius 11
    /// makes each number a circle.
    /// </summary>
    private void FillNumbered(Panel panel, IEnumerable<string> values, string color)
    {
        panel.Children.Clear();
        int n = 1;
        foreach (var value in values)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) }); row.ColumnDefinitions.Add(new ColumnDefinition());
            var bullet = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), VerticalAlignment = VerticalAlignment.Top };
            bullet.Child = new TextBlock { Text = (n++).ToString(), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            var text = Body(value, 12, "#173F70"); Grid.SetColumn(text, 1); row.Children.Add(bullet); row.Children.Add(text); panel.Children.Add(row);
        }
    }
    private static void FillBullets(Panel panel, IEnumerable<string> values, string color, string bullet = "•") { panel.Children.Clear(); foreach (var v in values) panel.Children.Add(Body($"{bullet}  {v}", 12, color)); }
    /// <summary>
    /// Line height is the font size plus 7, so size 12 gives 19; ColorConverter throws if the
    /// colour string cannot be parsed.
    /// </summary>
    private static TextBlock Body(string text, double size, string color) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), LineHeight = size + 7, Margin = new Thickness(0, 2, 0, 2) };
    /// <summary>
    /// The key column takes the remaining width and the value column is sized to its content;
    /// accent rows get a tinted background and a different value colour.
    /// </summary>
    private static void AddKeyValue(Panel panel, string key, string value, bool accent = false)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2), Background = accent ? new SolidColorBrush(Color.FromRgb(234,244,255)) : Brushes.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var k = Body(key, 12, "#173F70"); var v = Body(value, 12, accent ? "#087CC1" : "#092C54"); Grid.SetColumn(v, 1); row.Children.Add(k); row.Children.Add(v); panel.Children.Add(row);
    }

    /// <summary>
    /// A blank query with existing candidates lists the match candidates first, then repository
    /// items, keeping the first copy of each Id and capping the list at 12. Any other case searches
    /// the repository for up to 12 results.
    /// </summary>
    private void RefreshChoices(string query)
    {
        var candidates = !string.IsNullOrWhiteSpace(query) || _match.Candidates.Count <= 0
            ? _repository.Search(query, _localization.Language, 12)
            : _match.Candidates.Select(candidate => candidate.Item).Concat(_repository.Items).DistinctBy(item => item.Id).Take(12);
        var choices = candidates.Select(x => new KnowledgeChoice(x, x.Name.Get(_localization.Language))).ToArray();
        KnowledgeSearch.ItemsSource = choices;
        // The first entry is selected only when nothing is selected yet, so a choice the user
        // already made is kept.
        if (choices.Length > 0 && KnowledgeSearch.SelectedItem is null) KnowledgeSearch.SelectedIndex = 0;
    }
    private void KnowledgeSearch_KeyUp(object sender, KeyEventArgs e) => RefreshChoices(KnowledgeSearch.Text);
    /// <summary>
    /// The override is saved before _item and _match change; if the save throws, the window keeps
    /// showing the old match.
    /// </summary>
    private async void ApplyMatch_Click(object sender, RoutedEventArgs e)
    {
        if (KnowledgeSearch.SelectedItem is not KnowledgeChoice choice) return;
        await _saveOverride(choice.Item.Id);
        _item = choice.Item;
        // A manual choice is recorded with a score of 1 (shown as 100 %), ManualOverride
        // confidence and no candidates.
        _match = new KnowledgeMatchResult(choice.Item, 1, KnowledgeMatchConfidence.ManualOverride, "Engineer-approved project override", Array.Empty<KnowledgeMatchCandidate>(), null);
        Render();
    }
    private void LanguageSelector_LanguageSelected(object sender, AppLanguage language) { if (_initializing) return; _localization.SetLanguage(language); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The window closes before the cost-history callback runs.
    /// </summary>
    private async void CostHistory_Click(object sender, RoutedEventArgs e)
    {
        Close();
        await _viewCostHistory();
    }

    private async void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        var lang = _localization.Language;
        // Only a repository implementing IKnowledgeV2Repository gives full coverage; otherwise
        // families and aliases are counted from the loaded lists and every other figure is zero.
        var diag = _repository is IKnowledgeV2Repository v2
            ? await v2.GetCoverageAsync(CancellationToken.None)
            : new KnowledgeCoverageSummary(_repository.Items.Count, _repository.Aliases.Count, 0, 0, 0, 0, 0);
        // N0 groups thousands with no decimals, so 1234 shows as "1,234" in an English culture.
        var message = lang == AppLanguage.Arabic
            ? $"عائلات المعرفة: {diag.Families:N0}\nالأسماء والمرادفات: {diag.Aliases:N0}\nالحقائق المنظمة: {diag.Facts:N0}\nتصحيحات المهندس: {diag.Corrections:N0}\nروابط جاهزة: {diag.ReadyLinks:N0}\nتحتاج مراجعة: {diag.ReviewLinks:N0}\nمحدودة: {diag.LimitedLinks:N0}"
            : $"Knowledge families: {diag.Families:N0}\nAliases: {diag.Aliases:N0}\nStructured facts: {diag.Facts:N0}\nEngineer corrections: {diag.Corrections:N0}\nReady links: {diag.ReadyLinks:N0}\nReview links: {diag.ReviewLinks:N0}\nLimited links: {diag.LimitedLinks:N0}";
        ModernDialogWindow.ShowMessage(this, message, lang == AppLanguage.Arabic ? "تشخيص تغطية المعرفة" : "Knowledge coverage diagnostics", MepDialogTone.Information, lang);
    }

    /// <summary>
    /// Pairs an item with its name in the language active when the list was built; the name does
    /// not update when the language changes later.
    /// </summary>
    private sealed record KnowledgeChoice(KnowledgeItem Item, string DisplayName);
}
