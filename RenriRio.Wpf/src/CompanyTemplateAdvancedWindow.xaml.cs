/*
 * Lets the user build the company layouts of a breakdown template against a preview of the
 * workbook's visible sheets. The window edits a JSON copy of the template's mapping. Picking a
 * layout loads its options into the right-hand controls. Picking cells in the preview and pressing
 * Assign writes anchors, blocks or component columns into the current layout. Option edits are
 * written back when the layout selection changes, on Assign and on Save. Save checks the copy and
 * hands it to the view model with the template id.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>Advanced repeatable workbook structuring.</summary>
public sealed class CompanyTemplateAdvancedWindow : Window
{
    readonly MainViewModel vm;
    readonly Guid id;
    readonly WorkbookData workbook;
    readonly CustomBreakdownTemplateMapping mapping;
    readonly CompanySheetPreview preview = new();
    readonly ComboBox sheets = new(), layouts = new(), fields = new(), disciplines = new(), buckets = new();
    readonly TextBox families = new();
    readonly CheckBox fallback = new() { Content = LocalizationService.Ui("Default for this discipline"), Margin = new Thickness(0, 10, 0, 10) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SteelBlue, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// The layout selected in the layouts combo, or null when nothing is selected.
    /// </summary>
    CompanyItemLayout? Current => layouts.SelectedItem as CompanyItemLayout;

    public CompanyTemplateAdvancedWindow(MainViewModel vm, CustomBreakdownTemplateDefinition template, WorkbookData workbook, Window owner)
    {
        this.vm = vm; vm.RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        id = template.Id;
        this.workbook = workbook;
        // Serializing and deserializing builds a separate object graph, so edits here do not reach
        // template.Mapping unless Save succeeds.
        mapping = JsonSerializer.Deserialize<CustomBreakdownTemplateMapping>(JsonSerializer.Serialize(template.Mapping))!;
        Owner = owner; FlowDirection = LocalizationService.CurrentDirection; Title = LocalizationService.Ui("Advanced Company Setup");
        Width = 1220; Height = 780; MinWidth = 900; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White; ShowInTaskbar = false; UseLayoutRounding = true;
        // Runs once Content is the root grid built below. Its first child is the title TextBlock,
        // which is passed on with the window's Width and Height.
        Loaded += (_, _) => { if (Content is Grid g && g.Children[0] is FrameworkElement f) ImportBoqsDialogPresentation.AttachSurface(this, f, Width, Height); };
        // Keeps sheet columns in their natural order even when the UI flows right to left.
        preview.FlowDirection = FlowDirection.LeftToRight;
        // Must be merged before the Resources lookups below, which read the selector and button
        // styles.
        Resources.MergedDictionaries.Add(new() { Source = new Uri($"/{typeof(App).Assembly.GetName().Name};component/Resources/CompanyTemplateStyles.xaml", UriKind.Relative) });
        var root = new Grid { Margin = new Thickness(24) }; root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new());
        Content = root;
        root.Children.Add(new TextBlock { Text = $"{LocalizationService.Ui("Advanced Setup")} · {template.Name}", FontSize = 22, Foreground = Brushes.MidnightBlue, Margin = new Thickness(0, 0, 0, 16) });
        // The left column stretches for the sheet picker and preview, and the right column is a
        // fixed 310 units for the controls.
        var body = new Grid(); body.ColumnDefinitions.Add(new()); body.ColumnDefinitions.Add(new() { Width = new GridLength(310) }); Grid.SetRow(body, 1); root.Children.Add(body);
        var left = new DockPanel { Margin = new Thickness(0, 0, 20, 0) }; body.Children.Add(left);
        sheets.ItemsSource = workbook.Sheets.Where(s => s.IsVisible).ToArray(); sheets.DisplayMemberPath = nameof(WorkbookSheetData.Name); sheets.Style = (Style)Resources["CompanySelector"];
        // The current layout's block is highlighted only when the shown sheet is that layout's
        // sheet. Otherwise the sheet is shown without a block.
        sheets.SelectionChanged += (_, _) => { if (sheets.SelectedItem is WorkbookSheetData s) preview.Show(s, Current?.SheetName == s.Name ? Current.Block : null); };
        // Sheets is docked at the top, and the preview, as the last child, fills the rest of the
        // panel.
        DockPanel.SetDock(sheets, Dock.Top); left.Children.Add(sheets); left.Children.Add(preview);
        var right = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Grid.SetColumn(right, 1); body.Children.Add(right);
        var panel = new StackPanel(); right.Content = panel;
        // Exceptions of the four listed types become a localized status message instead of
        // escaping the click handler. Any other exception propagates.
        void Add(string title, Action action)
        {
            var b = new Button { Content = LocalizationService.Ui(title), Style = (Style)Resources["CompanyButton"], Margin = new Thickness(0, 8, 0, 0) };
            b.Click += (_, _) => { try { action(); } catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or ArgumentException) { status.Text = LocalizationService.Ui(e.Message); } }; panel.Children.Add(b);
        }
        void Section(string text) => panel.Children.Add(new TextBlock { Text = LocalizationService.Ui(text), Foreground = Brushes.SlateGray, FontSize = 11, Margin = new Thickness(0, 8, 0, 5) });
        // Children are appended in call order, so the order of calls below sets the panel's
        // layout.
        void Field<T>(ComboBox box) { box.Style = (Style)Resources["CompanySelector"]; panel.Children.Add(box); }
        void Reload(CompanyItemLayout? selected)
        {
            // Clearing ItemsSource first makes the combo re-read the collection even when it is
            // the same instance. Clearing it also removes the selection, so the SelectionChanged
            // handler commits the old layout before the new one is selected.
            layouts.ItemsSource = null; layouts.ItemsSource = mapping.CompanyLayouts; layouts.SelectedItem = selected;
        }
        void LoadLayout()
        {
            var layout = Current; if (layout is null) return;
            // Families are joined with ", ", and CommitOptions splits on commas with trimming, so
            // ["A","B"] round-trips through "A, B".
            disciplines.SelectedItem = layout.Discipline; families.Text = string.Join(", ", layout.ApplicableFamilies); fallback.IsChecked = layout.IsDefault;
            // Selecting the sheet fires the sheets handler; the explicit Show below then draws the
            // layout's block. The result is null when no sheet has that name.
            sheets.SelectedItem = workbook.Sheets.FirstOrDefault(s => s.Name == layout.SheetName);
            if (sheets.SelectedItem is WorkbookSheetData s) preview.Show(s, layout.Block);
        }
        // Writes the option controls into the given layout or the current one. It is a no-op when
        // neither exists.
        void CommitOptions(CompanyItemLayout? selected = null)
        {
            var layout = selected ?? Current; if (layout is null) return;
            // The discipline is left unchanged when no MepDiscipline is selected.
            if (disciplines.SelectedItem is MepDiscipline d) layout.Discipline = d;
            layout.Confirmed = true;
            layout.ApplicableFamilies = families.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // The default flag is exclusive within a discipline. Checking it makes this layout the
            // only default of its discipline, while unchecking clears only this layout.
            if (fallback.IsChecked == true) foreach (var other in mapping.CompanyLayouts.Where(l => l.Discipline == layout.Discipline)) other.IsDefault = other == layout;
            else layout.IsDefault = false;
        }
        void Assign()
        {
            // Requires a current layout and a preview selection, and the shown sheet must be the
            // layout's sheet. A failure throws, and the Add wrapper shows the message.
            if (Current is not { } layout || preview.Selection is not { } range || sheets.SelectedItem is not WorkbookSheetData { Name: var sourceSheet } || sourceSheet != layout.SheetName)
                throw new InvalidDataException("Select a cell in the active layout's worksheet.");
            // Option edits are saved together with every assignment.
            CommitOptions();
            // Anchors use the selection's top-left cell, so a selection of rows 5–9 and columns
            // 2–4 gives row 5, column 2.
            var cell = new CompanyCell(range.FirstRow, range.FirstColumn);
            // Matches the raw strings supplied as the fields items below, not their localized
            // display.
            switch ((string)fields.SelectedItem)
            {
                case "Description":
                    layout.Description = cell; break;
                case "Unit":
                    layout.Unit = cell; break;
                case "Quantity":
                    layout.Quantity = cell; break;
                case "ItemCode":
                    layout.ItemCode = cell; break;
                case "Size":
                    layout.Size = cell; break;
                case "DirectCost":
                    layout.DirectCost = cell; break;
                case "FinalRate":
                    layout.FinalRate = cell; break;
                case "Block":
                    layout.Block = range;
                    // Only the first block is recorded in OldBlocks; later blocks replace Block
                    // alone.
                    if (layout.OldBlocks.Count == 0) layout.OldBlocks.Add(range);
                    break;
                case "Horizontal cost column":
                    if (!layout.Horizontal) throw new InvalidDataException("This layout uses vertical component areas.");
                    // Stores only the column number under the selected bucket name, which may be
                    // "All".
                    layout.CostColumns[(string)buckets.SelectedItem] = cell.Column;
                    break;
                default:
                    var bucket = (string)buckets.SelectedItem;
                    var target = layout.Components.FirstOrDefault(r => r.Bucket == bucket);
                    // The first component assignment for a bucket creates its region with the
                    // current selection as its area, whichever component field was chosen.
                    if (target is null) { target = new CompanyComponentRegion { Bucket = bucket, Range = range }; layout.Components.Add(target); }
                    switch ((string)fields.SelectedItem)
                    {
                        case "Component area": target.Range = range; break;
                        case "Component description": target.DescriptionColumn = cell.Column; break;
                        case "Component unit": target.UnitColumn = cell.Column; break;
                        case "Component quantity": target.QuantityColumn = cell.Column; break;
                        case "Component rate": target.RateColumn = cell.Column; break;
                        case "Component amount": target.AmountColumn = cell.Column; break;
                    }
                    break;
            }
            // The Arabic UI gets a sentence with the localized field name. Other languages show
            // the raw field key.
            status.Text = LocalizationService.CurrentIsArabic ? $"تم ربط {LocalizationService.Ui((string)fields.SelectedItem!)} في الصف {cell.Row}، العمود {cell.Column}." : $"{fields.SelectedItem} assigned at row {cell.Row}, column {cell.Column}.";
        }
        panel.Children.Add(new TextBlock { Text = LocalizationService.Ui("LAYOUT"), Foreground = Brushes.SlateGray, FontSize = 11, Margin = new Thickness(0, 8, 0, 5) });
        // Each removed layout is committed before LoadLayout overwrites the controls, so option
        // edits stay with the layout they were made on.
        Field<CompanyItemLayout>(layouts); layouts.SelectionChanged += (_, e) => { foreach (CompanyItemLayout old in e.RemovedItems) CommitOptions(old); LoadLayout(); };
        Add("Add selected sample", () =>
        {
            if (preview.Selection is not { } range || sheets.SelectedItem is not WorkbookSheetData sheet) throw new InvalidDataException("Select the sample with click + Shift-click first.");
            // The detector builds a layout from the selected sample, and the sample is kept as its
            // only old block. Reload then selects the new layout, which commits the previously
            // selected one.
            var detected = CompanyItemLayoutDetector.AnalyzeSample(sheet, range); detected.OldBlocks = [range]; mapping.CompanyLayouts.Add(detected); Reload(detected);
        });
        Section("DISCIPLINE");
        disciplines.ItemsSource = new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical }; Field<MepDiscipline>(disciplines);
        LocalizationService.LocalizeChoicePresentation(disciplines);
        Section("APPLICABLE FAMILY IDS · optional, comma separated");
        families.Padding = new Thickness(8); panel.Children.Add(families); panel.Children.Add(fallback);
        Section("ASSIGN THE SELECTED CELL / RANGE");
        fields.ItemsSource = new[] { "Description", "Unit", "Quantity", "ItemCode", "Size", "DirectCost", "FinalRate", "Block", "Component area", "Component description", "Component unit", "Component quantity", "Component rate", "Component amount", "Horizontal cost column" };
        fields.SelectedIndex = 0; Field<string>(fields);
        LocalizationService.LocalizeChoicePresentation(fields);
        // "All" followed by five ComponentCostBucket names; these strings become the Bucket and
        // cost-column keys.
        buckets.ItemsSource = new[] { "All", nameof(ComponentCostBucket.Material), nameof(ComponentCostBucket.Accessories), nameof(ComponentCostBucket.InstallationLabour), nameof(ComponentCostBucket.Equipment), nameof(ComponentCostBucket.TestingCommissioning) };
        buckets.SelectedIndex = 0; Field<string>(buckets);
        LocalizationService.LocalizeChoicePresentation(buckets);
        Add("Assign selection", Assign);
        var save = new Button { Content = LocalizationService.Ui("Save structure"), Style = (Style)Resources["CompanyPrimaryButton"], Margin = new Thickness(0, 18, 0, 0) };
        save.Click += async (_, _) =>
        {
            // Options are committed and RequiresConfirmation is cleared before the readiness
            // check. An empty layout list or a mapping that is not ready aborts the save. The
            // button is disabled while the save awaits, and setting DialogResult closes the
            // window.
            try { CommitOptions(); mapping.RequiresConfirmation = false; if (mapping.CompanyLayouts.Count == 0 || !mapping.IsReady) throw new InvalidDataException("Complete Description, Unit, Quantity, Direct Cost, Final Rate and component targets for each layout."); save.IsEnabled = false; await vm.SaveCustomBreakdownTemplateMappingAsync(id, mapping); DialogResult = true; }
            catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or ArgumentException) { status.Text = LocalizationService.Ui(e.Message); }
            finally { save.IsEnabled = true; }
        };
        panel.Children.Add(save); panel.Children.Add(status);
        // Selects the first layout, or none, which loads its options and sheet through the
        // selection handler.
        Reload(mapping.CompanyLayouts.FirstOrDefault());
        // Falls back to the first visible sheet when no layout chose one, so the preview is not
        // left empty.
        if (sheets.SelectedItem is null) sheets.SelectedItem = sheets.Items.Cast<WorkbookSheetData>().FirstOrDefault();
        status.Text = LocalizationService.Ui("Click a cell to assign an anchor. Shift-click selects a block. Saved source workbook is never edited.");
    }
}
