/*
 * Gates workspace pages and controls on commercial feature access, and drives page switching with
 * back and forward history. ApplyCommercialWorkspaceAvailability reads permissions from
 * _commercialAccess and enables or disables grids, tabs and nav buttons, closes template windows,
 * and starts or revokes the quick-drop bridge. NavigateTo is the one path for changing pages: the
 * tab selection handler, snapshot restore and access changes all go through it, and it checks a
 * page's required feature through TryUseCommercialFeature, which may open the modal access dialog.
 * Two flags, _restoringNavigation and _synchronizingWorkspaceSelection, keep restores out of
 * history and stop programmatic tab selection from re-entering navigation. Discipline source tabs
 * are filled on first selection and emptied by ResetSourceWorkspaces.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Permissions are read again on every call, so it can run repeatedly; a page whose feature is
    /// now denied is left before its tabs are disabled.
    /// </summary>
    private void ApplyCommercialWorkspaceAvailability()
    {
        var newProcessing = _commercialAccess.Allows(CommercialFeature.NewProcessing);
        // Without NewProcessing both breakdown grids become read-only and the currency can't
        // change, but the grids stay visible.
        MechanicalBreakdownGrid.IsReadOnly = ElectricalBreakdownGrid.IsReadOnly = !newProcessing;
        ProjectCurrencyCombo.IsEnabled = newProcessing;

        // Pricing is gated by RfqMailCenter and variation orders by MepTools; NavigateTo's
        // requiredFeature switch uses the same mapping, so change both together.
        var pricing = _commercialAccess.Allows(CommercialFeature.RfqMailCenter);
        var variationOrders = _commercialAccess.Allows(CommercialFeature.MepTools);
        var companyTemplates = _commercialAccess.Allows(CommercialFeature.CompanyTemplate);
        var quickDropBox = _commercialAccess.Allows(CommercialFeature.QuickDropBox);
        // && binds tighter than ||, so this reads as (on Pricing without pricing) or (on
        // VariationOrders without variationOrders).
        if (_currentPage == AppPage.Pricing && !pricing || _currentPage == AppPage.VariationOrders && !variationOrders)
        {
            // Home has no required feature, so this can't open the access dialog; with
            // recordHistory false the denied page isn't pushed onto back history.
            NavigateTo(AppPage.Home, animate: false, recordHistory: false);
        }

        PricingTab.IsEnabled = PricingNav.IsEnabled = PricingRailNav.IsEnabled = pricing;
        VariationOrdersTab.IsEnabled = VariationOrdersNav.IsEnabled = VariationOrdersRailNav.IsEnabled = variationOrders;
        QuotationCenterHost.IsEnabled = pricing;
        VariationOrdersWorkspace.IsEnabled = variationOrders;
        // Tools are closed only once the workspace has been initialized.
        if (!variationOrders && _variationOrdersInitialized)
        {
            VariationOrdersWorkspace.CloseAllTools();
        }
        ExportWorkspace.ApplyCommercialAccess();
        if (!companyTemplates)
        {
            // ToArray takes a copy before closing, because closing a window changes
            // Application.Windows during the loop; ?? [] covers a null Application.Current.
            foreach (var window in Application.Current?.Windows.Cast<Window>()
                         .Where(window => window is CustomTemplateLibraryWindow ||
                                          window is CompanyTemplateReviewWindow ||
                                          window is CompanyTemplateAdvancedWindow)
                         .ToArray() ?? [])
            {
                window.Close();
            }
        }

        if (quickDropBox)
        {
            InitializeQuickDropBridge();
        }
        else
        {
            // The revoke task is discarded and not awaited, so this method returns before it
            // finishes.
            _ = RevokeQuickDropWorkspaceAsync();
        }
    }

    /// <summary>
    /// Marks the routed event handled, so the input goes no further, and shows the NewProcessing
    /// lock screen when that feature is denied.
    /// </summary>
    private void GuardProductiveWorkspaceInput(object sender, RoutedEventArgs e)
    {
        if (_commercialAccess.Allows(CommercialFeature.NewProcessing))
        {
            return;
        }

        e.Handled = true;
        ShowCommercialAccess(CommercialFeature.NewProcessing);
    }

    /// <summary>
    /// Returns false only when the page's required feature is still denied after the access dialog;
    /// every other call returns true.
    /// </summary>
    private bool NavigateTo(AppPage page, bool animate = true, bool recordHistory = true)
    {
        using var performanceMetric = PipelineTiming.Measure($"Navigate: {page}");
        CommercialFeature? requiredFeature = page switch
        {
            AppPage.Pricing => CommercialFeature.RfqMailCenter,
            AppPage.VariationOrders => CommercialFeature.MepTools,
            _ => null
        };
        // Pages other than Pricing and VariationOrders map to null and skip the access check.
        if (requiredFeature is { } feature && !TryUseCommercialFeature(feature))
        {
            return false;
        }
        if (page is AppPage.Mechanical or AppPage.Electrical)
        {
            EnsureBreakdownEditors();
        }
        if (page != AppPage.Pricing)
        {
            _quotationCenterControl?.RestoreExpandedWorkspace();
        }

        // Captured before full screen is left and before _currentPage changes; on the first
        // navigation there is no current page, so nothing is recorded.
        var snapshot = _currentPage is { } current
            ? CaptureNavigationSnapshot(current)
            : null;
        if (_isBreakdownFullScreen && page != _fullScreenBreakdownPage)
        {
            ExitBreakdownFullScreen();
        }

        var changed = _currentPage != page;
        // Re-selecting the same page records nothing. A new navigation clears forward history:
        // Home, Import, back to Home, then Export leaves Import unreachable by forward.
        if (changed && recordHistory && !_restoringNavigation && snapshot is not null)
        {
            _backHistory.Push(snapshot);
            _forwardHistory.Clear();
        }
        _currentPage = page;
        var expectedTab = WorkspaceTabFor(page);
        using (PipelineTiming.Measure("Navigation tab selection"))
        if (!ReferenceEquals(WorkspaceTabs.SelectedItem, expectedTab))
        {
            // WorkspaceTabs_SelectionChanged returns early while this is true; without it, setting
            // SelectedItem would call NavigateTo again recursively.
            _synchronizingWorkspaceSelection = true;
            try
            {
                WorkspaceTabs.SelectedItem = expectedTab;
            }
            finally
            {
                _synchronizingWorkspaceSelection = false;
            }
        }
        EnsureWorkspaceReady(page);
        HomeNav.IsChecked = page == AppPage.Home;
        ImportNav.IsChecked = page == AppPage.Import;
        MechanicalNav.IsChecked = page == AppPage.Mechanical;
        ElectricalNav.IsChecked = page == AppPage.Electrical;
        QuantitySurveyNav.IsChecked = page == AppPage.QuantitySurvey;
        PricingNav.IsChecked = page == AppPage.Pricing;
        VariationOrdersNav.IsChecked = page == AppPage.VariationOrders;
        ExportNav.IsChecked = page == AppPage.Export;
        HomeRailNav.IsChecked = page == AppPage.Home;
        ImportRailNav.IsChecked = page == AppPage.Import;
        MechanicalRailNav.IsChecked = page == AppPage.Mechanical;
        ElectricalRailNav.IsChecked = page == AppPage.Electrical;
        QuantitySurveyRailNav.IsChecked = page == AppPage.QuantitySurvey;
        PricingRailNav.IsChecked = page == AppPage.Pricing;
        VariationOrdersRailNav.IsChecked = page == AppPage.VariationOrders;
        ExportRailNav.IsChecked = page == AppPage.Export;
        // Builds the icon, localized title and subtitle for the header; the default arm covers
        // Home and any unlisted page.
        var headerPage = page switch
        {
            AppPage.Import => (EngineeringIconKind.ImportBoq, _localization.T("Import BOQs"), _localization.T("ImportSubtitle")),
            AppPage.Mechanical => (EngineeringIconKind.Mechanical, _localization.T("Mechanical Estimation"), _localization.T("EstimationWorkspaceSubtitle")),
            AppPage.Electrical => (EngineeringIconKind.Electrical, _localization.T("Electrical Estimation"), _localization.T("EstimationWorkspaceSubtitle")),
            AppPage.QuantitySurvey => (EngineeringIconKind.QuantitySurvey, _localization.T("Quantity Survey"), _localization.T("QuantitySurveySubtitle")),
            AppPage.CostDatabase => (EngineeringIconKind.CostDatabase, _localization.T("Cost Database"), _localization.T("CostDatabaseSubtitle")),
            AppPage.Pricing => (EngineeringIconKind.Rfq, _localization.T("Quotation Center"), _localization.T("PricingSubtitle")),
            AppPage.VariationOrders => (EngineeringIconKind.VariationOrder, _localization.T("MEP Tools"), _localization.T("MepToolsSubtitle")),
            AppPage.Export => (EngineeringIconKind.ExportPackage, _localization.T("Export Package"), _localization.T("ExportSubtitle")),
            _ => (EngineeringIconKind.Home, _localization.T("Home"), _localization.T("HomeSubtitle"))
        };
        HeaderPageIcon.Kind = headerPage.Item1;
        HeaderPageTitle.Text = headerPage.Item2;
        HeaderPageSubtitle.Text = headerPage.Item3;
        ApplyEstimationHeaderPresentation(page);
        // Mechanical, Electrical and VariationOrders hide the standard icon; VariationOrders shows
        // MepToolsHeaderGlyph in its place.
        HeaderPageIcon.Visibility = page is AppPage.Mechanical or AppPage.Electrical or AppPage.VariationOrders
            ? Visibility.Collapsed
            : Visibility.Visible;
        MepToolsHeaderGlyph.Visibility = page == AppPage.VariationOrders ? Visibility.Visible : Visibility.Collapsed;

        // Only on an actual page change: content starts at 0.45 opacity and 8 units low, then
        // eases to full opacity over 180 ms and to 0 offset over 210 ms.
        if (changed && animate && WorkspaceTabs.SelectedItem is TabItem { Content: FrameworkElement content })
        {
            content.Opacity = 0.45;
            // An existing TranslateTransform is reused; any other RenderTransform is replaced by a
            // new one.
            var transform = content.RenderTransform as TranslateTransform ?? new TranslateTransform();
            content.RenderTransform = transform;
            transform.Y = 8;
            content.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(210)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        using (PipelineTiming.Measure("Navigation media"))
            UpdateHomeHeroMediaPlayback(page);
        using (PipelineTiming.Measure("Navigation page layout"))
        {
            if (page == AppPage.Home)
                UpdateHomeHeroLayout();
            else if (page is AppPage.Mechanical or AppPage.Electrical)
                UpdateBreakdownResponsiveLayout();
        }
        // RefreshAll runs only after the workspace has been initialized.
        if (page == AppPage.VariationOrders && _variationOrdersInitialized)
        {
            VariationOrdersWorkspace.RefreshAll();
        }
        UpdateNavigationHistoryButtons();
        QueueWorkspaceBookmark();

        return true;
    }

    /// <summary>
    /// async void event handler; a call from a non-UI thread re-queues itself on the Dispatcher and
    /// returns at once.
    /// </summary>
    private async void ViewModel_CommercialAccessRequested(CommercialFeature feature)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ViewModel_CommercialAccessRequested(feature));
            return;
        }

        // Parsed as (feature is HistoricalSidecar or RichHistoricalPortrait) && ...; with earned
        // output and no NewProcessing, that output is delivered in place of the dialog.
        if (feature is CommercialFeature.HistoricalSidecar or CommercialFeature.RichHistoricalPortrait &&
            !_commercialAccess.Allows(CommercialFeature.NewProcessing) && _viewModel.HasEarnedOutput)
        {
            await _viewModel.DeliverEarnedOutputAsync();
            return;
        }

        ShowCommercialAccess(feature);
    }

    /// <summary>
    /// The dialog is given _commercialAccess, so access is read again after it closes and can now
    /// be granted.
    /// </summary>
    private bool TryUseCommercialFeature(CommercialFeature feature)
    {
        if (_commercialAccess.Allows(feature))
        {
            return true;
        }

        ShowCommercialAccess(feature);
        return _commercialAccess.Allows(feature);
    }

    private bool TryUseProjectRegistry()
    {
        // Demo access gets the NewProcessing lock screen, not the ReviewExistingProjects one.
        if (_commercialAccess.CurrentSnapshot.Access == CommercialAccessKind.Demo)
        {
            ShowCommercialAccess(CommercialFeature.NewProcessing);
            return false;
        }

        return TryUseCommercialFeature(CommercialFeature.ReviewExistingProjects);
    }

    /// <summary>
    /// Does nothing when the feature is already allowed; otherwise blocks on a modal dialog owned
    /// by this window.
    /// </summary>
    private void ShowCommercialAccess(CommercialFeature feature)
    {
        if (_commercialAccess.Allows(feature))
        {
            return;
        }

        // The with expression copies the presentation context and replaces only HasEarnedOutput.
        var context = _commercialAccess.CreatePresentationContext() with { HasEarnedOutput = _viewModel.HasEarnedOutput };
        var dialog = new CommercialAccessWindow(
            _localization,
            _commercialAccess,
            context,
            _commercialAccess.LockedScreenFor(feature))
        {
            Owner = this
        };
        dialog.ShowDialog();
        if (dialog.EarnedOutputRequested)
        {
            // Delivery is started and not awaited.
            _ = _viewModel.DeliverEarnedOutputAsync();
        }
        // Checked after every dialog, whatever feature was asked for, so quick drop starts as soon
        // as access allows it.
        if (_commercialAccess.Allows(CommercialFeature.QuickDropBox))
        {
            InitializeQuickDropBridge();
        }
    }

    /// <summary>
    /// SelectedIndex is -1 when no sub-tab is selected; RestoreNavigationSnapshot's range checks
    /// skip such values.
    /// </summary>
    private NavigationSnapshot CaptureNavigationSnapshot(AppPage page) => new(
        page,
        _viewModel.MechanicalSearchText,
        _viewModel.ElectricalSearchText,
        _viewModel.MechanicalWorkStageFilter,
        _viewModel.ElectricalWorkStageFilter,
        MechanicalWorkspaceTabs.SelectedIndex,
        ElectricalWorkspaceTabs.SelectedIndex);

    private void RestoreNavigationSnapshot(NavigationSnapshot snapshot)
    {
        // Filters are set before NavigateTo, so the page opens with the restored search and stage
        // values; the flag keeps NavigateTo from pushing history.
        _restoringNavigation = true;
        try
        {
            _viewModel.MechanicalSearchText = snapshot.MechanicalSearch;
            _viewModel.ElectricalSearchText = snapshot.ElectricalSearch;
            _viewModel.MechanicalWorkStageFilter = snapshot.MechanicalStage;
            _viewModel.ElectricalWorkStageFilter = snapshot.ElectricalStage;
            NavigateTo(snapshot.Page, animate: true, recordHistory: false);
            // Each index is applied only if it is still within the current tab count; an index of
            // 3 with two tabs leaves the selection as it is.
            if (snapshot.MechanicalWorkspaceTab >= 0 && snapshot.MechanicalWorkspaceTab < MechanicalWorkspaceTabs.Items.Count)
                MechanicalWorkspaceTabs.SelectedIndex = snapshot.MechanicalWorkspaceTab;
            if (snapshot.ElectricalWorkspaceTab >= 0 && snapshot.ElectricalWorkspaceTab < ElectricalWorkspaceTabs.Items.Count)
                ElectricalWorkspaceTabs.SelectedIndex = snapshot.ElectricalWorkspaceTab;
        }
        finally
        {
            _restoringNavigation = false;
            // In finally so the buttons match the stacks even if navigation throws.
            UpdateNavigationHistoryButtons();
        }
    }

    private void NavigateBack_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the stack is empty or no page has been shown yet.
        if (_backHistory.Count == 0 || _currentPage is null)
        {
            return;
        }

        // The current page moves to the forward stack before the back snapshot is restored.
        _forwardHistory.Push(CaptureNavigationSnapshot(_currentPage.Value));
        RestoreNavigationSnapshot(_backHistory.Pop());
    }

    private void NavigateForward_Click(object sender, RoutedEventArgs e)
    {
        if (_forwardHistory.Count == 0 || _currentPage is null)
        {
            return;
        }

        // Mirrors NavigateBack_Click with the two stacks swapped.
        _backHistory.Push(CaptureNavigationSnapshot(_currentPage.Value));
        RestoreNavigationSnapshot(_forwardHistory.Pop());
    }

    private void UpdateNavigationHistoryButtons()
    {
        NavigateBackButton.IsEnabled = _backHistory.Count > 0;
        NavigateForwardButton.IsEnabled = _forwardHistory.Count > 0;
    }

    /// <summary>
    /// Any page not listed, Home included, maps to HomeTab.
    /// </summary>
    private TabItem WorkspaceTabFor(AppPage page) => page switch
    {
        AppPage.Import => ImportTab,
        AppPage.Mechanical => MechanicalTab,
        AppPage.Electrical => ElectricalTab,
        AppPage.QuantitySurvey => QuantitySurveyTab,
        AppPage.CostDatabase => CostDatabaseTab,
        AppPage.Pricing => PricingTab,
        AppPage.VariationOrders => VariationOrdersTab,
        AppPage.Export => ExportTab,
        _ => HomeTab
    };

    private void WorkspaceTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips SelectionChanged bubbling up from nested selectors and changes made while
        // synchronizing selection.
        if (!ReferenceEquals(e.OriginalSource, WorkspaceTabs) || _synchronizingWorkspaceSelection)
        {
            return;
        }

        // Null when the selected item is none of the known tabs, so nothing navigates.
        var selectedPage = WorkspaceTabs.SelectedItem == HomeTab ? (AppPage?)AppPage.Home
            : WorkspaceTabs.SelectedItem == ImportTab ? AppPage.Import
            : WorkspaceTabs.SelectedItem == MechanicalTab ? AppPage.Mechanical
            : WorkspaceTabs.SelectedItem == ElectricalTab ? AppPage.Electrical
            : WorkspaceTabs.SelectedItem == QuantitySurveyTab ? AppPage.QuantitySurvey
            : WorkspaceTabs.SelectedItem == CostDatabaseTab ? AppPage.CostDatabase
            : WorkspaceTabs.SelectedItem == PricingTab ? AppPage.Pricing
            : WorkspaceTabs.SelectedItem == VariationOrdersTab ? AppPage.VariationOrders
            : WorkspaceTabs.SelectedItem == ExportTab ? AppPage.Export
            : null;
        // When navigation is denied, the tab reverts to the current page's tab, or Home's, under
        // the sync flag so this handler doesn't run again.
        if (selectedPage is { } requested && !NavigateTo(requested))
        {
            var restored = WorkspaceTabFor(_currentPage ?? AppPage.Home);
            if (!ReferenceEquals(WorkspaceTabs.SelectedItem, restored))
            {
                _synchronizingWorkspaceSelection = true;
                try
                {
                    WorkspaceTabs.SelectedItem = restored;
                }
                finally
                {
                    _synchronizingWorkspaceSelection = false;
                }
            }
        }
    }

    /// <summary>
    /// Fills a discipline's source tabs the first time its Sources tab is selected; the loaded
    /// flags stop the tabs being added twice.
    /// </summary>
    private void DisciplineWorkspaceTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender) ||
            sender is not TabControl { SelectedItem: TabItem selected })
        {
            return;
        }
        // Tag is compared with Equals because it is typed object.
        if (Equals(selected.Tag, "MechanicalSources") && !_mechanicalSourcesLoaded)
        {
            _mechanicalSourcesLoaded = true;
            foreach (var tab in ImportedTabs(MepDiscipline.Mechanical))
            {
                MechanicalSourceTabs.Items.Add(tab);
            }

            // The first source tab is selected only when any were added.
            if (MechanicalSourceTabs.Items.Count > 0)
            {
                MechanicalSourceTabs.SelectedIndex = 0;
            }
        }
        else if (Equals(selected.Tag, "ElectricalSources") && !_electricalSourcesLoaded)
        {
            _electricalSourcesLoaded = true;
            foreach (var tab in ImportedTabs(MepDiscipline.Electrical))
            {
                ElectricalSourceTabs.Items.Add(tab);
            }

            if (ElectricalSourceTabs.Items.Count > 0)
            {
                ElectricalSourceTabs.SelectedIndex = 0;
            }
        }
    }

    /// <summary>
    /// Clearing the items and the flags makes the next Sources selection load the imported tabs
    /// again.
    /// </summary>
    private void ResetSourceWorkspaces()
    {
        MechanicalSourceTabs.Items.Clear();
        ElectricalSourceTabs.Items.Clear();
        _mechanicalSourcesLoaded = _electricalSourcesLoaded = false;
    }
}
