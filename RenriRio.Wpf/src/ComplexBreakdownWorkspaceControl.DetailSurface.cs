/*
 * Builds the cost-breakdown workspace for one MEP discipline: a header row with family collapse
 * and expand buttons, a worksheet area that hosts the BOQ DataGrid under a clipped band strip, and
 * a footer with save, sheet count and the bound project total. The constructor builds the layout,
 * then moves the BOQ surface into a worksheet host beneath a source-section bar and a formula bar,
 * and wires events from the grid, the view model and the discipline's item register. Choosing a
 * BOQ cell calls Configure, which swaps the tracked item, keeps any open component editor as a
 * draft keyed by item id, relocalizes when the language changes, and rebuilds the analysis panels
 * only while the analysis popup is open. Change notifications are coalesced by the queued flags in
 * QueueRefresh and ItemChanged, so a burst of them leads to one dispatcher pass at background
 * priority. Inline editors commit on Enter or on focus loss through Run, which shows failures
 * through ShowError.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

using WpfPoint = System.Windows.Point;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    /// <summary>
    /// The four fields are assigned first because L, LocalText and LocalButton below read _arabic
    /// to choose each caption.
    /// </summary>
    public ComplexBreakdownWorkspaceControl(MainViewModel vm, MepDiscipline discipline, DataGrid boq, bool arabic)
    {
        _vm = vm;
        _discipline = discipline;
        _boq = boq;
        _arabic = arabic;
        Background = EngineeringWorkspaceUi.Brush("#F3F7FD");

        // Three rows: the header sizes to its content, the worksheet takes the remaining height,
        // and the footer is fixed at 40.
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition());
        _layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        var backbone = new WrapPanel { Margin = new Thickness(4, 0, 0, 3), VerticalAlignment = VerticalAlignment.Center };
        var collapseFamilies = TenderWorkspaceUi.Button("−", () => SetFamiliesExpanded(false));
        collapseFamilies.ToolTip = L("Collapse families", "طي المجموعات");
        collapseFamilies.Width = 28;
        var expandFamilies = TenderWorkspaceUi.Button("+", () => SetFamiliesExpanded(true));
        expandFamilies.ToolTip = L("Expand families", "فتح المجموعات");
        expandFamilies.Width = 28;
        DockPanel.SetDock(collapseFamilies, Dock.Right);
        DockPanel.SetDock(expandFamilies, Dock.Right);
        backbone.Children.Add(collapseFamilies);
        backbone.Children.Add(expandFamilies);
        _ribbonControls["Collapse"] = collapseFamilies;
        _ribbonControls["Expand"] = expandFamilies;
        backbone.Children.Add(LocalText("Cost breakdown per BOQ unit", "تحليل التكلفة لكل وحدة مقايسة", 11.5, true));
        _layout.Children.Add(backbone);

        var boqViewport = new Grid();
        // The 39-pixel top row holds the band strip above the grid; its clip stays LeftToRight so
        // the bands keep their order when the control flips to RightToLeft for Arabic.
        boqViewport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(39) });
        boqViewport.RowDefinitions.Add(new RowDefinition());
        _bandClip = new Border { ClipToBounds = true, FlowDirection = FlowDirection.LeftToRight, Child = _bands };
        boqViewport.Children.Add(_bandClip);
        Grid.SetRow(boq, 1);
        boqViewport.Children.Add(boq);
        _boqSurface = Surface(boqViewport);
        // Surface gives every card a drop shadow, and these two surfaces clear it again.
        _boqSurface.Effect = null;
        _boqSurface.CornerRadius = new CornerRadius(10);
        Grid.SetRow(_boqSurface, 1);
        _layout.Children.Add(_boqSurface);
        _detailSurface = Surface(_detail);
        _detailSurface.BorderThickness = new Thickness(0);
        _detailSurface.Effect = null;
        _detailSurface.Margin = new Thickness(0);

        _railSurface = Surface(new Grid());
        BuildAnalysisBody();

        var footer = new DockPanel { Margin = new Thickness(9, 6, 5, 0) };
        var save = LocalButton("Save changes", "حفظ التغييرات", () => _vm.SaveProjectCommand.Execute(null));
        save.Style = TenderWorkspaceUi.Style("TenderPrimaryButton");
        DockPanel.SetDock(save, Dock.Right);
        footer.Children.Add(save);
        var total = EngineeringWorkspaceUi.Text("", 15, true, "#063C64");
        total.Margin = new Thickness(15, 0, 18, 0);
        // GrandTotal is shown with two decimals and group separators, so 1234.5 reads as 1,234.50.
        total.SetBinding(TextBlock.TextProperty, new Binding("GrandTotal") { Source = vm, StringFormat = "{0:N2}" });
        var totalPanel = new StackPanel { Orientation = Orientation.Horizontal };
        totalPanel.Children.Add(LocalText("PROJECT TOTAL", "إجمالي المشروع", 10.5, true));
        totalPanel.Children.Add(total);
        DockPanel.SetDock(totalPanel, Dock.Right);
        footer.Children.Add(totalPanel);
        _worksheetCount = EngineeringWorkspaceUi.Text("", 11, true, "#082B58");
        footer.Children.Add(_worksheetCount);
        var note = LocalText("Recommended add-ons excluded", "الإضافات المقترحة غير مشمولة", 10.5, false);
        note.Foreground = EngineeringWorkspaceUi.Brush("#AA670D");
        note.Margin = new Thickness(16, 0, 0, 0);
        footer.Children.Add(note);
        Grid.SetRow(footer, 2);
        _layout.Children.Add(footer);
        Content = _layout;
        ConfigureFamilyGrid();
        InitializeSourcePartitions();
        RefreshFamilies();
        // This first call finds _hasConfigured false and _arabic already equal to arabic, so it
        // sets up an empty selection without the relocalize pass.
        Configure(null, arabic);
        AddEngineeringActions(backbone);
        // A WPF element can have only one parent, so the BOQ surface is detached from the root
        // grid here before it is added to worksheetHost further down.
        _layout.Children.Remove(_boqSurface);
        var worksheetHost = new DockPanel();
        // The source-section bar (filled by RefreshSourceHeaders) heads the worksheet: choosing a
        // section scopes the worksheet to it; its header holds Hide, Source Details and Source Tree.
        var sourceBar = new DockPanel { Margin = new Thickness(4, 0, 4, 4) };
        sourceSelector.Style = TenderWorkspaceUi.Style("TenderComboBox");
        sourceSelector.MinWidth = 240;
        sourceSelector.Margin = new Thickness(0, 0, 8, 0);
        // refreshingSources suppresses the selection changes raised while the source list is being
        // refilled in code, so only a user's choice scopes the worksheet.
        sourceSelector.SelectionChanged += (_, _) => { if (!refreshingSources && sourceSelector.SelectedItem is SourceChoice choice) SelectSourcePartition(choice.Id); };
        DockPanel.SetDock(sourceSelector, Dock.Left);
        DockPanel.SetDock(sourceSummary, Dock.Bottom);
        sourceBar.Children.Add(sourceSelector);
        sourceBar.Children.Add(sourceSummary);
        sourceBar.Children.Add(sourceHeader);
        DockPanel.SetDock(sourceBar, Dock.Top);
        worksheetHost.Children.Add(sourceBar);
        var formulaBar = BuildFormulaBar();
        DockPanel.SetDock(formulaBar, Dock.Top);
        worksheetHost.Children.Add(formulaBar);
        worksheetHost.Children.Add(_boqSurface);
        Grid.SetRow(worksheetHost, 1);
        _layout.Children.Add(worksheetHost);
        // Added last, the cell summary fills the footer space left over by the docked total and
        // save button.
        footer.Children.Add(_cellSummary);
        InitializeSourceFolderDisplays();
        SizeChanged += (_, _) => Fit();
        _boq.CurrentCellChanged += (_, _) =>
        {
            // Only cells on BoqItem rows drive Configure; any other current item leaves the
            // selection unchanged.
            if (_boq.CurrentCell.Item is BoqItem selected) Configure(selected, _arabic);
        };
        _vm.ScopeStateChanged += (_, _) => QueueRefresh();
        // The weak-event manager filters by property name, so each of these three handlers runs
        // only for its named property.
        PropertyChangedEventManager.AddHandler(_vm, (_, _) => SyncWorksheetSelection(), nameof(MainViewModel.IsBusy));
        PropertyChangedEventManager.AddHandler(_vm, (_, _) => SyncWorksheetSelection(), nameof(MainViewModel.IsBreakdownEditBusy));
        PropertyChangedEventManager.AddHandler(_vm, (_, _) => SyncWorksheetSelection(), nameof(MainViewModel.CanUndoBreakdownEdit));
        _vm.WorkspaceChanged += (_, _) =>
        {
            // Release drops the item and every stored draft before the families reload for the new
            // workspace.
            Release();
            RefreshFamilies();
        };
        // Any discipline other than Mechanical listens to the electrical register.
        var items = discipline == MepDiscipline.Mechanical ? vm.MechanicalItems : vm.ElectricalItems;
        items.CollectionChanged += OnRegisterChanged;
        PreviewKeyDown += (_, e) =>
        {
            // Escape from a TextBox is left to that editor, which reverts its own text; otherwise
            // HandleEscape closes one layer and the key counts as handled only if something
            // closed.
            if (e.Key == Key.Escape && e.OriginalSource is not TextBox && HandleEscape()) e.Handled = true;
            // Only a bare Ctrl modifier matches, so Ctrl+Shift+Z does not undo; typing in a
            // TextBox keeps its own undo.
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                e.Key is Key.Z or Key.Y && e.OriginalSource is not TextBox)
            {
                (e.Key == Key.Z ? _vm.UndoBreakdownEditCommand : _vm.RedoBreakdownEditCommand).Execute(null);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// White rounded card with a faint shadow; callers strip the shadow, border or margin where a
    /// surface sits flush.
    /// </summary>
    private static Border Surface(UIElement child) => new()
    {
        Child = child,
        Background = Brushes.White,
        BorderBrush = EngineeringWorkspaceUi.Brush("#D6E2F0"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(7),
        ClipToBounds = true,
        Effect = new DropShadowEffect { Color = Color.FromRgb(28, 65, 105), BlurRadius = 8, ShadowDepth = 1, Opacity = .07 }
    };

    private string L(string en, string ar) => EngineeringWorkspaceUi.L(_arabic, en, ar);

    /// <summary>
    /// The closure in _localizeControls lets Configure rewrite this text in place when the language
    /// changes.
    /// </summary>
    private TextBlock LocalText(string en, string ar, double size, bool bold)
    {
        var text = EngineeringWorkspaceUi.Text(L(en, ar), size, bold, "#082B58");
        _localizeControls.Add(() => text.Text = L(en, ar));
        return text;
    }

    private Button LocalButton(string en, string ar, Action action)
    {
        var button = TenderWorkspaceUi.Button(L(en, ar), action);
        _localizeControls.Add(() => button.Content = L(en, ar));
        return button;
    }

    internal string Caption(string en, string ar) => L(en, ar);

    /// <summary>
    /// Detail height follows the scroller's viewport, falling back to ActualHeight before layout
    /// gives a viewport, and never drops below 440: a viewport of 300 gives 440, one of 620 gives
    /// 620. The one-pixel tolerance skips assignments that would only re-trigger layout.
    /// </summary>
    private void Fit()
    {
        if (_analysisScroller is { } scroller)
        {
            var viewport = Math.Max(440, scroller.ViewportHeight > 0 ? scroller.ViewportHeight : scroller.ActualHeight);
            if (double.IsNaN(_detail.Height) || Math.Abs(_detail.Height - viewport) > 1) _detail.Height = viewport;
        }
        UpdateBands();
    }

    /// <summary>
    /// Entering full screen opens the analysis popup first when none exists, so SetFullScreen has a
    /// target.
    /// </summary>
    public void SetDetailFullScreen(bool full)
    {
        if (full && _analysisPopup is null) OpenAnalysis();
        _detailFull = full;
        _analysisPopup?.SetFullScreen(full);
        Fit();
    }

    /// <summary>
    /// Layers close innermost first, one per press: QS analysis, component form, full screen, the
    /// popup, then the drafts view. The popup's own Close result decides whether the key was
    /// consumed.
    /// </summary>
    public bool HandleEscape()
    {
        if (qsEditor is not null) { CloseQsAnalysis(); return true; }
        if (_editSurface.Visibility == Visibility.Visible) { CloseComponentForm(); return true; }
        if (_detailFull) { SetDetailFullScreen(false); return true; }
        if (_analysisPopup is not null) return _analysisPopup.Close(false);
        if (_showDrafts) { _showDrafts = false; RefreshRows(); return true; }
        return false;
    }

    /// <summary>
    /// Items with a QS viewport kind above zero are ignored outright, and an item from another
    /// discipline throws. Reselecting the same item in the same language only queues a refresh.
    /// </summary>
    public void Configure(BoqItem? item, bool arabic)
    {
        if (item is not null && item.QsViewportKind > 0) return;
        if (item is not null && item.Discipline != _discipline)
            throw new InvalidOperationException("Cross-discipline item selection is not allowed.");
        if (_hasConfigured && ReferenceEquals(item, _item) && _arabic == arabic)
        {
            QueueRefresh();
            return;
        }
        _hasConfigured = true;
        if (_item is not null)
        {
            _item.PropertyChanged -= ItemChanged;
            // An open component editor is kept per item id so that returning to the item reopens
            // it as it was left.
            if (_editSurface.Child is { } activeEditor) _draftEditors[_item.Id] = activeEditor;
        }
        _editSurface.Child = null;
        _editSurface.Visibility = Visibility.Collapsed;
        var languageChanged = _arabic != arabic;
        _item = item;
        _arabic = arabic;
        _showDrafts = false;
        if (languageChanged)
        {
            foreach (var localize in _localizeControls) localize();
            LocalizeFamilyGrid();
            qsPresentationOnlyRebuild = true;
            RefreshFamilies();
        }
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (item is not null) item.PropertyChanged += ItemChanged;
        // Registered editors read the previous item, so the list is emptied before the panels
        // below register new ones.
        _editors.Clear();
        // With the popup closed the panels are not rebuilt here; the selection is only recorded.
        if (_analysisPopup is not null)
        {
            BuildMetadata();
            BuildRail();
            BuildScopes();
            RefreshRows();
        }
        if (item is not null && _draftEditors.TryGetValue(item.Id, out var draftEditor))
        {
            _editSurface.Child = draftEditor;
            _editSurface.Visibility = Visibility.Visible;
        }
        if (_analysisPopup is not null) TenderWorkspaceUi.Reveal(_detail, 130);
    }

    /// <summary>
    /// Closes the QS analysis and popup, then detaches the current item through Configure(null)
    /// before all drafts are discarded, so no item's editor is saved again or restored.
    /// </summary>
    public void Release()
    {
        CloseQsAnalysis();
        _analysisPopup?.Close(true);
        Configure(null, _arabic);
        _draftEditors.Clear();
        _editSurface.Child = null;
        _editSurface.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Every property change queues a general refresh; only the three working-family properties
    /// also queue a family rebuild, and _familyRefreshQueued lets a burst of them schedule just
    /// one.
    /// </summary>
    private void ItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        QueueRefresh();
        if (e.PropertyName is nameof(BoqItem.WorkingFamilyTitle)
                              or nameof(BoqItem.WorkingFamilyScope)
                              or nameof(BoqItem.WorkingVariant)
                              && !_familyRefreshQueued)
        {
            _familyRefreshQueued = true;
            Dispatcher.BeginInvoke(() =>
            {
                _familyRefreshQueued = false;
                RefreshFamilies();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Calls made while a refresh is pending are dropped, so many notifications produce one
    /// background pass. The pass does nothing while the popup is closed.
    /// </summary>
    private void QueueRefresh()
    {
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            if (_analysisPopup is null) return;
            foreach (var (editor, read) in _editors)
                if (!editor.IsKeyboardFocusWithin) editor.Text = read();
            // Rows are rebuilt only when the item's analysis object is a different reference from
            // the one rendered, and not while an apply or a component edit is in progress.
            if (!_applying && !ReferenceEquals(_renderedAnalysis, _item?.EngineeringAnalysis) && !IsComponentEditing()) RefreshRows();
            foreach (var row in _rows) row.NotifyAmount();
            RefreshRateMode();
            _refreshMetadata?.Invoke();
            BuildScopes();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The binding source is the item current at creation time; blocks built for one item do not
    /// follow a later selection unless they are rebuilt.
    /// </summary>
    private TextBlock Bound(string property, double size = 12, bool bold = false, string? format = null)
    {
        var block = EngineeringWorkspaceUi.Text("", size, bold, "#082B58");
        block.DataContext = _item;
        block.SetBinding(TextBlock.TextProperty, new Binding(property) { StringFormat = format });
        return block;
    }

    /// <summary>
    /// Text is reloaded from read on focus and on Escape, and saved on Enter or when focus leaves
    /// with changed text. The busy flag stops a second save while one is awaiting, as when Enter's
    /// save moves focus. Each editor is registered so QueueRefresh can reload it.
    /// </summary>
    private TextBox Editor(string name, Func<string> read, Func<string, Task> save, bool numeric = false)
    {
        var input = TenderWorkspaceUi.Input(read(), name);
        input.MinHeight = 27; input.Height = 28; input.Padding = new Thickness(6, 3, 6, 3); input.FontSize = 11.5;
        input.ToolTip = name + L(" · Enter applies · Esc cancels", " · Enter للتطبيق · Esc للإلغاء");
        if (numeric) { input.FlowDirection = FlowDirection.LeftToRight; input.TextAlignment = TextAlignment.Right; }
        var busy = false;
        input.GotKeyboardFocus += (_, _) => input.Text = read();
        input.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { input.Text = read(); input.SelectAll(); e.Handled = true; return; }
            if (e.Key != Key.Enter || busy) return;
            busy = true;
            await Run(() => save(input.Text));
            input.SelectAll();
            busy = false;
            e.Handled = true;
        };
        input.LostKeyboardFocus += async (_, _) =>
        {
            if (busy || input.Text == read()) return;
            busy = true;
            await Run(() => save(input.Text));
            busy = false;
        };
        _editors.Add((input, read));
        return input;
    }

    private TextBox ValueEditor(BoqItem item, string property, Func<string> read, bool numeric = false, bool percentage = false)
        => Editor(property, read, value =>
        {
            // A percentage entry is divided by 100, so typing 15 stores 0.15; a parse failure
            // throws inside the save and Run reports it.
            object parsed = numeric ? Parse(value) / (percentage ? 100m : 1m) : value;
            // Each edit goes to the view model as a single-value batch labelled as an inline edit.
            _vm.ApplyTenderValues(new[] { new RenriRio.Wpf.ViewModels.TenderValueEdit(item, property, parsed, null) }, "Inline workstation edit");
            return Task.CompletedTask;
        }, numeric);

    /// <summary>
    /// Uses the current culture and the shared validation; text it rejects, including blank, throws
    /// rather than becoming zero.
    /// </summary>
    private static decimal Parse(string text) =>
        MainWindow.TryParseValidatedBreakdownDecimal(text, CultureInfo.CurrentCulture, out var value)
            ? value
            : throw new ArgumentException("Enter a valid non-negative number; blank is not zero.");

    private void ShowError(Exception ex)
    {
        // While the component form is open the error goes to its TextBlock tagged FormError,
        // falling back to the shared message line when the form has none.
        var target = _editSurface.Visibility != Visibility.Visible
            ? _message
            : Descendants<TextBlock>(_editSurface).FirstOrDefault(text => Equals(text.Tag, "FormError")) ?? _message;
        target.Text = ex.Message;
        target.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Success hides any earlier message; an exception is shown instead of propagating, which keeps
    /// the async key and focus handlers that await this from faulting.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
            _message.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }
}
