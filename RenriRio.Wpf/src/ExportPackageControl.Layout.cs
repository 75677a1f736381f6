/*
 * Builds the export package console's visual tree in code and manages its lifecycle.
 * InitializeLayout wires the eagerly created element fields into a page: a header, a folder row,
 * and a grid holding the file review panel and the export dock. It also connects their events to
 * handlers. The load, unload, state and zoom handlers call Attach, schedule a timer-driven
 * refresh, and cancel the inventory work and watcher when the control goes away. ExportFileRow
 * turns each workspace file into display text for the files grid, translated through
 * LocalizationService in English or Arabic.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

/// <summary>
///     Export package console with a file review panel and an export dock.
/// </summary>
public partial class ExportPackageControl
{
    /// <summary>
    /// Every element is created when the field is initialized, so InitializeLayout can set its
    /// properties and nest it in any order without null checks.
    /// </summary>
    internal ScrollViewer PageScroll = new();
    internal Grid PageBody = new();
    internal TextBlock PageTitle = new();
    internal TextBlock PageSubtitle = new();
    internal EngineeringIcon TopStateIcon = new();
    internal TextBlock TopStateText = new();
    internal ScrollViewer FolderScroll = new();
    internal UniformGrid FolderRow = new();
    internal TextBlock AssembleCaption = new();
    internal TextBlock IssueCaption = new();
    internal Grid MainPanels = new();
    /// <summary>
    /// Two column definitions and two row definitions are added to MainPanels in InitializeLayout.
    /// Neither panel gets a Grid.Row or Grid.Column here, so both start in cell 0,0.
    /// </summary>
    internal ColumnDefinition ReviewColumn = new();
    internal ColumnDefinition DockColumn = new();
    internal RowDefinition ReviewRow = new();
    internal RowDefinition DockRow = new();
    internal Grid FileWorkspace = new();
    internal ContentControl PackageToolbarHost = new();
    internal Border ReviewPanel = new();
    internal EngineeringIcon SelectedIcon = new();
    internal TextBlock SelectedTitle = new();
    internal TextBlock SelectedDescription = new();
    internal TextBlock SelectedCount = new();
    internal TextBlock SelectedState = new();
    internal Button CollapseFiles = new();
    internal EngineeringIcon CollapseIcon = new();
    internal DataGrid FilesGrid = new();
    internal StackPanel EmptyMessage = new();
    internal TextBlock EmptyTitle = new();
    internal TextBlock EmptyDetail = new();
    internal Button BackToFilesButton = new();
    internal TextBlock BackToFilesLabel = new();
    internal Border DockPanel = new();
    internal ScrollViewer DockContentScroll = new();
    internal Grid DockHeader = new();
    internal TextBlock DockTitle = new();
    internal ContentControl DockSyncHost = new();
    internal TextBlock DockSubtitle = new();
    internal TextBlock ExportTypeLabel = new();
    internal RadioButton FullMode = new();
    internal TextBlock FullTitle = new();
    internal TextBlock FullDescription = new();
    internal RadioButton BreakdownMode = new();
    internal TextBlock BreakdownTitle = new();
    internal TextBlock BreakdownDescription = new();
    internal RadioButton PricedMode = new();
    internal TextBlock PricedTitle = new();
    internal TextBlock PricedDescription = new();
    internal Border BreakdownFormatPanel = new();
    internal TextBlock BreakdownFormatLabel = new();
    internal ComboBox BreakdownFormat = new();
    internal ComboBoxItem StandardFormatItem = new();
    internal ComboBoxItem Option2FormatItem = new();
    internal ComboBoxItem CustomFormatItem = new();
    internal StackPanel CustomTemplatePanel = new();
    internal TextBlock CompanyTemplateLabel = new();
    internal ComboBox CompanyTemplate = new();
    internal TextBlock UploadedTemplateName = new();
    internal Button ImportTemplateButton = new();
    internal Button ReplaceTemplateButton = new();
    internal Button RemoveTemplateButton = new();
    internal ProgressBar TemplateConfidenceBar = new();
    internal TextBlock TemplateConfidenceText = new();
    internal TextBlock TemplateStatus = new();
    internal Expander TemplateMappingAssist = new();
    internal ComboBox TemplateSheetSelector = new();
    internal CompanySheetPreview TemplateSheetSurface = new();
    internal ComboBox TemplateDisciplineSelector = new();
    internal Button ConfirmInlineTemplateSampleButton = new();
    internal Border TemplateInlinePreviewPanel = new();
    internal DataGrid TemplateInlinePreviewGrid = new();
    internal DataGridTextColumn PreviewUnitColumn = new();
    internal DataGridTextColumn PreviewQuantityColumn = new();
    internal Button PreviewTemplateButton = new();
    internal Button SetupTemplateButton = new();
    internal Button MyTemplatesButton = new();
    internal TextBlock OptionsLabel = new();
    internal CheckBox PreserveNames = new();
    internal CheckBox PreserveHierarchy = new();
    internal CheckBox PreserveSources = new();
    internal Button ExportAction = new();
    internal TextBlock ExportActionLabel = new();
    internal TextBlock ExportBlockingReason = new();
    internal StackPanel ExportSuccessPanel = new();
    internal TextBlock ExportSuccessPath = new();
    internal TextBlock ExportFolderError = new();
    internal Button OpenExportFolderAction = new();
    internal TextBlock OpenExportFolderLabel = new();
    internal ProgressBar ExportProgress = new();
    internal TextBlock ValidationFeedback = new();
    internal Button ValidationDetailsButton = new();

    /// <summary>
    /// Must run only once: each call adds the column and row definitions, combo items, grid columns
    /// and event handlers again. Calling it twice would duplicate them, and adding an element that
    /// already has a parent panel throws.
    /// </summary>
    private void InitializeLayout()
    {
        PageScroll.Content = PageBody;
        FolderScroll.Content = FolderRow;

        MainPanels.ColumnDefinitions.Add(ReviewColumn);
        MainPanels.ColumnDefinitions.Add(DockColumn);
        MainPanels.RowDefinitions.Add(ReviewRow);
        MainPanels.RowDefinitions.Add(DockRow);

        CollapseFiles.Content = CollapseIcon;
        BackToFilesButton.Content = BackToFilesLabel;
        ExportAction.Content = ExportActionLabel;
        OpenExportFolderAction.Content = OpenExportFolderLabel;

        // The order of these adds fixes the SelectedIndex of each format: 0 is standard, 1 is
        // Option2 and 2 is custom.
        BreakdownFormat.Items.Add(StandardFormatItem);
        BreakdownFormat.Items.Add(Option2FormatItem);
        BreakdownFormat.Items.Add(CustomFormatItem);

        // The binding paths use nameof, so renaming the record properties keeps the columns in
        // step. Only Unit and Quantity get columns, although the record carries six values.
        PreviewUnitColumn.Binding = new System.Windows.Data.Binding(nameof(TemplateInlinePreviewRow.Unit));
        PreviewQuantityColumn.Binding = new System.Windows.Data.Binding(nameof(TemplateInlinePreviewRow.Quantity));
        TemplateInlinePreviewGrid.Columns.Add(PreviewUnitColumn);
        TemplateInlinePreviewGrid.Columns.Add(PreviewQuantityColumn);

        // Handlers are attached before the tree is styled, so the later FullMode.IsChecked = true
        // already raises ExportMode_Checked.
        CollapseFiles.Click += CollapseFiles_Click;
        BackToFilesButton.Click += BackToFiles_Click;
        FullMode.Checked += ExportMode_Checked;
        BreakdownMode.Checked += ExportMode_Checked;
        PricedMode.Checked += ExportMode_Checked;
        BreakdownFormat.SelectionChanged += BreakdownFormat_SelectionChanged;
        CompanyTemplate.SelectionChanged += CompanyTemplate_SelectionChanged;
        ImportTemplateButton.Click += ImportTemplate_Click;
        ReplaceTemplateButton.Click += ReplaceTemplate_Click;
        RemoveTemplateButton.Click += RemoveTemplate_Click;
        TemplateSheetSelector.SelectionChanged += TemplateSheetSelector_SelectionChanged;
        ConfirmInlineTemplateSampleButton.Click += ConfirmInlineTemplateSample_Click;
        PreviewTemplateButton.Click += PreviewTemplate_Click;
        SetupTemplateButton.Click += SetupTemplate_Click;
        MyTemplatesButton.Click += MyTemplates_Click;
        ExportAction.Click += ExportAction_Click;
        OpenExportFolderAction.Click += OpenExportFolder_Click;
        ValidationDetailsButton.Click += ValidationDetails_Click;

        // The element tree (this control has no .xaml): header, folder row, then the file review
        // panel beside (or above) the export dock.
        var fileText = new Style(typeof(TextBlock));
        fileText.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        fileText.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // Stored in this control's resources, so any element below it that looks up "FileText" by
        // key gets centred text trimmed with an ellipsis.
        Resources["FileText"] = fileText;
        Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        Content = PageScroll;
        PageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        PageBody.Margin = new Thickness(27, 22, 27, 22);
        PageTitle.FontSize = 28; PageTitle.FontWeight = FontWeights.SemiBold;
        PageSubtitle.Margin = new Thickness(0, 4, 0, 0);
        TopStateIcon.Width = TopStateIcon.Height = 18;
        TopStateText.Margin = new Thickness(6, 0, 0, 0); TopStateText.VerticalAlignment = VerticalAlignment.Center;
        // The status stack and the title stack both go into cell 0,0 of the header grid, so they
        // overlap. Alignment keeps the title on the left and the status on the right.
        var topState = Horizontal(TopStateIcon, TopStateText);
        topState.HorizontalAlignment = HorizontalAlignment.Right;
        var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(Vertical(PageTitle, PageSubtitle));
        header.Children.Add(topState);
        FolderScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        FolderScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // With one row, UniformGrid places every folder card side by side in equal-width columns.
        // Because vertical scrolling is disabled and horizontal scrolling is Auto, any overflow
        // scrolls sideways.
        FolderRow.Rows = 1;
        IssueCaption.Margin = AssembleCaption.Margin = new Thickness(0, 0, 0, 6);
        var top = Vertical(header, AssembleCaption, FolderScroll, IssueCaption);
        top.Margin = new Thickness(0, 0, 0, 12);
        // The first row sizes itself to the header block, and the second, star-sized row holds
        // MainPanels.
        PageBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PageBody.RowDefinitions.Add(new RowDefinition());
        PageBody.Children.Add(top);
        Grid.SetRow(MainPanels, 1);
        PageBody.Children.Add(MainPanels);

        // Both cards share one look: white fill, a light blue-grey 1-pixel border and 14 pixels of
        // padding.
        foreach (var panel in new[] { ReviewPanel, DockPanel })
        {
            panel.Background = Brushes.White;
            panel.BorderBrush = new SolidColorBrush(Color.FromRgb(212, 226, 240));
            panel.BorderThickness = new Thickness(1);
            panel.Padding = new Thickness(14);
        }
        MainPanels.Children.Add(ReviewPanel);
        MainPanels.Children.Add(DockPanel);
        SelectedIcon.Width = SelectedIcon.Height = 22;
        SelectedTitle.FontSize = 16; SelectedTitle.FontWeight = FontWeights.SemiBold;
        CollapseIcon.Kind = EngineeringIconKind.ChevronUp; CollapseIcon.Width = CollapseIcon.Height = 16;
        CollapseFiles.HorizontalAlignment = HorizontalAlignment.Right;
        CollapseFiles.VerticalAlignment = VerticalAlignment.Top;
        // This uses the same overlap as the page header: the icon and text stack fill cell 0,0,
        // and CollapseFiles sits aligned to the top right of that cell.
        var selectedHeader = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        selectedHeader.Children.Add(Horizontal(SelectedIcon, Vertical(Horizontal(SelectedTitle, SelectedCount, SelectedState), SelectedDescription)));
        selectedHeader.Children.Add(CollapseFiles);
        SelectedCount.Margin = SelectedState.Margin = new Thickness(10, 0, 0, 0);
        PackageToolbarHost.Margin = new Thickness(0, 0, 0, 8);
        // No columns are generated from the bound items, and none are added in this method.
        FilesGrid.AutoGenerateColumns = false;
        FilesGrid.CanUserAddRows = false;
        FilesGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
        EmptyTitle.FontSize = 15; EmptyTitle.FontWeight = FontWeights.SemiBold;
        EmptyDetail.TextWrapping = TextWrapping.Wrap;
        BackToFilesButton.Margin = new Thickness(0, 10, 0, 0);
        BackToFilesButton.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyMessage.Children.Add(EmptyTitle);
        EmptyMessage.Children.Add(EmptyDetail);
        EmptyMessage.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyMessage.VerticalAlignment = VerticalAlignment.Center;
        // The rows are, in order: the selection header (auto), the toolbar host (auto), and the
        // star-sized row shared by the files grid and the empty message.
        FileWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FileWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        FileWorkspace.RowDefinitions.Add(new RowDefinition());
        FileWorkspace.Children.Add(selectedHeader);
        Grid.SetRow(PackageToolbarHost, 1); FileWorkspace.Children.Add(PackageToolbarHost);
        Grid.SetRow(FilesGrid, 2); FileWorkspace.Children.Add(FilesGrid);
        // EmptyMessage occupies the same cell as FilesGrid. Being added later, it draws above the
        // grid wherever both are visible.
        Grid.SetRow(EmptyMessage, 2); FileWorkspace.Children.Add(EmptyMessage);
        // The back button's row under the grid, which the package feedback and selection summary join.
        FileWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var backRow = Vertical(BackToFilesButton); Grid.SetRow(backRow, 3); FileWorkspace.Children.Add(backRow);
        ReviewPanel.Child = FileWorkspace;

        DockTitle.FontSize = 16; DockTitle.FontWeight = FontWeights.SemiBold;
        DockSyncHost.HorizontalAlignment = HorizontalAlignment.Right;
        DockHeader.Children.Add(DockTitle);
        DockHeader.Children.Add(DockSyncHost);
        FullMode.Content = Vertical(FullTitle, FullDescription);
        BreakdownMode.Content = Vertical(BreakdownTitle, BreakdownDescription);
        PricedMode.Content = Vertical(PricedTitle, PricedDescription);
        // Full export is the default mode. Because the Checked handler is already attached, this
        // line runs ExportMode_Checked during layout.
        FullMode.IsChecked = true;
        foreach (var mode in new[] { FullMode, BreakdownMode, PricedMode })
        {
            // The shared group name makes the three radio buttons mutually exclusive within this
            // control.
            mode.GroupName = "ExportMode";
            mode.Margin = new Thickness(0, 0, 0, 8);
        }
        foreach (var title in new[] { FullTitle, BreakdownTitle, PricedTitle }) title.FontWeight = FontWeights.SemiBold;
        // Long descriptions, paths, errors and feedback wrap instead of widening the dock.
        foreach (var description in new[] { FullDescription, BreakdownDescription, PricedDescription, DockSubtitle, TemplateStatus, ExportBlockingReason, ExportSuccessPath, ExportFolderError, ValidationFeedback })
            description.TextWrapping = TextWrapping.Wrap;
        TemplateMappingAssist.Content = Vertical(TemplateSheetSelector, TemplateSheetSurface, TemplateDisciplineSelector, ConfirmInlineTemplateSampleButton);
        TemplateInlinePreviewGrid.AutoGenerateColumns = false;
        TemplateInlinePreviewGrid.IsReadOnly = true;
        TemplateInlinePreviewPanel.Child = TemplateInlinePreviewGrid;
        TemplateConfidenceBar.Height = 6;
        // With a maximum of 1, the confidence value is read as a fraction. For example, 0.75 fills
        // three quarters of the bar.
        TemplateConfidenceBar.Maximum = 1;
        CustomTemplatePanel.Children.Add(CompanyTemplateLabel);
        CustomTemplatePanel.Children.Add(CompanyTemplate);
        CustomTemplatePanel.Children.Add(UploadedTemplateName);
        CustomTemplatePanel.Children.Add(Horizontal(ImportTemplateButton, ReplaceTemplateButton, RemoveTemplateButton));
        CustomTemplatePanel.Children.Add(TemplateConfidenceBar);
        CustomTemplatePanel.Children.Add(TemplateConfidenceText);
        CustomTemplatePanel.Children.Add(TemplateStatus);
        CustomTemplatePanel.Children.Add(TemplateMappingAssist);
        CustomTemplatePanel.Children.Add(TemplateInlinePreviewPanel);
        CustomTemplatePanel.Children.Add(Horizontal(PreviewTemplateButton, SetupTemplateButton, MyTemplatesButton));
        BreakdownFormatPanel.Child = Vertical(BreakdownFormatLabel, BreakdownFormat, CustomTemplatePanel);
        BreakdownFormatPanel.Margin = new Thickness(0, 0, 0, 10);
        ExportAction.MinHeight = 40;
        ExportAction.Margin = new Thickness(0, 10, 0, 6);
        // TryFindResource returns null when the key cannot be resolved, and "as Style" also yields
        // null, so the button then falls back to its default style.
        ExportAction.Style = TryFindResource("PrimaryActionButton") as Style;
        ExportProgress.Height = 4;
        // The progress bar is indeterminate, so it shows activity without a percentage.
        ExportProgress.IsIndeterminate = true;
        ExportSuccessPanel.Children.Add(ExportSuccessPath);
        ExportSuccessPanel.Children.Add(OpenExportFolderAction);
        var dock = Vertical(DockHeader, DockSubtitle, ExportTypeLabel, FullMode, BreakdownMode, PricedMode, BreakdownFormatPanel,
            OptionsLabel, PreserveNames, PreserveHierarchy, PreserveSources, ExportAction, ExportProgress, ExportBlockingReason,
            ExportSuccessPanel, ExportFolderError, ValidationFeedback, ValidationDetailsButton);
        // Only children whose margin is still all zero get the 6-pixel bottom gap. FullMode (8),
        // BreakdownFormatPanel (10) and ExportAction (0,10,0,6) keep the margins set above.
        foreach (UIElement child in dock.Children)
            if (child is FrameworkElement element && element.Margin == default) element.Margin = new Thickness(0, 0, 0, 6);
        DockContentScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        DockContentScroll.Content = dock;
        DockPanel.Child = DockContentScroll;
    }

    /// <summary>
    /// Adds the children in the order given, top to bottom. Each WPF element can have only one
    /// parent panel, so an element passed here must not already sit in another panel.
    /// </summary>
    private static StackPanel Vertical(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Reuses Vertical for the adds and then flips the orientation, so the children run left to
    /// right.
    /// </summary>
    private static StackPanel Horizontal(params UIElement[] children)
    {
        var panel = Vertical(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>
    /// ToString returns Label, so a list or combo box showing this record displays the label text
    /// instead of the record's generated text.
    /// </summary>
    private sealed record PackageDestination(int Category, Guid? Id, string Label)
    {
        public override string ToString()
        {
            return Label;
        }
    }
    /// <summary>
    /// Nine action keys, kept in a fixed order.
    /// </summary>
    private static readonly string[] PackageVisibleActions =
    {
        "AddFile", "AddFolder", "Remove", "Merge", "Rename", "Duplicate", "Move", "Undo", "Preview"
    };
    /// <summary>
    /// Holds one preview line for a template sample; InitializeLayout binds only Unit and Quantity
    /// to grid columns.
    /// </summary>
    private sealed record TemplateInlinePreviewRow(string Header, string Description, string Size, string Unit, string Quantity, string FinalRateCell);
    /// <summary>
    /// Returns true only when _packageParent has a value equal to the entry's Id. While the parent
    /// is null, every entry returns false.
    /// </summary>
    private bool IsPackageEntry(RenriRio.Core.Domain.PackageContentEntry e)
    {
        Guid? parent = _packageParent;
        return parent.HasValue && e.Id == parent.Value;
    }

    /// <summary>
    /// The timer is stopped first, so it does not tick again while the refresh is awaited. Because
    /// the method is async void, exceptions from the refresh surface on the dispatcher.
    /// </summary>
    private async void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        _refreshTimer.Stop();
        await RefreshFromProjectAsync();
    }


    /// <summary>
    /// Attach runs before the texts are localized and the workspace is sized, and the refresh is
    /// only scheduled last.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Attach();
        ApplyLocalization();
        ResizeWorkspace();
        ScheduleRefresh();
    }

    /// <summary>
    /// Sets _hideExportSuccess, stops the timer and cancels the inventory. The watcher is disposed
    /// and set to null, so a later Attach or zoom change never disposes it a second time. Project
    /// events are detached last.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _hideExportSuccess = true;
        _refreshTimer.Stop();
        CancelInventory();
        _watcher?.Dispose();
        _watcher = null;
        DetachProjectEvents();
    }

    /// <summary>
    /// Ignored until _initialized is set. The cached inventory and export issue are cleared before
    /// reattaching, so results computed for the old state are not shown against the new one.
    /// </summary>
    private void OnStateChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_initialized) return;
        CancelInventory();
        _inventory = null;
        _exportIssue = null;
        Attach();
        ScheduleRefresh();
    }

    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ResizeWorkspace();
    }

    /// <summary>
    /// While visible, this reattaches and refreshes. While hidden, it performs the unload teardown
    /// except for detaching project events and setting _hideExportSuccess.
    /// </summary>
    private void OnZoomRuntimeChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            Attach();
            ScheduleRefresh();
        }
        else
        {
            _refreshTimer.Stop();
            CancelInventory();
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Sets the block's text to whatever T returns for the key.
    /// </summary>
    private void Set(TextBlock block, string key)
    {
        block.Text = T(key);
    }

    /// <summary>
    /// Turns the zero-based position into a one-based row number; for example, i = 0 becomes Index
    /// 1. It also passes the current Arabic flag to the row.
    /// </summary>
    private ExportFileRow Project(ExportWorkspaceFile f, int i)
    {
        return new ExportFileRow(i + 1, f, Arabic);
    }

    /// <summary>
    /// Picks between the two literal strings using the Arabic flag.
    /// </summary>
    private string Localized(string en, string ar)
    {
        return Arabic ? ar : en;
    }

    /// <summary>
    /// A read-only display row that recomputes each value on every get from the wrapped file. The
    /// language flag is captured when the row is created, so rows built before a language change
    /// keep the old language.
    /// </summary>
    private sealed class ExportFileRow
    {
        private int index;
        private ExportWorkspaceFile file;
        private bool arabic;
        public ExportFileRow(int index, ExportWorkspaceFile file, bool arabic)
        {
            this.index = index;
            this.file = file;
            this.arabic = arabic;
        }

        public ExportWorkspaceFile File
        {
            get
            {
                return file;
            }
        }

        private string Tr(string key)
        {
            return LocalizationService.ExportText(key, arabic);
        }
        public int Index
        {
            get
            {
                return index;
            }
        }
        public string FileName
        {
            get
            {
                return file.FileName;
            }
        }
        /// <summary>
        /// Three lines joined by the platform newline: the source path, then the relative path,
        /// then the evidence text.
        /// </summary>
        public string FullTooltip
        {
            get
            {
                return file.SourcePath + Environment.NewLine + file.RelativePath + Environment.NewLine + file.Evidence;
            }
        }
        /// <summary>
        /// An empty source path gives the translated "CurrentProject". A relative path with no
        /// folder, such as "boq.xlsx", makes GetDirectoryName return an empty string and gives
        /// "ProjectFiles". "Civil/boq.xlsx" returns the raw folder "Civil", which is not
        /// translated.
        /// </summary>
        public string Source
        {
            get
            {
                return string.IsNullOrWhiteSpace(file.SourcePath)
                    ? Tr("CurrentProject")
                    : string.IsNullOrWhiteSpace(Path.GetDirectoryName(file.RelativePath))
                        ? Tr("ProjectFiles")
                        : Path.GetDirectoryName(file.RelativePath);
            }
        }
        /// <summary>
        /// The checks run in order of precedence: a missing file reports Missing even if it is
        /// generated, and a generated file reports Planned before its category is looked at.
        /// </summary>
        public string Status
        {
            get
            {
                if (!file.Exists)
                {
                    return Tr("Missing");
                }

                if (file.Generated)
                {
                    return Tr("Planned");
                }

                // Category 0 reports whether a mapping is present or pending; every other category
                // reports SourceFound.
                return file.Category == 0 ? Tr(file.MappingPresent ? "MappingPresent" : "MappingPending") : Tr("SourceFound");
            }
        }
        /// <summary>
        /// Uses a fixed invariant-culture format, so the timestamp reads the same in English and
        /// Arabic, for example "2024-03-05 14:07".
        /// </summary>
        public string Checked
        {
            get
            {
                return file.CheckedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
        }
        public string Kind
        {
            get
            {
                return Tr(file.Kind);
            }
        }
        /// <summary>
        /// Splits on " / ", translates each part and rejoins them. For example, "Civil / MEP"
        /// becomes Tr("Civil") + " / " + Tr("MEP").
        /// </summary>
        public string Discipline
        {
            get
            {
                return string.Join(" / ", file.Discipline.Split(" / ", StringSplitOptions.None).Select(Tr));
            }
        }
        /// <summary>
        /// Without a supplier, only the currency is shown; otherwise the text reads "Supplier /
        /// Currency".
        /// </summary>
        public string Commercial
        {
            get
            {
                return string.IsNullOrWhiteSpace(file.Supplier) ? file.Currency : file.Supplier + " / " + file.Currency;
            }
        }

        /// <summary>
        /// Folders are checked first, whatever their name. The extension is lower-cased, so ".XLSX"
        /// and ".xlsx" both map to "X", and any unlisted extension gives "D".
        /// </summary>
        public string IconText
        {
            get
            {
                if (file.Folder)
                {
                    return "▣";
                }

                switch (Path.GetExtension(file.FileName).ToLowerInvariant())
                {
                    case ".xlsx":
                    case ".xlsm":
                    case ".xls": return "X";
                    case ".pdf": return "PDF";
                    case ".dwg":
                    case ".dxf": return "DW";
                    default: return "D";
                }
            }
        }

        /// <summary>
        /// Derived from IconText each time it is read: green for spreadsheets, red for PDFs, and
        /// blue for everything else, including folders and drawings.
        /// </summary>
        public Brush IconBrush
        {
            get
            {
                return IconText == "X"
                   ? new SolidColorBrush(Color.FromRgb(0, 128, 83))
                   : IconText == "PDF"
                       ? new SolidColorBrush(Color.FromRgb(183, 72, 71))
                       : new SolidColorBrush(Color.FromRgb(67, 112, 182));
            }
        }
    }

}
