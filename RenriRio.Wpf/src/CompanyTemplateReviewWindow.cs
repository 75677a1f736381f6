/*
 * A modal window that shows a source workbook with the company's detected item block highlighted.
 * It lets the user confirm a different sample block and preview newly generated BOQ items in that
 * layout, then adopt the template. The showingOutput flag switches the sheet list and preview
 * between the source workbook and the generated preview workbook, and most handlers branch on it.
 * The template field is replaced after a sample is confirmed, so later actions use the reloaded
 * mapping. Every button except Advanced Setup runs through RunAsync, which turns any exception
 * into a warning box.
 */
namespace RenriRio.Wpf;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

public sealed class CompanyTemplateReviewWindow : Window
{
    private readonly MainViewModel vm;
    private readonly WorkbookData source;
    private readonly CompanySheetPreview preview = new();
    private readonly ComboBox sheets = new(), discipline = new();
    private readonly Button generate, confirm, sample;
    private readonly Button advanced;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(81,108,143)), FontSize = 12 };
    /// <summary>
    /// Not readonly: SelectSampleAsync swaps in a freshly loaded definition after a sample is
    /// confirmed.
    /// </summary>
    private CustomBreakdownTemplateDefinition template;
    /// <summary>
    /// True while the sheet list shows the generated preview workbook rather than the source
    /// workbook.
    /// </summary>
    private bool showingOutput;

    public CompanyTemplateReviewWindow(MainViewModel vm, CustomBreakdownTemplateDefinition template, WorkbookData workbook, Window owner)
    {
        this.vm = vm;
        this.template = template;
        source = workbook;
        // Checked before any window setup, so the rest of the constructor only runs once this call
        // returns.
        vm.RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        Owner = owner;
        FlowDirection = LocalizationService.CurrentDirection;
        Title = LocalizationService.Ui("Company Analysis Structure");
        Width = 1200; Height = 780; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        ShowInTaskbar = false;
        Loaded += (_, _) =>
        {
            // Children[0] is the header StackPanel, because it is the first element added to the
            // root grid below.
            if (Content is Grid root && root.Children[0] is FrameworkElement surface)
            {
                ImportBoqsDialogPresentation.AttachSurface(this, surface, Width, Height);
            }
        };
        // Keeps worksheet columns in spreadsheet order even when the window itself is
        // right-to-left.
        preview.FlowDirection = FlowDirection.LeftToRight;
        // Must be merged before the style lookups below (CompanySelector and the button styles),
        // which read from these resources.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"/{typeof(App).Assembly.GetName().Name};component/Resources/CompanyTemplateStyles.xaml", UriKind.Relative),
        });
        // Rows hold the header, the toolbar, the star-sized preview that takes the remaining
        // height, and the footer.
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = grid;
        var headerText = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        headerText.Children.Add(new TextBlock { Text = template.Name, FontSize = 23, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(9, 37, 95)) });
        headerText.Children.Add(new TextBlock { Text = template.Mapping.CompanyLayouts.Any(l => l.IsUsable)
            ? LocalizationService.Ui("Company analysis structure detected")
            : LocalizationService.Ui("Structure needs sample"), FontSize = 13,
            Margin = new Thickness(0, 5, 0, 0), Foreground = Brushes.SteelBlue });
        grid.Children.Add(headerText);
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(toolbar, 1);
        grid.Children.Add(toolbar);
        // The slider is in percent and the preview takes a factor, so a value of 150 becomes a
        // zoom of 1.5.
        var zoom = new Slider { Minimum = 50, Maximum = 175, Value = 100, Width = 125, Margin = new Thickness(16, 0, 0, 0),
            ToolTip = LocalizationService.Ui("Worksheet zoom") };
        zoom.ValueChanged += (_, e) => preview.SetZoom(zoom.Value / 100);
        // Right-docked children stack inward in the order they are added: zoom is outermost,
        // discipline sits beside it, and the sheet selector fills the rest.
        DockPanel.SetDock(zoom, Dock.Right);
        toolbar.Children.Add(zoom);
        discipline.ItemsSource = new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical };
        LocalizationService.LocalizeChoicePresentation(discipline);
        // Defaults to the first layout's discipline, or Mechanical when no layout exists.
        discipline.SelectedItem = template.Mapping.CompanyLayouts.FirstOrDefault()?.Discipline ?? MepDiscipline.Mechanical;
        discipline.Width = 145; discipline.Margin = new Thickness(12, 0, 0, 0); discipline.Style = (Style)Resources["CompanySelector"];
        DockPanel.SetDock(discipline, Dock.Right);
        toolbar.Children.Add(discipline);
        sheets.DisplayMemberPath = "Name"; sheets.Style = (Style)Resources["CompanySelector"];
        sheets.SelectionChanged += (_, _) =>
        {
            if (sheets.SelectedItem is WorkbookSheetData sheet)
            {
                // In output mode nothing is highlighted. Otherwise the block of the layout whose
                // sheet name matches is outlined, or none if no layout matches.
                preview.Show(sheet, showingOutput ? null : this.template.Mapping.CompanyLayouts.FirstOrDefault(l => l.SheetName == sheet.Name)?.Block);
            }
        };
        toolbar.Children.Add(sheets);
        var previewBorder = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(206, 221, 239)), BorderThickness = new Thickness(1), Child = preview };
        Grid.SetRow(previewBorder, 2);
        grid.Children.Add(previewBorder);
        var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        Grid.SetRow(footer, 3);
        grid.Children.Add(footer);
        status.Text = LocalizationService.Ui("Select a complete item block with click + Shift-click, or preview the detected structure with new BOQ items.");
        footer.Children.Add(status);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(actions);
        generate = Button("Preview new BOQ items", true); generate.Click += async (_, _) => await RunAsync(GenerateAsync);
        actions.Children.Add(generate);
        sample = Button("Select another sample"); sample.Click += async (_, _) => await RunAsync(SelectSampleAsync);
        actions.Children.Add(sample);
        // Two-stage action. Before a preview it only generates one; after a preview it adopts the
        // template and closes the dialog with a true result.
        confirm = Button("Use detected structure"); confirm.Click += async (_, _) => await RunAsync(async () =>
        {
            if (!this.template.Mapping.IsReady) throw new InvalidDataException("Confirm a valid sample first.");
            if (showingOutput)
            {
                await vm.SelectCustomBreakdownTemplateAsync(this.template);
                DialogResult = true;
            }
            else await GenerateAsync();
        });
        actions.Children.Add(confirm);
        advanced = Button("Advanced Setup", false, true);
        advanced.Click += (_, _) =>
        {
            // If the advanced window reports success, this dialog closes with success too.
            var advancedWindow = new CompanyTemplateAdvancedWindow(vm, this.template, source, this);
            if (advancedWindow.ShowDialog() == true) DialogResult = true;
        };
        actions.Children.Add(advanced);
        sheets.ItemsSource = source.Sheets.Where(s => s.IsVisible).ToArray();
        // Prefers the sheet of the first layout and falls back to the first visible sheet. Setting
        // it triggers SelectionChanged, which draws the initial preview.
        sheets.SelectedItem = source.Sheets.FirstOrDefault(s => s.Name == template.Mapping.CompanyLayouts.FirstOrDefault()?.SheetName) ?? source.Sheets.FirstOrDefault(s => s.IsVisible);
        UpdateActions();
    }

    /// <summary>
    /// The quiet style wins over primary when both flags are set.
    /// </summary>
    private Button Button(string text, bool primary = false, bool quiet = false) => new()
    {
        Content = LocalizationService.Ui(text), Style = (Style)Resources[quiet ? "CompanyQuietButton" : primary ? "CompanyPrimaryButton" : "CompanyButton"], Margin = new Thickness(0, 0, 10, 0)
    };

    /// <summary>
    /// Generate and confirm are gated on a ready mapping; the sample button stays enabled in every
    /// state.
    /// </summary>
    private void UpdateActions()
    {
        generate.IsEnabled = template.Mapping.IsReady;
        confirm.IsEnabled = template.Mapping.IsReady;
        generate.ToolTip = template.Mapping.IsReady ? LocalizationService.Ui("Generate a sample using current BOQ analysis")
            : LocalizationService.Ui("Preview becomes available after a valid company structure is detected or selected.");
    }

    /// <summary>
    /// Generates a preview workbook for the current template and reads it back. It then switches
    /// the view to that output and rewrites the status and button labels.
    /// </summary>
    private async Task GenerateAsync()
    {
        var result = await vm.PreviewCustomBreakdownTemplateAsync(template.Id);
        // This local holds the read result and hides the sheet-viewer field of the same name
        // inside this method.
        var preview = await vm.ReadCompanyPreviewAsync(result.PreviewWorkbook);
        if (!preview.Succeeded) throw new InvalidDataException(preview.FailureReason);
        // Set before the sheet list changes, so the SelectionChanged handler shows the output
        // sheets without a highlight.
        showingOutput = true;
        sheets.ItemsSource = preview.Sheets.Where(s => s.IsVisible).ToArray();
        sheets.SelectedItem = preview.Sheets.FirstOrDefault(s => s.Name == template.Mapping.CompanyLayouts.FirstOrDefault()?.SheetName) ?? preview.Sheets.FirstOrDefault(s => s.IsVisible);
        // With 12 mapped items and 3 warnings, the text reads "12 new BOQ items · company formulas
        // retained" followed by the first two warnings. With no warnings it ends with the
        // validation note instead.
        status.Text = (LocalizationService.CurrentIsArabic ? $"{result.Validation.MappedItems} بند مقايسة جديد · صيغ الشركة محفوظة" :
                $"{result.Validation.MappedItems} new BOQ items · company formulas retained")
            + (result.Warnings.Count > 0 ? " · " + string.Join(" · ", result.Warnings.Take(2))
                : LocalizationService.CurrentIsArabic ? " · تم التحقق من السعر النهائي" : " · Final Rate validated");
        confirm.Content = FlowDirection == FlowDirection.RightToLeft ? "استخدام القالب" : "Use Template";
        sample.Content = LocalizationService.Ui("Change sample");
    }

    private async Task SelectSampleAsync()
    {
        // From output mode, this step only returns to the source workbook so a new block can be
        // picked; the next click confirms the pick.
        if (showingOutput)
        {
            // Cleared before the sheet list is reset, so re-selecting a source sheet restores the
            // layout highlight.
            showingOutput = false;
            sheets.ItemsSource = source.Sheets.Where(s => s.IsVisible).ToArray();
            sheets.SelectedItem = source.Sheets.FirstOrDefault(s => s.Name == template.Mapping.CompanyLayouts.FirstOrDefault()?.SheetName) ?? source.Sheets.FirstOrDefault(s => s.IsVisible);
            status.Text = LocalizationService.Ui("Click the sample's top-left cell, then Shift-click its bottom-right cell. Press Select sample item to confirm.");
            sample.Content = LocalizationService.Ui("Select sample item");
            return;
        }
        // Needs a completed click and Shift-click block, a source sheet and a discipline. If any
        // is missing, RunAsync shows this message.
        if (preview.Selection is not { } block || sheets.SelectedItem is not WorkbookSheetData sheet || discipline.SelectedItem is not MepDiscipline tree)
            throw new InvalidDataException("Select a complete item block and its discipline first.");
        await vm.ConfirmCompanySampleAsync(template.Id, sheet.Name, block, tree);
        (template, _) = await vm.LoadCustomBreakdownTemplateSetupAsync(template.Id);
        status.Text = LocalizationService.Ui("Sample structure confirmed. Preview it with new BOQ items.");
        UpdateActions();
    }

    /// <summary>
    /// Any exception from an action is shown as a warning and not rethrown, so the async button
    /// handlers never end with an unhandled error.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            MessageBox.Show(LocalizationService.Ui("Company Analysis Structure") + " - " + ex.Message, "MEP RalviNo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
