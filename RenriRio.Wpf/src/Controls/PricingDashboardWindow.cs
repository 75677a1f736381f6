/*
 * Two WPF user controls built entirely in code. Each shows English or Arabic text and switches to
 * right-to-left layout when Arabic is chosen. The detection review control copies the standards
 * detected in a proposed project profile into a working list. The user can edit an edition or
 * reject a row, and Accept raises an event with a new profile built from that list. The change
 * impact control shows a PricingChangeImpact as counts and lists, and only raises apply or cancel
 * events for its host to act on. Styles come from application resources, so their keys must
 * resolve at construction.
 */
#nullable enable
using System.Globalization;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Review screen for detected standards. Its host subscribes to Accepted and Cancelled, and the
/// control never closes itself.
/// </summary>
internal sealed class PricingDetectionReviewControl : System.Windows.Controls.UserControl
{
    private readonly bool arabic;
    private readonly RenriRio.Core.Analysis.QsProjectProfile proposed;
    /// <summary>
    /// Working list that Edit and Reject change. It is separate from
    /// proposed.PricingBasis.Standards, which this control never writes to.
    /// </summary>
    private readonly List<ProjectStandardSelection> standards;
    private readonly System.Windows.Controls.DataGrid grid;
    /// <summary>
    /// Holds the edition that Edit applies. It is filled from the selected row whenever the
    /// selection changes.
    /// </summary>
    private readonly System.Windows.Controls.TextBox edition;

    public event Action<RenriRio.Core.Analysis.QsProjectProfile>? Accepted;
    public event Action? Cancelled;

    public PricingDetectionReviewControl(RenriRio.Core.Analysis.QsProjectProfile proposed, bool arabic)
    {
        this.arabic = arabic;
        this.proposed = proposed;
        // ToList takes a copy, so rejecting or editing here leaves the proposed profile's own
        // sequence as it was.
        standards = proposed.PricingBasis.Standards.ToList();
        FlowDirection = arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(8) };
        // Three rows: the summary text sized to content, the grid taking the remaining height, and
        // the action bar sized to content.
        root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        Content = root;

        // The counts are read once here, so this text keeps the numbers from construction even
        // after rows are rejected.
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = L($"{proposed.PricingBasis.Documents.Count} documents indexed · {standards.Count} standards detected · coverage remains reviewable",
                    $"تمت فهرسة {proposed.PricingBasis.Documents.Count} مستند · اكتشاف {standards.Count} معيار · التغطية قابلة للمراجعة"),
            Foreground = Brush("#315677"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        });

        // Columns are declared by hand, so DetectionRow.Id is used for matching but never
        // displayed.
        grid = new System.Windows.Controls.DataGrid { Style = Style("FormDataGrid"), AutoGenerateColumns = false };
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = L("DISCIPLINE", "التخصص"), Binding = new System.Windows.Data.Binding(nameof(DetectionRow.Discipline)), Width = 105 });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = L("STANDARD", "المعيار"), Binding = new System.Windows.Data.Binding(nameof(DetectionRow.Standard)), Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = L("EDITION", "الإصدار"), Binding = new System.Windows.Data.Binding(nameof(DetectionRow.Edition)), Width = 90 });
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = L("SOURCE / CONFIDENCE", "المصدر / الثقة"), Binding = new System.Windows.Data.Binding(nameof(DetectionRow.Source)), Width = 210 });
        System.Windows.Controls.Grid.SetRow(grid, 1);
        root.Children.Add(grid);

        var actions = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new());
        actions.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        var left = new System.Windows.Controls.WrapPanel();
        edition = new System.Windows.Controls.TextBox { Style = Style("FormTextBox"), Width = 125 };
        left.Children.Add(edition);
        var edit = Button(L("Manual Override / Edit edition", "تعديل يدوي / تعديل الإصدار"));
        edit.Click += (_, _) => Edit();
        left.Children.Add(edit);
        var reject = Button(L("Reject selected", "رفض المحدد"), danger: true);
        reject.Click += (_, _) => Reject();
        left.Children.Add(reject);
        actions.Children.Add(left);

        var right = new System.Windows.Controls.WrapPanel();
        var cancel = Button(L("Cancel", "إلغاء"));
        cancel.Click += (_, _) => Cancelled?.Invoke();
        right.Children.Add(cancel);
        var accept = Button(L("Accept reviewed results", "اعتماد النتائج المراجعة"), primary: true);
        // Builds a new profile with a fresh copy of the working list, so edits made in this
        // control after Accept do not change the profile already passed to subscribers.
        accept.Click += (_, _) => Accepted?.Invoke(proposed with
        {
            PricingBasis = proposed.PricingBasis with { Standards = standards.ToList() }
        });
        right.Children.Add(accept);
        System.Windows.Controls.Grid.SetColumn(right, 1);
        actions.Children.Add(right);
        System.Windows.Controls.Grid.SetRow(actions, 2);
        root.Children.Add(actions);

        // A cleared selection, for example after the last row is rejected, sets the edition box to
        // an empty string.
        grid.SelectionChanged += (_, _) => edition.Text = (grid.SelectedItem as DetectionRow)?.Edition ?? "";
        // Called after the SelectionChanged handler is attached, so selecting the first row also
        // fills the edition box.
        Refresh();
    }

    private void Refresh()
    {
        // Rebuilds every row from the working list. The grid holds an array snapshot and does not
        // follow changes to the list, so each change must be followed by this call.
        grid.ItemsSource = standards.Select(s =>
        {
            // Ids not found in the registry still show: the discipline becomes "Unknown" and the
            // standard column shows the raw id.
            var standard = MepStandardRegistry.Default.Standards.GetValueOrDefault(s.StandardId);
            return new DetectionRow(
                s.StandardId,
                standard?.Discipline.ToString() ?? "Unknown",
                standard?.CanonicalName ?? s.StandardId,
                s.Edition,
                $"{s.Evidence?.SourceDocument ?? "Project specification"} · {s.Evidence?.Confidence.ToString() ?? "Review"}");
        }).ToArray();
        // Reselects the first row after every rebuild, so the previous selection is not kept.
        if (grid.Items.Count > 0) grid.SelectedIndex = 0;
    }

    private void Reject()
    {
        if (grid.SelectedItem is not DetectionRow selected) return;
        // Removes every entry whose id matches regardless of case. Ids "ABC" and "abc" would both
        // go.
        standards.RemoveAll(s => s.StandardId.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
        Refresh();
    }

    private void Edit()
    {
        if (grid.SelectedItem is not DetectionRow selected) return;
        // FindIndex stops at the first match, so only one entry is changed when ids repeat.
        var index = standards.FindIndex(s => s.StandardId.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            // Swaps in a changed copy. The trimmed text becomes the edition, even when it is
            // empty, and the entry is marked as an engineer override with priority 110.
            standards[index] = standards[index] with
            {
                Edition = edition.Text.Trim(),
                IsEngineerOverride = true,
                Priority = 110
            };
        }
        // Runs even when no entry matched, which still resets the selection to the first row.
        Refresh();
    }

    /// <summary>
    /// Display row for the grid. Id keeps the raw standard id so Edit and Reject can find the entry
    /// again.
    /// </summary>
    private sealed record DetectionRow(string Id, string Discipline, string Standard, string Edition, string Source);

    /// <summary>
    /// Style choice gives primary first, then danger; passing both flags gives the primary style.
    /// </summary>
    private static System.Windows.Controls.Button Button(string text, bool danger = false, bool primary = false) => new()
    {
        Content = text,
        Style = Style(primary ? "PrimaryActionButton" : danger ? "DangerActionButton" : "SecondaryActionButton"),
        Height = 36,
        Padding = new System.Windows.Thickness(12, 0, 12, 0),
        Margin = new System.Windows.Thickness(7, 0, 0, 0)
    };
    /// <summary>
    /// FindResource throws when the key is missing, and this needs Application.Current to be set.
    /// </summary>
    private static System.Windows.Style Style(string key) => (System.Windows.Style)System.Windows.Application.Current.FindResource(key);
    /// <summary>
    /// Parses a hex colour string such as "#315677" into a brush.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string value) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromInvariantString(value)!;
    private string L(string en, string ar) => arabic ? ar : en;
}

/// <summary>
/// Confirmation screen that shows what a pricing change affects. Apply and Cancel only raise
/// events.
/// </summary>
internal sealed class PricingChangeImpactControl : System.Windows.Controls.UserControl
{
    private readonly bool arabic;

    public event Action? ApplyRequested;
    public event Action? CancelRequested;

    public PricingChangeImpactControl(PricingChangeImpact impact, bool arabic)
    {
        this.arabic = arabic;
        FlowDirection = arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
        Content = stack;
        // Four columns with eight metrics gives two rows of four.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        grid.Children.Add(Metric(impact.MechanicalItems.Length, L("Mechanical items", "بنود ميكانيكية")));
        grid.Children.Add(Metric(impact.ElectricalItems.Length, L("Electrical items", "بنود كهربائية")));
        grid.Children.Add(Metric(impact.Packages.Length, L("Packages", "حزم")));
        grid.Children.Add(Metric(impact.Families.Length, L("Families", "عائلات")));
        grid.Children.Add(Metric(impact.Analyses.Length, L("Analyses", "تحليلات")));
        grid.Children.Add(Metric(ComponentCount(impact, "supply"), L("Supply components", "مكونات التوريد")));
        grid.Children.Add(Metric(ComponentCount(impact, "installation"), L("Installation components", "مكونات التركيب")));
        // Matches by substring. A component named "Testing and commissioning" matches both terms
        // but is counted once, because Any stops at the first hit.
        grid.Children.Add(Metric(ComponentCount(impact, "testing", "commission"), L("Testing / commissioning", "الاختبار / التشغيل")));
        stack.Children.Add(grid);

        stack.Children.Add(new System.Windows.Controls.Border
        {
            Background = Brush("#FFF8E8"), BorderBrush = Brush("#EBCF8E"), BorderThickness = new(1), CornerRadius = new(10),
            Padding = new(12), Margin = new(0, 12, 0, 12),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = L("Saved prices and engineer decisions are retained. Affected analyses move to Review; no UI-specific recalculation is performed.",
                         "تظل الأسعار وقرارات المهندس محفوظة. تنتقل التحليلات المتأثرة إلى المراجعة؛ ولا تُجرى إعادة حساب خاصة بالواجهة."),
                TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = Brush("#76500B"), FontSize = 11.5
            }
        });

        var details = new System.Windows.Controls.Grid();
        // Two equal star columns put the package and family lists side by side.
        details.ColumnDefinitions.Add(new()); details.ColumnDefinitions.Add(new());
        details.Children.Add(ListCard(L("Affected packages", "الحزم المتأثرة"), impact.Packages));
        var famCard = ListCard(L("Affected families", "العائلات المتأثرة"), impact.Families);
        System.Windows.Controls.Grid.SetColumn(famCard, 1);
        details.Children.Add(famCard);
        stack.Children.Add(details);

        var actions = new System.Windows.Controls.WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 14, 0, 0)
        };
        var cancel = Button(L("Cancel", "إلغاء"));
        cancel.Click += (_, _) => CancelRequested?.Invoke();
        actions.Children.Add(cancel);
        var apply = Button(L("Apply Changes", "تطبيق التغييرات"), primary: true);
        apply.Click += (_, _) => ApplyRequested?.Invoke();
        actions.Children.Add(apply);
        stack.Children.Add(actions);
    }

    /// <summary>
    /// Counts components whose text contains any of the terms, ignoring case. One name can add to
    /// several metrics: "Supply and installation" counts under both supply and installation.
    /// </summary>
    private static int ComponentCount(PricingChangeImpact impact, params string[] terms)
        => impact.Components.Count(c => terms.Any(t => c.Contains(t, StringComparison.OrdinalIgnoreCase)));

    private static System.Windows.Controls.Border Metric(int value, string label)
    {
        var panel = new System.Windows.Controls.StackPanel();
        // N0 with the invariant culture always groups with commas, so 1234 shows as "1,234" even
        // in Arabic mode.
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = value.ToString("N0", CultureInfo.InvariantCulture), FontSize = 23, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("#08244A") });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontSize = 10.5, Foreground = Brush("#60758C"), TextWrapping = System.Windows.TextWrapping.Wrap });
        return new System.Windows.Controls.Border { Background = Brush("#F5F9FE"), BorderBrush = Brush("#DCE8F3"), BorderThickness = new(1), CornerRadius = new(10), Padding = new(12), Margin = new(4), Child = panel };
    }
    private static System.Windows.Controls.Border ListCard(string title, IEnumerable<string> values)
    {
        // Materialised once so that both Take and Length read the same items.
        var items = values.ToArray();
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Brush("#08244A"), Margin = new(0,0,0,7) });
        // At most ten entries are listed, and nothing shows how many were left out.
        foreach (var item in items.Take(10))
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "• " + item, Foreground = Brush("#526D88"), FontSize = 11, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        // An empty sequence shows a single dash instead of an empty card.
        if (items.Length == 0) panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "—", Foreground = Brush("#8A9AAC") });
        return new System.Windows.Controls.Border { Style = Style("FormSectionSurface"), Child = panel, Margin = new(4) };
    }
    /// <summary>
    /// Differs from the review control's button: there is no danger variant, it is taller with a
    /// minimum width, and it has a wider left margin.
    /// </summary>
    private static System.Windows.Controls.Button Button(string text, bool primary = false) => new()
    { Content = text, Style = Style(primary ? "PrimaryActionButton" : "SecondaryActionButton"), Height = 38, MinWidth = 130, Margin = new(8,0,0,0) };
    private static System.Windows.Style Style(string key) => (System.Windows.Style)System.Windows.Application.Current.FindResource(key);
    private static System.Windows.Media.Brush Brush(string value) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromInvariantString(value)!;
    private string L(string en, string ar)
    {
        return arabic ? ar : en;
    }
}
