/*
 * Code-behind for a WPF import page that wires its buttons, drag-and-drop tray, filter tabs and
 * results grid to the MainViewModel in DataContext and to that view model's ImportSession.
 * AttachSession subscribes to the session's PropertyChanged through the weak-event manager, so
 * each change re-runs RefreshSessionPresentation, which sets tab checks, action-panel visibility
 * and counts. ApplyLanguage rewrites every static label and some widths, then runs the same
 * refresh so session text follows the new language. An expanded workbooks mode collapses the title
 * and source rows and saves their heights so they can be restored later. Most edits are refused
 * while the view model is busy.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf
{
    public partial class ImportBoqsControl
    {
        /// <summary>
        /// Language last set by ApplyLanguage; later refreshes, tooltips and import calls read it
        /// so text built after a switch stays in that language.
        /// </summary>
        private bool _arabic;
        /// <summary>
        /// Session currently subscribed to; kept so AttachSession can unsubscribe it before taking
        /// a new one.
        /// </summary>
        private ImportBoqsSession? _session;
        private bool _workbooksExpanded;
        /// <summary>
        /// Row heights captured at the moment of expanding and written back when collapsing; they
        /// hold meaningful values only after the first expansion.
        /// </summary>
        private System.Windows.GridLength _titleHeight;
        private System.Windows.GridLength _sourceHeight;

        /// <summary>
        /// Toggles between the expanded and normal layouts; all the real work is in
        /// SetWorkbooksExpanded.
        /// </summary>
        private void ExpandWorkbooks_Click(object sender, RoutedEventArgs e)
            => SetWorkbooksExpanded(!_workbooksExpanded);

        // Escape first restores the original layout.
        internal bool RestoreWorkbooksIfExpanded()
        {
            // Returns whether the layout changed, so the Escape handler marks the key handled only
            // when it actually restored something.
            if (!_workbooksExpanded) return false;
            SetWorkbooksExpanded(false);
            return true;
        }

        internal void SetWorkbooksExpanded(bool expanded)
        {
            // The early return matters: expanding twice would otherwise overwrite the saved
            // heights with the zero heights set by the first expansion.
            if (_workbooksExpanded == expanded) return;
            if (expanded)
            {
                // Preserve grid proportions when the spacer is collapsed. A
                // fixed constant would leave several pixels of stale empty
                // space on taller/shorter displays or after layout changes.
                _titleHeight = ImportLayout.RowDefinitions[0].Height;
                // Captured before the rows are zeroed below, so this order must stay.
                _sourceHeight = ImportLayout.RowDefinitions[1].Height;
            }
            _workbooksExpanded = expanded;
            // Retain the 702px layout envelope by scrolling instead of
            // compressing the package controls.
            ImportPageBounds.MinHeight = expanded ? 0 : 702;
            // Resets the scroll so the newly shown layout starts at its top rather than at a
            // leftover offset.
            ImportViewport.ScrollToTop();
            ImportTitleArea.Visibility = ProjectSourceArea.Visibility =
                expanded ? Visibility.Collapsed : Visibility.Visible;
            // Zero heights plus Collapsed visibility remove both rows entirely; on collapse the
            // saved heights come back unchanged.
            ImportLayout.RowDefinitions[0].Height = expanded
                ? new System.Windows.GridLength(0) : _titleHeight;
            ImportLayout.RowDefinitions[1].Height = expanded
                ? new System.Windows.GridLength(0) : _sourceHeight;
            // The 388 minimum would keep the source row open even at zero height, so it has to be
            // cleared too while expanded.
            ImportLayout.RowDefinitions[1].MinHeight = expanded ? 0 : 388;
            // The glyph and tooltip show the action the next click performs, in the current
            // language.
            ExpandWorkbooksButton.Content = expanded ? "↙" : "⛶";
            ExpandWorkbooksButton.ToolTip = expanded
                ? _arabic ? "استعادة العرض" : "Restore"
                : _arabic ? "ملء مساحة العمل" : "Full Screen";
        }

        /// <summary>
        /// AttachSession runs on both DataContextChanged and Loaded, so a view model set before or
        /// after loading is picked up; re-attaching the same session removes the handler first, so
        /// it is not doubled.
        /// </summary>
        public ImportBoqsControl()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => AttachSession();
            Loaded += (_, _) => AttachSession();
            PreviewKeyDown += (_, e) =>
            {
                // Escape is consumed only when it collapsed the expanded view; otherwise it keeps
                // routing to other handlers.
                if (e.Key == Key.Escape && RestoreWorkbooksIfExpanded()) e.Handled = true;
            };
        }

        /// <summary>
        /// Read-only probes of layout state; IsVisible is false if any ancestor is hidden, not just
        /// the element itself.
        /// </summary>
        public bool IsPackageTitleVisible => PackageTitleText.IsVisible;
        public bool IsChooseFolderVisible => ChooseFolderButton.IsVisible;
        /// <summary>
        /// Maps the button's bottom-left corner into the given element's coordinates and returns
        /// its Y.
        /// </summary>
        public double ChooseFolderBottomRelativeTo(UIElement relativeTo) =>
            ChooseFolderButton.TranslatePoint(
                new Point(0, ChooseFolderButton.ActualHeight), relativeTo).Y;

        /// <summary>
        /// Places the progress card centred over SourceTray and 20 pixels above it, in the
        /// coordinate space of the card's parent. For example, a tray at left 100, top 500, width
        /// 400 and a card 200 by 120 gives left 100 + (400 − 200) / 2 = 200 and top 500 − 20 − 120
        /// = 360. It does nothing if the source area is hidden or unmeasured or the card's parent
        /// is not a UIElement.
        /// </summary>
        internal void FitProgressCard(OperationProgressCard card)
        {
            if (!ProjectSourceArea.IsVisible || ProjectSourceArea.ActualHeight <= 0 ||
                card.Parent is not UIElement context) return;
            // The source choices are hidden before the size check, so they stay hidden even if the
            // tray or card is not yet measured and no margin is set.
            SetSourceChoicesVisible(false);
            if (SourceTray.ActualWidth <= 0 || SourceTray.ActualHeight <= 0 ||
                card.ActualWidth <= 0 || card.ActualHeight <= 0) return;
            var tray = SourceTray.TransformToVisual(context).TransformBounds(
                new System.Windows.Rect(new Point(0, 0), SourceTray.RenderSize));
            double left = tray.Left + (tray.Width - card.ActualWidth) / 2;
            double top = tray.Top - 20 - card.ActualHeight;
            // Alignment is switched to Left/Top so the computed margin acts as an absolute offset
            // from the parent's corner.
            card.LayoutTransform = Transform.Identity;
            card.HorizontalAlignment = HorizontalAlignment.Left;
            card.VerticalAlignment = VerticalAlignment.Top;
            var requested = new Thickness(left, top, 0, 0);
            // Comparing first means a repeated fit with the same geometry leaves the margin
            // untouched.
            if (card.Margin != requested) card.Margin = requested;
        }

        /// <summary>
        /// Undoes FitProgressCard: the card returns to a centred position 166 pixels from the top
        /// and the source choices hidden there are shown again.
        /// </summary>
        internal void ResetProgressCardLayout(OperationProgressCard card)
        {
            card.LayoutTransform = Transform.Identity;
            card.HorizontalAlignment = HorizontalAlignment.Center;
            card.VerticalAlignment = VerticalAlignment.Top;
            card.Margin = new Thickness(0, 166, 0, 0);
            SetSourceChoicesVisible(true);
        }

        private void SetSourceChoicesVisible(bool visible)
        {
            // Hidden, not Collapsed, keeps these elements' layout space, so the tray does not move
            // while the progress card is positioned over it.
            foreach (var element in new System.Windows.FrameworkElement[] {
                (System.Windows.FrameworkElement)BreakdownMode.Parent,
                PackageDescriptionText,
                (System.Windows.FrameworkElement)ChooseFolderButton.Parent,
                OriginalsUntouchedText })
            {
                element.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public void ApplyLanguage(RenriRio.Core.Domain.AppLanguage language)
        {
            // The flag is stored first because RefreshSessionPresentation, called at the end,
            // builds its text from _arabic.
            bool arabic = language == RenriRio.Core.Domain.AppLanguage.Arabic;
            _arabic = arabic;
            // RightToLeft mirrors the whole control's layout, not just its text.
            FlowDirection = arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            PageTitleText.Text = arabic ? "استيراد المقايسات" : "Import BOQs";
            PageSubtitleText.Text = arabic
                ? "فحص ملفات المشروع وتصنيفها وتوجيهها"
                : "Scan, classify and route project workbooks";
            SourceEyebrowText.Text = arabic ? "مصدر المشروع" : "PROJECT SOURCE";
            PackageTitleText.Text = arabic ? "استورد مقايسات مشروعك" : "Import Your Project BOQs";
            PackageSupportText.Text = arabic
                ? "أضف ملفات المقايسات أو اختر مجلد المشروع."
                : "Drop Excel files or select a project folder to generate a detailed Cost Breakdown or Quantity Survey.";
            PackageDescriptionText.Text = arabic
                ? "مجلد المشروع · ملفات Excel"
                : "Project folder · Excel workbooks";
            var packageTypography = ImportTypography.Family(arabic);
            PackageTitleText.FontFamily = PackageSupportText.FontFamily = packageTypography;
            PackageDescriptionText.FontFamily = ImportTypography.HelperFamily(arabic);
            PackageTitleText.FontSize = 27;
            PackageTitleText.LineHeight = arabic ? 42 : 38;
            PackageTitleText.FontWeight = FontWeights.Bold;
            ChooseFolderButtonText.Text = arabic ? "اختيار مجلد المشروع" : "Choose project folder";
            ChooseExcelButton.Content = arabic ? "اختيار ملفات المقايسات…" : "Choose Excel BOQs…";
            OriginalsUntouchedText.Text = arabic ? "تظل الملفات الأصلية دون تغيير" : "Original files remain unchanged";
            SourceTray.ApplyLanguage(arabic);
            ControlTitleText.Text = arabic ? "التحكم في الاستيراد" : "IMPORT CONTROL";
            ControlSubtitleText.Text = arabic ? "تأكيد إعداد المشروع والوجهة" : "Confirm project setup and destination";
            PricingLabelText.Text = arabic ? "طريقة التسعير" : "Pricing Method";
            ScopeLabelText.Text = arabic ? "نطاق المشروع" : "Project Scope";
            StagesLabelText.Text = arabic ? "مرحلة العمل" : "Work Stage";
            SystemsLabelText.Text = arabic ? "التخصصات" : "Disciplines";
            DestinationLabelText.Text = arabic ? "الوجهة" : "Destination";
            DestinationValueText.Text = arabic ? "توجيه تلقائي إلى جداول تحليل الأسعار" : "Automatic breakdown routing";
            PreserveOriginalsText.Text = arabic ? "الحفاظ على ملفات المقايسة الأصلية" : "Preserve original workbooks";
            KeepTraceText.Text = arabic ? "الحفاظ على تتبع المصدر" : "Keep source trace";
            ReviewRouteText.Text = arabic ? "إرسال البنود غير المؤكدة للمراجعة" : "Send uncertain items to Review";
            ScanButtonText.Text = arabic ? "فحص وتصنيف" : "Scan & Classify";
            EditSetupText.Text = arabic ? "تعديل الإعداد" : "Edit setup";
            MechanicalBoqsButton.Content = arabic ? "مقايسات الميكانيكا" : "Mechanical BOQs"; ElectricalBoqsButton.Content = arabic ? "مقايسات الكهرباء" : "Electrical BOQs";
            BringMechanicalButton.Content = arabic ? "جلب بنود الميكانيكا" : "Bring Mechanical items"; BringElectricalButton.Content = arabic ? "جلب بنود الكهرباء" : "Bring Electrical items";
            AllTabText.Text = arabic ? "كل الملفات" : "All Workbooks";
            MechanicalTabText.Text = arabic ? "ميكانيكا" : "Mechanical";
            ElectricalTabText.Text = arabic ? "كهرباء" : "Electrical";
            ReviewTabText.Text = arabic ? "مراجعة" : "Review";
            ReviewOnlyText.Text = arabic ? "عرض المراجعة فقط" : "Show review only";
            DetectedTitleText.Text = arabic ? "ملفات المقايسة المكتشفة" : "Detected Workbooks";
            DetectedSubtitleText.Text = arabic
                ? "تظهر الملفات هنا بعد اكتمال الفحص الحالي."
                : "Files appear here after the existing scan completes.";
            WorkbooksCountLabelText.Text = arabic ? " ملف" : " workbooks";
            ReviewCountLabelText.Text = arabic ? " للمراجعة" : " need review";
            // The placeholder is written only when no root folder is set; SetCurrentValue keeps
            // any binding on Text in place instead of replacing it as a plain assignment would.
            if (DataContext is MainViewModel vm && string.IsNullOrWhiteSpace(vm.RootFolder))
            {
                ProjectFolderText.SetCurrentValue(TextBlock.TextProperty,
                    arabic ? "لم يتم اختيار مجلد المشروع" : "No project folder selected");
            }
            ShowReviewText.Text = arabic ? "عرض قائمة المراجعة" : "Show Review Queue";
            // Arabic labels get a fixed 364-pixel action column and minimum button widths; English
            // goes back to auto sizing (Auto and NaN).
            BatchActionColumn.Width = arabic ? new System.Windows.GridLength(364) : System.Windows.GridLength.Auto;
            BatchActionGroup.Width = arabic ? 364 : double.NaN;
            FreshButton.MinWidth = arabic ? 158 : 0;
            UndoBatchButton.MinWidth = arabic ? 194 : 0;
            FreshText.Text = arabic ? "بدء جلسة جديدة" : "Start Fresh";
            UndoText.Text = arabic ? "تراجع عن آخر استيراد" : "Undo Last Import";
            string[] headers = arabic
                ? new[] { "ملف المقايسة / الشيت", "التصنيف", "التسعير", "المرحلة", "ميكانيكا", "كهرباء", "مراجعة", "الحالة", "الوجهة" }
                : new[] { "Workbook / Sheet", "Classification", "Pricing", "Stage", "Mechanical", "Electrical", "Review", "Status", "Destination" };
            // Column 0 is the selection check box; only the text headers
            // after it are replaced.
            for (int i = 0; i < Math.Min(headers.Length, ResultsGrid.Columns.Count - 1); i++)
            {
                // Math.Min bounds the loop by both lists: with 9 headers and 10 columns, i runs 0
                // to 8 and fills columns 1 to 9; extra headers are ignored if the grid has fewer
                // columns.
                ResultsGrid.Columns[i + 1].Header = headers[i];
            }
            // Session-dependent labels are rebuilt here so they switch language along with the
            // static ones.
            RefreshSessionPresentation();
        }

        private void AttachSession()
        {
            // Handlers are removed from the old session before switching; string.Empty subscribes
            // to changes of every property.
            if (_session != null)
                PropertyChangedEventManager.RemoveHandler(_session, SessionChanged, string.Empty);
            // Becomes null when DataContext is not a MainViewModel, leaving the page unsubscribed
            // and the refresh a no-op.
            _session = (DataContext as MainViewModel)?.ImportSession;
            if (_session != null)
                PropertyChangedEventManager.AddHandler(_session, SessionChanged, string.Empty);
            RefreshSessionPresentation();
        }

        /// <summary>
        /// Any property change, whatever its name, triggers a full refresh.
        /// </summary>
        private void SessionChanged(object? sender, PropertyChangedEventArgs e) => RefreshSessionPresentation();

        private void RefreshSessionPresentation()
        {
            // Without a session nothing is touched, so labels keep whatever text they last had.
            if (_session == null) return;
            // Tabs mirror the session's Filter string; a value outside these four leaves every tab
            // unchecked.
            AllFilterTab.IsChecked = _session.Filter == "All";
            MechanicalFilterTab.IsChecked = _session.Filter == "Mechanical";
            ElectricalFilterTab.IsChecked = _session.Filter == "Electrical";
            ReviewFilterTab.IsChecked = _session.Filter == "Review";
            // The four panels are driven by HasSelection, ConfirmRemoval and CanUndoRemoval: with
            // nothing selected and no undo the defaults show; with a selection the selection
            // actions show unless confirmation is pending; ConfirmRemoval alone shows the
            // confirmation; no selection with undo available shows the removal notice.
            DefaultSessionActions.Visibility = !_session.HasSelection && !_session.CanUndoRemoval
                ? Visibility.Visible : Visibility.Collapsed;
            SelectionActions.Visibility = _session.HasSelection && !_session.ConfirmRemoval
                ? Visibility.Visible : Visibility.Collapsed;
            RemoveConfirmation.Visibility = _session.ConfirmRemoval
                ? Visibility.Visible : Visibility.Collapsed;
            RemovalNotice.Visibility = !_session.HasSelection && _session.CanUndoRemoval
                ? Visibility.Visible : Visibility.Collapsed;
            // An empty session also clears the grid's own row selection.
            if (_session.IsEmpty) ResultsGrid.UnselectAll();
            // N0 formats the count with group separators and no decimals, using the current
            // culture.
            SelectedCountText.Text = _arabic
                ? $"تم تحديد {_session.SelectedCount:N0}"
                : $"{_session.SelectedCount:N0} selected";
            RemovalQuestionText.Text = _arabic
                ? $"إزالة {_session.SelectedCount:N0} ملفات من الجلسة؟"
                : $"Remove {_session.SelectedCount:N0} workbooks from this session?";
            RemovalNoticeText.Text = _arabic
                ? $"تمت إزالة {_session.RemovedCount:N0} ملفات من الجلسة"
                : $"{_session.RemovedCount:N0} workbooks removed from this session";
            RemoveSelectedText.Text = _arabic ? "إزالة المحدد" : "Remove selected";
            ClearSelectionText.Text = _arabic ? "إلغاء التحديد" : "Clear selection";
            CancelRemovalText.Text = _arabic ? "إلغاء" : "Cancel";
            ConfirmRemovalText.Text = _arabic ? "إزالة" : "Remove";
            UndoRemovalText.Text = _arabic ? "تراجع عن الإزالة" : "Undo removal";
            RemovalSafetyText.Text = _arabic
                ? "ستبقى ملفات المشروع الأصلية دون تغيير."
                : "Original project files will remain unchanged.";
            SessionScopeText.Text = _arabic
                ? "الجلسة الحالية · الملفات الأصلية لم تتغير"
                : "Current session · Original files unchanged";
            // The empty-state text tells a truly empty session apart from one whose filter hides
            // every row.
            EmptySessionText.Text = _session.IsEmpty
                ? _arabic ? "لا توجد ملفات محملة" : "No workbooks loaded"
                : _arabic ? "لا توجد ملفات بهذا الفلتر" : "No workbooks match this filter";
            EmptySessionHint.Text = _session.IsEmpty
                ? _arabic ? "ستظهر الملفات هنا بعد الفحص." : "Files will appear here after scanning."
                : _arabic ? "غيّر الفلتر لعرض الملفات الأخرى." : "Change the filter to view other workbooks.";
            MasterSelection.ToolTip = _arabic ? "تحديد الملفات الظاهرة" : "Select visible workbooks";
            AutomationProperties.SetName(MasterSelection,
                _arabic ? "تحديد المصنفات الظاهرة" : "Select visible workbooks");
            AutomationProperties.SetName(ExpandWorkbooksButton,
                _arabic ? "توسيع عرض المصنفات المكتشفة" : "Expand Detected Workbooks");
        }

        private void ResultsFilter_Click(object sender, RoutedEventArgs e)
        {
            // The filter name comes from the clicked tab's Tag; a missing Tag falls back to "All".
            // Filtering is allowed even while busy.
            if (_session != null) _session.Filter = (sender as FrameworkElement)?.Tag?.ToString() ?? "All";
        }

        /// <summary>
        /// False when DataContext is not a MainViewModel or while it is busy; gates the selection
        /// and removal handlers.
        /// </summary>
        private bool CanEditSession => DataContext is MainViewModel vm && !vm.IsBusy;

        /// <summary>
        /// The check box's own toggle is not the source of truth: the session toggles the visible
        /// rows, then the binding is re-read so the box reflects the session even when editing was
        /// refused.
        /// </summary>
        private void MasterSelection_Click(object sender, RoutedEventArgs e)
        {
            // User input toggles the visible rows.
            if (CanEditSession) _session?.ToggleVisibleSelection();
            // Refresh the check box from its aggregate binding.
            MasterSelection.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Flips the row's selection on mouse-down; the event is marked handled even when editing
        /// is refused, so the click goes no further.
        /// </summary>
        private void RowSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CanEditSession && sender is CheckBox { DataContext: ImportBoqsSessionRow row })
                row.IsSelected = !row.IsSelected;
            e.Handled = true;
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // Removal takes two steps: this asks the session, and ConfirmRemoval_Click removes
            // only while ConfirmRemoval is true.
            if (CanEditSession) _session?.RequestRemoval();
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection is not gated by the busy state.
            _session?.ClearSelection();
        }

        private void CancelRemoval_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling is not gated by the busy state either.
            _session?.CancelRemoval();
        }

        private void ConfirmRemoval_Click(object sender, RoutedEventArgs e)
        {
            // Removes only while a confirmation is pending, so a stray click cannot skip the
            // request step.
            if (CanEditSession && _session?.ConfirmRemoval == true) _session.RemoveSelected();
        }

        private void UndoRemoval_Click(object sender, RoutedEventArgs e)
        {
            // Undo passes the view model's ImportedFiles to the session.
            if (DataContext is MainViewModel vm && !vm.IsBusy) _session?.UndoRemoval(vm.ImportedFiles);
        }

        private void ResultsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete does the same as Remove selected, and the key is marked handled only when it
            // acted.
            if (e.Key == Key.Delete && CanEditSession && _session?.HasSelection == true)
            {
                _session.RequestRemoval();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Row headers are one-based and zero-padded: index 0 shows "01", index 11 shows "12", and
        /// from row 100 three digits appear.
        /// </summary>
        private void ResultsGrid_LoadingRow(object? sender, DataGridRowEventArgs e) =>
            e.Row.Header = (e.Row.GetIndex() + 1).ToString("00");

        /// <summary>
        /// Enter and Over both recompute, so the cue tracks busy-state changes during a drag.
        /// </summary>
        private void SourceDrop_DragEnter(object sender, DragEventArgs e) => UpdateDropState(e, true);
        private void SourceDrop_DragOver(object sender, DragEventArgs e) => UpdateDropState(e, true);

        /// <summary>
        /// Leaving resets the tray and the border to the idle colour, the same one used when a drop
        /// is refused.
        /// </summary>
        private void SourceDrop_DragLeave(object sender, DragEventArgs e)
        {
            AnimateTray(false);
            SourceDropSurface.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(147, 189, 244));
            e.Handled = true;
        }

        private void UpdateDropState(DragEventArgs e, bool active)
        {
            // A drop is accepted only while the view model is idle and the data holds file paths.
            bool canDrop = DataContext is MainViewModel vm && !vm.IsBusy
                && e.Data.GetDataPresent(DataFormats.FileDrop);
            // Never advertise a file-move cue; the user's originals stay
            // where they are.
            e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
            // The tray animates only when both the drag is active and the drop would be accepted.
            AnimateTray(active && canDrop);
            SourceDropSurface.BorderBrush = new System.Windows.Media.SolidColorBrush(
                canDrop
                    ? System.Windows.Media.Color.FromRgb(8, 108, 255)
                    : System.Windows.Media.Color.FromRgb(147, 189, 244));
            e.Handled = true;
        }

        private async void SourceDrop_Drop(object sender, DragEventArgs e)
        {
            // Drop visuals are reset and the event handled before the data is checked, so a
            // refused drop still leaves the tray idle.
            SourceTray.Settle();
            SourceDropSurface.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(147, 189, 244));
            e.Handled = true;
            if (DataContext is not MainViewModel vm || e.Data.GetData(DataFormats.FileDrop)
                    is not string[] paths) return;
            // The Quantity Survey toggle and the current language go along with the paths.
            await vm.RunInstantDropAsync(paths,
                QuantitySurveyMode.IsChecked == true, _arabic);
        }

        /// <summary>
        /// A chosen folder goes through the same RunInstantDropAsync path as a drop, as a one-item
        /// path list.
        /// </summary>
        private async void ChooseSourceFolder_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.IsBusy) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            // The dialog is owned by the hosting window; cancelling returns without importing.
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
            await vm.RunInstantDropAsync(new[] { dialog.FolderName },
                QuantitySurveyMode.IsChecked == true, _arabic);
        }

        private async void ChooseSourceFiles_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.IsBusy) return;
            // Multiple Excel workbooks or archives can be picked; all chosen paths go through the
            // same import path as a drop.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "BOQs and project archives|*.xlsx;*.xls;*.xlsm;*.xlsb;*.zip;*.rar;*.7z",
                Multiselect = true
            };
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
            await vm.RunInstantDropAsync(dialog.FileNames,
                QuantitySurveyMode.IsChecked == true, _arabic);
        }

        private void AnimateTray(bool active)
        {
            // Forwards the drag state to the tray, which owns its own animation.
            SourceTray.SetDragActive(active);
        }

        /// <summary>
        /// Hover only changes the tray's look; it does not check the busy state.
        /// </summary>
        private void SourceDrop_MouseEnter(object sender, MouseEventArgs e) => SourceTray.SetHover(true);
        private void SourceDrop_MouseLeave(object sender, MouseEventArgs e) => SourceTray.SetHover(false);

        private async void StartFresh_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently unless the view model allows changing the session.
            if (!(DataContext is MainViewModel vm && vm.CanChangeImportSession)) return;
            var language = _arabic ? RenriRio.Core.Domain.AppLanguage.Arabic : RenriRio.Core.Domain.AppLanguage.English;
            // The current button label is reused as the confirm action, so it matches the active
            // language.
            string actionLabel = FreshText.Text;
            if (!ModernDialogWindow.ShowConfirmation(
                Window.GetWindow(this),
                _arabic
                    ? "هل تريد مسح جميع المقايسات المستوردة وبدء جلسة جديدة؟ ستبقى ملفات Excel الأصلية دون تغيير."
                    : "Clear all imported BOQs and start a new session? Your original Excel files will remain unchanged.",
                _arabic ? "بدء جلسة جديدة؟" : "Start Fresh?",
                language, true, actionLabel)) return;
            await vm.ChangeImportSessionAsync();
            // Only when the session really ended up empty is the expanded view collapsed and
            // Breakdown mode selected again.
            if (vm.ImportSession.IsEmpty)
            {
                SetWorkbooksExpanded(false);
                BreakdownMode.IsChecked = true;
            }
        }

        private void OpenReview_Click(object sender, RoutedEventArgs e)
        {
            // Review opens only when the host window is a MainWindow; otherwise the click does
            // nothing.
            if (Window.GetWindow(this) is MainWindow window) window.OpenImportReviewFromRedesign();
        }
    }
}
