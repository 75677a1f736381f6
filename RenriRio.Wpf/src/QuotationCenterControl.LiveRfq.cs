/*
 * Handles the quotation workspace's expanded layout and its focus mode, and keeps the live RFQ
 * view in step with its source items. Expanding collapses the surrounding surfaces and resizes the
 * stages. Focus mode moves a panel into an overlay grid laid over the page and stores a restore
 * closure, which RestoreQuotationFocus runs once. Weak property-changed handlers on the committed
 * selection and on each BoQ item cancel pending preparation and recommendation work and bump the
 * request counters. They then restart an idle timer, whose tick refreshes procurement.
 * Generated-section conflicts are resolved only after confirmation, and the live sheet grid shows
 * _liveSheetRows.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using System.Buffers.Text;
using System.Xml.Linq;
using System.Windows;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media;
using RenriRio.Infrastructure.Services;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WindowsSystemParameters = System.Windows.SystemParameters;
namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// Switches between the normal and expanded layouts. Expanded mode sets the page margin to 4
    /// and collapses the hero, navigation, status and metrics surfaces and every stage metric card;
    /// collapsing makes each one visible again.
    /// </summary>
    void SetWorkspaceExpansion(bool expanded)
    {
        // Returning when the requested state already holds keeps _workspaceNormalMargin from being
        // overwritten with the expanded margin of 4, which the collapse path would then restore.
        if (_workspaceExpanded == expanded || Content is not Grid page)
        {
            return;
        }
        if (expanded)
        {
            // The margin is captured only on entering expanded mode, so collapsing restores
            // whatever margin was in effect just before.
            _workspaceNormalMargin = page.Margin;
        }
        _workspaceExpanded = expanded;
        page.Margin = expanded ? new Thickness(4) : _workspaceNormalMargin;
        if (_workspaceHeroSurface is not null)
        {
            _workspaceHeroSurface.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        }
        if (_workspaceNavigationSurface is not null)
        {
            _workspaceNavigationSurface.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        }
        if (_workspaceStatus is not null)
        {
            _workspaceStatus.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        }
        // The metrics panel's parent is hidden rather than the panel itself, so the whole surface
        // that holds it collapses.
        if (_selectedItemsMetricsPanel?.Parent is UIElement statusSurface)
        {
            statusSurface.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        }
        foreach (var card in _stageMetricCards)
        {
            card.Item1.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        }
        WorkspaceExpansionChanged?.Invoke(expanded);
        UpdateWorkspaceExpandButtons();
        ResizeSelectedItemsFrame();
        ResizeRemainingStages();
        // Focus returns to the remembered editing element only if it is still visible, enabled and
        // not one of the expand buttons. The field is cleared either way, so a stale element is
        // never refocused on a later toggle.
        var editing = _workspaceEditingFocus as UIElement;
        if (editing is not null && editing.IsVisible && editing.IsEnabled
            && !_workspaceExpandButtons.Any(button => ReferenceEquals(button.Item1, editing)))
        {
            Keyboard.Focus(editing);
        }
        _workspaceEditingFocus = null;
    }

    /// <summary>
    /// Wraps each of the five tabs' content in a two-row grid. The auto-height header row holds the
    /// title and a right-docked expand button, plus Manage selection on the vendors tab. The star
    /// row holds the original body.
    /// </summary>
    void InitializeQuotationFocus()
    {
        List<(TabItem Tab, string En, string Ar)> tabs =
        [
            (QuotationsTab,"Supplier Quotations","عروض الموردين"),
            (ComparisonTab,"Comparison","المقارنة"),
            (HistoryTab,"History & Audit","السجل والمراجعة"),
            (VendorsTab,"Vendor Database","قاعدة الموردين"),
            (RfqsTab,"RFQ history","سجل طلبات الأسعار")
        ];
        foreach (var item in tabs)
        {
            // The tab content is detached before being added to the new host, because a WPF
            // element can have only one logical parent.
            var body = (UIElement)item.Tab.Content!;
            item.Tab.Content = null;
            Grid host = new();
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            DockPanel header = new();
            var expand = WorkspaceExpandButton("QcExpand" + item.Tab.Name);
            DockPanel.SetDock(expand, Dock.Right);
            header.Children.Add(expand);
            if (item.Tab == VendorsTab)
            {
                var manage = Buttonq("Manage selection", "إدارة المحدد", ShowVendorManagement);
                DockPanel.SetDock(manage, Dock.Right);
                header.Children.Add(manage);
            }
            // The label is added last so it fills the DockPanel space left by the right-docked
            // buttons.
            header.Children.Add(Labelq(item.En, item.Ar, 18, true));
            host.Children.Add(header);
            Grid.SetRow(body, 1);
            host.Children.Add(body);
            item.Tab.Content = host;
            _focusTabHosts[item.Tab] = host;
        }
        // Escape closes the vendor data panel first, and only when none is open does it leave
        // focus mode, so each press undoes one layer.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _vendorDataPanel is not null)
            {
                CloseVendorDataInformation();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _focusOverlay is not null)
            {
                RestoreQuotationFocus();
                e.Handled = true;
            }
        };
        // On unload, the focus overlay is restored so any moved panel goes back to its original
        // host.
        Unloaded += (_, _) =>
        {
            RestoreQuotationFocus();
            CloseVendorDataInformation();
        };
    }

    /// <summary>
    /// Acts as a toggle that depends on state. With remaining stages installed it toggles workspace
    /// expansion, and index 0 with an existing procurement tab goes to FocusSelectedItems. An open
    /// overlay is restored; otherwise the panel at index is moved into a focus overlay.
    /// </summary>
    void FocusProcurementPanel(int index)
    {
        if (_remainingStagesInstalled)
        {
            ToggleWorkspaceExpansion();
            return;
        }
        if (index == 0 && _existingProcurementTab is not null)
        {
            FocusSelectedItems();
            return;
        }
        if (_focusOverlay is not null)
        {
            RestoreQuotationFocus();
            return;
        }
        // Position, row, column, span and the three heights are recorded so the restore closure
        // can put the panel back exactly where it was.
        var panel = _procurementPanels[index];
        var position = _procurementColumns.Children.IndexOf(panel);
        var row = Grid.GetRow(panel);
        var column = Grid.GetColumn(panel);
        var span = Grid.GetColumnSpan(panel);
        var scopeHeight = _scopeGrid.Height;
        var vendorsHeight = _recommended.Height;
        var bodyHeight = _body.Height;
        // Example: an ActualHeight of 900 gives a focus height of 650, while 400 is clamped up to
        // 220. The composer uses its own rule, so 900 gives 440 and anything under 640 gives 180.
        double focusHeight = Math.Max(220, ActualHeight - 250);
        if (index == 0)
        {
            _scopeGrid.Height = focusHeight;
        }
        if (index == 1)
        {
            _recommended.Height = focusHeight;
        }
        if (index == 2)
        {
            _body.Height = Math.Max(180, ActualHeight - 460);
        }
        // The panel leaves _procurementColumns before ShowQuotationFocus adds it to the overlay
        // layout, since it cannot have two parents.
        _procurementColumns.Children.Remove(panel);
        Grid.SetRow(panel, 0);
        Grid.SetColumn(panel, 0);
        Grid.SetColumnSpan(panel, 1);
        // Both title arrays are indexed by index, so index must be 0, 1 or 2.
        string[] titles = ["Selected RFQ Items", "Recommended Vendor Packs by Market", "RFQ & Email Composer"];
        string[] titlesAr = ["بنود طلب الأسعار", "الموردون حسب سوق الشراء", "محرر طلب الأسعار والبريد"];
        // The restore closure reinserts the panel at its recorded index with its old grid
        // placement, resets the heights, then calls ResizeProcurement.
        ShowQuotationFocus(panel, Lq(titles[index], titlesAr[index]), () =>
        {
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            Grid.SetColumnSpan(panel, span);
            _procurementColumns.Children.Insert(position, panel);
            _scopeGrid.Height = scopeHeight;
            _recommended.Height = vendorsHeight;
            _body.Height = bodyHeight;
            ResizeProcurement();
        });
    }

    void FocusQuotationTab(TabItem tab, string en, string ar)
    {
        ToggleWorkspaceExpansion();
    }

    /// <summary>
    /// Builds the overlay Border: a header with a Restore button and the title in row 0, and the
    /// caller's body in row 1.
    /// </summary>
    void ShowQuotationFocus(UIElement body, string title, Action restore)
    {
        var page = (Grid)Content!;
        Grid layout = new();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        DockPanel header = new() { Margin = new Thickness(15, 5, 15, 8) };
        var back = Buttonq("↙ Restore · Esc", "↙ رجوع · Esc", RestoreQuotationFocus);
        DockPanel.SetDock(back, Dock.Right);
        header.Children.Add(back);
        header.Children.Add(Labelq(title + " · " + Lq("Focus mode", "وضع التركيز"), title, 22, true));
        layout.Children.Add(header);
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        Border panel = new()
        {
            Style = QStyle("QuotationPanel"),
            Background = new LinearGradientBrush(Colors.White, Color.FromRgb(241, 248, 255), 90),
            Child = layout,
            Margin = new Thickness(2),
            Padding = new Thickness(8)
        };
        // Spanning three rows with a ZIndex of 100 lets the overlay cover the page rows and draw
        // above its siblings.
        Grid.SetRowSpan(panel, 3);
        Panel.SetZIndex(panel, 100);
        page.Children.Add(panel);
        _focusOverlay = panel;
        // The stored closure first removes the body from the overlay layout, so the caller's
        // restore can add it back to its original parent.
        _restoreFocus = () =>
        {
            layout.Children.Remove(body);
            restore();
        };
        // The 120 ms fade-in runs only when the system client-area animation setting is on.
        if (WindowsSystemParameters.ClientAreaAnimation)
        {
            panel.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        }
        back.Focus();
    }

    /// <summary>
    /// Both fields are cleared before restore runs, so a second call from Escape or Unloaded finds
    /// no overlay and returns; the restore therefore happens at most once.
    /// </summary>
    void RestoreQuotationFocus()
    {
        if (_focusOverlay is null)
        {
            return;
        }
        var overlay = _focusOverlay;
        _focusOverlay = null;
        ((Grid)Content!).Children.Remove(overlay);
        var restore = _restoreFocus;
        _restoreFocus = null;
        restore?.Invoke();
    }

    /// <summary>
    /// PropertyChangedEventManager keeps weak subscriptions, so the view model and items do not
    /// hold the control alive through these handlers.
    /// </summary>
    void InitializeLiveRfq()
    {
        PropertyChangedEventManager.AddHandler(_viewModel, CommittedRfqSelectionChanged, nameof(MainViewModel.ActiveRfqSelection));
        _localizers.Add(RefreshLiveSheet);
        // The idle timer stops itself before refreshing, so each burst of changes yields one
        // refresh.
        _liveRfqIdle.Tick += async (_, _) =>
        {
            _liveRfqIdle.Stop();
            await RefreshProcurementSafelyAsync();
        };
        // Item sources are attached on Loaded and detached on Unloaded; the empty property name
        // subscribes to every property change.
        Loaded += (_, _) => ObserveRfqSources();
        Unloaded += (_, _) =>
        {
            _liveRfqIdle.Stop();
            _liveSheetWindow?.Close();
            foreach (var item in _liveRfqSources)
            {
                PropertyChangedEventManager.RemoveHandler(item, SourceEngineeringChanged, "");
            }
            _liveRfqSources.Clear();
        };
    }

    /// <summary>
    /// Incrementing the resume, epoch and request counters and cancelling both tokens lets results
    /// tagged with older counter values be told apart from those of the new selection.
    /// </summary>
    void CommittedRfqSelectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        _resumeRequest++;
        _resumingBatch = false;
        _rfqPreparationCancellation?.Cancel();
        _recommendationCancellation?.Cancel();
        _recommendationEpoch++;
        _recommendationRequest++;
        _procurementRefreshKey = "";
        UpdateEmailActionHierarchy();
        // Stopping then starting restarts the interval. Three changes inside one interval
        // therefore produce a single refresh, one interval after the last change.
        _liveRfqIdle.Stop();
        _liveRfqIdle.Start();
    }

    /// <summary>
    /// Diffs the handoff's current items against the tracked set: dropped items are unsubscribed,
    /// and new items are subscribed.
    /// </summary>
    void ObserveRfqSources()
    {
        HashSet<BoqItem> items = new QuotationCenterHandoffService()
            .Resolve(_viewModel.State).Items.ToHashSet();
        // ToArray materializes the lazy Except before _liveRfqSources is modified inside the loop.
        foreach (var removed in _liveRfqSources.Except(items).ToArray())
        {
            PropertyChangedEventManager.RemoveHandler(removed, SourceEngineeringChanged, "");
            _liveRfqSources.Remove(removed);
        }
        foreach (var item in items)
        {
            // HashSet.Add returns false for an item already tracked, so no item gets a second
            // handler.
            if (_liveRfqSources.Add(item))
            {
                PropertyChangedEventManager.AddHandler(item, SourceEngineeringChanged, "");
            }
        }
    }

    void SourceEngineeringChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only properties that feed RFQ content count. An empty or null name means all properties
        // changed, under the INotifyPropertyChanged convention.
        if (args.PropertyName is nameof(BoqItem.Description) or nameof(BoqItem.GeneralDescription)
            or nameof(BoqItem.Quantity) or nameof(BoqItem.Material) or nameof(BoqItem.Unit)
            or nameof(BoqItem.SizeOrCapacity) or nameof(BoqItem.PressureOrRating)
            or nameof(BoqItem.Specification) or nameof(BoqItem.TechnicalQualifiers)
            or nameof(BoqItem.EngineeringAnalysis) or nameof(BoqItem.Discipline)
            or nameof(BoqItem.WorkStage) or nameof(BoqItem.System) or nameof(BoqItem.Section)
            or nameof(BoqItem.Group) or nameof(BoqItem.PricingContextOverrides) or "" or null)
        {
            _rfqPreparationCancellation?.Cancel();
            _recommendationCancellation?.Cancel();
            _recommendationEpoch++;
            _recommendationRequest++;
            var activeRfq = _viewModel.State.Procurement.CurrentRfq;
            if (activeRfq is not null)
            {
                // The active RFQ is marked Stale and its input fingerprint is emptied, so it no
                // longer matches the edited inputs.
                activeRfq.Status = RfqPreparationStatus.Stale;
                activeRfq.InputFingerprint = "";
            }
            UpdateEmailActionHierarchy();
            _liveRfqIdle.Stop();
            _liveRfqIdle.Start();
        }
    }

    async Task ResolveGeneratedContentAsync()
    {
        // Editor contents are saved to the draft first, so the conflict check sees unsaved edits.
        SaveEditorToDraft();
        var draft = _editingDraft;
        if (draft is null || !draft.GeneratedContentConflict)
        {
            return;
        }
        var replacement = draft.PendingGeneratedSectionHtml;
        // Nothing changes when the pending section is empty or the user declines the confirmation,
        // which shows the pending section as plain text.
        if (replacement.Length == 0
            || !_interaction.Confirm(
                Lq("Replace only the generated engineering section with the current RFQ items? Edits inside that section will be retained in draft history. Text outside it is preserved.",
                    "استبدال القسم الهندسي المولّد فقط بالبنود الحالية؟ ستُحفظ تعديلاتك داخل هذا القسم في سجل المسودة، ويظل النص خارجه محفوظًا.")
                + "\n\n" + RfqGeneratedContent.Plain(replacement),
                Lq("Review current RFQ items", "مراجعة البنود الحالية")))
        {
            return;
        }
        // The full body from before the replacement is logged in the draft audit.
        draft.Audit.Add(new QuotationAuditEntry
        {
            Action = "ENGINEERING_SECTION_REPLACED_AFTER_REVIEW",
            Details = draft.BodyHtml
        });
        // When a generated section can be found, it is stored as GeneratedSectionHtml before
        // Replace applies the reviewed one.
        var previous = RfqGeneratedContent.Extract(draft.BodyHtml);
        if (previous.Length > 0)
        {
            draft.GeneratedSectionHtml = previous;
            RfqGeneratedContent.Replace(draft, replacement);
        }
        else
        {
            // No generated section could be extracted from the body, so the reviewed
            // section is appended and the existing text is kept as it is.
            draft.BodyHtml += replacement;
            draft.Body = RfqGeneratedContent.Plain(draft.BodyHtml);
            draft.GeneratedSectionHtml = RfqGeneratedContent.Extract(draft.BodyHtml);
            draft.GeneratedSectionText = RfqGeneratedContent.Plain(replacement);
            draft.GeneratedContentConflict = false;
            draft.PendingGeneratedSectionHtml = "";
        }
        // Reviewed is reset so the changed draft needs review again; the editor is then reloaded
        // and the state persisted.
        draft.Reviewed = false;
        draft.EditedAtUtc = DateTimeOffset.UtcNow;
        LoadEmailDraft();
        await _viewModel.SaveStateAsync();
    }

    /// <summary>
    /// Builds the live sheet with open and export buttons, a summary line and a read-only,
    /// virtualized grid bound to _liveSheetRows. Its flow direction follows Ar.
    /// </summary>
    FrameworkElement CreateLiveSheetContent()
    {
        DockPanel root = new()
        {
            Margin = new Thickness(18),
            Background = Brushes.White,
            FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 12) };
        _liveSheetOpen = Buttonq("Open Excel live", "فتح الإكسل الحي", async () => await OpenCurrentRfqWorkbookAsync());
        actions.Children.Add(_liveSheetOpen);
        _liveSheetExport = Buttonq("Export RFQ batch", "تصدير دفعة الطلبات", async () => await ExportBatchAsync());
        actions.Children.Add(_liveSheetExport);
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        _liveSheetSummary = new TextBlock { Margin = new Thickness(0, 0, 0, 10), FontSize = 14 };
        DockPanel.SetDock(_liveSheetSummary, Dock.Top);
        root.Children.Add(_liveSheetSummary);
        _liveSheetGrid = new DataGrid
        {
            Style = QStyle("QcItemsGrid"),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            ItemsSource = _liveSheetRows
        };
        // Star widths split in the ratio 3:1:0.5:0.7, so Description gets 3/5.2, about 58%.
        // Quantity uses N2, which shows 12.5 as 12.50.
        foreach (var (en, ar, property, width) in new[]
        {
            ("Description", "الوصف", "Description", 3d),
            ("Size", "المقاس", "Size", 1d),
            ("Unit", "الوحدة", "Unit", .5),
            ("Quantity", "الكمية", "Quantity", .7)
        })
        {
            _liveSheetGrid.Columns.Add(new DataGridTextColumn
            {
                Header = Lq(en, ar),
                Binding = new Binding(property) { StringFormat = property == "Quantity" ? "N2" : null },
                Width = new DataGridLength(width, DataGridLengthUnitType.Star)
            });
        }
        root.Children.Add(_liveSheetGrid);
        // RefreshLiveSheet fills the rows before the content is returned, and it is also listed in
        // _localizers.
        RefreshLiveSheet();
        return root;
    }
}
