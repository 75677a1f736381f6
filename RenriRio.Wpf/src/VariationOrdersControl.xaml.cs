/*
 * Shows a filterable register of variation orders from the shared view-model state and lets the
 * user create, edit, attach documents to, move through approval states, archive, delete and export
 * them. Initialize must run first: until it stores the view model and localization service, the
 * refresh and action handlers do nothing. Each action changes the order objects or the
 * `VariationOrders` list in `_viewModel.State`, awaits `SaveStateAsync`, and then calls
 * `RefreshAll`. `RefreshAll` rebuilds the visible rows, recomputes the totals and redraws the
 * detail panel through `ShowSelected`, which also enables or disables the lifecycle buttons
 * through `UpdateCommands` and `CanTransition`.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using RenriRio.Infrastructure.Export;

namespace RenriRio.Wpf;

public partial class VariationOrdersControl : UserControl
{
    /// <summary>
    /// Null until Initialize runs; most handlers return early while it is null.
    /// </summary>
    private MainViewModel? _viewModel;
    private LocalizationService? _localization;
    /// <summary>
    /// The grid's item source for the life of the control; RefreshAll empties and refills this same
    /// collection rather than assigning a new one, so the grid binding stays in place.
    /// </summary>
    private readonly ObservableCollection<VariationOrder> _visible = [];

    public VariationOrdersControl()
    {
        InitializeComponent();
        RegisterGrid.ItemsSource = _visible;
    }

    public void Initialize(MainViewModel viewModel, LocalizationService localization)
    {
        _viewModel = viewModel;
        _localization = localization;
        // Marshals the update onto the control's dispatcher, so a language change raised on any
        // thread can touch the UI elements.
        localization.LanguageChanged += (_, _) => Dispatcher.Invoke(ApplyLocalization);
        ApplyLocalization();
        RefreshAll();
    }

    public void ApplyLocalization()
    {
        if (_localization is null)
        {
            return;
        }

        // One flag chooses Arabic or English for every label, filter entry and grid header below;
        // any other language is treated as English.
        var arabic = _localization.Language == AppLanguage.Arabic;
        if (Content is Grid headerGrid)
        {
            // In Arabic the header row sizes to its content, because the subtitle below is allowed
            // to wrap onto more lines; in English it stays at a fixed 66.
            headerGrid.RowDefinitions[0].Height = arabic
                ? GridLength.Auto
                : new GridLength(66);
        }

        SubtitleText.TextWrapping = arabic
            ? TextWrapping.Wrap
            : TextWrapping.NoWrap;
        RegisterGrid.Columns[7].Width = arabic
            ? new DataGridLength(70)
            : new DataGridLength(48);
        // A static switch read by the grid's enum converter, set here before the grid rows are
        // rebuilt further down.
        VariationRegisterEnumConverter.UseArabic = arabic;
        TitleText.Text = _localization.T("Variation Orders");
        EditButtonText.Text = arabic ? "تحرير" : "Edit";
        SubtitleText.Text = arabic
            ? "إدارة تغييرات النطاق والأثر التجاري والاعتمادات والتتبع إلى المقايسة الأصلية."
            : "Manage scope changes, commercial impact, approvals and BOQ traceability.";
        // Each filter is rebuilt with an "all" entry whose value is null, followed by one entry
        // per enum value. Setting index 0 afterwards resets the filter, so a language switch also
        // clears any filter the user had chosen.
        StatusFilter.Items.Clear();
        StatusFilter.Items.Add(new FilterChoice(null, arabic ? "كل الحالات" : "All Statuses"));
        foreach (VariationStatus status in Enum.GetValues<VariationStatus>())
        {
            StatusFilter.Items.Add(new FilterChoice(status, LocalStatus(status, arabic)));
        }
        StatusFilter.SelectedIndex = 0;
        DisciplineFilter.Items.Clear();
        DisciplineFilter.Items.Add(new FilterChoice(
            null,
            arabic ? "كل التخصصات" : "All Disciplines"));
        // Only these three disciplines are offered, not every member of the enum.
        foreach (MepDiscipline discipline in
                 new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical, MepDiscipline.Mixed })
        {
            DisciplineFilter.Items.Add(new FilterChoice(
                discipline,
                arabic
                    ? discipline switch
                    {
                        MepDiscipline.Mechanical => "ميكانيكا",
                        MepDiscipline.Electrical => "كهرباء",
                        _ => "مختلط"
                    }
                    : discipline.ToString()));
        }
        DisciplineFilter.SelectedIndex = 0;
        StageFilter.Items.Clear();
        StageFilter.Items.Add(new FilterChoice(
            null,
            arabic ? "كل مراحل الأعمال" : "All Work Stages"));
        foreach (WorkStage stage in Enum.GetValues<WorkStage>())
        {
            StageFilter.Items.Add(new FilterChoice(
                stage,
                arabic
                    ? WorkStageDisplayNames.Arabic(stage)
                    : WorkStageDisplayNames.English(stage)));
        }
        StageFilter.SelectedIndex = 0;
        TypeFilter.Items.Clear();
        TypeFilter.Items.Add(new FilterChoice(null, arabic ? "كل أنواع التغيير" : "All Change Types"));
        foreach (VariationType type in Enum.GetValues<VariationType>())
        {
            TypeFilter.Items.Add(new FilterChoice(type, LocalType(type, arabic)));
        }
        TypeFilter.SelectedIndex = 0;
        SearchBox.ToolTip = arabic ? "ابحث في أوامر التغيير..." : "Search Variation Orders...";
        ClearFiltersButtonText.Text = arabic ? "مسح التصفية" : "Clear filters";
        NewVariationButtonText.Text = arabic ? "أمر تغيير جديد" : "New Variation";
        ExportRegisterButtonText.Text = arabic ? "تصدير السجل" : "Export Register";
        AttachButtonText.Text = arabic ? "إرفاق مستند" : "Attach Document";
        SubmitButtonText.Text = arabic ? "تقديم" : "Submit";
        PendingButtonText.Text = arabic ? "قيد المراجعة" : "Pending";
        ApproveButtonText.Text = arabic ? "اعتماد" : "Approve";
        RejectButtonText.Text = arabic ? "رفض" : "Reject";
        CertifyButtonText.Text = arabic ? "تصديق" : "Certify";
        ExportVoButtonText.Text = arabic ? "تصدير الأمر" : "Export VO";
        ArchiveButtonText.Text = arabic ? "أرشفة" : "Archive";
        DeleteVoButtonText.Text = arabic ? "حذف الأمر" : "Delete VO";
        DeleteVoButton.ToolTip = arabic
            ? "حذف أمر التغيير المحدد نهائيًا"
            : "Permanently delete the selected Variation Order";
        // Headers are listed in column order; the count of ten must match the grid's column
        // layout.
        string[] headers = arabic
            ? ["مرجع الأمر / التعليمات", "مرجع العميل", "العنوان", "التخصص",
               "مرحلة الأعمال", "النوع", "التاريخ", "مراجعة",
               "القيمة الحالية", "الحالة"]
            : ["VO / Instruction Ref", "Client Ref", "Title", "Discipline",
               "Work Stage", "Type", "Date", "Rev", "Current Value", "Status"];
        // Math.Min keeps the loop inside both arrays if the grid has fewer columns than headers.
        for (int index = 0; index < Math.Min(headers.Length, RegisterGrid.Columns.Count); index++)
        {
            RegisterGrid.Columns[index].Header = headers[index];
        }
        // Detaching and reattaching the same source makes the grid rebuild its rows, so cell
        // bindings are evaluated again in the new language.
        var itemsSource = RegisterGrid.ItemsSource;
        RegisterGrid.ItemsSource = null;
        RegisterGrid.ItemsSource = itemsSource;
        _localization.ApplyTo(this);
        RefreshAll();
    }

    public void RefreshAll()
    {
        if (_viewModel is null)
        {
            return;
        }
        // The selection is remembered by Id because the row objects are removed and added back;
        // selection is restored further down when the same order is still visible.
        var selectedId = (RegisterGrid.SelectedItem as VariationOrder)?.Id;
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        var status = (StatusFilter.SelectedItem as FilterChoice)?.Value as VariationStatus?;
        var discipline = (DisciplineFilter.SelectedItem as FilterChoice)?.Value as MepDiscipline?;
        var stage = (StageFilter.SelectedItem as FilterChoice)?.Value as WorkStage?;
        var type = (TypeFilter.SelectedItem as FilterChoice)?.Value as VariationType?;
        // With no status filter, archived orders are hidden; choosing Archived explicitly is the
        // only way to list them. Rows are sorted newest date first, and higher revision first on
        // equal dates. For example, with 12 orders of which 2 are archived and no filters, 10 rows
        // show.
        var rows = _viewModel.State.VariationOrders
            .Where(item => (status.HasValue
                    ? item.Status == status.Value
                    : item.Status != VariationStatus.Archived) &&
                (!discipline.HasValue || item.Discipline == discipline.Value) &&
                (!stage.HasValue || item.WorkStage == stage.Value) &&
                (!type.HasValue || item.Type == type.Value) &&
                (query.Length == 0 || SearchText(item).Contains(query, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(item => item.Date)
            .ThenByDescending(item => item.Revision)
            .ToArray();
        _visible.Clear();
        foreach (var row in rows)
        {
            _visible.Add(row);
        }
        if (selectedId is not null)
        {
            // If the filters now hide the previous selection, FirstOrDefault gives null and the
            // next check falls back to the first row.
            RegisterGrid.SelectedItem = _visible.FirstOrDefault(item => item.Id == selectedId);
        }
        if (RegisterGrid.SelectedItem is null && _visible.Count > 0)
        {
            RegisterGrid.SelectedIndex = 0;
        }

        // Totals cover every order in the state, not only the filtered rows, so the filters never
        // change the summary figures.
        var totals = VariationOrderCalculator.Calculate(_viewModel.State.VariationOrders);
        var currency = _viewModel.ProjectCurrency;
        AdditionsText.Text = $"{totals.TotalAdditions:N2} {currency}";
        OmissionsText.Text = $"{totals.TotalOmissions:N2} {currency}";
        NetText.Text = $"{totals.NetVariation:N2} {currency}";
        SubmittedText.Text = $"{totals.Submitted:N2} {currency}";
        ApprovedText.Text = $"{totals.Approved:N2} {currency}";
        CertifiedText.Text = $"{totals.Certified:N2} {currency}";
        OutstandingText.Text = $"{totals.Outstanding:N2} {currency}";
        // The "of" count also includes archived orders, which gives "Showing 10 of 12" in the
        // example above.
        RegisterCountText.Text = _localization?.Language == AppLanguage.Arabic
            ? $"عرض {_visible.Count:N0} من {_viewModel.State.VariationOrders.Count:N0} أمر تغيير"
            : $"Showing {_visible.Count:N0} of {_viewModel.State.VariationOrders.Count:N0} variation orders";
        // The clear button appears only while the search text or at least one filter is active.
        ClearFiltersButton.Visibility = query.Length > 0 || status.HasValue || discipline.HasValue ||
            stage.HasValue || type.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        ShowSelected(RegisterGrid.SelectedItem as VariationOrder);
    }

    /// <summary>
    /// Builds one space-separated string of the order's references, title, description and every
    /// line's BOQ reference and descriptions. RefreshAll searches it case-insensitively, so a query
    /// can match text inside a commercial line.
    /// </summary>
    private static string SearchText(VariationOrder item)
        => string.Join(' ',
            item.Reference,
            item.InstructionReference,
            item.ClientReference,
            item.Title,
            item.Description,
            string.Join(' ', item.Items.Select(line =>
                $"{line.OriginalBoqReference} {line.OriginalDescription} {line.Description}")));

    /// <summary>
    /// Ignored before the control is loaded, so filter changes made during setup do not trigger
    /// refreshes; ApplyLocalization refreshes once itself at its end.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            RefreshAll();
        }
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 of every filter is the "all" choice added by ApplyLocalization.
        SearchBox.Clear();
        StatusFilter.SelectedIndex = 0;
        DisciplineFilter.SelectedIndex = 0;
        StageFilter.SelectedIndex = 0;
        TypeFilter.SelectedIndex = 0;
        RefreshAll();
    }

    private void NewVariation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }
        // The reference number starts at count plus one and moves past any reference that
        // already exists.
        var number = _viewModel.State.VariationOrders.Count + 1;
        // Example: with three orders VO-001, VO-002 and VO-004, the count gives 4, VO-004 already
        // exists, and the loop settles on VO-005. The comparison ignores case, and numbers above
        // 999 simply print with more digits.
        while (_viewModel.State.VariationOrders.Any(item =>
                   string.Equals(item.Reference, $"VO-{number:000}", StringComparison.OrdinalIgnoreCase)))
        {
            number++;
        }
        var order = new VariationOrder
        {
            Reference = $"VO-{number:000}",
            Title = "New Variation",
            Discipline = MepDiscipline.Mechanical,
            WorkStage = WorkStage.OriginalScope
        };
        // The new order is only kept if the editor returns a result; cancelling discards it.
        Edit(order, isNew: true);
    }

    private void EditVariation_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } order)
        {
            Edit(order, false);
        }
    }

    private void RegisterGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected() is { } order)
        {
            Edit(order, false);
        }
    }

    /// <summary>
    /// The editor receives every mechanical and electrical BOQ item as the pool that variation
    /// lines can trace back to. The editor's Result replaces the stored order in the list by Id, so
    /// any object held from before editing is no longer the stored one.
    /// </summary>
    private async void Edit(VariationOrder order, bool isNew)
    {
        if (_viewModel is null)
        {
            return;
        }
        var editor = new VariationOrderEditorWindow(order,
            _viewModel.State.MechanicalItems.Concat(_viewModel.State.ElectricalItems).ToArray(),
            _localization!, _viewModel.ProjectCurrency)
        { Owner = Window.GetWindow(this) };
        if (editor.ShowDialog() != true || editor.Result is null)
        {
            return;
        }
        // Every confirmed save, whether creating or editing, appends one history entry that copies
        // the result's revision, status and submitted amount.
        editor.Result.RevisionHistory.Add(new VariationRevision
        {
            Revision = editor.Result.Revision,
            Status = editor.Result.Status,
            SubmittedAmount = editor.Result.SubmittedAmount,
            Notes = isNew ? "Variation created" : "Variation edited"
        });
        if (isNew)
        {
            _viewModel.State.VariationOrders.Add(editor.Result);
        }
        else
        {
            var index = _viewModel.State.VariationOrders.FindIndex(item => item.Id == order.Id);
            // If the order was removed from the list while the editor was open, its index is -1
            // and the edited result is dropped, though the state is still saved.
            if (index >= 0)
            {
                _viewModel.State.VariationOrders[index] = editor.Result;
            }
        }
        await _viewModel.SaveStateAsync();
        RefreshAll();
        // Reselects the edited order; if the active filters hide it, FirstOrDefault gives null and
        // the selection is cleared.
        RegisterGrid.SelectedItem = _visible.FirstOrDefault(item => item.Id == editor.Result.Id);
    }

    private async void AttachDocument_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || Selected() is not { } order)
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.Ui("Attach Variation Supporting Document"),
            Filter = "Supporting documents|*.pdf;*.xlsx;*.xls;*.docx;*.doc;*.png;*.jpg;*.jpeg|All files|*.*"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        byte[] hash;
        try
        {
            // The whole file is read to compute its SHA-256. Only IOException is caught and shown
            // as a warning, after which the document is not added.
            await using var stream = File.OpenRead(dialog.FileName);
            hash = SHA256.HashData(stream);
        }
        catch (IOException ex)
        {
            ModernDialogWindow.ShowMessage(Window.GetWindow(this), ex.Message,
                _localization!.T("Variation Orders"), MepDialogTone.Warning,
                _localization.Language);
            return;
        }
        // Category is the upper-cased extension and Reference the file name, so
        // "C:\\docs\\quote.pdf" gives "PDF" and "quote.pdf". The hash is stored as an upper-case
        // hexadecimal string.
        order.SupportingDocuments.Add(new VariationDocument
        {
            FilePath = dialog.FileName,
            Category = Path.GetExtension(dialog.FileName).TrimStart('.').ToUpperInvariant(),
            Reference = Path.GetFileName(dialog.FileName),
            FileSha256 = Convert.ToHexString(hash)
        });
        order.UpdatedAtUtc = DateTimeOffset.UtcNow;
        await _viewModel.SaveStateAsync();
        // Only the detail panel is redrawn, since attaching a document does not change the
        // register rows.
        ShowSelected(order);
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
        => ChangeStatus(VariationStatus.Submitted);

    private void Pending_Click(object sender, RoutedEventArgs e)
        => ChangeStatus(VariationStatus.PendingReview);

    private void Approve_Click(object sender, RoutedEventArgs e)
        => ChangeStatus(VariationStatus.Approved);

    private void Reject_Click(object sender, RoutedEventArgs e)
        => ChangeStatus(VariationStatus.Rejected);

    private void Certify_Click(object sender, RoutedEventArgs e)
        => ChangeStatus(VariationStatus.Certified);

    /// <summary>
    /// Rejects any move that CanTransition disallows. Before setting the new status, it copies the
    /// value that belongs to that stage: submitting copies CurrentValue to SubmittedAmount, and
    /// approving copies it to ApprovedAmount.
    /// </summary>
    private async void ChangeStatus(VariationStatus status)
    {
        if (_viewModel is null || Selected() is not { } order)
        {
            return;
        }
        if (!CanTransition(order.Status, status))
        {
            ModernDialogWindow.ShowMessage(Window.GetWindow(this),
                _localization!.Language == AppLanguage.Arabic
                    ? "هذا الانتقال غير مسموح في دورة اعتماد أمر التغيير الحالية."
                    : "This lifecycle transition is not valid for the selected variation.",
                _localization.T("Variation Orders"), MepDialogTone.Warning,
                _localization.Language);
            return;
        }
        if (status == VariationStatus.Approved &&
            order.Status is not (VariationStatus.Submitted or VariationStatus.PendingReview))
        {
            ModernDialogWindow.ShowMessage(Window.GetWindow(this),
                _localization!.Language == AppLanguage.Arabic
                    ? "لا يمكن اعتماد أمر التغيير إلا بعد تقديمه أو إحالته للمراجعة."
                    : "Only a submitted or pending variation can be approved.",
                _localization.T("Variation Orders"), MepDialogTone.Warning,
                _localization.Language);
            return;
        }
        if (status == VariationStatus.Certified &&
            order.Status != VariationStatus.Approved)
        {
            ModernDialogWindow.ShowMessage(Window.GetWindow(this),
                _localization!.Language == AppLanguage.Arabic
                    ? "لا يمكن التصديق على أمر التغيير إلا بعد اعتماده."
                    : "Only an approved variation can be certified.",
                _localization.T("Variation Orders"), MepDialogTone.Warning,
                _localization.Language);
            return;
        }
        // Each stage copies CurrentValue at the moment of the change, so later edits to the value
        // do not alter amounts already submitted or approved.
        if (status == VariationStatus.Submitted)
        {
            order.SubmittedAmount = order.CurrentValue;
        }
        if (status == VariationStatus.Approved)
        {
            order.ApprovedAmount = order.CurrentValue;
        }
        if (status == VariationStatus.Certified)
        {
            // If the approved amount is zero, the current value is used instead. For example, with
            // an approved amount of 12,000 and a current value of 12,500, the certified amount is
            // 12,000; with an approved amount of 0, it would be 12,500.
            if (order.ApprovedAmount == 0)
            {
                order.ApprovedAmount = order.CurrentValue;
            }
            order.CertifiedAmount = order.ApprovedAmount;
        }
        order.Status = status;
        order.UpdatedAtUtc = DateTimeOffset.UtcNow;
        // Each status change leaves a history entry; the note uses the enum name, such as
        // "PendingReview", in both languages.
        order.RevisionHistory.Add(new VariationRevision
        {
            Revision = order.Revision,
            Status = status,
            SubmittedAmount = order.SubmittedAmount,
            Notes = $"Lifecycle status changed to {status}"
        });
        await _viewModel.SaveStateAsync();
        RefreshAll();
    }

    /// <summary>
    /// Archiving skips CanTransition, so any order whose Archive button is enabled (any status but
    /// Archived) can be archived. The record stays in the list, is hidden by the default filter,
    /// and its edit and lifecycle buttons are disabled from then on.
    /// </summary>
    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || Selected() is not { } order)
        {
            return;
        }
        if (!ModernDialogWindow.ShowConfirmation(Window.GetWindow(this),
                _localization!.Language == AppLanguage.Arabic
                    ? "هل تريد أرشفة " + order.Reference + "؟ سيظل السجل محفوظًا وقابلًا للتدقيق."
                    : "Archive " + order.Reference + "? The record remains saved and auditable.",
                _localization.T("Variation Orders"),
                _localization.Language))
        {
            return;
        }
        order.Status = VariationStatus.Archived;
        order.UpdatedAtUtc = DateTimeOffset.UtcNow;
        order.RevisionHistory.Add(new VariationRevision
        {
            Revision = order.Revision,
            Status = VariationStatus.Archived,
            Notes = "Variation archived"
        });
        await _viewModel.SaveStateAsync();
        RefreshAll();
    }

    private async void DeleteVariation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || Selected() is not { } order || _localization is null)
        {
            return;
        }
        var arabic = _localization.Language == AppLanguage.Arabic;
        var message = arabic
            ? "هل تريد حذف أمر التغيير " + order.Reference + " نهائيًا؟\n\n" +
              "سيتم حذف سجل أمر التغيير المحدد فقط. لن تتغير بنود المقايسة الأصلية أو الملفات المصدرية."
            : "Permanently delete Variation Order " + order.Reference + "?\n\n" +
              "Only the selected Variation Order record will be removed. Original BOQ items and source files will remain unchanged.";
        var title = arabic ? "حذف أمر التغيير المحدد" : "Delete selected Variation Order";
        if (!ModernDialogWindow.ShowConfirmation(Window.GetWindow(this), message, title,
                _localization.Language, destructive: true))
        {
            return;
        }
        // Removal matches by Id, so every entry with that Id is removed from the state.
        _viewModel.State.VariationOrders.RemoveAll(item => item.Id == order.Id);
        await _viewModel.SaveStateAsync();
        RefreshAll();
    }

    private void ExportRegister_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }
        // The project name is passed through Safe before it becomes the suggested file name.
        var dialog = SaveDialog(Safe(_viewModel.State.ProjectName) + " - Variation Register.xlsx");
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // The register export receives the whole state, not the filtered rows shown in the
            // grid.
            VariationOrderExporter.ExportRegister(_viewModel.State, dialog.FileName);
        }
    }

    private void ExportSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || Selected() is not { } order)
        {
            return;
        }
        var dialog = SaveDialog(Safe(order.Reference) + " - Variation Order.xlsx");
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            VariationOrderExporter.ExportOrder(_viewModel.State, order, dialog.FileName);
        }
    }

    private static Microsoft.Win32.SaveFileDialog SaveDialog(string fileName)
        => new()
        {
            Title = LocalizationService.Ui("Export Variation Order"),
            FileName = fileName,
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx"
        };

    /// <summary>
    /// Replaces each character the file system forbids in file names with an underscore, so a
    /// reference such as "VO/12" becomes "VO_12".
    /// </summary>
    private static string Safe(string value)
        => string.Concat(value.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

    private VariationOrder? Selected()
        => RegisterGrid.SelectedItem as VariationOrder;

    private void RegisterGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowSelected(Selected());

    private void ShowSelected(VariationOrder? item)
    {
        // A nullable flag: comparing with true below treats a missing localization service as
        // English.
        var arabic = _localization?.Language == AppLanguage.Arabic;
        SelectedRefText.Text = item?.Reference ?? "—";
        SelectedTitleText.Text = item?.Title ?? string.Empty;
        SelectedDescriptionText.Text = item?.Description ?? string.Empty;
        SelectedTimeText.Text = item?.TimeImpact ?? string.Empty;
        SelectedCurrentValueText.Text = item is null || _viewModel is null
            ? string.Empty
            : $"{item.CurrentValue:N2} {_viewModel.ProjectCurrency}";
        SelectedStatusText.Text = item is null ? string.Empty : LocalStatus(item.Status, arabic == true);
        SelectedDisciplineText.Text = item is null
            ? string.Empty
            : arabic == true
                ? item.Discipline switch
                {
                    MepDiscipline.Mechanical => "ميكانيكا",
                    MepDiscipline.Electrical => "كهرباء",
                    _ => "مختلط"
                }
                : item.Discipline.ToString();
        SelectedStageText.Text = item is null
            ? string.Empty
            : arabic == true
                ? WorkStageDisplayNames.Arabic(item.WorkStage)
                : WorkStageDisplayNames.English(item.WorkStage);
        SelectedInstructionText.Text = item?.InstructionReference ?? string.Empty;
        SelectedClientRefText.Text = item?.ClientReference ?? string.Empty;
        SelectedCommercialText.Text = item is null || _viewModel is null
            ? string.Empty
            : arabic == true
                ? $"القيمة الحالية: {item.CurrentValue:N2} {_viewModel.ProjectCurrency}\nالمقدم: {item.SubmittedAmount:N2}\nالمعتمد: {item.ApprovedAmount:N2}\nالمصدق: {item.CertifiedAmount:N2}"
                : $"Current value: {item.CurrentValue:N2} {_viewModel.ProjectCurrency}\nSubmitted: {item.SubmittedAmount:N2}\nApproved: {item.ApprovedAmount:N2}\nCertified: {item.CertifiedAmount:N2}";

        // Only lines that carry both an original BOQ item Id and a non-blank BOQ reference count
        // as traceable; with no order selected the array is empty and the empty-state text shows
        // instead.
        var traceableItems = item?.Items
            .Where(line => line.OriginalBoqItemId.HasValue &&
                           !string.IsNullOrWhiteSpace(line.OriginalBoqReference))
            .ToArray() ?? [];
        TraceabilityList.ItemsSource = traceableItems;
        TraceabilityList.Visibility = traceableItems.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        TraceabilityEmptyText.Visibility = traceableItems.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Exactly one of the list and its empty-state text is visible, for a selected order and
        // for no selection alike.
        DocumentsList.ItemsSource = item?.SupportingDocuments;
        DocumentsList.Visibility = item?.SupportingDocuments is { Count: > 0 }
            ? Visibility.Visible
            : Visibility.Collapsed;
        DocumentsEmptyText.Visibility = item?.SupportingDocuments is { Count: > 0 }
            ? Visibility.Collapsed
            : Visibility.Visible;
        SelectedAuditText.Text = item is null
            ? string.Empty
            : arabic == true
                ? $"المراجعة {item.Revision} · {LocalStatus(item.Status, true)}\nأُنشئ {item.CreatedAtUtc.LocalDateTime:g} · حُدث {item.UpdatedAtUtc.LocalDateTime:g}\n{item.Items.Count} بند تجاري · {item.SupportingDocuments.Count} مستند"
                : $"Revision {item.Revision} · {item.Status}\nCreated {item.CreatedAtUtc.LocalDateTime:g} · Updated {item.UpdatedAtUtc.LocalDateTime:g}\n{item.Items.Count} commercial item(s) · {item.SupportingDocuments.Count} supporting document(s)";
        UpdateCommands(item);
    }

    private void UpdateCommands(VariationOrder? item)
    {
        // Archived orders can still be exported and deleted, but not edited, given attachments,
        // archived again or moved through the lifecycle.
        var editable = item is not null && item.Status != VariationStatus.Archived;
        EditButton.IsEnabled = editable;
        AttachButton.IsEnabled = editable;
        ExportVoButton.IsEnabled = item is not null;
        ArchiveButton.IsEnabled = editable;
        DeleteVoButton.IsEnabled = item is not null;
        // The null-forgiving item! is only evaluated when editable is true, which already implies
        // item is not null, because && stops at the first false.
        SubmitButton.IsEnabled = editable && CanTransition(item!.Status, VariationStatus.Submitted);
        PendingButton.IsEnabled = editable && CanTransition(item!.Status, VariationStatus.PendingReview);
        ApproveButton.IsEnabled = editable && CanTransition(item!.Status, VariationStatus.Approved);
        RejectButton.IsEnabled = editable && CanTransition(item!.Status, VariationStatus.Rejected);
        CertifyButton.IsEnabled = editable && CanTransition(item!.Status, VariationStatus.Certified);
    }

    /// <summary>
    /// Allowed moves: Draft to Submitted or PendingReview; Submitted to PendingReview, Approved or
    /// Rejected; PendingReview to Submitted, Approved or Rejected; Rejected back to Submitted;
    /// Approved to Certified. No move leads out of Certified, and Draft or Archived as a target
    /// always returns false here.
    /// </summary>
    private static bool CanTransition(VariationStatus current, VariationStatus target)
        => target switch
        {
            VariationStatus.Submitted => current is VariationStatus.Draft or VariationStatus.PendingReview or VariationStatus.Rejected,
            VariationStatus.PendingReview => current is VariationStatus.Draft or VariationStatus.Submitted,
            VariationStatus.Approved => current is VariationStatus.Submitted or VariationStatus.PendingReview,
            VariationStatus.Rejected => current is VariationStatus.Submitted or VariationStatus.PendingReview,
            VariationStatus.Certified => current == VariationStatus.Approved,
            _ => false
        };

    /// <summary>
    /// Internal so other code in the assembly can use the same labels. Any status missing from the
    /// Arabic table falls back to its enum name.
    /// </summary>
    internal static string LocalStatus(VariationStatus status, bool arabic)
        => arabic
            ? status switch
            {
                VariationStatus.Draft => "مسودة",
                VariationStatus.Submitted => "مقدم",
                VariationStatus.PendingReview => "قيد المراجعة",
                VariationStatus.Approved => "معتمد",
                VariationStatus.Rejected => "مرفوض",
                VariationStatus.Certified => "مصدق",
                VariationStatus.Archived => "مؤرشف",
                _ => status.ToString()
            }
            : status.ToString();

    /// <summary>
    /// In English only ScopeChange gets a spaced label; every other type shows its enum name.
    /// </summary>
    internal static string LocalType(VariationType type, bool arabic)
        => arabic
            ? type switch
            {
                VariationType.Addition => "إضافة",
                VariationType.Deletion => "حذف",
                VariationType.Replace => "استبدال",
                VariationType.Rework => "إعادة عمل",
                VariationType.ScopeChange => "تغيير نطاق",
                _ => type.ToString()
            }
            : type == VariationType.ScopeChange ? "Scope Change" : type.ToString();

    /// <summary>
    /// A null Value stands for the "all" entry of a filter. ToString supplies the text the combo
    /// box displays, and RefreshAll reads Value back to filter the rows.
    /// </summary>
    private sealed record FilterChoice(object? Value, string Display)
    {
        public override string ToString() => Display;
    }
}
