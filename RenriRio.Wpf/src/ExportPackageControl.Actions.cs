/*
 * Drives the export workspace's file grid, export controls and company-template selection from the
 * view model's state. BuildFileColumns picks and caches a column set for the selected category and
 * language. UpdateActions recomputes every button's enabled state and the single status message
 * shown under the export action. ResizeWorkspace switches between a side-by-side and a stacked
 * panel layout. The template handlers share the _templateUiUpdating flag, so selection changes the
 * code makes itself do not re-enter the view-model calls, and _templateAnalyzing, which counts as
 * busy while an import runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenriRio.Core.Domain;
using RenriRio.Wpf;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf;

public partial class ExportPackageControl : UserControl
    {
        /// <summary>
        /// Columns are keyed by a category derived from _selected plus the language flag, because
        /// Column bakes flow direction into each cell style. For example, _selected 5 in Arabic
        /// gives (1, true) and shares columns with _selected 1, while 4 or any other unmatched
        /// value falls into category 2. A layout equal to the current one returns early, so
        /// repeated calls leave the grid untouched.
        /// </summary>
        void BuildFileColumns()
        {
            var layout = (_selected == 0 ? 0 : _selected is 1 or 5 ? 1 : _selected == 3 ? 3 : 2, Arabic);
            if (fileColumnLayout == layout) return;
            fileColumnLayout = layout;
            FilesGrid.Columns.Clear();
            // Cached layouts put back the same column instances rather than building new ones; the
            // grid was cleared just above, so each column sits in the grid only once.
            if (fileColumns.TryGetValue(layout, out var cached))
            {
                foreach (var column in cached) FilesGrid.Columns.Add(column);
                return;
            }
            // The selection column is added first on every fresh build, so it is the first column
            // in each cached set.
            AddPackageSelectionColumn();
            FilesGrid.Columns.Add(Column("#", "Index", 35, 30));
            var fileColumn = new DataGridTemplateColumn { Header = T("Filename"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), MinWidth = 155 };
            // The filename cell is always left-to-right, so the icon badge stays to the left of
            // the name even in Arabic.
            var fileCell = new FrameworkElementFactory(typeof(DockPanel));
            fileCell.SetValue(System.Windows.FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            var iconBorder = new FrameworkElementFactory(typeof(Border));
            iconBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            iconBorder.SetValue(System.Windows.FrameworkElement.WidthProperty, 18.0);
            iconBorder.SetValue(System.Windows.FrameworkElement.HeightProperty, 22.0);
            iconBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 0, 9, 0));
            iconBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("IconBrush"));
            var iconText = new FrameworkElementFactory(typeof(TextBlock));
            iconText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("IconText"));
            iconText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            iconText.SetValue(TextBlock.FontSizeProperty, 9.0);
            iconText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            iconText.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            iconText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            iconBorder.AppendChild(iconText);
            var nameText = new FrameworkElementFactory(typeof(TextBlock));
            nameText.SetValue(System.Windows.FrameworkElement.StyleProperty, Resources["FileText"]);
            nameText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            nameText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("FileName"));
            nameText.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("FullTooltip"));
            fileCell.AppendChild(iconBorder);
            fileCell.AppendChild(nameText);
            fileColumn.CellTemplate = new DataTemplate { VisualTree = fileCell };
            FilesGrid.Columns.Add(fileColumn);
            // Category 0 is the only one whose status header reads LinkStatus, which is why
            // _selected 0 gets its own cache key instead of sharing with 1 and 5.
            if (_selected is 0 or 1 or 5)
            {
                FilesGrid.Columns.Add(Column(T("Source"), "Source", new DataGridLength(1.15, DataGridLengthUnitType.Star), 90));
                FilesGrid.Columns.Add(Column(T(_selected == 0 ? "LinkStatus" : "OutputStatus"), "Status", 116, 30));
                FilesGrid.Columns.Add(Column(T("Checked"), "Checked", 124, 30));
            }
            else if (_selected == 3)
            {
                FilesGrid.Columns.Add(Column(T("Supplier"), "Commercial", new DataGridLength(1.1, DataGridLengthUnitType.Star), 90));
                FilesGrid.Columns.Add(Column(T("Source"), "Source", new DataGridLength(1.0, DataGridLengthUnitType.Star), 80));
                FilesGrid.Columns.Add(Column(T("LinkStatus"), "Status", 108, 30));
            }
            else
            {
                FilesGrid.Columns.Add(Column(T("DocumentType"), "Kind", 105, 30));
                FilesGrid.Columns.Add(Column(T("Discipline"), "Discipline", 95, 30));
                FilesGrid.Columns.Add(Column(T("Source"), "Source", new DataGridLength(1, DataGridLengthUnitType.Star), 100));
            }
            // Stores a snapshot array of the finished column set so later calls with the same key
            // skip the template construction above.
            fileColumns.Add(layout, FilesGrid.Columns.ToArray());
        }
        DataGridTextColumn Column(string title, string path, DataGridLength width, double min = 30)
        {
            // A new style is built per column, based on the FileText resource, so each column can
            // carry its own tooltip binding and direction.
            var style = new Style(typeof(TextBlock), (Style)Resources["FileText"]);
            // The tooltip binds to the same path as the cell, so text cut off by a narrow column
            // is still readable on hover.
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(path)));
            // User content and numeric data remain in a stable direction; the surrounding Arabic layout is unchanged.
            style.Setters.Add(new Setter(System.Windows.FrameworkElement.FlowDirectionProperty,
                path is "Source" or "Checked" or "OriginalPath" or "ProposedPath" ? FlowDirection.LeftToRight :
                Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight));
            return new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(path), Width = width, MinWidth = min, ElementStyle = style };
        }
        private void UpdateActions()
        {
            // Package actions refresh even before initialization; everything below needs the
            // control's elements to be ready.
            UpdatePackageActions();
            if (!_initialized) return;
            // Busy covers three sources: view-model work, the local export flag and a template
            // import in progress.
            bool busy = _vm?.IsBusy == true || _exporting || _templateAnalyzing;
            // Mode comes from the radio buttons: breakdown is 1, priced is 2, and anything else,
            // including none checked, is full export.
            int mode = BreakdownMode.IsChecked == true ? 1 : PricedMode.IsChecked == true ? 2 : 0;
            if (_templateStatusMessage.Length > 0)
                RenderTemplateStatus();
            bool companyTemplatePlan = _vm?.AllowsCommercialFeature(CommercialFeature.CompanyTemplate) == true;
            bool exporting = _vm?.IsExportOperationActive == true;
            ExportActionLabel.Text = T(exporting ? "Exporting" : mode == 1 ? "ExportBreakdown" : mode == 2 ? "ExportPriced" : "ExportFull");
            // The chosen command is not executed here; it is only asked CanExecute when the
            // blocking reason is built below.
            ICommand? command = mode switch
            {
                1 => _vm?.ExportBreakdownCommand,
                2 => _vm?.ExportBuildingBoqsCommand,
                _ => _vm?.ExportFullTenderPackageCommand
            };
            // The export button depends only on having a view model and no active export, not on
            // busy, so it stays clickable during template analysis.
            ExportAction.IsEnabled = _vm is not null && !exporting;
            FullMode.IsEnabled = BreakdownMode.IsEnabled = PricedMode.IsEnabled = !busy;
            bool breakdownOutput = mode is 0 or 1;
            BreakdownFormatPanel.Visibility = breakdownOutput ? Visibility.Visible : Visibility.Collapsed;
            BreakdownFormat.IsEnabled = !busy;
            CompanyTemplate.IsEnabled = ImportTemplateButton.IsEnabled = MyTemplatesButton.IsEnabled = !busy && companyTemplatePlan;
            ReplaceTemplateButton.IsEnabled = RemoveTemplateButton.IsEnabled = !busy && companyTemplatePlan &&
                CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition;
            SetupTemplateButton.IsEnabled = !busy && companyTemplatePlan &&
                CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition;
            PreviewTemplateButton.IsEnabled = !busy && companyTemplatePlan &&
                CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition previewTemplate &&
                previewTemplate.Mapping?.IsReady == true;
            PreviewTemplateButton.ToolTip = PreviewTemplateButton.IsEnabled
                ? "Preview new BOQ items inside the company layout"
                : "Preview becomes available after a valid template structure is detected.";
            // Only the custom-template format (index 2) requires a selected template whose mapping
            // is ready; the built-in formats always count as authoritative.
            bool authoritativePlan = BreakdownFormat.SelectedIndex != 2 || CompanyTemplate.SelectedItem is
                CustomBreakdownTemplateDefinition { Mapping.IsReady: true };
            // The placement plan's status is used only when the plan has items needing review, and
            // only as a fallback message further down.
            string planStatus = BreakdownFormat.SelectedIndex == 2 &&
                _vm?.State.CustomBreakdownTemplate?.PlacementPlan is { NeedsReview.Count: > 0 } plan
                ? plan.Status
                : string.Empty;
            ExportProgress.Visibility = _vm?.IsBusy == true ? Visibility.Visible : Visibility.Collapsed;
            // The success panel needs a completed export with a non-blank folder, and stays hidden
            // once an import has set _hideExportSuccess.
            bool exportSuccess = !_hideExportSuccess
                && _vm?.ExportWorkspaceOperationCompleted == true
                && !string.IsNullOrWhiteSpace(_vm.ExportWorkspaceCompletedFolder);
            OpenExportFolderAction.Visibility = exportSuccess ? Visibility.Visible : Visibility.Collapsed;
            OpenExportFolderAction.IsEnabled = exportSuccess && !busy;
            ExportSuccessPanel.Visibility = exportSuccess ? Visibility.Visible : Visibility.Collapsed;
            ExportSuccessPath.Text = exportSuccess ? _vm!.ExportWorkspaceCompletedFolder! : string.Empty;
            OpenExportFolderLabel.Text = T("OpenExportedFolder");
            int tradeItemCount = (_vm?.MechanicalItems.Count ?? 0) + (_vm?.ElectricalItems.Count ?? 0);
            // Reasons are checked in priority order, and the first match wins: no project, no
            // trade items, unready mapping, failed integrity, then a command that cannot run. An
            // empty string means nothing blocks export.
            string reason = _vm is null ? L("Project is not available", "المشروع غير متاح") :
                tradeItemCount == 0 ? L("No Mechanical or Electrical items are currently available. Export will report which outputs can be generated.", "لا توجد بنود ميكانيكا أو كهرباء حاليًا. سيحدد التصدير المخرجات الممكن إنشاؤها.") :
                !authoritativePlan ? L("Template mapping requires review. Export remains available; a technically valid mapping is required to generate the company workbook.", "ربط القالب يحتاج مراجعة. التصدير متاح؛ إنشاء ملف الشركة يتطلب ربطًا صحيحًا من الناحية الفنية.") :
                _inventory?.ProjectIntegrityPassed == false ? L("Project source checks require review; see validation details. Warnings do not prevent review export.", "مصادر المشروع تحتاج مراجعة؛ راجع تفاصيل التحقق. التحذيرات لا تمنع التصدير للمراجعة.") :
                command?.CanExecute(null) != true ? L("Export command is still processing; wait for completion", "عملية التصدير تعمل؛ انتظر اكتمالها") : "";
            // While busy, the cascade is replaced. View-model work shows its own status; template
            // analysis shows its own message. If only the local export flag is set, the text says
            // no export has started, since a destination has not yet been chosen.
            if (busy)
                reason = _vm?.IsBusy == true ? _vm.Status : _templateAnalyzing ? L("Analyzing company template", "جار تحليل قالب الشركة") : L("Choose a destination or cancel. Export has not started.", "اختر مكان الحفظ أو ألغِ الاختيار. لم يبدأ التصدير بعد.");
            else if (reason.Length == 0 && planStatus.Length > 0)
                reason = planStatus;
            else if (reason.Length == 0 && !string.IsNullOrWhiteSpace(_exportIssue))
                reason = _exportIssue;
            // Tone is Error whenever an export issue is recorded and nothing is busy, even when a
            // higher-priority reason supplied the text. Otherwise it is Warning for a non-empty
            // reason outside busy, and null while busy.
            OperationalStatusUi.Apply(ExportBlockingReason,
                OperationalStatusPresentation.Create(reason, busy ? _vm?.ProgressDetail : null, (_vm?.IsBusy == true) || _templateAnalyzing, Arabic,
                    busy || string.IsNullOrWhiteSpace(_exportIssue) ? (!busy && reason.Length > 0 ? OperationalTone.Warning : (OperationalTone?)null) : OperationalTone.Error));
            ExportBlockingReason.Visibility = reason.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Returns the inventory issues, or an empty list without an inventory, with the export
        /// issue appended last when one is set.
        /// </summary>
        private IReadOnlyList<string> CurrentIssues()
        {
            return string.IsNullOrWhiteSpace(_exportIssue) ?
                _inventory?.Issues ?? Array.Empty<string>() :
                (_inventory?.Issues ?? Array.Empty<string>()).Concat(new[] { _exportIssue }).ToArray();
        }
        private void ResizeWorkspace()
        {
            if (!_initialized) return;
            // Width is reduced by 54 and floored at 300. For example, ActualWidth 1000 gives 946,
            // which is below 1040, so the panels stack; ActualWidth 1200 gives 1146 and keeps them
            // side by side.
            double realWidth = Math.Max(300, ActualWidth - 54);
            // The folder row never goes below 1056 wide, even when the stacked layout leaves less
            // room.
            FolderRow.Width = Math.Max(1056, realWidth);
            // The stacked layout moves the dock panel beneath the review panel and uses fixed
            // heights of 450 and 490, totalling the 940 given to MainPanels.
            if (realWidth < 1040)
            {
                ReviewColumn.Width = new GridLength(1, GridUnitType.Star);
                DockColumn.Width = new GridLength(0);
                ReviewRow.Height = new GridLength(450);
                DockRow.Height = new GridLength(490);
                MainPanels.Height = 940;
                Grid.SetColumn(DockPanel, 0);
                Grid.SetRow(DockPanel, 1);
                DockPanel.Margin = new Thickness(0, 12, 0, 0);
                DockPanel.CornerRadius = new CornerRadius(9);
                ReviewPanel.CornerRadius = new CornerRadius(9);
                return;
            }
            // Side by side, the review panel takes 1.86 shares of width to the dock's 1, and the
            // dock row collapses to zero.
            ReviewColumn.Width = new GridLength(1.86, GridUnitType.Star);
            DockColumn.Width = new GridLength(1, GridUnitType.Star);
            ReviewRow.Height = new GridLength(1, GridUnitType.Star);
            DockRow.Height = new GridLength(0);
            Grid.SetColumn(DockPanel, 1);
            Grid.SetRow(DockPanel, 0);
            DockPanel.Margin = new Thickness(0);
            // The dock rounds only its top-right and bottom-right corners, since its other side
            // meets the review panel.
            DockPanel.CornerRadius = new CornerRadius(0, 9, 9, 0);
            ReviewPanel.CornerRadius = new CornerRadius(9);
            // Height follows the control minus 292, floored at 420; for example, ActualHeight 900
            // gives 608.
            MainPanels.Height = Math.Max(420, ActualHeight - 292);
        }
        private void CollapseFiles_Click(object sender, RoutedEventArgs e) { _collapsed = !_collapsed; UpdatePresentation(); }
        /// <summary>
        /// Checked can be raised before initialization finishes; the guard skips those events.
        /// </summary>
        private void ExportMode_Checked(object sender, RoutedEventArgs e) { if (_initialized) UpdateActions(); }
        private async Task RefreshTemplateUiAsync()
        {
            if (_vm is null) return;
            // Without the company-template feature nothing is reloaded and the flag is never set.
            if (!_vm.RequestCommercialFeature(CommercialFeature.CompanyTemplate)) return;
            // Set before changing ItemsSource and SelectedItem, so the selection handlers return
            // early instead of sending these programmatic changes back to the view model.
            _templateUiUpdating = true;
            try
            {
                await _vm.RefreshCustomBreakdownTemplatesAsync();
                // Clearing ItemsSource first makes the combo box re-read the list even when the
                // view model returns the same collection instance.
                CompanyTemplate.ItemsSource = null;
                CompanyTemplate.ItemsSource = _vm.CustomBreakdownTemplates;
                var selected = _vm.SelectedCustomBreakdownTemplate;
                CompanyTemplate.SelectedItem = selected;
                // The format index mirrors view-model state: template-authoritative pricing maps
                // to 2, built-in layout "option2" to 1, and anything else to 0.
                BreakdownFormat.SelectedIndex = _vm.BreakdownAuthority == BreakdownPricingAuthority.TemplateAuthoritativePricing ? 2 :
                    _vm.State.CustomBreakdownTemplate.BuiltInLayout == "option2" ? 1 : 0;
                CustomTemplatePanel.Visibility = BreakdownFormat.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
                if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition selectedTemplate)
                    await RefreshInlineTemplateAsync(selectedTemplate, false);
                else
                    ResetInlineTemplate();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                SetTemplateStage(ex.Message, error: true);
            }
            finally
            {
                _templateUiUpdating = false;
                UpdateActions();
            }
        }
        private async void BreakdownFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns during initialization, during programmatic updates or without a view model,
            // so only user-driven changes reach the view model.
            if (!_initialized || _templateUiUpdating || _vm is null) return;
            // When the feature is refused, the selection reverts to the current built-in layout
            // under the updating flag, so the revert does not re-enter this handler.
            if (BreakdownFormat.SelectedIndex == 2 && !_vm.RequestCommercialFeature(CommercialFeature.CompanyTemplate))
            {
                _templateUiUpdating = true;
                BreakdownFormat.SelectedIndex = _vm?.State.CustomBreakdownTemplate.BuiltInLayout == "option2" ? 1 : 0;
                CustomTemplatePanel.Visibility = Visibility.Collapsed;
                _templateUiUpdating = false;
                UpdateActions();
                return;
            }
            CustomTemplatePanel.Visibility = BreakdownFormat.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            // Index 1 requests the second built-in layout; index 0 the first. With index 2 and no
            // template selected, only the panel visibility changes.
            if (BreakdownFormat.SelectedIndex is 0 or 1)
                await _vm.UseStandardBreakdownAsync(BreakdownFormat.SelectedIndex == 1);
            else if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition template)
                await _vm.SelectCustomBreakdownTemplateAsync(template);
            UpdateActions();
        }
        private async void CompanyTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized || _templateUiUpdating || _vm is null) return;
            // A refused feature returns without UpdateActions, leaving the controls as they were.
            if (!_vm.RequestCommercialFeature(CommercialFeature.CompanyTemplate)) return;
            if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition template)
            {
                await _vm.SelectCustomBreakdownTemplateAsync(template);
                await RefreshInlineTemplateAsync(template, false);
            }
            else
                ResetInlineTemplate();
            UpdateActions();
        }
        private async void ImportTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Returns if there is no view model, the feature is refused or the picker yields no
            // path.
            if (_vm is null || !_vm.RequestCommercialFeature(CommercialFeature.CompanyTemplate) || PickTemplateFile() is not { } path) return;
            // Hides any earlier export success, since a new template can change what the next
            // export produces. Nothing in this method sets the flag back.
            _hideExportSuccess = true;
            // Setting this makes UpdateActions treat the control as busy, disabling the template
            // and mode controls for the whole import.
            _templateAnalyzing = true;
            SetTemplateStage(Arabic ? "قراءة القالب" : "Reading template");
            UpdateActions();
            try
            {
                SetTemplateStage(Arabic ? "فهم التخطيط" : "Understanding layout");
                var result = await _vm.ImportCustomBreakdownTemplateAsync(path);
                // RefreshTemplateUiAsync clears the updating flag in its finally block. Selecting
                // the imported template by Id on the next line can therefore also run
                // CompanyTemplate_SelectionChanged when the selection actually changes.
                await RefreshTemplateUiAsync();
                CompanyTemplate.SelectedItem = _vm.CustomBreakdownTemplates.FirstOrDefault(item => item.Id == result.Template.Id);
                if (CompanyTemplate.SelectedItem is CustomBreakdownTemplateDefinition selected)
                    await RefreshInlineTemplateAsync(selected, true);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException
                or UnauthorizedAccessException)
            {
                // Shows the full exception text rather than just the message, unlike the catch in
                // RefreshTemplateUiAsync.
                SetTemplateStage(ex.ToString(), error: true);
            }
            finally
            {
                // The finally block runs on success and failure alike. Analysis ends, export
                // eligibility is recomputed, the button label is restored and the controls
                // re-enable through UpdateActions.
                _templateAnalyzing = false;
                _vm?.RefreshExportEligibility();
                ImportTemplateButton.Content = T("ImportNewTemplate");
                UpdateActions();
            }
        }
    }
