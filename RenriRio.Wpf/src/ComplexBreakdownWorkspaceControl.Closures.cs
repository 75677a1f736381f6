/*
 * Small helper classes that each capture a few values plus a reference back to the workspace
 * control, so event handlers and delegates for the breakdown worksheet can call the control's
 * methods and its view model. They handle clipboard paste and tab-separated row copy, formula
 * editing of numeric cells, a dialog for combining the pricing of several items, currency-aware
 * column headers and minimum widths, frozen-band header geometry, deferred family refresh after
 * collection changes, and inline text editors that commit on Enter or focus loss. Shared state
 * stays on the owner, apart from the dialog's fields and each inline editor's busy flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Analysis;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl {
    private sealed partial class WorksheetActionsScope {
        /// <summary>
        /// Async void because it runs as an event handler. Clipboard failures surface as
        /// ExternalException and parse problems as the other two types; all three become an input
        /// issue on the view model. Any other exception propagates out of the async void method.
        /// </summary>
        internal async void PasteFromClipboard() {
            try { await owner.PasteSpreadsheetTextAsync(Clipboard.GetText(), true); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException) { owner._vm.ReportBreakdownInputIssue(ex.Message); }
        }
    }

    /// <summary>
    /// Holds one worksheet action so a button's Click can hand it to the owner's SpreadsheetAction.
    /// </summary>
    private sealed class SpreadsheetActionButton {
        public Action action;
        public WorksheetActionsScope scope;
        internal void OnClick(object sender, RoutedEventArgs e) => scope.owner.SpreadsheetAction(action);
    }

    /// <summary>
    /// Binds one numeric column, so attaching a formula editor to a cell knows which column it
    /// belongs to.
    /// </summary>
    private sealed class NumericEditorScope {
        public TenderNumericColumn c;
        public WorksheetActionsScope scope;
        internal void Attach(TextBox editor, BoqItem item) => scope.owner.AttachFormulaEditor(editor, item, c);
    }

    /// <summary>
    /// Pairs a property name with the editor scope, so evaluating input and reading the bound
    /// expression both use the same property key.
    /// </summary>
    private sealed class FormulaPropertyScope {
        public string property;
        public NumericEditorScope editorScope;
        internal NumericExpressionResult Evaluate(BoqItem item, string text) => editorScope.scope.owner.EvaluateWorksheetInput(item, property, text);
        internal string Expression(BoqItem item) => editorScope.scope.owner.BoundExpression(item, property);
    }

    private sealed class ClipboardRowWriter {
        public ComplexBreakdownWorkspaceControl owner;
        public DataGridTextColumn[] cols;
        /// <summary>
        /// Produces one line per item with cells in column order, joined by tabs and with no
        /// trailing tab.
        /// </summary>
        internal string RowText(BoqItem item) => string.Join("\t", cols.Select(col => owner.BreakdownCellTsv(item, col)));
    }

    /// <summary>
    /// State for the pricing combination dialog. Many members treat items[0] as the reference item,
    /// so items must not be empty.
    /// </summary>
    private sealed class PricingCombinationDialog {
        public BoqItem[] items;
        public ComplexBreakdownWorkspaceControl owner;
        public Dictionary<Guid, TenderFamilyGroup> familyByItem;
        public StackPanel panel;
        public ComboBox target;
        public decimal? replacement;
        public CheckBox custom;
        public TextBox rate;
        public Button confirm;
        public TextBlock total;
        public Window window;
        public Dictionary<Guid, (string, decimal)> fingerprints;
        public BoqItem[] current;

        /// <summary>
        /// Two items match when both have no group id or both have equal ids. One with an id and
        /// one without never match.
        /// </summary>
        internal bool SharesCombinedGroup(BoqItem i) {
            var left = i.CombinedPricingGroupId;
            var right = items[0].CombinedPricingGroupId;
            if (left.HasValue != right.HasValue)
                return false;
            return !left.HasValue || left.GetValueOrDefault() == right.GetValueOrDefault();
        }
        /// <summary>
        /// Passing null for both target and rate toggles the combination without choosing a target
        /// item. CombineUnderFirst passes the first item's id instead.
        /// </summary>
        internal Task ToggleCombination() => owner._vm.TogglePricingCombinationAsync(owner._discipline, items, null, null);
        internal bool IsSelectedFolderMember(BoqItem i) => owner.selectedFolderMembers.Contains(i.Id);
        internal Task CombineHierarchy() => owner._vm.CombineHierarchyAsync(owner._discipline, items);
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException when an item has no family entry.
        /// </summary>
        internal string FamilyKey(BoqItem i) => familyByItem[i.Id].Key;
        internal Task CombineUnderFirst() => owner._vm.TogglePricingCombinationAsync(owner._discipline, items, items[0].Id, null);
        internal void AddMessage(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        /// <summary>
        /// Needs a selected ComboBoxItem whose Tag is a BoqItem; with nothing selected this throws.
        /// </summary>
        internal BoqItem SelectedTarget() => (BoqItem)((ComboBoxItem)target.SelectedItem).Tag;
        /// <summary>
        /// Recomputes the custom rate, the confirm state and the total label. Example: quantities 2
        /// and 3 with custom rate "12.5" give 5 × 12.5 = 62.50. With the box unchecked, the
        /// selected target's FinalUnitRate is used instead.
        /// </summary>
        internal void UpdateTotal() {
            replacement = null;
            // A checked box with unparseable text such as "abc" leaves valid false, disabling
            // confirm and showing the rate prompt.
            var valid = !custom.IsChecked.GetValueOrDefault() || decimal.TryParse(rate.Text, out _);
            if (custom.IsChecked.GetValueOrDefault() && decimal.TryParse(rate.Text, out var replacementRate)) {
                replacement = replacementRate;
                // A parsed negative rate is kept in replacement but still marks the input invalid.
                valid = replacementRate >= 0;
            }
            confirm.IsEnabled = valid;
            total.Text = !valid
                ? owner.L("Enter a valid non-negative rate", "أدخل سعرًا صحيحًا غير سالب")
                : owner.L("Proposed total: ", "الإجمالي المقترح: ") + $"{items.Sum(i => i.Quantity) * (replacement ?? SelectedTarget().FinalUnitRate):N2} {owner._vm.State.PricingCurrency}";
        }
        internal void OnCustomChecked(object sender, RoutedEventArgs e) { rate.IsEnabled = true; UpdateTotal(); }
        internal void OnCustomUnchecked(object sender, RoutedEventArgs e) { rate.IsEnabled = false; UpdateTotal(); }
        internal void OnRateChanged(object sender, TextChangedEventArgs e) => UpdateTotal();
        internal void OnTargetChanged(object sender, SelectionChangedEventArgs e) => UpdateTotal();
        internal void OnOpenAnalysis(object sender, RoutedEventArgs e) {
            var item = SelectedTarget();
            // The dialog closes before the owner is reconfigured to the chosen target and its
            // analysis opens.
            window.Close();
            owner.Configure(item, owner._arabic);
            owner.OpenQsAnalysis();
        }
        /// <summary>
        /// Setting DialogResult also closes a window opened with ShowDialog.
        /// </summary>
        internal void OnConfirm(object sender, RoutedEventArgs e) => window.DialogResult = true;
        /// <summary>
        /// Treated as changed when no fingerprint was recorded, or when the stored fingerprint or
        /// quantity differs from the item's current values.
        /// </summary>
        internal bool HasChanged(BoqItem i) => !fingerprints.TryGetValue(i.Id, out var p) || p.Item1 != PricingCombinationCompatibility.Fingerprint(i) || p.Item2 != i.Quantity;
        /// <summary>
        /// Applies to the current set rather than the original items; a null replacement means no
        /// custom rate.
        /// </summary>
        internal Task ApplyReplacement() => owner._vm.TogglePricingCombinationAsync(owner._discipline, current, SelectedTarget().Id, replacement);
    }

    private sealed class CurrencyHeaderScope {
        public DataGridTextColumn column;
        public string en;
        public string ar;
        public string property;
        public ComplexBreakdownWorkspaceControl owner;
        internal void UpdateHeader() {
            // The margin rate column gets no currency line; every other column shows the project
            // currency on a second line.
            column.Header = owner.L(en, ar) + (property == "TargetProfitMarginRate" ? "" : "\n(" + owner._vm.ProjectCurrency + ")");
            // Only the label is measured, not the currency line, at 10.5 units of Segoe UI at the
            // grid's DPI.
            var format = new FormattedText(owner.L(en, ar), CultureInfo.CurrentUICulture, owner._arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, Brushes.Black, VisualTreeHelper.GetDpi(owner._boq).PixelsPerDip);
            // Example: a measured width of 80.3 gives ceil 81 + 18 = 99, and anything narrower
            // than 60 is raised to 60.
            column.MinWidth = Math.Max(60, Math.Ceiling(format.WidthIncludingTrailingWhitespace) + 18);
            // Only fixed widths are widened; star and auto widths keep their sizing mode.
            if (column.Width.IsAbsolute && column.Width.Value < column.MinWidth)
                column.Width = column.MinWidth;
        }
        internal void OnLanguagePropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Other property changes are ignored, so the header only rebuilds when the currency
            // changes.
            if (e.PropertyName == "ProjectCurrency")
                UpdateHeader();
        }
    }

    private sealed class FitWidthScope {
        public ComplexBreakdownWorkspaceControl owner;
        public DataGridTextColumn description;
        /// <summary>
        /// Template columns get 36 for the "$selection" column and 158 otherwise. Text columns take
        /// their recorded fit width, defaulting to 60, and the result passes through
        /// ResolveColumnWidth.
        /// </summary>
        internal double FitWidth(DataGridColumn column) => ResolveColumnWidth(column, column is DataGridTemplateColumn ? (column.SortMemberPath == "$selection" ? 36 : 158) : owner._worksheetFitWidths.GetValueOrDefault(column, 60));
        internal bool IsNotDescription((DataGridColumn, int) entry) => !(entry.Item1 == description);
        internal double EntryFitWidth((DataGridColumn, int) entry) => FitWidth(entry.Item1);
    }

    private sealed class FrozenBandScope {
        public ComplexBreakdownWorkspaceControl owner;
        public bool rtl;
        public double frozenWidth;
        /// <summary>
        /// Columns whose display index is below the grid's frozen count belong to the frozen band.
        /// </summary>
        internal bool IsFrozen((DataGridColumn, int) entry) => entry.Item1.DisplayIndex < owner._boq.FrozenColumnCount;
        /// <summary>
        /// Maps both header edges into band coordinates. Left to right, the frozen band spans 0 to
        /// frozenWidth; right to left, it sits at the far end. Taking max and min handles edges
        /// that come back swapped in right-to-left layout, and the 0.5 tolerance ignores sub-pixel
        /// overlap.
        /// </summary>
        internal bool IsVisibleBeyondFrozen(DataGridColumnHeader h) {
            var left = h.TranslatePoint(new Point(0, 0), owner._bands).X;
            var right = h.TranslatePoint(new Point(h.ActualWidth, 0), owner._bands).X;
            if (Math.Max(left, right) > (rtl ? 0 : frozenWidth) + .5)
                return Math.Min(left, right) < (rtl ? owner._bands.ActualWidth - frozenWidth : owner._bands.ActualWidth) - .5;
            return false;
        }
    }

    private sealed class BandGroupScope {
        public int group;
        public FrozenBandScope bandScope;
        internal bool IsInGroup((DataGridColumn, int) entry) => entry.Item2 == group;
    }

    private sealed class BandHeaderScope {
        public (DataGridColumn, int)[] members;
        public DataGridColumnHeader header;
        public BandGroupScope groupScope;
        /// <summary>
        /// Group -1 accepts any member header without the frozen-band visibility check.
        /// </summary>
        internal bool IsGroupHeader(DataGridColumnHeader h) => members.Any(entry => entry.Item1 == h.Column) && (groupScope.group == -1 || groupScope.bandScope.IsVisibleBeyondFrozen(h));
        internal bool IsOtherMember((DataGridColumn, int) entry) => !(entry.Item1 == header.Column);
    }

    private sealed class FamilyRefreshScope {
        public BatchObservableCollection<BoqItem> items;
        public ComplexBreakdownWorkspaceControl owner;
        public Action action;
        /// <summary>
        /// Coalesces bursts of change events into a single refresh, queued at Background priority.
        /// </summary>
        internal void OnGroupsChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (owner._familyRefreshQueued)
                return;
            owner._familyRefreshQueued = true;
            owner.Dispatcher.BeginInvoke(new Action(RefreshQueued), DispatcherPriority.Background);
        }
        internal void RefreshQueued() {
            // The flag is cleared first, so changes raised during the refresh queue another pass.
            owner._familyRefreshQueued = false;
            owner.RefreshFamilies();
            owner.SyncWorksheetSelection();
            // Clears the configured item once it has left the collection.
            if (owner._item != null && !items.Contains(owner._item))
                owner.Configure(null, owner._arabic);
        }
    }

    private sealed class InlineEditorScope {
        public bool busy;
        public TextBox input;
        public Func<string> read;
        public Func<string, Task> save;
        public ComplexBreakdownWorkspaceControl owner;
        /// <summary>
        /// Skips the save when one is already running or the text is unchanged. This stops Enter
        /// followed by focus loss from saving twice. The border turns red on failure and resets on
        /// success, and busy is always released in finally.
        /// </summary>
        internal async Task CommitAsync() {
            if (busy || input.Text == read())
                return;
            busy = true;
            try {
                try {
                    await save(input.Text);
                    input.BorderBrush = EngineeringWorkspaceUi.Brush("#DDE6F0");
                    owner._message.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex) {
                    input.BorderBrush = EngineeringWorkspaceUi.Brush("#BD4545");
                    owner.ShowError(ex);
                }
            }
            finally {
                busy = false;
            }
        }
        internal void OnFocused(object sender, KeyboardFocusChangedEventArgs e) {
            input.SelectAll();
            TenderWorkspaceUi.Reveal(input, 90);
        }
        internal async void OnKeyDown(object sender, KeyEventArgs e) {
            // Escape restores the stored value and clears the error state without saving.
            if (e.Key == Key.Escape) {
                input.Text = read();
                input.BorderBrush = EngineeringWorkspaceUi.Brush("#DDE6F0");
                owner._message.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter) {
                e.Handled = true;
                await CommitAsync();
            }
        }
        /// <summary>
        /// Losing focus commits as well, so edits are saved without pressing Enter.
        /// </summary>
        internal async void OnFocusLost(object sender, KeyboardFocusChangedEventArgs e) => await CommitAsync();
    }

    private sealed partial class ItemFieldsScope {
        public ComplexBreakdownWorkspaceControl owner;
        public BoqItem item;
        public Grid fields;
        public ComboBox stages;
        internal void RequestSources() => owner.SourcesRequested?.Invoke(item, false);
        internal string ReadSize() => item.TenderSizeLabel;
        internal async Task SaveSizeAsync(string value) {
            // Thrown here so CommitAsync catches it and shows it through ShowError.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException(owner.L("Enter a size or variant.", "أدخل المقاس أو النوع."));
            // Text that parses into at least one size becomes an engineering override. Anything
            // else is stored as a working variant label.
            if (EngineeringSizeNormalizer.Parse(value).Count > 0)
                await owner._vm.ApplyEngineeringOverrideAsync(item, EngineeringOverrideField.Size, value, "Engineer edited the selected variant size", false);
            else
                owner._vm.ApplyTenderValues([new TenderValueEdit(item, "WorkingVariant", value, null)], "Edit working variant label");
            owner.RefreshFamilies();
        }
        /// <summary>
        /// Stacks a small label above the editor and places the pair in the given grid column.
        /// </summary>
        internal void AddField(int column, string label, FrameworkElement editor) {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            panel.Children.Add(EngineeringWorkspaceUi.Text(label, 9.5, false, "#667E99"));
            panel.Children.Add(editor);
            Grid.SetColumn(panel, column);
            fields.Children.Add(panel);
        }
        /// <summary>
        /// Shows up to 28 decimals with no trailing zeros, so 12.50 reads "12.5".
        /// </summary>
        internal string ReadQuantity() => item.Quantity.ToString("0.############################");
        internal string ReadUnit() => item.Unit;
        internal Task SaveUnitAsync(string value) => owner._vm.ApplyEngineeringOverrideAsync(item, EngineeringOverrideField.Unit, value, "Engineer unit correction", false);
        internal string ReadLocation() => item.Location;
        /// <summary>
        /// The display name follows the current language.
        /// </summary>
        internal StageOption CreateStageOption(WorkStage value) => new(value, owner._arabic ? WorkStageDisplayNames.Arabic(value) : WorkStageDisplayNames.English(value));
        internal void SyncStage() {
            // Leaves the selection alone while the user is typing in or browsing the combo box, so
            // a refresh cannot overwrite a choice in progress.
            if (!stages.IsKeyboardFocusWithin && !stages.IsDropDownOpen)
                stages.SelectedValue = item.WorkStage;
        }
    }
}
