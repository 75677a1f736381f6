/*
 * Runs one in-grid manual row insertion on the BOQ grid. Mouse movement finds the tender family
 * under the pointer and shows an insert indicator. A click stages a blank manual item into a
 * wrapping view at the computed position and swaps that row's template to host an editor card.
 * Typing in the description runs a debounced background search of the source index, and ticked
 * results add their keys to selected. The result is delivered once through completion: a draft on
 * confirm, or null on Escape, Cancel row, window close, unload or any failure while staging.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private sealed class ManualInsertSession
    {
        /// <summary>
        /// Cancel checks this flag and completes with null only while it is false; the async
        /// handlers also stop once it is true.
        /// </summary>
        public bool done;

        /// <summary>
        /// Awaited by the caller; set to a draft on confirm or to null on any cancel path.
        /// TrySetResult makes later completions no-ops.
        /// </summary>
        public TaskCompletionSource<ManualInsertDraft?> completion;

        public TextBox description;

        /// <summary>
        /// Description of the group item directly above the insert point, or empty; Ctrl+D copies
        /// it into the description box.
        /// </summary>
        public string previousDescription;

        public ComplexBreakdownWorkspaceControl.StagedManualView stagedView;

        /// <summary>
        /// True from the start of a click until staging succeeds or fails. Mouse moves and further
        /// clicks are ignored while a pick is in progress.
        /// </summary>
        public bool picking;

        public DataGridRow hoverRow;

        /// <summary>
        /// Insert point computed by the last mouse move, or null when the pointer is not over an
        /// insertable row; a click does nothing while it is null.
        /// </summary>
        public ComplexBreakdownWorkspaceControl.OrderTarget target;

        public ComplexBreakdownWorkspaceControl.OrderAdorner indicator;

        public ComplexBreakdownWorkspaceControl owner;

        public QsWorksheetView originalView;

        public ManualItemPlacement placement;

        public BoqItem stagedItem;

        public System.Windows.Input.Cursor originalCursor;

        public TextBox unit;

        public TextBox quantity;

        public TextBlock matchLabel;

        public StackPanel matches;

        /// <summary>
        /// Keys of ticked search results. A HashSet, so ticking the same source twice stores it
        /// once.
        /// </summary>
        public HashSet<string> selected;

        public UIElement stagedContent;

        public ControlTemplate stagedTemplate;

        /// <summary>
        /// Token source of the newest search; replaced on each keystroke so older searches can tell
        /// they are stale.
        /// </summary>
        public CancellationTokenSource search;

        public ManualSourceIndex index;

        public ContentControl stagedHost;

        internal void Cancel()
        {
            if (!done)
            {
                completion.TrySetResult(null);
            }
        }


        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Cancel();
                e.Handled = true;
                return;
            }
            TextBox textBox = e.OriginalSource as TextBox;
            // The test is exact equality, so Ctrl+Shift or Ctrl+Alt combinations fall through
            // unhandled.
            if (textBox != null && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                if (e.Key == System.Windows.Input.Key.D && textBox == description)
                {
                    // BeginChange/EndChange group the select-and-replace into one undo unit, so a
                    // single Ctrl+Z restores the typed text.
                    textBox.BeginChange();
                    textBox.SelectAll();
                    textBox.SelectedText = previousDescription;
                    textBox.EndChange();
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.Z)
                {
                    textBox.Undo();
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.Y)
                {
                    textBox.Redo();
                    e.Handled = true;
                }
            }
        }


        internal void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Once a row is staged or a click is being processed, the indicator and target stay
            // frozen.
            if (stagedView != null || picking)
            {
                return;
            }
            hoverRow = ComplexBreakdownWorkspaceControl.ParentRow(e.OriginalSource as System.Windows.DependencyObject);
            target = null;
            BoqItem item = hoverRow?.Item as BoqItem;
            // The uint cast also turns negative kinds into large values, so only kinds 0, 1 and 2
            // can receive an insert.
            if (item == null || (uint)item.QsViewportKind > 2u)
            {
                indicator.Hide();
                return;
            }
            FamilyKeyMatch family = new FamilyKeyMatch();
            // Kind 0 items look up their family by item Id. Other kinds look up the family by
            // viewport family key and take its Key, which may be null when nothing is mapped.
            family.familyId = ((item.QsViewportKind == 0) ? owner.orderFamilies.GetValueOrDefault(item.Id) : owner.qsFamilies.GetValueOrDefault(item.QsViewportFamilyKey)?.Key);
            TenderFamilyGroup group = owner._families.FirstOrDefault(family.Matches);
            if (group == null)
            {
                indicator.Hide();
                return;
            }
            // Lower half means insert after: a 30-high row with the pointer at Y=20 gives 20 > 15,
            // so after is true.
            bool after = e.GetPosition(hoverRow).Y > hoverRow.ActualHeight / 2.0;
            // A kind 0 row anchors on itself. Other rows anchor on the group's last item when
            // inserting after, or its first item when inserting before, so the new item lands at a
            // group edge.
            target = ((item.QsViewportKind != 0) ? new ComplexBreakdownWorkspaceControl.OrderTarget(group.Key, after ? group.Items.LastOrDefault()?.Id : group.Items.FirstOrDefault()?.Id, after) : new ComplexBreakdownWorkspaceControl.OrderTarget(group.Key, item.Id, after));
            // Y of the row's bottom edge (after) or top edge (before) in grid coordinates, where
            // the indicator line is drawn.
            double line = hoverRow.TranslatePoint(new Point(0.0, after ? hoverRow.ActualHeight : 0.0), owner._boq).Y;
            indicator.Show(line, hoverRow.TranslatePoint(default(Point), owner._boq).Y, hoverRow.ActualHeight, owner.L("＋ Insert in ", "＋ إدراج داخل ") + group.Title);
        }


        internal async void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (stagedView != null || picking || target == null)
            {
                return;
            }
            e.Handled = true;
            picking = true;
            try
            {
                // Local copy so the rest of the method works on the target that was clicked.
                ComplexBreakdownWorkspaceControl.OrderTarget target = this.target;
                OrderTargetMatch match = new OrderTargetMatch();
                match.chosen = target;
                // Single throws if the family is missing or duplicated; the catch below reports it
                // and cancels.
                TenderFamilyGroup group = owner._families.Single(match.MatchesFamily);
                if (target.Anchor.HasValue)
                {
                    await originalView.EnsureItemAsync(target.Anchor.Value);
                }
                // The await may outlast the session or a view switch; continuing would stage into
                // a view no longer shown.
                if (done || owner.qsView != originalView)
                {
                    Cancel();
                    return;
                }
                BoqItem anchor = group.Items.FirstOrDefault(match.MatchesAnchor);
                // Prefers the anchor's position in the view and falls back to the hovered row's
                // item. Example: anchor at view index 4 with After true gives 5 after the
                // increment below.
                int viewIndex = ((anchor != null) ? originalView.IndexOf(anchor) : ((hoverRow != null) ? originalView.IndexOf(hoverRow.Item) : (-1)));
                if (viewIndex < 0)
                {
                    Cancel();
                    return;
                }
                if (target.After)
                {
                    viewIndex++;
                }
                int anchorIndex = ((anchor != null) ? group.Items.ToList().IndexOf(anchor) : (-1));
                // Example: anchor at group position 2 gives 2 when inserting after, or 1 when
                // inserting before. A missing anchor gives a negative index, so the description
                // above is empty.
                int aboveIndex = (target.After ? anchorIndex : (anchorIndex - 1));
                previousDescription = ((aboveIndex >= 0) ? group.Items[aboveIndex].TenderDescription : "");
                placement = new ManualItemPlacement(group.Key, group.Title, group.Description, group.System, target.Anchor, target.After, "");
                BoqItem staged = (stagedItem = new BoqItem
                {
                    IsManual = true,
                    Discipline = owner._discipline,
                    Description = "",
                    Unit = "",
                    Quantity = 0m
                });
                // Wraps the original view with the blank item inserted at viewIndex; the grid
                // shows this view until the session ends.
                stagedView = new ComplexBreakdownWorkspaceControl.StagedManualView(originalView, viewIndex, staged);
                indicator.Hide();
                owner._boq.Cursor = originalCursor;
                owner._boq.ItemsSource = stagedView;
                owner._boq.ScrollIntoView(staged);
                // Yields until Loaded priority so the grid can generate the staged row's container
                // before it is looked up.
                await owner.Dispatcher.InvokeAsync(delegate
                {
                }, System.Windows.Threading.DispatcherPriority.Loaded);
                owner._boq.UpdateLayout();
                // No container means the row could not be realised, so there is nowhere to host
                // the editor.
                if (!(owner._boq.ItemContainerGenerator.ContainerFromItem(staged) is DataGridRow row))
                {
                    Cancel();
                    return;
                }
                StackPanel panel = new StackPanel
                {
                    Margin = new Thickness(8.0),
                    MaxWidth = Math.Max(500.0, owner._boq.ActualWidth - 60.0),
                    FlowDirection = (owner._arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight)
                };
                panel.Children.Add(EngineeringWorkspaceUi.Text(owner.L("NEW ROW • draft — Ctrl+D copies only the description above", "صف جديد • مسودة — Ctrl+D لنسخ الوصف السابق فقط"), 11.0, bold: true, "#082B58"));
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(90.0)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(110.0)
                });
                description.TextWrapping = TextWrapping.Wrap;
                description.AcceptsReturn = true;
                description.MinHeight = 46.0;
                description.ToolTip = owner.L("Description", "الوصف");
                unit.ToolTip = owner.L("Unit", "الوحدة");
                quantity.ToolTip = owner.L("Quantity", "الكمية");
                grid.Children.Add(description);
                Grid.SetColumn(unit, 1);
                Grid.SetColumn(quantity, 2);
                unit.Margin = new Thickness(5.0, 0.0, 5.0, 0.0);
                grid.Children.Add(unit);
                grid.Children.Add(quantity);
                panel.Children.Add(grid);
                panel.Children.Add(matchLabel);
                panel.Children.Add(new ScrollViewer
                {
                    Content = matches,
                    MaxHeight = 170.0,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
                WrapPanel buttons = new WrapPanel();
                Button confirm = new Button
                {
                    Content = owner.L("Review destinations / selected links", "مراجعة الوجهات / المصادر المحددة"),
                    Margin = new Thickness(0.0, 5.0, 8.0, 0.0),
                    Padding = new Thickness(12.0, 5.0, 12.0, 5.0)
                };
                confirm.SetResourceReference(Button.StyleProperty, "TenderPrimaryButton");
                confirm.Click += delegate
                {
                    // Same draft as OnConfirm; the selected keys are copied to an array at the
                    // moment of the click.
                    completion.TrySetResult(new ManualInsertDraft(placement, description.Text, unit.Text, quantity.Text, selected.ToArray()));
                };
                buttons.Children.Add(confirm);
                Button cancelRow = new Button
                {
                    Content = owner.L("Cancel row", "إلغاء الصف"),
                    Margin = new Thickness(0.0, 5.0, 0.0, 0.0),
                    Padding = new Thickness(12.0, 5.0, 12.0, 5.0)
                };
                cancelRow.SetResourceReference(Button.StyleProperty, "TenderButton");
                cancelRow.Click += delegate
                {
                    Cancel();
                };
                buttons.Children.Add(cancelRow);
                panel.Children.Add(buttons);
                FrameworkElementFactory visualTree = new FrameworkElementFactory(typeof(ContentControl))
                {
                    Name = "ManualDraftHost"
                };
                stagedContent = EngineeringWorkspaceUi.Card(panel, "#F5F9FF", 0.0);
                stagedTemplate = new ControlTemplate(typeof(DataGridRow))
                {
                    VisualTree = visualTree
                };
                // The row template is swapped to host the editor card; OnLoadingRow reapplies it when the
                // grid regenerates the row's container.
                HostEditor(row);
                description.Focus();
                System.Windows.Input.Keyboard.Focus(description);
            }
            catch (Exception ex)
            {
                // Any staging failure is reported to the view model and ends the session with
                // null.
                owner._vm.ReportBreakdownInputIssue(ex.Message);
                Cancel();
            }
        }


        internal void OnConfirm(object sender, System.Windows.RoutedEventArgs e)
        {
            completion.TrySetResult(new ManualInsertDraft(placement, description.Text, unit.Text, quantity.Text, selected.ToArray()));
        }


        internal void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            Cancel();
        }


        internal async void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Cancels the previous debounce or search so only the latest keystroke produces
            // results.
            search?.Cancel();
            CancellationTokenSource current = (search = new CancellationTokenSource());
            // Both fields are captured now, so the search uses the text as it was when this
            // keystroke fired.
            string text = description.Text;
            string symbol = unit.Text;
            try
            {
                // 110 ms debounce; a keystroke inside the window cancels this delay, which throws
                // OperationCanceledException.
                await Task.Delay(110, current.Token);
                // The search runs off the UI thread with a cap of 100 results and the same token,
                // so a newer keystroke can stop it.
                IReadOnlyList<RenriRio.Core.UseCases.ManualSourceMatch> matchesResult = await Task.Run(() => index.Search(text, symbol, 100, current.Token), current.Token);
                // After the await, results are dropped if the session has ended or a newer search
                // replaced this one.
                if (done || search != current)
                {
                    return;
                }
                matches.Children.Clear();
                // Rebuilding the list discards earlier ticks, so a link must be chosen again after
                // the description or unit changes.
                selected.Clear();
                matchLabel.Text = owner.L($"{matchesResult.Count} matching sources • select to link existing quantities", $"{matchesResult.Count} مصدر مطابق • حدد لربط الكميات الموجودة");
                foreach (RenriRio.Core.UseCases.ManualSourceMatch match in matchesResult)
                {
                    ManualSourceEntry entry = match.Entry;
                    CheckBox checkBox = new CheckBox
                    {
                        Content = (entry.Description + " — " + entry.Source.Quantity + " " + entry.Unit + " · " + entry.Location),
                        Margin = new Thickness(0.0, 4.0, 0.0, 4.0),
                        ToolTip = match.Kind.ToString()
                    };
                    checkBox.Checked += delegate
                    {
                        selected.Add(entry.Key);
                    };
                    checkBox.Unchecked += delegate
                    {
                        selected.Remove(entry.Key);
                    };
                    matches.Children.Add(checkBox);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Other errors are shown in place of the match count rather than ending the
                // session.
                matchLabel.Text = ex.Message;
            }
        }

        internal void OnWindowClosed(object sender, System.EventArgs e)
        {
            Cancel();
        }

        internal void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Cancel();
        }

        internal void HostEditor(DataGridRow row)
        {
            // Does nothing until OnMouseDown has built the template and card.
            if (stagedTemplate != null)
            {
                // The card is detached from the previous host first, since a WPF element can have
                // only one parent.
                if (stagedHost != null)
                {
                    stagedHost.Content = null;
                }
                row.Template = stagedTemplate;
                row.ApplyTemplate();
                // The named ContentControl exists only after ApplyTemplate has built the row's
                // visual tree from the factory.
                stagedHost = stagedTemplate.FindName("ManualDraftHost", row) as ContentControl;
                if (stagedHost != null)
                {
                    stagedHost.Content = stagedContent;
                }
            }
        }

        internal void OnLoadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            // Reference comparison, so only the container for the staged item gets the editor.
            if (e.Row.Item == stagedItem)
            {
                HostEditor(e.Row);
            }
        }

        internal void OnUnloadingRow(object sender, System.Windows.Controls.DataGridRowEventArgs e)
        {
            // Rows not carrying the editor template are left alone.
            if (stagedTemplate == null || e.Row.Template != stagedTemplate)
            {
                return;
            }
            if (stagedTemplate.FindName("ManualDraftHost", e.Row) is ContentControl host)
            {
                host.Content = null;
            }
            // Clearing the template and detaching the card stop a recycled container from showing
            // the editor for another item, and free the card for HostEditor.
            e.Row.ClearValue(Control.TemplateProperty);
        }
    }

    /// <summary>
    /// Predicate object used with FirstOrDefault; string equality means a null familyId matches
    /// only a group whose Key is also null.
    /// </summary>
    private sealed class FamilyKeyMatch
    {
        public string familyId;
        internal bool Matches(TenderFamilyGroup f)
        {
            return f.Key == familyId;
        }
    }

    /// <summary>
    /// Predicates over the snapshot target: one picks its family group by key, the other picks the
    /// anchor item within that group.
    /// </summary>
    private sealed class OrderTargetMatch
    {
        public ComplexBreakdownWorkspaceControl.OrderTarget chosen;
        internal bool MatchesFamily(TenderFamilyGroup f)
        {
            return f.Key == chosen.Family;
        }

        internal bool MatchesAnchor(BoqItem i)
        {
            System.Guid id = i.Id;
            System.Guid? anchor = chosen.Anchor;
            // With no anchor, no item matches, so OnMouseDown falls back to the hovered row's
            // position.
            if (!anchor.HasValue)
            {
                return false;
            }
            return id == anchor.GetValueOrDefault();
        }
    }
}
