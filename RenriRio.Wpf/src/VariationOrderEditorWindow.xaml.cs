/*
 * Edits a deep copy of a variation order in a modal dialog and returns it only when it passes
 * validation. The constructor copies the source through JSON, fills the pickers with localized
 * enum labels and sorted BOQ items, and clears the initializing flag last. Item and document
 * handlers change Draft's lists and then call Items.Refresh so the grid and list show the change.
 * RefreshValue redraws the running total after any change that can move it. Save commits any open
 * grid edit, checks the required fields and the link rule, and then hands Draft back through
 * Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using Microsoft.Win32;

namespace RenriRio.Wpf;

public partial class VariationOrderEditorWindow
{
    /// <summary>
    /// Set once from the localization language at construction; every L() call picks its text from
    /// this flag.
    /// </summary>
    private readonly bool _arabic;
    private readonly string _currency;
    /// <summary>
    /// Stays true until the end of the constructor, so change events raised while bindings fill the
    /// controls do not mark the form dirty.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// The copy bound as DataContext; every editor and handler writes into it, never into the
    /// source passed in.
    /// </summary>
    public VariationOrder Draft { get; }

    /// <summary>
    /// Keeps its default value unless Save passes validation; callers should read it only after the
    /// dialog returns true.
    /// </summary>
    public VariationOrder Result { get; private set; }

    public VariationOrderEditorWindow(
        VariationOrder source,
        IReadOnlyList<BoqItem> boqItems,
        LocalizationService localization,
        string currency = "EGP")
    {
        InitializeComponent();
        _arabic = localization.Language == AppLanguage.Arabic;
        _currency = string.IsNullOrWhiteSpace(currency) ? "EGP" : currency;

        // A serialize/deserialize round trip gives a deep copy, so Cancel leaves the caller's
        // object untouched; a null result falls back to an empty VariationOrder.
        Draft = JsonSerializer.Deserialize<VariationOrder>(JsonSerializer.Serialize(source)) ?? new VariationOrder();
        DataContext = Draft;

        DisciplineBox.ItemsSource = new[]
        {
            Choice(MepDiscipline.Mechanical, "Mechanical", "ميكانيكا"),
            Choice(MepDiscipline.Electrical, "Electrical", "كهرباء"),
            Choice(MepDiscipline.Mixed, "Mixed", "مختلط")
        };
        WorkStageBox.ItemsSource = Enum.GetValues<WorkStage>()
            .Select(value => Choice(value, WorkStageDisplayNames.English(value), WorkStageDisplayNames.Arabic(value)))
            .ToArray();
        TypeBox.ItemsSource = Enum.GetValues<VariationType>()
            .Select(value => Choice(value, TypeName(value, false), TypeName(value, true)))
            .ToArray();
        StatusBox.ItemsSource = Enum.GetValues<VariationStatus>()
            .Select(value => Choice(value, value.ToString(), StatusName(value)))
            .ToArray();
        // Sorted by discipline, then section, then description; the label joins number,
        // description, unit, quantity, rate with currency, and sheet and row.
        SourceBoqCombo.ItemsSource = boqItems
            .OrderBy(item => item.Discipline)
            .ThenBy(item => item.Section)
            .ThenBy(item => item.Description)
            .Select(item => new BoqSourceChoice(
                item,
                $"{item.ItemNumber} · {item.Description} · {item.Unit} · {L("Qty", "الكمية")} {item.Quantity:N2} · {item.FinalUnitRate:N2} {_currency} · {item.SourceSheet} {L("row", "الصف")} {item.SourceRow}"))
            .ToArray();

        WindowReferenceText.Text = Draft.Reference;
        // Shows "New Variation" when the source reference is blank, or when it has no items and
        // its title equals "New Variation" ignoring case; otherwise the header shows the source
        // reference.
        EditorModeText.Text = string.IsNullOrWhiteSpace(source.Reference) || (source.Items.Count == 0 && source.Title.Equals("New Variation", StringComparison.OrdinalIgnoreCase))
            ? L("New Variation", "أمر تغيير جديد")
            : source.Reference;
        RefreshValue();
        localization.ApplyTo(this);
        if (_arabic)
        {
            // In Arabic, the column bound to OtherDirectCost is found by its binding path and
            // given a wider minimum width.
            foreach (var column in ItemsGrid.Columns.OfType<DataGridTextColumn>())
            {
                if (column.Binding is System.Windows.Data.Binding binding && binding.Path?.Path == nameof(VariationItem.OtherDirectCost))
                {
                    column.MinWidth = 125;
                }
            }
        }
        // Cleared only after all setup, so later edits count as user changes.
        _initializing = false;
    }

    private void AddLinkedItem_Click(object sender, RoutedEventArgs e)
    {
        if (SourceBoqCombo.SelectedItem is not BoqSourceChoice choice)
        {
            ShowValidation(L("Select an original BOQ item first.", "اختر بندًا من المقايسة الأصلية أولًا."), SourceBoqCombo);
            return;
        }

        var source = choice.Item;
        // The discipline check is skipped when the draft is Mixed or Unknown; an Electrical draft
        // rejects a Mechanical item.
        if (Draft.Discipline != MepDiscipline.Mixed &&
            Draft.Discipline != MepDiscipline.Unknown &&
            source.Discipline != Draft.Discipline)
        {
            ShowValidation(L("The selected BOQ item belongs to another discipline.", "بند المقايسة المحدد يتبع تخصصًا آخر."), SourceBoqCombo);
            return;
        }
        // Each original BOQ item can be linked once, matched by Id.
        if (Draft.Items.Any(item => item.OriginalBoqItemId == source.Id))
        {
            ShowValidation(L("This original BOQ item is already linked to the variation.", "هذا البند مرتبط بالفعل بأمر التغيير."), SourceBoqCombo);
            return;
        }

        // The linked item starts with changed quantity and new rate equal to the originals, so it
        // adds no difference until edited; its type comes from the draft.
        Draft.Items.Add(new VariationItem
        {
            OriginalBoqItemId = source.Id,
            OriginalBoqReference = $"{source.SourceRelativePath} / {source.SourceSheet} / Row {source.SourceRow}",
            OriginalDescription = source.Description,
            Description = source.Description,
            Discipline = source.Discipline,
            WorkStage = source.WorkStage,
            Type = Draft.Type,
            OriginalQuantity = source.Quantity,
            ChangedQuantity = source.Quantity,
            Unit = source.Unit,
            OriginalRate = source.FinalUnitRate,
            NewRate = source.FinalUnitRate
        });
        ItemsGrid.Items.Refresh();
        MarkDirty();
        RefreshValue();
        ValidationText.Text = string.Empty;
    }

    private void AddUnlinkedItem_Click(object sender, RoutedEventArgs e)
    {
        // Has no OriginalBoqItemId, so Save rejects it if its type is Omission or Substitution.
        Draft.Items.Add(new VariationItem
        {
            Discipline = Draft.Discipline,
            WorkStage = Draft.WorkStage,
            Type = Draft.Type,
            Description = L("New variation item", "بند جديد لأمر التغيير")
        });
        ItemsGrid.Items.Refresh();
        MarkDirty();
        RefreshValue();
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is VariationItem item)
        {
            Draft.Items.Remove(item);
            ItemsGrid.Items.Refresh();
            MarkDirty();
            RefreshValue();
        }
    }

    private void AttachDocument_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Attach Variation Supporting Document", "إرفاق مستند مؤيد لأمر التغيير"),
            Filter = "Supporting documents|*.pdf;*.xlsx;*.xls;*.docx;*.doc;*.png;*.jpg;*.jpeg|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // A file already attached under the same path, ignoring case, is skipped without a
        // message.
        if (Draft.SupportingDocuments.Any(document => document.FilePath.Equals(dialog.FileName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        string fileHash;
        try
        {
            using var stream = File.OpenRead(dialog.FileName);
            // The hash is stored as uppercase hex of SHA-256. Only IO and access errors are caught
            // and shown; any other exception propagates.
            fileHash = Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ValidationText.Text = L("The selected document could not be read.", "تعذر قراءة المستند المحدد.");
            return;
        }
        Draft.SupportingDocuments.Add(new VariationDocument
        {
            FilePath = dialog.FileName,
            Category = Path.GetExtension(dialog.FileName).TrimStart('.').ToUpperInvariant(),
            Reference = Path.GetFileName(dialog.FileName),
            FileSha256 = fileHash
        });
        DocumentsList.Items.Refresh();
        MarkDirty();
    }

    private void RemoveDocument_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentsList.SelectedItem is not VariationDocument document)
        {
            return;
        }
        Draft.SupportingDocuments.Remove(document);
        DocumentsList.Items.Refresh();
        MarkDirty();
    }

    private void SourceBoqCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LinkedPreviewText.Text = SourceBoqCombo.SelectedItem is BoqSourceChoice choice
            ? $"{choice.Item.Discipline} · {choice.Item.SourceRelativePath} · {choice.Item.SourceSheet}!Row {choice.Item.SourceRow}"
            : L("No source item selected", "لم يتم اختيار بند مصدر");
    }

    private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        MarkDirty();
        // CellEditEnding fires before the new value reaches the bound item, so the refresh and
        // total are deferred to Background priority to run after the commit.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ItemsGrid.Items.Refresh();
            RefreshValue();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void EditorField_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        MarkDirty();
        // Copies the bound reference into the header text so it follows typing.
        if (ReferenceBox is not null)
        {
            WindowReferenceText.Text = Draft.Reference;
        }
        // A type change is pushed onto every item. It is queued at DataBind priority so the
        // binding has written the new Type into Draft before the loop reads it.
        if (sender == TypeBox)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var item in Draft.Items)
                {
                    item.Type = Draft.Type;
                }
                ItemsGrid.Items.Refresh();
                RefreshValue();
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }
    }

    private void RefreshValue()
    {
        // CurrentValue is computed by Draft; shown with two decimals and the currency.
        CurrentValueText.Text = $"{Draft.CurrentValue:N2} {_currency}";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits the open cell, then the row, so values still being typed reach Draft before the
        // checks below read it.
        ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (string.IsNullOrWhiteSpace(Draft.Reference))
        {
            ShowValidation(L("Variation reference is required.", "مرجع أمر التغيير مطلوب."), ReferenceBox);
            return;
        }
        if (string.IsNullOrWhiteSpace(Draft.Title))
        {
            ShowValidation(L("Variation title is required.", "عنوان أمر التغيير مطلوب."), TitleBox);
            return;
        }
        if (Draft.Items.Count == 0)
        {
            ShowValidation(L("Add at least one variation item.", "أضف بندًا واحدًا على الأقل لأمر التغيير."), ItemsGrid);
            return;
        }
        // Omission and Substitution items must name an original BOQ item; Addition and the other
        // types may be unlinked.
        if (Draft.Items.Any(item => item.Type is VariationType.Omission or VariationType.Substitution && item.OriginalBoqItemId is null))
        {
            ShowValidation(L("Omissions and substitutions must link to their original BOQ item.", "يجب ربط الحذف والاستبدال ببند المقايسة الأصلي."), ItemsGrid);
            return;
        }

        // Result is the same Draft object, stamped with the save time in UTC.
        Draft.UpdatedAtUtc = DateTimeOffset.UtcNow;
        Result = Draft;
        DialogResult = true;
    }

    /// <summary>
    /// Shows the message, then scrolls the offending control into view and focuses it.
    /// </summary>
    private void ShowValidation(string message, System.Windows.Controls.Control focus)
    {
        ValidationText.Text = message;
        focus.BringIntoView();
        focus.Focus();
    }

    private void MarkDirty()
    {
        // Guarded so that calls made during setup leave the unsaved marker hidden.
        if (!_initializing)
        {
            DirtyStateText.Visibility = Visibility.Visible;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Chrome_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click on the custom title bar toggles maximize; a single press with the left
        // button held drags the window.
        if (e.ClickCount == 2) MaximizeRestore_Click(sender, e!);
        else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Picks the Arabic or English text from the language fixed at construction.
    /// </summary>
    private string L(string english, string arabic) => _arabic ? arabic : english;
    private EnumChoice Choice(object value, string english, string arabic) => new(value, L(english, arabic));

    /// <summary>
    /// English names use the enum name, with a space added only for ScopeChange; unlisted values in
    /// Arabic fall back to the enum name.
    /// </summary>
    private static string TypeName(VariationType type, bool arabic) => arabic
        ? type switch
        {
            VariationType.Addition => "إضافة",
            VariationType.Omission => "حذف",
            VariationType.Substitution => "استبدال",
            VariationType.Rework => "إعادة عمل",
            VariationType.ScopeChange => "تغيير نطاق",
            _ => type.ToString()
        }
        : type == VariationType.ScopeChange ? "Scope Change" : type.ToString();

    /// <summary>
    /// Gives only the Arabic label; any status not listed falls through to the last label.
    /// </summary>
    private static string StatusName(VariationStatus status) => status switch
    {
        VariationStatus.Draft => "مسودة",
        VariationStatus.Submitted => "مقدم",
        VariationStatus.PendingReview => "قيد المراجعة",
        VariationStatus.Approved => "معتمد",
        VariationStatus.Rejected => "مرفوض",
        VariationStatus.Certified => "مصدق",
        _ => "مؤرشف"
    };

    /// <summary>
    /// Pairs an underlying value with its localized display text for a picker.
    /// </summary>
    private sealed record EnumChoice(object Value, string Display);
    private sealed record BoqSourceChoice(BoqItem Item, string Display);
}
