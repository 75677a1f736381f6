/*
 * A WPF panel for editing a project's list of standard selections, held as a private working list
 * built from the values passed in. Most actions replace or add entries in that list and then call
 * Refresh, which rebuilds the grid rows from it through the discipline filter. Selecting a row
 * fills the inspector on the right. The caller's data changes only when Save raises Saved with a
 * copy of the list. Cancel and Auto Detect only raise events for the host to handle.
 */
using RenriRio.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Wpf.Controls;

internal sealed class CodesAndStandardsControl : UserControl
{
    private readonly bool arabic;
    private readonly string country;
    private readonly string packVersion;
    /// <summary>
    /// Working list edited by every action. Entries are records replaced through with-expressions,
    /// and they are matched to grid rows by StandardId, ignoring case.
    /// </summary>
    private readonly List<ProjectStandardSelection> selected;
    private readonly DataGrid grid;
    private readonly ListBox disciplines;
    private readonly ComboBox catalog;
    private readonly TextBlock details;
    private readonly TextBox edition;

    public event Action<List<ProjectStandardSelection>>? Saved;
    public event Action? Cancelled;
    public event Action? AutoDetectRequested;

    /// <summary>
    /// Builds three columns (discipline list 170 wide, grid taking the rest, inspector 285 wide)
    /// plus a bottom action row spanning all three, then calls Refresh to fill the grid.
    /// </summary>
    public CodesAndStandardsControl(IEnumerable<ProjectStandardSelection> values, string country, string packVersion, bool arabic)
    {
        this.arabic = arabic;
        this.country = country;
        this.packVersion = packVersion;
        // ToList makes a new list, so adding or removing entries here does not change the caller's
        // collection.
        selected = values.ToList();
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid { Margin = new Thickness(8) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;

        disciplines = new ListBox
        {
            ItemsSource = new[]
            {
                L("All disciplines", "كل التخصصات"),
                L("Mechanical", "ميكانيكا"),
                L("Electrical", "كهرباء")
            },
            SelectedIndex = 0,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 12, 0)
        };
        // Subscribed after SelectedIndex is set in the initializer, so Refresh cannot run before
        // the grid field is assigned.
        disciplines.SelectionChanged += (_, _) => Refresh();
        root.Children.Add(Card(disciplines));

        grid = new DataGrid
        {
            Style = Style("FormDataGrid"),
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Thickness(0, 0, 12, 0),
            AutoGenerateColumns = false
        };
        grid.Columns.Add(new DataGridTextColumn { Header = L("STANDARD", "المعيار"), Binding = new Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = L("EDITION", "الإصدار"), Binding = new Binding("Edition"), Width = 82 });
        grid.Columns.Add(new DataGridTextColumn { Header = L("SOURCE", "المصدر"), Binding = new Binding("Source"), Width = 115 });
        // PropertyChanged pushes each checkbox click into the row at once. NotifyOnSourceUpdated
        // makes that write raise the grid's SourceUpdated event, which SetActive uses to copy the
        // value into the working list.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = L("ON", "نشط"), Binding = new Binding("Active") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, NotifyOnSourceUpdated = true }, Width = 48 });
        grid.SourceUpdated += (_, e) => SetActive(e);
        grid.SelectionChanged += (_, _) => ShowDetails();
        Grid.SetColumn(grid, 1);
        root.Children.Add(grid);

        var inspector = new StackPanel();
        details = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#335777"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 12) };
        inspector.Children.Add(details);
        inspector.Children.Add(Label(L("Edition", "الإصدار")));
        edition = new TextBox { Style = Style("FormTextBox") };
        inspector.Children.Add(edition);
        var applyEdition = Button(L("Apply edition", "تطبيق الإصدار"));
        applyEdition.Click += (_, _) => ApplyEdition();
        inspector.Children.Add(applyEdition);
        var toggle = Button(L("Enable / Disable", "تفعيل / تعطيل"));
        toggle.Click += (_, _) => Toggle();
        inspector.Children.Add(toggle);
        var primary = Button(L("Set Primary", "تعيين كأساسي"));
        primary.Click += (_, _) => SetPrimary();
        inspector.Children.Add(primary);
        var delete = Button(L("Delete selection", "حذف الاختيار"), true);
        delete.Click += (_, _) => Delete();
        inspector.Children.Add(delete);
        Grid.SetColumn(inspector, 2);
        root.Children.Add(Card(inspector));

        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new WrapPanel();
        catalog = new ComboBox
        {
            Width = 260,
            Style = Style("FormComboBox"),
            DisplayMemberPath = "CanonicalName",
            ItemsSource = MepStandardRegistry.Default.Standards.Values.OrderBy(s => s.CanonicalName).ToArray()
        };
        left.Children.Add(catalog);
        var add = Button(L("Add Standard", "إضافة معيار"));
        add.Click += (_, _) => Add();
        left.Children.Add(add);
        var restore = Button(L("Restore Country Pack", "استعادة حزمة الدولة"));
        restore.Click += (_, _) => RestorePack();
        left.Children.Add(restore);
        var generalRule = Button(L("Use General MEP Rules", "استخدام قواعد MEP العامة"));
        generalRule.Click += (_, _) =>
        {
            // Empties the working list, so Save afterwards reports no selected standards.
            selected.Clear();
            Refresh();
        };
        left.Children.Add(generalRule);
        var autoDetect = Button(L("Auto Detect", "اكتشاف تلقائي"));
        autoDetect.Click += (_, _) => AutoDetectRequested?.Invoke();
        left.Children.Add(autoDetect);
        actions.Children.Add(left);

        var right = new WrapPanel();
        var cancel = Button(L("Cancel", "إلغاء"));
        cancel.Click += (_, _) => Cancelled?.Invoke();
        right.Children.Add(cancel);
        var save = Button(L("Save standards", "حفظ المعايير"), false, true);
        // Sends a copy, so edits made in the control after saving do not change the list the
        // handler received.
        save.Click += (_, _) => Saved?.Invoke(selected.ToList());
        right.Children.Add(save);
        Grid.SetColumn(right, 1);
        actions.Children.Add(right);
        Grid.SetRow(actions, 1);
        Grid.SetColumnSpan(actions, 3);
        root.Children.Add(actions);

        Refresh();
    }

    private void Refresh()
    {
        // Filter index 0 shows all rows, 1 Mechanical and 2 Electrical, following the order of the
        // discipline list items. Rows sort by descending Priority, then by Name. For example,
        // priorities 120, 40 and 10 appear in that order.
        var filter = disciplines.SelectedIndex;
        // Rows are rebuilt from the selection list on every refresh, so the grid never holds state
        // of its own; edits in the ON column are copied back to the selection list as they are made.
        grid.ItemsSource = selected
            .Select(Row)
            .Where(r => filter == 0
                || (filter == 1 && r.Discipline == MepDiscipline.Mechanical)
                || (filter == 2 && r.Discipline == MepDiscipline.Electrical))
            .OrderByDescending(r => r.Priority)
            .ThenBy(r => r.Name)
            .ToArray();
        // With rows present, selecting the first one lets SelectionChanged fill the inspector.
        // With none, ShowDetails is called directly to show the prompt and clear the edition box.
        if (grid.Items.Count > 0) grid.SelectedIndex = 0;
        else ShowDetails();
    }

    private StandardRow Row(ProjectStandardSelection s)
    {
        var definition = MepStandardRegistry.Default.Standards.GetValueOrDefault(s.StandardId)
            ?? new StandardDefinition { StandardId = s.StandardId, CanonicalName = s.StandardId };
        return new StandardRow(
            s.StandardId,
            definition.CanonicalName,
            string.IsNullOrWhiteSpace(s.Edition) ? definition.Edition : s.Edition,
            s.Evidence?.SourceDocument ?? (s.IsCountryDefault ? L("Country default", "افتراضي للدولة") : L("Project selection", "اختيار المشروع")),
            s.IsActive,
            definition.Discipline,
            s.Priority);
    }

    /// <summary>
    /// Maps the selected grid row back to its working-list entry by id. Returns null when no row is
    /// selected or no entry matches.
    /// </summary>
    private ProjectStandardSelection? Current()
    {
        if (grid.SelectedItem is not StandardRow row) return null;
        return selected.FirstOrDefault(s => s.StandardId.Equals(row.Id, StringComparison.OrdinalIgnoreCase));
    }

    private void ShowDetails()
    {
        var row = grid.SelectedItem as StandardRow;
        if (row is null)
        {
            details.Text = L("Select a standard to inspect edition, source, coverage and priority.", "حدد معيارًا لمراجعة الإصدار والمصدر والتغطية والأولوية.");
            edition.Text = "";
            return;
        }
        var definition = MepStandardRegistry.Default.Standards.GetValueOrDefault(row.Id);
        edition.Text = row.Edition;
        // Without a registry definition only the id is shown. Otherwise the name, title, coverage,
        // verification, source type and row priority are shown.
        details.Text = definition is null
            ? row.Id
            : $"{definition.CanonicalName}\n{definition.Title}\n{L("Coverage", "التغطية")}: {definition.Applicability}\n{L("Verification", "التحقق")}: {definition.VerificationStatus}\n{L("Source", "المصدر")}: {definition.SourceType}\n{L("Priority", "الأولوية")}: {row.Priority}";
    }

    private void Add()
    {
        // Does nothing when no catalog item is chosen or the id is already in the list (ignoring
        // case), so the list never gains a duplicate this way.
        if (catalog.SelectedItem is not StandardDefinition definition || selected.Any(s => s.StandardId.Equals(definition.StandardId, StringComparison.OrdinalIgnoreCase))) return;
        // New project picks get priority 40. This places them above country pack entries (10) and
        // below edited or primary entries (110 and 120).
        selected.Add(new ProjectStandardSelection(definition.StandardId, definition.Edition, null, "", "", "", true, false, true, false, 40,
            new PricingEvidence("Project Profile", "", "", null, null, "", "", EvidencePriority.ProjectProfile, EvidenceConfidence.High, KnowledgeStatus.ProjectSelected, "1")));
        Refresh();
    }

    private void ApplyEdition()
    {
        var current = Current();
        if (current is null) return;
        // Stores the trimmed edition text and marks it as an engineer override. Priority is raised
        // to at least 110: for example, 40 becomes 110 while 120 stays 120. An empty edition text
        // makes Row show the registry edition again.
        Replace(current, current with { Edition = edition.Text.Trim(), IsEngineerOverride = true, Priority = Math.Max(current.Priority, 110) });
    }

    private void SetActive(DataTransferEventArgs e)
    {
        // Works from the row behind the checkbox that changed. The entry is replaced only when its
        // IsActive differs. There is no Refresh here, so the grid keeps its rows and current
        // selection.
        if ((e.TargetObject as FrameworkElement)?.DataContext is not StandardRow row) return;
        var index = selected.FindIndex(s => s.StandardId.Equals(row.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && selected[index].IsActive != row.Active) selected[index] = selected[index] with { IsActive = row.Active };
    }

    private void Toggle()
    {
        var current = Current();
        if (current is null) return;
        // Flips IsActive and refreshes, which rebuilds the rows so the ON column shows the new
        // state.
        Replace(current, current with { IsActive = !current.IsActive });
    }

    private void SetPrimary()
    {
        var current = Current();
        if (current is null) return;
        // The chosen entry gets 120 and every other entry is capped at 100. For example,
        // priorities 120, 110 and 40 with the last one chosen become 100, 100 and 120.
        for (var i = 0; i < selected.Count; i++)
            selected[i] = selected[i] with { Priority = selected[i].StandardId.Equals(current.StandardId, StringComparison.OrdinalIgnoreCase) ? 120 : Math.Min(selected[i].Priority, 100) };
        Refresh();
    }

    private void Delete()
    {
        var current = Current();
        if (current is null) return;
        // If the user declines the confirmation, nothing changes. Only the project selection is
        // removed, not the registry definition.
        if (!ModernDialogWindow.ShowConfirmation(Window.GetWindow(this), L("Remove this project selection? The registry definition is retained.", "حذف اختيار المشروع؟ سيظل تعريف السجل محفوظًا."), L("Delete standard selection", "حذف اختيار المعيار"), arabic ? AppLanguage.Arabic : AppLanguage.English)) return;
        // Remove relies on record value equality and removes the first entry equal to the current
        // one.
        selected.Remove(current);
        Refresh();
    }

    private void RestorePack()
    {
        // Adds each country-pack default id that is not already in the list. Existing entries,
        // including edited or disabled ones, are kept as they are. Added entries have priority 10
        // and an empty edition, so Row shows the registry edition.
        var pack = CountryAwareMepRulePackEngine.ForVersion(packVersion).Resolve(country);
        foreach (var id in pack.DefaultStandardIds)
            if (!selected.Any(s => s.StandardId.Equals(id, StringComparison.OrdinalIgnoreCase)))
                selected.Add(new ProjectStandardSelection(id, "", null, "", "", "", true, true, false, false, 10,
                    new PricingEvidence("Country Pack", "", "", null, null, "", "", EvidencePriority.CountryPack, EvidenceConfidence.Medium, KnowledgeStatus.CountryDefault, "1")));
        Refresh();
    }

    private void Replace(ProjectStandardSelection oldValue, ProjectStandardSelection newValue)
    {
        // IndexOf uses record value equality. If the old value is no longer present nothing is
        // replaced, but the grid is still refreshed.
        var index = selected.IndexOf(oldValue);
        if (index >= 0) selected[index] = newValue;
        Refresh();
    }

    private static Border Card(UIElement child) => new()
    {
        Background = Brushes.White,
        BorderBrush = Brush("#D8E5F2"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(12),
        Child = child
    };

    private static TextBlock Label(string text) => new() { Text = text, Style = Style("FormFieldLabel"), Margin = new Thickness(0, 6, 0, 5) };

    private static Button Button(string text, bool danger = false, bool primary = false) => new()
    {
        Content = text,
        Style = Style(primary ? "PrimaryActionButton" : danger ? "DangerActionButton" : "SecondaryActionButton"),
        Height = 34,
        Margin = new Thickness(0, 4, 7, 0),
        Padding = new Thickness(10, 0, 10, 0)
    };

    /// <summary>
    /// FindResource throws when the key is missing, so each named style must exist in the
    /// application resources.
    /// </summary>
    private static Style Style(string key) => (Style)Application.Current.FindResource(key);
    private static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
    /// <summary>
    /// Picks the Arabic or English text according to the language chosen at construction.
    /// </summary>
    private string L(string en, string ar) => arabic ? ar : en;

    /// <summary>
    /// Display-only snapshot of one selection. Only Active is written back by the grid, through the
    /// checkbox binding.
    /// </summary>
    private sealed record StandardRow(string Id, string Name, string Edition, string Source, bool Active, MepDiscipline Discipline, int Priority);
}
