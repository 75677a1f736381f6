/*
 * Builds a window that traces one imported source partition from its project, workbook and
 * worksheet down through its source headings, row region, systems, families and pricing items, and
 * shows its hidden or active state. The footer button calls the caller's toggle and redraws the
 * status from the bool it returns. Item leaves under each family are built only on first
 * expansion. Also defines a grid column that shows an item's tender title and description as two
 * trimmed lines with the full description as tooltip, and a rule that sends cell input to the
 * shared breakdown number parser.
 */
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using RenriRio.LocalBridge;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RenriRio.Wpf;

/// <summary>Collapsible read-only evidence viewer used by task panels.</summary>
internal sealed class SourcePartitionDetailsWindow : Window
{
    /// <summary>
    /// The constructor builds the whole window at once. state supplies the project name and the
    /// mechanical and electrical items. The toggle must persist the change and return the
    /// partition's new hidden state.
    /// </summary>
    internal SourcePartitionDetailsWindow(
        ProjectState state,
        SourcePartition partition,
        Func<Task<bool>> toggle)
    {
        FlowDirection = LocalizationService.CurrentDirection;
        Title = LocalizationService.Ui("Source Details · Source Tree");
        Width = 760; Height = 680; MinWidth = 570; MinHeight = 480;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(248, 251, 255));

        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(Label(LocalizationService.Ui("SOURCE TRACE"), 10, true, "#537797"));
        header.Children.Add(Label(SourcePartitionPresentation.Title(state, partition), 20, true));
        // Starts empty; SetState fills its text and colour before the window is shown.
        var status = Label("", 12, true);
        header.Children.Add(status);
        header.Children.Add(Label(LocalizationService.CurrentIsArabic
            ? $"صفوف المصدر المستوردة: {partition.OccurrenceCount:N0} · {Path.GetFileName(partition.SourceFile)} · {partition.Worksheet}"
            : $"Imported source rows: {partition.OccurrenceCount:N0} · {Path.GetFileName(partition.SourceFile)} · {partition.Worksheet}", 12));
        header.Children.Add(Label(SourcePartitionPresentation.IsMepFromFullBoq(state, partition)
            ? LocalizationService.Ui("MEP From Full BOQ — MEP items retained; non-MEP source work is outside this Breakdown.")
            : LocalizationService.Ui("Workbook section — grouped by its stored source location, not by its pricing record."), 11, false, "#59718B"));
        // Header and footer are docked before the ScrollViewer is added. The DockPanel's last
        // child takes the space left between them.
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var action = new Button
        {
            Width = 125,
            Height = 34,
            FontWeight = FontWeights.SemiBold,
            Background = Brush("#173C5B"),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // Docked right before the note label is added, so the note fills the rest of the footer
        // width.
        DockPanel.SetDock(action, Dock.Right); footer.Children.Add(action);
        // Both the initial view and every toggle result go through this one place, so the status
        // text, its colour and the button caption always agree.
        void SetState(bool hidden)
        {
            status.Text = hidden
                ? LocalizationService.Ui("HIDDEN · excluded from Breakdown / export")
                : LocalizationService.Ui("ACTIVE · included in Breakdown / export");
            status.Foreground = Brush(hidden ? "#966115" : "#137C65");
            action.Content = hidden
                ? LocalizationService.Ui("Show / Restore")
                : LocalizationService.Ui("Hide Section");
        }
        footer.Children.Add(Label(
            LocalizationService.Ui("Hide is reversible. Items, prices and source links stay stored."),
            11, false, "#59718B"));
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        // Uses the stored flag only for the first view; later updates use what the toggle returns.
        SetState(partition.IsHidden);
        action.Click += async (_, _) =>
        {
            // Disabled while awaiting, so a second click cannot start another toggle before the
            // first finishes.
            action.IsEnabled = false;
            try
            {
                var hidden = await toggle();
                SetState(hidden);
            }
            catch (Exception e)
            {
                // On failure the status is left unchanged and the dialog language follows the
                // window's right-to-left direction.
                ModernDialogWindow.ShowMessage(
                    this,
                    e.Message,
                    "Source section could not be saved",
                    MepDialogTone.Warning,
                    FlowDirection == System.Windows.FlowDirection.RightToLeft
                        ? AppLanguage.Arabic : AppLanguage.English);
            }
            finally
            {
                // Runs after success and failure alike, so the button never stays disabled.
                action.IsEnabled = true;
            }
        };
        var stack = new StackPanel();
        var tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.White,
            Padding = new Thickness(10),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        var hierarchy = Node("PROJECT", state.ProjectName, true);
        tree.Items.Add(hierarchy);
        var workbook = Node("WORKBOOK", Path.GetFileName(partition.SourceFile), true);
        hierarchy.Items.Add(workbook);
        var worksheet = Node("WORKSHEET", partition.Worksheet, true);
        workbook.Items.Add(worksheet);

        // Cascade by factual source layers, not accounting/pricing fields.
        var sourceNode = worksheet;
        // Each non-blank heading nests under the previous one. Headings ["Level 1", "", "Pumps"]
        // give worksheet → Level 1 → Pumps, and sourceNode ends at the deepest heading.
        foreach (var factualHeading in partition.HeadingHierarchy
                     .Where(h => !string.IsNullOrWhiteSpace(h)))
        {
            var heading = Node("SOURCE HEADING", factualHeading, true);
            sourceNode.Items.Add(heading);
            sourceNode = heading;
        }
        // The stored source section is shown only when no heading was added
        // below the worksheet.
        if (sourceNode == worksheet
            && !string.IsNullOrWhiteSpace(partition.Section))
        {
            var sourceSection = Node("SOURCE SECTION", partition.Section, true);
            sourceNode.Items.Add(sourceSection);
            // Later nodes (region and systems) now hang under the section instead of directly
            // under the worksheet.
            sourceNode = sourceSection;
        }
        // The region is a leaf. System nodes are added as its siblings under the same deepest
        // source node.
        sourceNode.Items.Add(Node("SOURCE REGION",
            LocalizationService.CurrentIsArabic
                ? $"الصفوف {partition.FirstRow}–{partition.LastRow} · صفوف مستوردة: {partition.OccurrenceCount:N0}"
                : $"Rows {partition.FirstRow}–{partition.LastRow} · imported rows: {partition.OccurrenceCount:N0}", false));
        // Keeps items with at least one occurrence in this partition and sorts them by their
        // earliest row here. GroupBy keeps first-seen order, so item rows 12 (Ducts), 5 (Piping),
        // 20 (Ducts) give Piping first, then Ducts.
        foreach (var familyGroup in state.MechanicalItems.Concat(state.ElectricalItems)
                     .Where(i => i.SourceOccurrences.Any(s => s.SourcePartitionId == partition.Id))
                     .OrderBy(i => i.SourceOccurrences.Where(s => s.SourcePartitionId == partition.Id).Min(s => s.SourceRow))
                     .ToArray()
                     .GroupBy(i => i.System))
        {
            // Items with a blank System share one group under this fallback label.
            var systemNode = Node("SYSTEM",
                string.IsNullOrWhiteSpace(familyGroup.Key) ? "Imported MEP items" : familyGroup.Key, true);
            sourceNode.Items.Add(systemNode);
            // Items with a blank Group fall back to their Description. Two ungrouped items with
            // the same description therefore form one family.
            foreach (var group in familyGroup.GroupBy(i => string.IsNullOrWhiteSpace(i.Group)
                         ? i.Description : i.Group))
            {
                var family = Node("FAMILY", LocalizationService.CurrentIsArabic
                    ? $"{group.Key} · بنود التسعير: {group.Count():N0}"
                    : $"{group.Key} · pricing items: {group.Count():N0}", false);
                systemNode.Items.Add(family);
                // Keep deep source records off the first render path. Expanding
                // the family creates the source-row leaves once.
                family.Items.Add(new TreeViewItem { Header = LocalizationService.Ui("Expand to view source items") });
                var loaded = false;
                // Expanded bubbles up from nested TreeViewItems. The OriginalSource check reacts
                // only to this family's own expansion, and loaded makes the leaves build only
                // once.
                family.Expanded += (_, e) =>
                {
                    if (loaded || e.OriginalSource != family) return;
                    loaded = true;
                    // Removes the placeholder, which was there only to make the family show an
                    // expand arrow.
                    family.Items.Clear();
                    foreach (var i in group)
                    {
                        // rows cannot be empty, because the outer filter kept only items with an
                        // occurrence in this partition.
                        var rows = i.SourceOccurrences
                            .Where(s => s.SourcePartitionId == partition.Id)
                            .OrderBy(s => s.SourceRow).ToArray();
                        // Shows only the item's earliest row in this partition, even when it
                        // occurs on several rows.
                        family.Items.Add(Node("ITEM", LocalizationService.CurrentIsArabic
                            ? $"{i.Description} · {i.Unit} · صف المصدر {rows[0].SourceRow}"
                            : $"{i.Description} · {i.Unit} · source row {rows[0].SourceRow}", false));
                    }
                };
            }
        }
        var hierarchyPanel = new Border
        {
            CornerRadius = new CornerRadius(8), Background = Brushes.White,
            BorderBrush = Brush("#D8E4EF"), BorderThickness = new Thickness(1),
            Child = tree
        };
        stack.Children.Add(hierarchyPanel);

        // Interpretation and evidence appear only when an interpretation exists, and are labelled
        // as a suggestion rather than a source location.
        if (!string.IsNullOrWhiteSpace(partition.Interpretation))
        {
            stack.Children.Add(Label(LocalizationService.Ui("SUGGESTED INTERPRETATION · not factual source location"), 10, true, "#537797"));
            stack.Children.Add(Label(partition.Interpretation, 12));
            stack.Children.Add(Label(partition.Evidence, 10, false, "#59718B"));
        }
        // Holds rows for the collapsed "Technical details" Expander, which starts closed by
        // default.
        var technical = new StackPanel { Margin = new Thickness(8) };
        // Blank values add no row, so missing metadata leaves no empty "name:" lines.
        void Meta(string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                technical.Children.Add(Label(LocalizationService.Ui(name) + ": " + value, 11, false, "#59718B"));
        }
        Meta("Full source path", partition.SourceFile);
        Meta("Project-relative path", partition.RelativePath);
        Meta("Original section", partition.Section);
        // A start row of 0 or less yields an empty string, which Meta then skips.
        Meta("Detected boundary", partition.BoundaryStartRow > 0
            ? LocalizationService.CurrentIsArabic
                ? $"الصفوف {partition.BoundaryStartRow}–{partition.BoundaryEndRow}"
                : $"Rows {partition.BoundaryStartRow}–{partition.BoundaryEndRow}"
            : "");
        Meta("Merged-cell context", partition.MergedCellContext);
        Meta("Inherited description", partition.InheritedDescriptionContext);
        stack.Children.Add(new Expander
        {
            Header = LocalizationService.Ui("Technical details"), Content = technical,
            Margin = new Thickness(0, 12, 0, 0)
        });
        // Added last, so it fills the space between header and footer and scrolls the tree and
        // details together.
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on every call. An unparsable string throws.
    /// </summary>
    private static Brush Brush(string color)
    {
        return (Brush)new BrushConverter().ConvertFromString(color)! ;
    }
    /// <summary>
    /// Every label wraps and gets small vertical margins. Colour defaults to the dark text shade
    /// used across the window.
    /// </summary>
    private static TextBlock Label(
        string text,
        double size,
        bool bold = false,
        string color = "#173C5B")
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brush(color),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 3)
        };
    }

    /// <summary>
    /// Builds a tree node whose header shows a kind badge next to its text.
    /// </summary>
    private static TreeViewItem Node(string kind, string text, bool expanded)
    {
        // MaxWidth caps the header so long headings wrap inside the tree instead of widening it.
        var header = new DockPanel
        {
            Margin = new Thickness(4, 4, 8, 4),
            MaxWidth = 530
        };
        var badge = new Border
        {
            Background = Brush("#EAF1F8"), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 8, 0),
            MinWidth = 82,
            Child = Label(LocalizationService.Ui(kind), 9, true, "#537797")
        };
        // The badge is docked left and the text label is added last, so the text takes the
        // remaining width.
        DockPanel.SetDock(badge, Dock.Left);
        header.Children.Add(badge);
        header.Children.Add(Label(text, 12, true));
        return new TreeViewItem
        {
            Header = header,
            IsExpanded = expanded,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        };
    }
}

internal sealed class TenderDescriptionColumn : DataGridTextColumn
{
    /// <summary>
    /// Overrides only the display element; editing keeps DataGridTextColumn's editor. The bindings
    /// have no source, so they resolve against the row's data item, expected to be a BoqItem.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var panel = new StackPanel { Margin = new Thickness(10, 3, 10, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var title = EngineeringWorkspaceUi.Text("", 12, true, "#082B58");
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The title stays on one line and ends with an ellipsis when the cell is too narrow.
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(BoqItem.TenderDisplayTitle)));
        var description = EngineeringWorkspaceUi.Text("", 10.5, false, "#71849A");
        description.TextWrapping = TextWrapping.NoWrap;
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        description.SetBinding(TextBlock.TextProperty, new Binding(nameof(BoqItem.TenderDescription)));
        // Both lines can be cut off, so the tooltip shows the full Description.
        panel.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(BoqItem.Description)));
        panel.Children.Add(title);
        panel.Children.Add(description);
        return panel;
    }
}

/// <summary>
/// Rejects input that is not a valid non-negative breakdown number.
/// </summary>
internal sealed class NonNegativeDecimalValidationRule : ValidationRule
{
    /// <summary>
    /// Null input becomes an empty string before parsing. Whether the text passes is decided
    /// entirely by MainWindow's parser with the binding's culture, and the parsed value is
    /// discarded.
    /// </summary>
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = value?.ToString() ?? string.Empty;
        if (!MainWindow.TryParseValidatedBreakdownDecimal(text, cultureInfo, out _))
        {
            // One message carries both English and Arabic text, so it needs no check of the
            // current UI language.
            return new ValidationResult(false,
                "Enter a non-negative number / أدخل رقمًا صحيحًا لا يقل عن صفر.");
        }

        return ValidationResult.ValidResult;
    }
}
