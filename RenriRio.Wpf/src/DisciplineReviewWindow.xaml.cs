/*
 * Shows the view model's unclassified BOQ rows in a grid and lets the user mark the selected row
 * as Mechanical or Electrical, or ignore it. The constructor copies those rows into a local
 * observable collection bound to the grid. Each decision is first handed to the view model, and
 * only then is the row removed locally and the count refreshed. Text and flow direction are set
 * once, at construction. A compact layout is applied on Loaded, and only when the owner is an
 * import dialog. A separate button clears the learned corrections after the user confirms.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class DisciplineReviewWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly LocalizationService _localization;
    /// <summary>
    /// This is a working copy of the state's items. Removing a row here updates the grid without
    /// editing the state list.
    /// </summary>
    private readonly ObservableCollection<UnclassifiedSourceItem> _items;

    public DisciplineReviewWindow(MainViewModel viewModel, LocalizationService localization)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _localization = localization;
        // The ObservableCollection constructor copies the items, so later changes to the state
        // list do not reach this grid.
        _items = new ObservableCollection<UnclassifiedSourceItem>(viewModel.State.UnclassifiedItems);
        ReviewGrid.ItemsSource = _items;
        ApplyLocalization();
        RefreshSummary();
        // This runs on Loaded rather than here, so the owner check sees whatever Owner holds when
        // the window is shown.
        Loaded += (_, _) => ApplyImportDialogPresentation();
    }

    private void ApplyImportDialogPresentation()
    {
        // Windows without an import owner keep their XAML sizing unchanged.
        if (!ImportBoqsDialogPresentation.IsImportOwner(Owner))
        {
            return;
        }

        ReviewSurface.RowDefinitions[0].Height = new GridLength(68);
        ReviewSurface.RowDefinitions[2].Height = new GridLength(62);
        ReviewBody.Margin = new Thickness(16, 12, 16, 12);
        ReviewTitle.FontSize = 19;
        ReviewSubtitle.TextWrapping = TextWrapping.Wrap;
        ReviewGrid.RowHeight = 36;
        // The four action buttons get the same compact sizing so the footer row fits the shorter
        // 62-pixel band.
        foreach (var button in new[] { ResetMemoryButton, IgnoreButton, ElectricalButton, MechanicalButton })
        {
            button.MinWidth = 0;
            button.Padding = new Thickness(12, 0, 12, 0);
            button.Height = 36;
        }

        ImportBoqsDialogPresentation.Attach(this, ReviewHeader, 1180, 720);
    }

    /// <summary>
    /// This is null when nothing is selected or the selection is not an UnclassifiedSourceItem.
    /// </summary>
    private UnclassifiedSourceItem? Selected => ReviewGrid.SelectedItem as UnclassifiedSourceItem;

    private async void Mechanical_Click(object sender, RoutedEventArgs e) =>
        await ResolveAsync(MepDiscipline.Mechanical);

    private async void Electrical_Click(object sender, RoutedEventArgs e) =>
        await ResolveAsync(MepDiscipline.Electrical);

    /// <summary>
    /// A null discipline is what the view model receives for Ignore.
    /// </summary>
    private async void Ignore_Click(object sender, RoutedEventArgs e) => await ResolveAsync(null);

    /// <summary>
    /// With no selection, this shows a message and changes nothing. Otherwise it awaits the view
    /// model's decision for the row, then drops the row and updates the count.
    /// </summary>
    private async Task ResolveAsync(MepDiscipline? discipline)
    {
        if (Selected is not { } item)
        {
            ModernDialogWindow.ShowMessage(
                this,
                T("Select one quarantined BOQ row first.", "اختر أولًا صف مقايسة واحدًا من قائمة المراجعة."),
                T("Discipline Review", "مراجعة التخصص"),
                MepDialogTone.Information,
                _localization.Language);
            return;
        }
        await _viewModel.ResolveDisciplineReviewAsync(item, discipline);
        // Removal happens only after the await completes, so if the view model throws, the row
        // stays listed.
        _items.Remove(item);
        RefreshSummary();
    }

    private async void ResetMemory_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = ModernDialogWindow.ShowConfirmation(
            this,
            T(
                "Remove all locally learned discipline corrections? Existing Breakdown and pricing data will not change.",
                "هل تريد حذف كل تصحيحات التخصص المحفوظة محليًا؟ لن تتغير بيانات تحليل الأسعار أو الأسعار الحالية."),
            T("Reset classification memory", "إعادة ضبط تصحيحات التصنيف"),
            _localization.Language,
            true);
        // If the user declines, the stored corrections are left untouched.
        if (!confirmed) return;

        await _viewModel.ResetDisciplineCorrectionsAsync();
    }

    /// <summary>
    /// The count is formatted with N0, so 1234 rows would show with a group separator, such as
    /// "1,234", under an English culture.
    /// </summary>
    private void RefreshSummary() =>
        QueueSummary.Text = _localization.Language == AppLanguage.Arabic
            ? $"{_items.Count:N0} بند يحتاج قرار المهندس · ميكانيكا / كهرباء / تجاهل"
            : $"{_items.Count:N0} item(s) require an engineer decision · Mechanical / Electrical / Ignore";

    private void ApplyLocalization()
    {
        var arabic = _localization.Language == AppLanguage.Arabic;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = T("Needs Discipline Review", "بنود تحتاج مراجعة التخصص");
        ReviewTitle.Text = Title;
        ReviewSubtitle.Text = T(
            "Uncertain rows are quarantined here. Nothing is committed until you decide.",
            "تظل البنود غير الواضحة معزولة هنا، ولا يُعتمد أي بند قبل قرارك.");
        DescriptionColumn.Header = T("Description", "الوصف");
        ParentSectionColumn.Header = T("Parent Section", "القسم الرئيسي");
        UnitColumn.Header = T("Unit", "الوحدة");
        QuantityColumn.Header = T("Qty", "الكمية");
        DetectedColumn.Header = T("Detected", "التخصص المقترح");
        ConfidenceColumn.Header = T("Confidence", "درجة الثقة");
        WorkbookColumn.Header = T("Workbook", "ملف المقايسة");
        SheetColumn.Header = T("Sheet", "الشيت");
        RowColumn.Header = T("Row", "الصف");
        ResetMemoryButton.Content = T("Reset learned classifications", "إعادة ضبط تصحيحات التصنيف");
        IgnoreButton.Content = T("Ignore", "تجاهل");
        ElectricalButton.Content = T("Electrical", "كهرباء");
        MechanicalButton.Content = T("Mechanical", "ميكانيكا");
    }

    /// <summary>
    /// Only AppLanguage.Arabic selects the Arabic text; every other language value falls back to
    /// English.
    /// </summary>
    private string T(string english, string arabic) =>
        _localization.Language == AppLanguage.Arabic ? arabic : english;
    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
