/*
 * Code-behind for a WPF view over a local library of cost evidence. It imports source documents
 * through preview and review dialogs, searches the library one page at a time and shows a selected
 * record with its source trace. It also changes record status, deletes records with a timed undo,
 * and applies a verified rate to a project BOQ item. RefreshAllAsync reloads the summary counts,
 * tender studies, price lists and undo batch, then searches. The _refreshing flag stops searches
 * driven by selection changes while filters are set in code, and _importCancellation lets only one
 * import or re-index run at a time.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Import;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfGrid = System.Windows.Controls.Grid;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace RenriRio.Wpf;

public partial class CostDatabaseControl : WpfUserControl
{
    /// <summary>
    /// Result of the rate picker: the target BOQ item, whether the rate replaces the final tender
    /// rate (true) or the material unit cost (false), and the rate after any VAT removal.
    /// </summary>
    private sealed record RateChoice(BoqItem Item, bool FinalRate, decimal Rate);

    /// <summary>
    /// Rows per search page. Query sends it with _page, and UpdatePageChrome and Next_Click use it
    /// with _total to work out the page count.
    /// </summary>
    private const int PageSize = 100;

    private readonly ICostDatabase _database;
    private readonly ICostImportPreviewService _previewService;
    private readonly ITenderWorkbookAnalyzer _tenderAnalyzer;
    private readonly MainViewModel _viewModel;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Token source of the search now running. SearchAsync cancels it when a newer search starts,
    /// and clears the field only if it still holds its own source.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Non-null while an import or re-index runs, and it also serves as the busy lock:
    /// ImportPathsAsync, Reindex_Click and the drop handlers do nothing while it is set. Escape,
    /// Unloaded and the cancel button cancel it.
    /// </summary>
    private CancellationTokenSource? _importCancellation;
    /// <summary>
    /// Set while code changes filters or reloads lists, so that selection-changed handlers which
    /// would start their own search return early. It also stops RefreshAllAsync from running twice
    /// at once.
    /// </summary>
    private bool _refreshing;
    private bool _intakeCollapsed;
    /// <summary>
    /// True while the Review tab is chosen. Query then limits results to NeedsReview records and
    /// ignores the tab-driven source choice.
    /// </summary>
    private bool _reviewOnly;
    /// <summary>
    /// Counter raised by each SearchAsync call. A search whose number is no longer the latest drops
    /// both its results and its errors.
    /// </summary>
    private int _searchRevision;
    /// <summary>
    /// Record id and previous description of the last rename. UndoDelete_Click uses them to restore
    /// the name, and a pending rename undo takes precedence over a deletion undo.
    /// </summary>
    private string? _renamedEvidenceId;
    private string? _previousEvidenceName;
    /// <summary>
    /// Total number of matching records from the last search, used for paging.
    /// </summary>
    private long _total;
    /// <summary>
    /// Record count from the database summary, captured before source counts replace it. It is used
    /// only to tell an empty library apart from a search with no matches.
    /// </summary>
    private long _summaryCostRecords;
    /// <summary>
    /// Tender study chosen in ProjectFilter. Refreshes keep it by id, and rename and delete act on
    /// it.
    /// </summary>
    private TenderStudySummary? _selectedTenderStudy;
    /// <summary>
    /// One-based page number sent with each query. Every filter change, new search or tab switch
    /// sets it back to 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Deletion batch that Undo restores. An empty string means there is nothing to undo.
    /// </summary>
    private string _lastDeleteBatchId = string.Empty;

    /// <summary>
    /// Connects the control to its services. The BOQ target choices are the project's mechanical
    /// items followed by its electrical items, and they are rebuilt whenever the workspace changes.
    /// Dispatcher.Invoke runs that rebuild and the language update on the UI thread, whichever
    /// thread raises the event. Each Loaded event runs a full refresh.
    /// </summary>
    public CostDatabaseControl(ICostDatabase database, ICostImportPreviewService previewService, ITenderWorkbookAnalyzer tenderAnalyzer, MainViewModel viewModel, LocalizationService localization)
    {
        _database = database;
        _previewService = previewService;
        _tenderAnalyzer = tenderAnalyzer;
        _viewModel = viewModel;
        _localization = localization;
        InitializeComponent();
        InitializeWorkspace();
        BoqTargetSelector.ItemsSource = viewModel.MechanicalItems.Concat(viewModel.ElectricalItems).ToArray();
        Loaded += async (_, _) => await RefreshAllAsync();
        _viewModel.WorkspaceChanged += (_, _) => Dispatcher.Invoke(() => BoqTargetSelector.ItemsSource = viewModel.MechanicalItems.Concat(viewModel.ElectricalItems).ToArray());
        _localization.LanguageChanged += (_, _) => Dispatcher.Invoke(ApplyLocalization);
        // Applied here once for the starting language, because LanguageChanged only covers later
        // switches.
        ApplyLocalization();
    }

    /// <summary>
    /// Builds a search from a BOQ item by joining its non-blank text fields with spaces. For
    /// example, description 'Gate valve', material 'Brass' and unit 'No', with the other fields
    /// blank, give 'Gate valve Brass No'. The search restarts at page one, and the item is
    /// preselected as rate target after the results arrive.
    /// </summary>
    public async Task SearchForBoqAsync(BoqItem item)
    {
        SearchBox.Text = string.Join(" ", new[] { item.Description, item.GeneralDescription, item.Section, item.Material, item.SizeOrCapacity, item.PressureOrRating, item.Unit }.Where(value => !string.IsNullOrWhiteSpace(value)));
        _page = 1;
        await SearchAsync();
        BoqTargetSelector.SelectedItem = item;
    }

    /// <summary>
    /// Shows a popup for choosing which BOQ item and which kind of rate the evidence sets. It
    /// returns a task that ends with that choice, or with null if the popup closes without
    /// applying. The result is set from event handlers rather than from a blocking dialog, so
    /// callers await the task.
    /// </summary>
    private Task<RateChoice?> ChooseRateTargetAsync(CostEvidence evidence)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // Click or Closed handler that sets the result.
        var completion = new TaskCompletionSource<RateChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new WpfStackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };

        var heading = EngineeringWorkspaceUi.Text($"{evidence.OriginalDescription}\n{evidence.Rate:N2} {evidence.Currency} / {evidence.Unit}", 18, true, "#082B58");
        heading.TextWrapping = System.Windows.TextWrapping.Wrap;
        panel.Children.Add(heading);
        var sourceLine = EngineeringWorkspaceUi.Text($"{SourceLabelFor(evidence.SourceType)} · {evidence.Supplier} · {evidence.Year?.ToString(CultureInfo.InvariantCulture) ?? "—"} · VAT: {CommercialDisplay.Label(evidence.VatStatus.ToString(), _localization.Language)}", 12, false, "#082B58");
        sourceLine.TextWrapping = System.Windows.TextWrapping.Wrap;
        sourceLine.Margin = new Thickness(0, 8, 0, 18);
        panel.Children.Add(sourceLine);

        panel.Children.Add(EngineeringWorkspaceUi.Text(Localized("Apply to project item", "التطبيق على بند المشروع"), 12, true, "#082B58"));
        var target = new WpfComboBox { DisplayMemberPath = nameof(BoqItem.Description), Height = 38, Margin = new Thickness(0, 5, 0, 12) };
        // Only items in the evidence's discipline are offered as targets.
        var items = _viewModel.MechanicalItems.Concat(_viewModel.ElectricalItems).Where(i => i.Discipline == evidence.Discipline).ToArray();
        target.ItemsSource = items;
        // Starts with the target chosen in the panel's own BOQ selector.
        target.SelectedItem = BoqTargetSelector.SelectedItem;
        panel.Children.Add(target);

        // Index 0 sets the material unit cost and index 1 the final tender unit rate. Evidence
        // from a previous tender defaults to the final rate; any other source defaults to material
        // cost.
        var rateKind = new WpfComboBox
        {
            ItemsSource = new[] { Localized("Material unit cost", "تكلفة الخامة للوحدة"), Localized("Final tender unit rate", "سعر الوحدة النهائي للمناقصة") },
            SelectedIndex = evidence.SourceType == CostSourceType.PreviousTender ? 1 : 0,
            Height = 36
        };
        panel.Children.Add(rateKind);

        // VAT removal is offered only when the source states VAT as included, with a percentage
        // greater than 0 and less than 100, so the division below always has a stated rate to use.
        var excludeVat = new WpfCheckBox
        {
            Content = Localized("Remove stated source VAT before applying", "استبعاد ضريبة المصدر المذكورة قبل التطبيق"),
            IsEnabled = evidence.VatStatus == CostVatStatus.Included && evidence.VatPercentage is > 0 and < 100,
            Margin = new Thickness(0, 10, 0, 5)
        };
        panel.Children.Add(excludeVat);

        var replace = new WpfCheckBox { Content = Localized("I approve replacing this item's existing engineer rate", "أوافق على استبدال السعر اليدوي الحالي لهذا البند"), Margin = new Thickness(0, 8, 0, 5) };
        panel.Children.Add(replace);

        var info = EngineeringWorkspaceUi.Text(Localized("Currency and unit must match. Material edits preserve any existing final-rate override. This action is recorded and can be undone from Breakdown.", "يجب تطابق العملة والوحدة. تعديل الخامة يحافظ على السعر النهائي اليدوي. العملية مسجلة ويمكن التراجع عنها من Breakdown."), 12, false, "#082B58");
        info.TextWrapping = System.Windows.TextWrapping.Wrap;
        panel.Children.Add(info);

        // Created with an empty action. The real Click handler is attached further down, after the
        // popup exists, because it has to close the popup.
        var apply = TenderWorkspaceUi.Button(Localized("Apply reviewed rate", "تطبيق السعر المعتمد"), () => { });
        apply.Margin = new Thickness(0, 15, 0, 0);
        panel.Children.Add(apply);

        var picker = new ModernWorkspacePopup(Window.GetWindow(this), Localized("Use verified cost rate", "استخدام سعر تكلفة معتمد"), Localized("Explicit engineer decision", "قرار صريح من المهندس"), panel, _localization.Language == AppLanguage.Arabic, 750, 580);
        // Closing by any route ends the task with null. After a successful Apply, Close(true)
        // raises this event too, but TrySetResult then finds the result already set and does
        // nothing.
        picker.Closed += () => completion.TrySetResult(null);

        apply.Click += (_, _) =>
        {
            // Each validation failure writes its message into the info text and returns, leaving
            // the popup open for correction.
            if (target.SelectedItem is not BoqItem item) { info.Text = Localized("Select the target BOQ item.", "اختر بند المقايسة المستهدف."); return; }
            // Units must normalize to the same value. No conversion is attempted, so a rate in one
            // unit can't be applied to an item measured in another.
            if (CostTechnicalNormalizer.NormalizeUnit(item.Unit) != CostTechnicalNormalizer.NormalizeUnit(evidence.Unit))
            {
                info.Text = Localized("Source and item units differ. Correct or convert the unit explicitly before applying.", "وحدة المصدر تختلف عن وحدة البند. صحح أو حوّل الوحدة صراحة قبل التطبيق.");
                return;
            }
            // Replacing the final rate of an item that already has an engineer-entered rate needs
            // the approval box. A material-cost choice skips this check.
            if (rateKind.SelectedIndex == 1 && item.EnteredRate is not null && replace.IsChecked != true)
            {
                info.Text = Localized("Approve replacing the existing engineer rate first.", "وافق أولًا على استبدال السعر اليدوي الحالي."); return;
            }
            // Removes included VAT: a rate of 114 at 14% gives 114 / 1.14 = 100. When the box is
            // disabled, its checked state is ignored and the stated rate is used.
            var normalizedRate = excludeVat.IsEnabled && excludeVat.IsChecked == true
                ? evidence.Rate / (1 + evidence.VatPercentage!.Value / 100m)
                : evidence.Rate;
            completion.TrySetResult(new RateChoice(item, rateKind.SelectedIndex == 1, normalizedRate));
            picker.Close(true);
        };
        return completion.Task;
    }

    /// <summary>
    /// Lists the files that need importing again. Candidates are every source already in the
    /// database plus every file found by expanding the registered intake roots. A candidate counts
    /// as changed when it is new, when its SHA-256 differs from the stored hash, or when it was
    /// parsed with a parser version other than the one checked here. Paths are compared as full
    /// paths, ignoring case.
    /// </summary>
    private async Task<IReadOnlyList<string>> FindChangedSourcesAsync(CancellationToken token)
    {
        var knownSources = await _database.GetKnownSourcesAsync(token);
        // Keys are full paths, so a stored path written differently still matches the expanded
        // ones. ToDictionary throws if two stored sources resolve to the same path.
        var known = knownSources.ToDictionary(r => Path.GetFullPath(r.SourceFile), StringComparer.OrdinalIgnoreCase);
        var candidates = new HashSet<string>(known.Keys, StringComparer.OrdinalIgnoreCase);
        var roots = await _database.GetIntakeRootsAsync(token);
        foreach (var root in roots)
        {
            token.ThrowIfCancellationRequested();
            // Roots that no longer exist are skipped. A root whose expansion throws
            // InvalidDataException is ignored, so one unreadable root doesn't stop the scan.
            if (!File.Exists(root) && !Directory.Exists(root)) continue;
            try { candidates.UnionWith(await CommercialSourceIntake.ExpandAsync([root], token)); }
            catch (InvalidDataException) { }
        }
        var changed = new List<string>();
        foreach (var path in candidates)
        {
            token.ThrowIfCancellationRequested();
            // Stored sources whose files have gone since import are left out rather than reported.
            if (!File.Exists(path)) continue;
            // Read-only async stream with a 131072-byte buffer (1 << 17). FileShare.Read lets
            // other readers keep the file open while it is hashed.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, true);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
            // Convert.ToHexString gives upper-case hex, and the comparison with the stored hash is
            // exact, so the stored value must use the same form.
            if (!known.TryGetValue(path, out var old) || old.SourceHash != hash || old.ParserVersion != "commercial-2026.09-v1")
                changed.Add(path);
        }
        return changed;
    }

    /// <summary>
    /// Opens the library tools menu: bulk verification of the selected rows, the technical
    /// requirements list, and management of local document engines.
    /// </summary>
    private void LibraryTools_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ActionContextMenu();
        var requirements = new MenuItem { Header = Localized("Technical requirements", "المتطلبات الفنية") };
        requirements.Click += TechnicalRequirements_Click;
        var engines = new MenuItem { Header = Localized("Local document engines", "محركات المستندات المحلية") };
        engines.Click += LocalEngines_Click;
        // Disabled when the grid has no selection.
        var selectedApprove = new MenuItem { Header = Localized("Verify selected high-confidence records", "اعتماد المحدد عالي الثقة"), IsEnabled = EvidenceGrid.SelectedItems.Count > 0 };
        // Verifies a selected row only if its source metadata reports extraction confidence of at
        // least 0.90 and a status other than NeedsReview. All other rows are counted as needing
        // review. A SetStatusAsync call that returns false is counted in neither total.
        selectedApprove.Click += async (_, _) =>
        {
            var selected = EvidenceGrid.SelectedItems.OfType<CostEvidence>().ToArray();
            int approved = 0, review = 0;
            foreach (var row in selected)
            {
                try
                {
                    var sourceData = await _database.GetEvidenceSourceMetadataAsync(row.EvidenceId);
                    // The pattern 'is not >= 0.90m' is true for null metadata, for null confidence
                    // and for any value below 0.90, such as 0.89.
                    if (sourceData?.ExtractionConfidence is not >= 0.90m || sourceData.ExtractionStatus == DocumentExtractionConfidence.NeedsReview.ToString()) { review++; continue; }
                    // An ArgumentException for one row counts that row as needing review and moves
                    // on. Any other exception is shown and ends the loop; the library is still
                    // refreshed and the counts so far are reported.
                    if (await _database.SetStatusAsync(row.EvidenceId, CostDataStatus.Verified)) approved++;
                }
                catch (ArgumentException) { review++; }
                catch (Exception exception) { Show(exception.Message, Localized("Review required", "مراجعة مطلوبة"), MepDialogTone.Warning); break; }
            }
            await RefreshAllAsync();
            DeletionStatusText.Text = Localized($"{approved} verified · {review} still require source review", $"تم اعتماد {approved} · {review} ما زالت تحتاج مراجعة المصدر");
        };
        menu.Items.Add(selectedApprove); menu.Items.Add(new Separator()); menu.Items.Add(requirements); menu.Items.Add(engines);
        menu.PlacementTarget = LibraryToolsButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Loads all technical requirements off the UI thread and shows them read-only, with their
    /// exact source wording, page and file. Double-clicking a row opens its source file through the
    /// shell, if the file still exists. Any failure is shown as a warning.
    /// </summary>
    private async void TechnicalRequirements_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = await Task.Run(() => _database.GetTechnicalRequirementsAsync());
            // Row virtualization keeps a long requirement list responsive, and single selection
            // gives the double-click handler one row.
            var grid = new System.Windows.Controls.DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, EnableRowVirtualization = true, CanUserAddRows = false, RowHeight = 48, SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single };
            // Each tuple holds the bound property name, the localized header and the column width.
            foreach (var column in new[] { ("RequirementType", Localized("Requirement", "المتطلب"), 155.0), ("OriginalText", Localized("Exact source wording", "النص الأصلي"), 590.0), ("Page", Localized("Page", "الصفحة"), 55.0), ("SourceFile", Localized("Source", "المصدر"), 230.0) })
                grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = column.Item2, Binding = new System.Windows.Data.Binding(column.Item1), Width = column.Item3 });
            grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is TechnicalRequirement row && File.Exists(row.SourceFile)) Process.Start(new ProcessStartInfo(row.SourceFile) { UseShellExecute = true }); };
            new ModernWorkspacePopup(Window.GetWindow(this), Localized("Technical requirements", "المتطلبات الفنية"), Localized($"{rows.Count} requirements · Original wording and source retained · Double-click to open source", $"{rows.Count} متطلب · النص والمصدر محفوظان · انقر مرتين لفتح المصدر"), grid, _localization.Language == AppLanguage.Arabic, 1180, 820);
        }
        catch (Exception exception) { Show(exception.Message, Localized("Requirements", "المتطلبات"), MepDialogTone.Warning); }
    }

    /// <summary>
    /// Shows the status of the local models and runs install or verify on a background task, with
    /// progress and cancellation. The local functions share the captured operation source. Run
    /// refuses to start a second operation, the popup can't close while one runs, and closing the
    /// popup cancels it.
    /// </summary>
    private void LocalEngines_Click(object sender, RoutedEventArgs e)
    {
        // Models are managed under the application's default storage root.
        var manager = new LocalModelManager(RenriRio.Infrastructure.AppStorageOptions.CreateDefault().RootFolder);
        var panel = new WpfStackPanel();
        var status = EngineeringWorkspaceUi.Text(string.Empty, 13, false, "#082B58"); status.TextWrapping = System.Windows.TextWrapping.Wrap;
        panel.Children.Add(status);
        void Refresh()
        {
            // Each component is shown as name and status, then version, then detail, with a blank
            // line between components.
            status.Text = string.Join("\n\n", manager.GetStatus().Select(s => $"{s.Component} — {s.Status}\n{s.Version}\n{s.Detail}"));
        }
        Refresh();
        var note = EngineeringWorkspaceUi.Text(Localized("All document processing stays on this computer. Models load on demand and run in a separate, cancellable process. Install a verified model data pack; no Python, service, or API key is required.", "تتم معالجة المستندات بالكامل على هذا الجهاز. تُحمّل النماذج عند الحاجة داخل عملية مستقلة قابلة للإلغاء. ثبّت حزمة بيانات نماذج موثقة؛ لا تحتاج Python أو خدمة خارجية أو مفتاح API."), 12, false, "#082B58");
        note.TextWrapping = System.Windows.TextWrapping.Wrap; note.Margin = new Thickness(0, 18, 0, 14);
        panel.Children.Add(note);
        CancellationTokenSource? operation = null;
        var progress = new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = 100, Height = 5, Visibility = Visibility.Collapsed }; panel.Children.Add(progress);
        var actions = new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) };
        panel.Children.Add(actions);
        WpfButton install = TenderWorkspaceUi.Button(Localized("Install model data pack", "تثبيت حزمة النماذج"), () => { });
        WpfButton verify = TenderWorkspaceUi.Button(Localized("Verify installed files", "التحقق من الملفات"), () => { });
        // Cancel stays enabled between operations; with no operation running it does nothing.
        var cancel = TenderWorkspaceUi.Button(Localized("Cancel", "إلغاء"), () => operation?.Cancel());
        // Runs one operation at a time. Both action buttons are disabled and the progress bar is
        // shown until the operation ends. Success refreshes the status text, while cancellation or
        // an error replaces it with a message. In every case the source is disposed and cleared.
        async Task Run(Func<CancellationToken, Task> action)
        {
            if (operation is not null) return;
            operation = new CancellationTokenSource();
            install.IsEnabled = verify.IsEnabled = false; progress.Visibility = Visibility.Visible;
            try { await action(operation.Token); Refresh(); }
            catch (OperationCanceledException) { status.Text = Localized("Cancelled. Existing models are retained.", "أُلغيت العملية. النماذج الحالية محفوظة."); }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { operation.Dispose(); operation = null; install.IsEnabled = verify.IsEnabled = true; progress.Visibility = Visibility.Collapsed; }
        }
        actions.Children.Add(install); actions.Children.Add(verify); actions.Children.Add(cancel);
        // CanClose blocks closing while an operation holds the source.
        var popup = new ModernWorkspacePopup(Window.GetWindow(this), Localized("Local document engines", "محركات المستندات المحلية"), Localized("Private · Offline · Loaded only when needed", "محلية · بدون اتصال · تعمل عند الحاجة"), panel, _localization.Language == AppLanguage.Arabic, 800, 600) { CanClose = () => operation is null };
        // Closing cancels a running install or verify, so no background work outlives the popup.
        popup.Closed += () => operation?.Cancel();
        install.Click += async (_, _) =>
        {
            var picker = new OpenFolderDialog { Title = Localized("Select model data folder containing manifest.json", "اختر مجلد حزمة النماذج الذي يحتوي manifest.json") };
            if (picker.ShowDialog() != true) return;
            // Progress arrives as a fraction and is scaled for the 0–100 bar, so 0.35 shows as 35.
            // Progress<T> is created here on the UI thread, so its callback runs there and can set
            // the bar directly.
            var report = new Progress<double>(value => progress.Value = value * 100);
            // Task.Run moves the install off the UI thread. The same token is passed to both
            // Task.Run and the install, so Cancel can stop either.
            await Run(token => Task.Run(() => manager.InstallPackAsync(picker.FolderName, report, token), token));
        };
        // Checks the files already installed under the manager's model root.
        verify.Click += async (_, _) => await Run(token => Task.Run(() => manager.VerifyModelPackAsync(manager.ModelRoot, token), token));
    }

    /// <summary>
    /// One-time setup of the import defaults, the extra source filters and the cancellation hooks.
    /// </summary>
    private void InitializeWorkspace()
    {
        // The blank first entry leaves the import currency unset.
        ImportCurrency.ItemsSource = new[] { "", "EGP", "SAR", "AED", "USD", "EUR", "KWD", "QAR", "OMR", "BHD" };
        ImportCurrency.Text = string.Empty;
        // Adds a filter entry for each source type declared after PreviousTender in the enum,
        // following the entries already in the combo. The enum name goes into Tag, so EnumTag can
        // parse it back and LocalizeWorkspace can relabel it.
        foreach (var type in Enum.GetValues<CostSourceType>().Where(type => type > CostSourceType.PreviousTender))
            SourceFilter.Items.Add(new WpfComboBoxItem { Tag = type.ToString(), Content = SourceLabelFor(type) });
        // Leaving the visual tree cancels any running search and import.
        Unloaded += (_, _) => { _searchCancellation?.Cancel(); _importCancellation?.Cancel(); };
        // Escape cancels an import or re-index from anywhere in the control. It does not cancel a
        // search.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) _importCancellation?.Cancel(); };
    }

    /// <summary>
    /// Localized display name for a source type. Any type not listed here falls back to 'Other'.
    /// </summary>
    private string SourceLabelFor(CostSourceType type) => type switch
    {
        CostSourceType.PriceList => Localized("Price List", "قائمة أسعار"),
        CostSourceType.Project => Localized("Previous Project", "مشروع سابق"),
        CostSourceType.PreviousTender => Localized("Previous Tender", "مناقصة سابقة"),
        CostSourceType.PaymentOrder => Localized("Payment Order", "مستند صرف"),
        CostSourceType.Quotation => Localized("Quotation", "عرض سعر"),
        CostSourceType.SupplierOffer => Localized("Supplier Offer", "عرض مورد"),
        CostSourceType.Invoice => Localized("Invoice", "فاتورة"),
        CostSourceType.PurchaseOrder => Localized("Purchase Order", "أمر شراء"),
        CostSourceType.TenderStudy => Localized("Tender Study", "دراسة مناقصة"),
        CostSourceType.Boq => Localized("BOQ", "مقايسة"),
        CostSourceType.Specification => Localized("Specification", "مواصفة"),
        CostSourceType.TechnicalSubmittal => Localized("Technical Submittal", "اعتماد فني"),
        CostSourceType.ProductCatalogue => Localized("Product Catalogue", "كتالوج منتجات"),
        _ => Localized("Other", "أخرى")
    };

    /// <summary>
    /// Sets every static label, combo entry and column header for the current language and flow
    /// direction. LocalizeWorkspace runs afterwards and overwrites some of the same texts, such as
    /// the page title, subtitle, record and review labels, and grid headers, so its wording is what
    /// the user sees.
    /// </summary>
    private void ApplyLocalization()
    {
        var arabic = _localization.Language == AppLanguage.Arabic;
        FlowDirection = _localization.FlowDirection;
        PageTitle.Text = Localized("Cost Database", "قاعدة بيانات التكلفة");
        PageSubtitle.Text = Localized("Searchable, auditable cost evidence — no automatic pricing", "مرجع تكلفة قابل للبحث والمراجعة — دون تسعير تلقائي");
        ImportButtonText.Text = Localized("Import cost source", "استيراد مصدر تكلفة");
        TenderImportButtonText.Text = Localized("Previous Tender Excel", "تسعير سابق من Excel");
        ReindexButtonText.Text = Localized("Re-index", "إعادة الفهرسة");
        SetComboContent(ImportSourceSelector, 0, Localized("Previous Cost Project", "مشروع تكلفة سابق"));
        SetComboContent(ImportSourceSelector, 1, Localized("Material Price List", "قائمة أسعار مواد"));
        SetComboContent(ImportSourceSelector, 2, Localized("Payment Order", "مستند صرف"));
        SetComboContent(SourceFilter, 0, Localized("All sources", "كل المصادر"));
        SetComboContent(SourceFilter, 1, Localized("Projects", "المشروعات"));
        SetComboContent(SourceFilter, 2, Localized("Price Lists", "قوائم الأسعار"));
        SetComboContent(SourceFilter, 3, Localized("Payment Orders", "مستندات الصرف"));
        SetComboContent(SourceFilter, 4, Localized("Tender Studies", "دراسات المناقصات"));
        SetComboContent(SortSelector, 0, Localized("Best match", "أفضل تطابق"));
        SetComboContent(SortSelector, 1, Localized("Newest", "الأحدث"));
        SetComboContent(SortSelector, 2, Localized("Oldest", "الأقدم"));
        SetComboContent(SortSelector, 3, Localized("Lowest rate", "أقل سعر"));
        SetComboContent(SortSelector, 4, Localized("Highest rate", "أعلى سعر"));
        ProjectsLabel.Text = Localized("Previous Projects", "مشروعات سابقة");
        PriceListsLabel.Text = Localized("Price Lists", "قوائم أسعار");
        PaymentOrdersLabel.Text = Localized("Payment Orders", "مستندات صرف");
        RecordsLabel.Text = Localized("Evidence Records", "سجلات التكلفة");
        ReviewLabel.Text = Localized("Needs Review", "تحتاج مراجعة");
        TenderStudiesLabel.Text = Localized("Tender Studies", "دراسات مناقصات");
        SearchLabel.Text = Localized("Search evidence", "البحث في سجلات التكلفة");
        SourceLabel.Text = Localized("Source", "المصدر");
        CurrencyLabel.Text = Localized("Currency", "العملة");
        UnitLabel.Text = Localized("Unit", "الوحدة");
        SortLabel.Text = Localized("Sort", "الترتيب");
        TenderStudyLabel.Text = Localized("Tender project / study", "مشروع / دراسة مناقصة");
        MaterialLabel.Text = Localized("Material", "الخامة");
        SizeLabel.Text = Localized("Size / DN", "المقاس / DN");
        BrandLabel.Text = Localized("Brand", "الماركة");
        DisciplineLabel.Text = Localized("Discipline", "التخصص");
        SupplierFilterLabel.Text = Localized("Supplier", "المورد");
        ProductFamilyLabel.Text = Localized("Product family", "عائلة المنتج");
        ItemRoleLabel.Text = Localized("Item role", "دور البند");
        YearLabel.Text = Localized("Year", "السنة");
        VatLabel.Text = Localized("VAT", "الضريبة");
        PnLabel.Text = "PN";
        SdrLabel.Text = "SDR";
        ClassLabel.Text = Localized("Class", "التصنيف");
        DateFromLabel.Text = Localized("Date from", "من تاريخ");
        DateToLabel.Text = Localized("Date to", "إلى تاريخ");
        DateFromPlaceholder.Text = Localized("Select date", "اختر تاريخًا");
        DateToPlaceholder.Text = Localized("Select date", "اختر تاريخًا");
        SearchButtonText.Text = Localized("Search", "بحث");
        RenameButtonText.Text = Localized("Rename", "تعديل");
        DeleteButtonText.Text = Localized("Delete", "حذف");
        ClearButtonText.Text = Localized("Clear", "مسح");
        DeleteSelectedCostText.Text = Localized("Delete selected", "حذف المحدد");
        PriceListMenuLabel.Text = Localized("Price List", "قائمة الأسعار");
        DeletePriceListText.Text = Localized("Delete Price List", "حذف قائمة الأسعار");
        UndoDeleteText.Text = Localized("Undo", "تراجع");
        DeletionStatusText.Text = Localized("Select one or more records. Deletion is reversible for 10 minutes.", "اختر سجلًا أو أكثر. يمكن التراجع عن الحذف خلال 10 دقائق.");
        SetComboContent(DisciplineFilter, 0, Localized("All disciplines", "كل التخصصات"));
        SetComboContent(DisciplineFilter, 1, Localized("Mechanical", "ميكانيكا"));
        SetComboContent(DisciplineFilter, 2, Localized("Electrical", "كهرباء"));
        SetComboContent(ItemRoleFilter, 0, Localized("All roles", "كل أدوار البنود"));
        SetComboContent(ItemRoleFilter, 1, Localized("Core items", "بنود أساسية"));
        SetComboContent(ItemRoleFilter, 2, Localized("Fittings", "وصلات"));
        SetComboContent(ItemRoleFilter, 3, Localized("Accessories", "ملحقات"));
        SetComboContent(ItemRoleFilter, 4, Localized("Equipment", "معدات"));
        SetComboContent(ItemRoleFilter, 5, Localized("Components", "مكونات"));
        SetComboContent(VatFilter, 0, Localized("All VAT states", "كل حالات الضريبة"));
        SetComboContent(VatFilter, 1, Localized("Included", "شاملة"));
        SetComboContent(VatFilter, 2, Localized("Excluded", "غير شاملة"));
        SetComboContent(VatFilter, 3, Localized("Not stated", "غير مذكورة"));
        SetComboContent(VatFilter, 4, Localized("Other rate", "نسبة أخرى"));
        DetailsTitle.Text = Localized("Evidence details", "تفاصيل سجل التكلفة");
        SelectedBadge.Text = Localized("SELECTED", "محدد");
        // Replaces only the placeholder; the description of a record already shown stays as it is.
        if (EvidenceGrid.SelectedItem is null) DetailDescription.Text = Localized("Select a record", "اختر سجلًا");
        OpenSourceButtonText.Text = Localized("Open original source", "فتح المصدر الأصلي");
        ApplyTargetLabel.Text = Localized("Apply to BOQ item (explicit)", "تطبيق صريح على بند BOQ");
        ApplyRateButtonText.Text = Localized("Apply selected rate", "تطبيق السعر المحدد");
        AuditNoteText.Text = Localized("Original currency and source are written to the audit trail. No conversion is performed.", "تُحفظ العملة والمصدر الأصليان في سجل المراجعة دون إجراء تحويل.");
        CorrectButtonText.Text = Localized("Correct", "تصحيح");
        VerifyButtonText.Text = Localized("Verify", "اعتماد");
        RejectButtonText.Text = Localized("Reject", "رفض");
        ArchiveButtonText.Text = Localized("Archive", "أرشفة");
        UpdateEmptyStateText();
        PreviousButtonText.Text = Localized("Previous", "السابق");
        NextButtonText.Text = Localized("Next", "التالي");
        // The chevrons swap in right-to-left layout, so Previous still points toward the start of
        // the reading direction.
        PreviousChevron.Kind = arabic ? Controls.EngineeringIconKind.ChevronRight : Controls.EngineeringIconKind.ChevronLeft;
        NextChevron.Kind = arabic ? Controls.EngineeringIconKind.ChevronLeft : Controls.EngineeringIconKind.ChevronRight;
        // The date pickers follow the UI language, using Egyptian Arabic or US English formatting.
        var language = System.Windows.Markup.XmlLanguage.GetLanguage(arabic ? "ar-EG" : "en-US");
        DateFromFilter.Language = language;
        DateToFilter.Language = language;
        string[] headers = arabic
            ? ["المورد", "الماركة", "السنة", "قائمة الأسعار", "عائلة المنتج", "دور البند", "مرتبط بـ", "الوصف", "الكود", "المقاس", "PN / SDR / التصنيف", "الوحدة", "السعر", "العملة", "الضريبة", "الصلاحية", "نوع المستند", "الحالة"]
            : ["Supplier", "Brand", "Year", "Price List", "Product Family", "Item Role", "Related To", "Description", "Code", "Size", "PN / SDR / Class", "Unit", "Price", "Currency", "VAT", "Validity", "Document Type", "Status"];
        // Headers are applied up to the shorter of the column count and the header list.
        for (var i = 0; i < EvidenceGrid.Columns.Count && i < headers.Length; i++) EvidenceGrid.Columns[i].Header = headers[i];
        LocalizeWorkspace();
        UpdatePageChrome();
    }

    /// <summary>
    /// Any language other than Arabic gets the English text.
    /// </summary>
    private string Localized(string english, string arabic) => _localization.Language != AppLanguage.Arabic ? english : arabic;

    /// <summary>
    /// Sets an entry's text by position. An index out of range, or an entry that isn't a
    /// ComboBoxItem, is ignored.
    /// </summary>
    private static void SetComboContent(WpfComboBox combo, int index, string text)
    {
        if (index >= 0 && index < combo.Items.Count && combo.Items[index] is WpfComboBoxItem item) item.Content = text;
    }

    /// <summary>
    /// Second localization pass for the workspace layout, always run after ApplyLocalization so
    /// that its labels take effect. It ends by rebuilding the filter summary.
    /// </summary>
    private void LocalizeWorkspace()
    {
        FormatHint.Text = _localization.TranslateVisible("Excel · PDF · Images · ZIP / RAR · Folder");
        MoreFiltersHint.Text = _localization.TranslateVisible("Size / DN · Brand · Product Family · Unit · PN · SDR · Class");
        SetComboContent(ImportVat, 0, _localization.TranslateVisible("Read from source"));
        SelectionCount.Text = Localized($"{EvidenceGrid.SelectedItems.Count:N0} selected", $"تم تحديد {EvidenceGrid.SelectedItems.Count:N0}");
        PageTitle.Text = Localized("Commercial Cost Library", "مكتبة التكلفة التجارية");
        PageSubtitle.Text = Localized("Import, search and compare verified cost evidence.", "استورد وابحث وقارن مصادر التكلفة المعتمدة.");
        RecordsLabel.Text = Localized("All Evidence", "كل المصادر"); ReviewLabel.Text = Localized("Review", "مراجعة");
        CostSourceFolder.FolderTitle = Localized("Cost sources", "مصادر التكلفة");
        CostSourceFolder.CountLabel = Localized("Excel · PDF · Images", "Excel · PDF · صور");
        CostSourceFolder.Arabic = _localization.Language == AppLanguage.Arabic;
        CostSourceFolder.Refresh();
        IntakeCaption.Text = Localized("COST SOURCE INTAKE", "استيراد مصادر التكلفة");
        IntakeTitle.Text = Localized("Drop a cost source here", "اسحب مصدر التكلفة هنا");
        IntakeHint.Text = Localized("Price List · Payment Order · Quotation · Previous Tender", "قائمة أسعار · مستند صرف · عرض سعر · مناقصة سابقة");
        SetupCaption.Text = Localized("IMPORT SETUP", "إعدادات الاستيراد"); SetupSource.Text = Localized("Source Type", "نوع المصدر");
        SetupCurrency.Text = Localized("Currency", "العملة"); SetupYear.Text = Localized("Evidence Year", "سنة المصدر");
        SetupProject.Text = Localized("Link to Project", "ربط بمشروع"); SetupVat.Text = Localized("VAT Handling", "معالجة الضريبة");
        UncertainReview.Content = Localized("Send uncertain records to Review", "إرسال السجلات غير المؤكدة للمراجعة");
        ImportFolderButton.Content = Localized("Choose folder", "اختيار مجلد"); FiltersButton.Content = Localized("Filters", "مرشحات");
        EvidenceCaption.Text = Localized("Cost Evidence", "مصادر التكلفة"); RenameEvidenceButton.Content = Localized("Rename", "تعديل الاسم");
        OpenSourceButtonText.Text = Localized("Open Source", "فتح المصدر"); ApplyRateButtonText.Text = Localized("Use Rate", "استخدام السعر");
        SetComboContent(ImportSourceSelector, 0, Localized("Auto Detect", "اكتشاف تلقائي"));
        // Skip(1) leaves the first entry (Auto Detect or All sources) alone. The remaining entries
        // take their label from the enum name in Tag; an entry whose Tag doesn't parse keeps its
        // current text.
        foreach (var item in ImportSourceSelector.Items.OfType<WpfComboBoxItem>().Skip(1))
            if (Enum.TryParse<CostSourceType>(item.Tag?.ToString(), out var sourceType)) item.Content = SourceLabelFor(sourceType);
        foreach (var item in SourceFilter.Items.OfType<WpfComboBoxItem>().Skip(1))
            if (Enum.TryParse<CostSourceType>(item.Tag?.ToString(), out var sourceType)) item.Content = SourceLabelFor(sourceType);

        // The two arrays run in parallel, with one header per grid column. The first column's
        // header is blank.
        string[] english = ["", "Supplier", "Brand", "Year", "Source", "Product Family", "Item Role", "Description", "Size / DN", "Unit", "Price", "Price List", "Related To", "Code", "PN / SDR / Class", "Currency", "VAT", "Validity", "Status"];
        string[] arabic = ["", "المورد", "الماركة", "السنة", "المصدر", "عائلة المنتج", "دور البند", "الوصف", "المقاس / DN", "الوحدة", "السعر", "قائمة الأسعار", "مرتبط بـ", "الكود", "PN / SDR / Class", "العملة", "الضريبة", "الصلاحية", "الحالة"];
        for (var i = 0; i < EvidenceGrid.Columns.Count; i++) EvidenceGrid.Columns[i].Header = Localized(english[i], arabic[i]);
        LibraryToolsButton.Content = Localized("Library tools", "أدوات المكتبة");
        IntakeToggleButton.Content = _intakeCollapsed ? Localized("Show import area", "إظهار الاستيراد") : Localized("Hide import area", "إخفاء الاستيراد");
        CancelImportButton.Content = Localized("Cancel processing", "إلغاء المعالجة");
        SourceReviewExpander.Header = Localized("Source trace · Review", "تتبع المصدر · المراجعة");
        SearchPlaceholder.Text = Localized("Search material, description, supplier or code", "ابحث بالخامة أو الوصف أو المورد أو الكود");
        foreach (var (block, en, ar) in new[] { (ManufacturerFilterLabel, "Manufacturer", "المصنع"), (ModelFilterLabel, "Model", "الموديل"), (CodeFilterLabel, "Product code", "كود المنتج"), (MinPriceFilterLabel, "Minimum price", "أقل سعر"), (MaxPriceFilterLabel, "Maximum price", "أعلى سعر"), (ConfidenceFilterLabel, "Minimum confidence %", "أقل ثقة %") }) block.Text = Localized(en, ar);
        // Columns bound to enum-like fields get a new binding whose display converter is built for
        // the current language, so a language switch replaces the old converter instead of reusing
        // it.
        foreach (var col in EvidenceGrid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>())
            if (col.Binding is System.Windows.Data.Binding binding && binding.Path.Path is "DocumentType" or nameof(CostEvidence.SourceType) or nameof(CostEvidence.ItemRole) or nameof(CostEvidence.ProductFamily) or nameof(CostEvidence.Status) or nameof(CostEvidence.VatStatus))
                col.Binding = new System.Windows.Data.Binding(binding.Path.Path) { Converter = new CommercialDisplay(_localization.Language) };
        UpdateFilterSummary();
    }

    /// <summary>
    /// One line showing the active currency, year and VAT filters, with an 'all' label in place of
    /// a blank currency or year.
    /// </summary>
    private void UpdateFilterSummary()
    {
        FilterSummary.Text = string.Join(" · ", new[] { string.IsNullOrWhiteSpace(CurrencyFilter.Text) ? Localized("All currencies", "كل العملات") : CurrencyFilter.Text.Trim(), string.IsNullOrWhiteSpace(YearFilter.Text) ? Localized("All years", "كل السنوات") : YearFilter.Text.Trim(), $"VAT: {(VatFilter.SelectedItem as WpfComboBoxItem)?.Content}" });
    }

    /// <summary>
    /// Reloads the summary counters, tender studies, price lists and undo state in that order, then
    /// searches. A call made while another refresh runs returns at once without searching. A reload
    /// failure is shown, but the search still runs, after the flag is cleared so selection handlers
    /// work again.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            await RefreshSummaryAsync();
            await RefreshTenderStudiesAsync();
            await RefreshPriceListsAsync();
            await RefreshUndoAsync();
        }
        catch (Exception exception) { Show(exception.Message, "Commercial Cost Library", MepDialogTone.Warning); }
        finally { _refreshing = false; }
        await SearchAsync();
    }

    /// <summary>
    /// The per-source counts replace the summary's figures. The record total becomes the sum of all
    /// source counts, while NeedsReview stays as the summary reported it. Tender studies add
    /// previous-tender and tender-study sources, so 3 + 2 shows 5.
    /// </summary>
    private async Task RefreshSummaryAsync()
    {
        var summary = await _database.GetSummaryAsync();
        // Captured before the with-expression overwrites CostRecords, for use by
        // UpdateEmptyStateText.
        _summaryCostRecords = summary.CostRecords;
        var counts = await Task.Run(() => _database.GetSourceCountsAsync());
        summary = summary with
        {
            Projects = counts.GetValueOrDefault(CostSourceType.Project),
            PriceLists = counts.GetValueOrDefault(CostSourceType.PriceList),
            PaymentOrders = counts.GetValueOrDefault(CostSourceType.PaymentOrder),
            TenderStudies = counts.GetValueOrDefault(CostSourceType.PreviousTender) + counts.GetValueOrDefault(CostSourceType.TenderStudy),
            CostRecords = counts.Values.Sum()
        };
        ProjectsCount.Text = summary.Projects.ToString("N0", CultureInfo.CurrentCulture);
        PriceListsCount.Text = summary.PriceLists.ToString("N0", CultureInfo.CurrentCulture);
        PaymentOrdersCount.Text = summary.PaymentOrders.ToString("N0", CultureInfo.CurrentCulture);
        RecordsCount.Text = summary.CostRecords.ToString("N0", CultureInfo.CurrentCulture);
        ReviewCount.Text = summary.NeedsReview.ToString("N0", CultureInfo.CurrentCulture);
        TenderStudiesCount.Text = summary.TenderStudies.ToString("N0", CultureInfo.CurrentCulture);
    }

    private async Task RefreshPriceListsAsync()
    {
        // Remembers the chosen list by id, so the selection survives the reload. If that list is
        // gone, nothing is selected and delete is disabled.
        var selectedId = (PriceListSelector.SelectedItem as CostPriceListSummary)?.Id;
        var priceLists = await _database.GetPriceListsAsync();
        PriceListSelector.ItemsSource = priceLists;
        PriceListSelector.SelectedItem = priceLists.FirstOrDefault(item => item.Id == selectedId);
        DeletePriceListButton.IsEnabled = PriceListSelector.SelectedItem is CostPriceListSummary;
    }

    private async Task RefreshUndoAsync()
    {
        // Takes the first of the ten latest batches that is neither undone nor expired. If none
        // qualifies, the id becomes empty and Undo is disabled.
        var latest = (await _database.GetRecentDeletionBatchesAsync(10)).FirstOrDefault(batch => !batch.Undone && batch.ExpiresAtUtc >= DateTimeOffset.UtcNow);
        _lastDeleteBatchId = latest?.Id ?? string.Empty;
        UndoDeleteButton.IsEnabled = _lastDeleteBatchId.Length > 0;
    }

    /// <summary>
    /// Reselects the previous study by id after the reload. If it is gone, _selectedTenderStudy
    /// becomes null and the combo keeps no selection.
    /// </summary>
    private async Task RefreshTenderStudiesAsync()
    {
        var selectedId = _selectedTenderStudy?.Id;
        var studies = await _database.GetTenderStudiesAsync();
        ProjectFilter.ItemsSource = studies;
        _selectedTenderStudy = studies.FirstOrDefault(item => item.Id == selectedId);
        if (_selectedTenderStudy is not null) ProjectFilter.SelectedItem = _selectedTenderStudy;
    }

    /// <summary>
    /// Builds the search from every filter control. Text filters are trimmed, and combo filters go
    /// through EnumTag, so 'All' entries become null. Empty strings fill the positions this view
    /// doesn't filter, and the three false flags are fixed. An unset sort falls back to the enum's
    /// default value, a year that isn't an integer gives no year filter, and the last argument is
    /// true only when the source filter is Previous Tender.
    /// </summary>
    private CostSearchQuery Query()
    {
        // The range covers whole days: the end date moves to one tick before the next midnight, so
        // records from anywhere on the chosen last day are included.
        var dateFrom = DateFromFilter.SelectedDate is { } from ? new DateTimeOffset(from) : (DateTimeOffset?)null;
        var dateTo = DateToFilter.SelectedDate is { } to ? new DateTimeOffset(to.Date.AddDays(1).AddTicks(-1)) : (DateTimeOffset?)null;
        // Entered as a percentage and divided by 100 in the query, so 90 becomes 0.90.
        var confidence = CostTechnicalNormalizer.ParseDecimal(ConfidenceFilter.Text);
        return new CostSearchQuery(
            SearchBox.Text.Trim(), EnumTag<CostSourceType>(SourceFilter), "", SupplierFilter.Text.Trim(), ProjectFilter.Text.Trim(), "",
            CurrencyFilter.Text.Trim(), UnitFilter.Text.Trim(), dateFrom, dateTo, EnumTag<CostSortOrder>(SortSelector).GetValueOrDefault(), _page, PageSize,
            MaterialFilter.Text.Trim(), SizeFilter.Text.Trim(), "", "", BrandFilter.Text.Trim(), ModelFilter.Text.Trim(),
            EnumTag<MepDiscipline>(DisciplineFilter), ProductFamilyFilter.Text.Trim(), EnumTag<CostItemRole>(ItemRoleFilter),
            int.TryParse(YearFilter.Text.Trim(), out var year) ? (int?)year : null, "", EnumTag<CostVatStatus>(VatFilter),
            PnFilter.Text.Trim(), SdrFilter.Text.Trim(), ClassFilter.Text.Trim(), false, false, false,
            _reviewOnly ? (CostDataStatus?)CostDataStatus.NeedsReview : null, ManufacturerFilter.Text.Trim(), CodeFilter.Text.Trim(),
            CostTechnicalNormalizer.ParseDecimal(MinPriceFilter.Text), CostTechnicalNormalizer.ParseDecimal(MaxPriceFilter.Text),
            confidence / 100m, EnumTag<CostSourceType>(SourceFilter) == CostSourceType.PreviousTender);
    }

    /// <summary>
    /// Runs the current query on a worker thread and shows one page. Starting a search cancels the
    /// previous one, and the revision check drops any result that arrives after a newer search
    /// began. If search 1 finishes after search 2 has started, 1 ≠ 2, so its records are discarded.
    /// Errors are shown only for the latest search, and cancellation stays silent.
    /// </summary>
    private async Task SearchAsync()
    {
        _searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        var revision = ++_searchRevision;
        try
        {
            var query = Query();
            UpdateFilterSummary();
            var page = await Task.Run(() => _database.SearchAsync(query, cancellation.Token));
            // Checked after the await, because a newer search or a cancel may have happened while
            // this one ran.
            if (revision != _searchRevision || cancellation.IsCancellationRequested) return;
            _total = page.TotalRecords;
            EvidenceGrid.ItemsSource = page.Records;
            // The empty state appears whenever the page has no rows. Its wording depends on
            // whether the library itself is empty.
            EmptyState.Visibility = page.Records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateEmptyStateText();
            UpdatePageChrome();
            UpdateEvidenceActions();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (revision == _searchRevision) Show(exception.Message, "Commercial Cost Library", MepDialogTone.Error); }
        finally { if (_searchCancellation == cancellation) _searchCancellation = null; }
    }

    /// <summary>
    /// Handles a switch of evidence tab. The Review tab shows NeedsReview records and resets the
    /// source filter to the entry with a blank Tag. Other tabs select the source entry whose Tag
    /// matches the tab's Tag. Setting _refreshing stops SourceFilter_SelectionChanged from
    /// searching in between, so the search here, from page one, is the only one started.
    /// </summary>
    private async void EvidenceTab_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _refreshing || sender is not System.Windows.Controls.RadioButton tab) return;
        _refreshing = true;
        _reviewOnly = tab.Tag?.ToString() == "Review";
        SourceFilter.SelectedItem = SourceFilter.Items.OfType<WpfComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == (_reviewOnly ? "" : tab.Tag?.ToString()));
        _refreshing = false;
        _page = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Shows or hides the intake area and updates the button text to match the new state.
    /// </summary>
    private void ToggleIntake_Click(object sender, RoutedEventArgs e)
    {
        _intakeCollapsed = !_intakeCollapsed;
        IntakeWorkspace.Visibility = _intakeCollapsed ? Visibility.Collapsed : Visibility.Visible;
        IntakeToggleButton.Content = _intakeCollapsed ? Localized("Show import area", "إظهار الاستيراد") : Localized("Hide import area", "إخفاء الاستيراد");
    }

    private void CancelImport_Click(object sender, RoutedEventArgs e) => _importCancellation?.Cancel();

    private void Filters_Click(object sender, RoutedEventArgs e) => AdvancedFilters.Visibility = AdvancedFilters.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Narrows the details column and page title at small widths. Below 1100 the column is 245
    /// wide, otherwise 285; below 1050 the title is 23, otherwise 28. At 1080, for example, the
    /// column is 245 and the title is 28. The null check covers events raised before the named
    /// column is set.
    /// </summary>
    private void Workspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DetailsColumn is null) return;
        DetailsColumn.Width = new GridLength(ActualWidth < 1100 ? 245 : 285);
        PageTitle.FontSize = ActualWidth < 1050 ? 23 : 28;
    }

    /// <summary>
    /// Builds a checkable menu that shows or hides grid columns. The first column is left out, so
    /// it can't be hidden. StaysOpenOnClick lets the user toggle several columns in one visit.
    /// </summary>
    private void Columns_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ActionContextMenu();
        foreach (var column in EvidenceGrid.Columns.Skip(1))
        {
            var item = new MenuItem { Header = column.Header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true };
            item.Click += (_, _) => column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            menu.Items.Add(item);
        }
        menu.PlacementTarget = ColumnsButton; menu.IsOpen = true;
    }

    /// <summary>
    /// Offers the copy effect only for file drops, and only when no import or re-index is running.
    /// </summary>
    private void Intake_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = _importCancellation is null && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Marks the drop as handled and imports the dropped paths, unless an import is already
    /// running.
    /// </summary>
    private async void Intake_Drop(object sender, System.Windows.DragEventArgs e) { e.Handled = true; if (_importCancellation is null && e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths) await ImportPathsAsync(paths); }

    /// <summary>
    /// Lets the engineer pick several source files. The filter lists the spreadsheet, document,
    /// image and archive extensions that the intake accepts.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localized("Select cost sources", "اختيار مصادر التكلفة"),
            Multiselect = true,
            Filter = "Cost sources|*.xlsx;*.xlsm;*.xls;*.csv;*.tsv;*.pdf;*.docx;*.txt;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.webp;*.zip;*.rar|All files|*.*"
        };
        if (picker.ShowDialog() == true) await ImportPathsAsync(picker.FileNames);
    }

    /// <summary>
    /// Folder picker with multi-select; every chosen folder goes to the same import run.
    /// </summary>
    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFolderDialog { Title = Localized("Select cost source folder", "اختيار مجلد مصادر التكلفة"), Multiselect = true };
        if (picker.ShowDialog() == true) await ImportPathsAsync(picker.FolderNames);
    }

    /// <summary>
    /// Imports files or folders, one run at a time. For any source type except Previous Tender,
    /// when the preview service is the concrete CostImportPreviewService, all paths go through a
    /// loading window and then a single results window that imports on request. Otherwise each
    /// expanded file is previewed in turn and reviewed in CostImportDialog before it is imported.
    /// Intake paths are registered so FindChangedSourcesAsync can rescan them later. Cancelling
    /// keeps any import already confirmed.
    /// </summary>
    private async Task ImportPathsAsync(IReadOnlyList<string> paths)
    {
        if (_importCancellation is not null) return;
        using var cancellation = new CancellationTokenSource(); _importCancellation = cancellation;
        // Settings are read once at the start, so changes made while dialogs are open don't affect
        // this run. A null source type means Auto Detect. SkipUncertain is the inverse of the
        // review checkbox.
        var sourceType = EnumTag<CostSourceType>(ImportSourceSelector); var currency = ImportCurrency.Text.Trim(); var year = ImportYear.Text.Trim(); var project = ImportProject.Text.Trim(); var vat = EnumTag<CostVatStatus>(ImportVat); var skipUncertain = UncertainReview.IsChecked != true;
        try
        {
            SetBusy(true, Localized("Opening sources… Escape to cancel", "فتح المصادر… Escape للإلغاء"));
            if (sourceType != CostSourceType.PreviousTender && _previewService is CostImportPreviewService directMultiFilePreviewer)
            {
                // The loading window shows its own progress, so the overlay is removed first.
                SetBusy(false);
                var loadedFolder = Path.Combine(RenriRio.Infrastructure.AppStorageOptions.CreateDefault().RootFolder, "CommercialIntake");
                var loading = new CostSourceLoadingWindow(paths, directMultiFilePreviewer, _localization.Language, loadedFolder, cancellation.Token) { Owner = Window.GetWindow(this) };
                if (loading.ShowDialog() == true)
                {
                    var preloadedReports = loading.Reports;
                    if (preloadedReports is not null)
                    {
                        // An explicitly selected source type overrides the detected one.
                        if (sourceType is not null)
                            preloadedReports = preloadedReports.Select(r => r with { Preview = r.Preview is null ? null : r.Preview with { SourceType = sourceType.Value } }).ToArray();
                        // The results window calls back into the database. The first callback
                        // imports a confirmed request off the UI thread; the second deletes the
                        // given evidence ids to undo that import. Both refresh the library
                        // afterwards.
                        var window = await CostReadingResultsWindow.CreateAsync(preloadedReports, _localization.Language, async request =>
                        {
                            var result = await Task.Run(() => _database.ImportAsync(request, cancellation.Token));
                            await RefreshAllAsync();
                            return result;
                        }, async ids =>
                        {
                            await _database.DeleteEvidenceAsync(ids, "Engineer undid this confirmed import");
                            await RefreshAllAsync();
                        });
                        window.Owner = Window.GetWindow(this);
                        window.SetProjectDefault(project);
                        window.ShowDialog();
                    }
                }
                // The roots are registered even when the loading window returns without success.
                await _database.RegisterIntakeRootsAsync(paths, cancellation.Token);
                await RefreshAllAsync();
                return;
            }
            // Expands folders and archives into individual files on a worker thread, before the
            // roots are registered.
            var files = await Task.Run(() => CommercialSourceIntake.ExpandAsync(paths, cancellation.Token));
            await _database.RegisterIntakeRootsAsync(paths, cancellation.Token);
            foreach (var file in files)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                SetBusy(true, Localized("Reading " + Path.GetFileName(file) + "…", "قراءة " + Path.GetFileName(file) + "…"));
                // Previous-tender files use the tender analyzer's preview. Other files use the
                // preview service, with the Other type when no source type was chosen.
                var preview = sourceType == CostSourceType.PreviousTender
                    ? (await Task.Run(() => _tenderAnalyzer.AnalyzeAsync(file, cancellation.Token))).Preview
                    : await Task.Run(() => _previewService.BuildPreviewAsync(file, sourceType ?? CostSourceType.Other, cancellation.Token));
                // The overlay is removed while the review dialog is open, and shown again only if
                // the engineer confirms.
                SetBusy(false);
                var dialog = new CostImportDialog(preview, _localization.Language) { Owner = Window.GetWindow(this) };
                dialog.SetIntakeDefaults(project, currency, year, vat);
                if (dialog.ShowDialog() == true && dialog.Request is not null)
                {
                    SetBusy(true, Localized("Validating and saving reviewed evidence…", "التحقق وحفظ المصادر بعد المراجعة…"));
                    // Copies the request metadata and adds SkipUncertain, leaving the dialog's own
                    // dictionary unchanged.
                    var request = dialog.Request with { Metadata = new Dictionary<string, string>(dialog.Request.Metadata) { ["SkipUncertain"] = skipUncertain ? "true" : "false" } };
                    var result = await Task.Run(() => _database.ImportAsync(request, cancellation.Token));
                    DeletionStatusText.Text = Localized($"{result.Imported:N0} imported · {result.NeedsReview:N0} require review · {result.Duplicates:N0} duplicates skipped", $"تم استيراد {result.Imported:N0} · للمراجعة {result.NeedsReview:N0} · تكرارات {result.Duplicates:N0}");
                }
            }
            await RefreshAllAsync();
        }
        catch (OperationCanceledException) { DeletionStatusText.Text = Localized("Import cancelled. Completed reviewed imports are retained.", "أُلغي الاستيراد. تم الاحتفاظ بالدفعات المعتمدة المكتملة."); }
        catch (Exception exception) { Show(exception.Message, Localized("Source needs attention", "المصدر يحتاج مراجعة"), MepDialogTone.Warning); }
        finally { _importCancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Imports one previous-tender workbook. The workbook is analyzed, the engineer reviews it with
    /// the suggested project name, study date and provenance metadata, it is imported, and the
    /// filters switch to tender studies for that project. This path uses CancellationToken.None and
    /// doesn't set _importCancellation, so Escape can't stop it. Errors are shown as a warning, and
    /// the overlay is always cleared.
    /// </summary>
    private async void ImportTender_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Title = _localization.TranslateVisible("Select previous tender breakdown workbook"), Filter = "Tender workbooks|*.xlsx;*.xlsm;*.xls" };
        if (picker.ShowDialog() != true) return;
        SetBusy(true, "Reading final BOQ unit rates from structured Excel — OCR is disabled...");
        try
        {
            var analysis = await Task.Run(() => _tenderAnalyzer.AnalyzeAsync(picker.FileName, CancellationToken.None));
            SetBusy(false);
            var dialog = new CostImportDialog(analysis.Preview, _localization.Language) { Owner = Window.GetWindow(this) };
            dialog.SetDefaults(analysis.SuggestedProjectName, analysis.StudyDate, new Dictionary<string, string> { ["StudyDateSource"] = analysis.StudyDateSource, ["WorkbookHash"] = analysis.WorkbookHash, ["Disciplines"] = "Detected from BOQ sheets" });
            if (dialog.ShowDialog() != true || dialog.Request is null) return;
            SetBusy(true, "Creating project-specific tender history and indexing final unit rates...");
            var result = await Task.Run(() => _database.ImportAsync(dialog.Request, CancellationToken.None));
            Show($"Final rates imported: {result.Imported:N0}\nDuplicates skipped: {result.Duplicates:N0}\nNeeds review: {result.NeedsReview:N0}\nOCR calls: 0" + (result.Warnings.Count > 0 ? "\n\n" + string.Join("\n", result.Warnings.Take(8)) : string.Empty), "Previous Tender Breakdown imported", MepDialogTone.Success);
            // Index 4 is the entry that ApplyLocalization labels Tender Studies.
            SourceFilter.SelectedIndex = 4;
            ProjectFilter.Text = dialog.Request.Project;
            _page = 1;
            await RefreshAllAsync();
        }
        catch (Exception exception) { Show(exception.Message, "Tender import stopped safely", MepDialogTone.Warning); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Fills the details panel for the selected record. The badge reads Verified, Review, or
    /// Imported for any other status. Source metadata is fetched off the UI thread. Because the
    /// selection can change while it loads, the result is used only if the same record is still
    /// selected.
    /// </summary>
    private async void EvidenceGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateEvidenceActions();
        SelectionCount.Text = Localized($"{EvidenceGrid.SelectedItems.Count} selected", $"{EvidenceGrid.SelectedItems.Count} محدد");
        if (EvidenceGrid.SelectedItem is not CostEvidence item)
        {
            DetailDescription.Text = Localized("Select a record", "اختر سجلًا");
            DetailTechnical.Text = string.Empty;
            DetailCommercial.Text = string.Empty;
            DetailRate.Text = string.Empty;
            DetailSource.Text = string.Empty;
            return;
        }
        DetailDescription.Text = item.OriginalDescription;
        SelectedBadge.Text = item.Status == CostDataStatus.Verified ? Localized("Verified", "معتمد") : item.Status == CostDataStatus.NeedsReview ? Localized("Review", "للمراجعة") : Localized("Imported", "مستورد");
        DetailTechnical.Text = $"{Localized("Size", "المقاس")}: {Fallback(item.Size)}   ·   {Localized("Unit", "الوحدة")}: {Fallback(item.Unit)}";
        DetailRate.Text = $"{item.Rate:N2} {item.Currency} / {item.Unit}";
        DetailCommercial.Text = string.Join("\n", new[]
        {
            Localized("Year", "السنة") + ": " + (item.Year?.ToString(CultureInfo.InvariantCulture) ?? "—"),
            Localized("Source", "المصدر") + ": " + SourceLabelFor(item.SourceType),
            Localized("Family", "العائلة") + ": " + CommercialDisplay.Label(item.ProductFamily, _localization.Language),
            Localized("Role", "الدور") + ": " + CommercialDisplay.Label(item.ItemRole.ToString(), _localization.Language),
            "VAT: " + CommercialDisplay.Label(item.VatStatus.ToString(), _localization.Language) + (item.VatPercentage.HasValue ? $" ({item.VatPercentage:0.##}%)" : "")
        });
        // Age in months uses 30.44 days per month, so 365 days gives 11.99, shown as 11. A price
        // date in the future shows 0 because of Math.Max.
        TimeSpan? age = item.PriceDate.HasValue ? DateTimeOffset.Now - item.PriceDate.Value : null;
        var ageText = age is null
            ? Localized("Date unavailable — review required", "التاريخ غير متاح — يلزم مراجعة")
            : Localized($"Age: {Math.Max(0, (int)(age.Value.TotalDays / 30.44)):N0} months", $"العمر: {Math.Max(0, (int)(age.Value.TotalDays / 30.44)):N0} شهر");
        CostEvidenceSourceMetadata? source;
        try { source = await Task.Run(() => _database.GetEvidenceSourceMetadataAsync(item.EvidenceId)); }
        catch (Exception exception) { DetailSource.Text = exception.Message; return; }
        // Drops the result if the user moved to another row during the lookup, so a slow earlier
        // lookup can't overwrite newer details.
        if (EvidenceGrid.SelectedItem is not CostEvidence current || current.EvidenceId != item.EvidenceId) return;
        // Builds trace lines only for the metadata fields that are present, and joins them with no
        // blank lines.
        var trace = source is null ? string.Empty : string.Join("\n", new[]
        {
            source.SourcePage.HasValue ? $"{Localized("PDF page", "صفحة PDF")}: {source.SourcePage}" : string.Empty,
            source.SourceSheet.Length > 0 ? Localized("Sheet", "الشيت") + ": " + source.SourceSheet : string.Empty,
            source.DescriptionCell.Length > 0 ? Localized("Description cell", "خلية الوصف") + ": " + source.DescriptionCell : string.Empty,
            source.UnitCell.Length > 0 ? Localized("Unit cell", "خلية الوحدة") + ": " + source.UnitCell : string.Empty,
            source.RateCell.Length > 0 ? Localized("Final rate cell", "خلية السعر النهائي") + ": " + source.RateCell : string.Empty,
            source.OriginalFormula.Length > 0 ? Localized("Original formula", "المعادلة الأصلية") + ": " + source.OriginalFormula : string.Empty,
            source.ExtractionProvider.Length > 0 ? $"{Localized("Provider", "المعالج")}: {source.ExtractionProvider} • {Localized("confidence", "الثقة")} {source.ExtractionConfidence:P0} • {source.ExtractionStatus}" : string.Empty,
            source.StudyDateSource.Length > 0 ? Localized("Study date source", "مصدر تاريخ الدراسة") + ": " + source.StudyDateSource : string.Empty,
            source.OriginalRateText.Length > 0 ? Localized("Original rate text", "نص السعر الأصلي") + ": " + source.OriginalRateText : string.Empty
        }.Where(value => value.Length > 0));
        DetailSource.Text = $"{item.SourceType}\n{item.Project} {item.Supplier}\n{item.PriceDate:d} • {ageText}\n{item.Status} • {Localized("search", "البحث")} {item.SearchConfidence} ({item.MatchScore:P0})\n{item.ResultGroup}\n{item.SourceLocation}"
            + (trace.Length > 0 ? "\n\n" + Localized("Source trace", "تتبع المصدر") + "\n" + trace : string.Empty);
    }

    /// <summary>
    /// Applies a verified record's rate to a project item through the picker. The record's currency
    /// must equal the project's pricing currency, ignoring case, and nothing is converted. On
    /// success the workspace is saved, both discipline views are refreshed, and the search text and
    /// chosen evidence are recorded as search feedback under the current user name.
    /// </summary>
    private async void ApplyRate_Click(object sender, RoutedEventArgs e)
    {
        // The same Verified rule that enables ApplyRateButton in UpdateEvidenceActions.
        if (EvidenceGrid.SelectedItem is not CostEvidence evidence || evidence.Status != CostDataStatus.Verified) return;
        if (!evidence.Currency.Equals(_viewModel.State.PricingCurrency, StringComparison.OrdinalIgnoreCase))
        {
            Show(Localized("Source and project currencies differ. No automatic conversion is performed.", "عملة المصدر تختلف عن المشروع. لا يتم تحويل العملة تلقائيًا."), "Use Rate", MepDialogTone.Warning);
            return;
        }
        var choice = await ChooseRateTargetAsync(evidence);
        if (choice is null) return;
        try
        {
            _viewModel.ApplyLibraryRate(choice.Item, evidence, choice.Rate, choice.FinalRate);
            await _viewModel.SaveStateAsync();
            _viewModel.MechanicalView.Refresh();
            _viewModel.ElectricalView.Refresh();
            await _database.RecordSearchFeedbackAsync(new CostSearchFeedback(SearchBox.Text.Trim(), evidence.EvidenceId, string.Empty, DateTimeOffset.UtcNow, Environment.UserName));
            Show(Localized("Rate applied with its source. Breakdown Undo restores the previous rate and source.", "تم تطبيق السعر ومصدره. التراجع في Breakdown يعيد السعر والمصدر السابقين."), Localized("Rate applied", "تم تطبيق السعر"), MepDialogTone.Success);
        }
        catch (Exception exception) { Show(exception.Message, Localized("Rate application", "تطبيق السعر"), MepDialogTone.Warning); }
    }

    /// <summary>
    /// Rescans sources and fills in missing search entries. Changed files found by
    /// FindChangedSourcesAsync go through the normal import flow first, and then the database
    /// reindexes.
    /// </summary>
    private async void Reindex_Click(object sender, RoutedEventArgs e)
    {
        if (_importCancellation is not null) return;
        using var cancellation = new CancellationTokenSource();
        _importCancellation = cancellation;
        SetBusy(true, Localized("Checking changed sources… Escape to cancel", "فحص المصادر المتغيرة… Escape للإلغاء"));
        try
        {
            var changed = await Task.Run(() => FindChangedSourcesAsync(cancellation.Token));
            cancellation.Token.ThrowIfCancellationRequested();
            // ImportPathsAsync returns at once while _importCancellation is set, so the lock is
            // released for it and taken back afterwards. The inner import has its own token, and
            // its finally clears both the lock and the busy overlay, which is why both are set
            // again below.
            _importCancellation = null;
            if (changed.Count > 0) await ImportPathsAsync(changed);
            _importCancellation = cancellation;
            SetBusy(true, Localized("Updating missing search entries…", "تحديث فهرس البحث…"));
            var result = await Task.Run(() => _database.ReindexAsync(cancellation.Token));
            DeletionStatusText.Text = Localized($"{result.IndexedRecords:N0} indexed · {result.RebuiltRecords:N0} rebuilt · {changed.Count:N0} changed/new sources found", $"{result.IndexedRecords:N0} سجل مفهرس · {result.RebuiltRecords:N0} محدث · {changed.Count:N0} مصدر جديد أو متغير");
            _page = 1;
            await RefreshAllAsync();
        }
        catch (OperationCanceledException) { DeletionStatusText.Text = Localized("Re-index cancelled. Existing evidence is retained.", "أُلغيت الفهرسة. المصادر الحالية محفوظة."); }
        catch (Exception exception) { Show(exception.Message, Localized("Re-index stopped safely", "توقفت الفهرسة بأمان"), MepDialogTone.Warning); }
        finally { _importCancellation = null; SetBusy(false); }
    }

    /// <summary>
    /// Opens the record's source file through the shell. A missing file gives a warning instead.
    /// </summary>
    private void OpenSource_Click(object sender, RoutedEventArgs e)
    {
        if (EvidenceGrid.SelectedItem is not CostEvidence evidence) return;
        if (!File.Exists(evidence.SourceFile))
        {
            Show("The original source path is unavailable on this computer.", "Open source", MepDialogTone.Warning);
            return;
        }
        try { Process.Start(new ProcessStartInfo(evidence.SourceFile) { UseShellExecute = true }); }
        catch (Exception exception) { Show(exception.Message, Localized("Open source", "فتح المصدر"), MepDialogTone.Warning); }
    }

    /// <summary>
    /// Sets the given status on the focused record and refreshes. Verify, Reject and Archive all go
    /// through here.
    /// </summary>
    private async Task SetStatusAsync(CostDataStatus status)
    {
        if (EvidenceGrid.SelectedItem is not CostEvidence evidence) return;
        try
        {
            await _database.SetStatusAsync(evidence.EvidenceId, status);
            await RefreshAllAsync();
        }
        catch (Exception exception) { Show(exception.Message, Localized("Review required", "مراجعة مطلوبة"), MepDialogTone.Warning); }
    }

    private async void Verify_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(CostDataStatus.Verified);

    private async void Reject_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(CostDataStatus.Rejected);

    private async void Archive_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(CostDataStatus.Archived);

    /// <summary>
    /// Opens the correction dialog with the record and its source metadata. Nothing is saved unless
    /// the dialog returns true with a correction.
    /// </summary>
    private async void Correct_Click(object sender, RoutedEventArgs e)
    {
        if (EvidenceGrid.SelectedItem is not CostEvidence evidence) return;
        var metadata = await Task.Run(() => _database.GetEvidenceSourceMetadataAsync(evidence.EvidenceId));
        var dialog = new CostCorrectionDialog(evidence, _localization.Language, metadata) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Correction is null) return;
        try
        {
            await _database.CorrectEvidenceAsync(dialog.Correction);
            await RefreshAllAsync();
        }
        catch (Exception exception) { Show(exception.Message, Localized("Correction was not saved", "لم يُحفظ التصحيح"), MepDialogTone.Warning); }
    }

    /// <summary>
    /// A new search always starts from page one.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Enter in the search box runs a new search from page one; other keys are ignored.
    /// </summary>
    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        _page = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Steps back one page; on page 1 it does nothing.
    /// </summary>
    private async void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1) return;
        _page--;
        await SearchAsync();
    }

    /// <summary>
    /// Stops at the last page. With 250 records on page 3, 3 × 100 = 300 ≥ 250, so no further page
    /// is requested.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page * PageSize >= _total) return;
        _page++;
        await SearchAsync();
    }

    private void BoqTargetSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateEvidenceActions();

    /// <summary>
    /// Resets every filter and the review tab state while _refreshing is set, so the SelectedIndex
    /// changes don't each start a search. One search runs at the end, from page one.
    /// </summary>
    private async void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _refreshing = true;
        _reviewOnly = false;
        ManufacturerFilter.Clear(); ModelFilter.Clear(); CodeFilter.Clear(); MinPriceFilter.Clear(); MaxPriceFilter.Clear(); ConfidenceFilter.Clear();
        SearchBox.Clear(); CurrencyFilter.Clear(); UnitFilter.Clear(); MaterialFilter.Clear(); SizeFilter.Clear(); BrandFilter.Clear();
        SupplierFilter.Clear(); ProductFamilyFilter.Clear(); YearFilter.Clear(); PnFilter.Clear(); SdrFilter.Clear(); ClassFilter.Clear();
        DisciplineFilter.SelectedIndex = 0;
        ItemRoleFilter.SelectedIndex = 0;
        VatFilter.SelectedIndex = 0;
        ProjectFilter.SelectedItem = null;
        ProjectFilter.Text = string.Empty;
        _selectedTenderStudy = null;
        DateFromFilter.SelectedDate = null;
        DateToFilter.SelectedDate = null;
        SourceFilter.SelectedIndex = 0;
        SortSelector.SelectedIndex = 0;
        _page = 1;
        _refreshing = false;
        await SearchAsync();
    }

    private async void SourceFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _refreshing) return;
        _page = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Records a chosen study even while refreshes block the search, keeping _selectedTenderStudy
    /// in step with the combo.
    /// </summary>
    private async void ProjectFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ProjectFilter.SelectedItem is TenderStudySummary study) _selectedTenderStudy = study;
        if (!IsLoaded || _refreshing) return;
        _page = 1;
        await SearchAsync();
    }

    private void PriceListSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => DeletePriceListButton.IsEnabled = PriceListSelector.SelectedItem is CostPriceListSummary;

    /// <summary>
    /// Renames the selected study using the text typed into the editable tender project box. An
    /// empty name, or one equal to the current name, shows a hint instead.
    /// </summary>
    private async void RenameTender_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTenderStudy is null) { Show("Select a tender study first.", "Tender studies", MepDialogTone.Information); return; }
        var name = ProjectFilter.Text.Trim();
        if (name.Length == 0 || name == _selectedTenderStudy.ProjectName)
        {
            Show("Edit the project name in the Tender project box, then press rename.", "Rename tender study", MepDialogTone.Information);
            return;
        }
        try
        {
            await _database.RenameTenderStudyAsync(_selectedTenderStudy.Id, name);
            await RefreshAllAsync();
        }
        catch (Exception exception) { Show(exception.Message, "Rename tender study", MepDialogTone.Warning); }
    }

    /// <summary>
    /// After a destructive confirmation, removes the study and its indexed rates from the local
    /// database. The workbook file isn't touched.
    /// </summary>
    private async void DeleteTender_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTenderStudy is null) { Show("Select a tender study first.", "Tender studies", MepDialogTone.Information); return; }
        if (!Confirm($"Remove '{_selectedTenderStudy.ProjectName}' and its {_selectedTenderStudy.ItemCount:N0} indexed rates from the local database?\n\nThe original Excel workbook will not be deleted.", "Remove tender study", true)) return;
        await _database.DeleteTenderStudyAsync(_selectedTenderStudy.Id);
        _selectedTenderStudy = null;
        ProjectFilter.Text = string.Empty;
        await RefreshAllAsync();
    }

    /// <summary>
    /// Deletes all selected rows as one batch, whose id Undo can restore. Clearing the rename
    /// memory makes the next Undo target this deletion.
    /// </summary>
    private async void DeleteSelectedCost_Click(object sender, RoutedEventArgs e)
    {
        var selected = EvidenceGrid.SelectedItems.OfType<CostEvidence>().ToArray();
        if (selected.Length == 0) return;
        if (!Confirm(Localized($"Delete {selected.Length:N0} selected cost record(s)?\n\nThey will disappear from search. Original source files remain untouched. Undo is available for 10 minutes.", $"حذف {selected.Length:N0} سجل تكلفة محدد؟\n\nستختفي من البحث دون المساس بملفات المصدر، ويمكن التراجع خلال 10 دقائق."), Localized("Delete selected cost records", "حذف سجلات التكلفة المحددة"), true)) return;
        var result = await _database.DeleteEvidenceAsync(selected.Select(item => item.EvidenceId).ToArray(), "Engineer deleted selected records from Cost Database");
        _lastDeleteBatchId = result.BatchId;
        _renamedEvidenceId = null;
        _previousEvidenceName = null;
        DeletionStatusText.Text = Localized($"Deleted {result.Deleted:N0} record(s). Undo available until {result.UndoUntilUtc.ToLocalTime():t}.", $"تم حذف {result.Deleted:N0} سجل. التراجع متاح حتى {result.UndoUntilUtc.ToLocalTime():t}.");
        await RefreshAllAsync();
    }

    /// <summary>
    /// Deletes the chosen price list as one undoable batch after confirmation. The label joins the
    /// non-blank supplier, brand, year and name, for example 'Supplier / Brand / Name' when the
    /// year is missing.
    /// </summary>
    private async void DeletePriceList_Click(object sender, RoutedEventArgs e)
    {
        if (PriceListSelector.SelectedItem is not CostPriceListSummary priceList)
        {
            Show(Localized("Select a Price List first.", "اختر قائمة أسعار أولًا."), Localized("Delete Price List", "حذف قائمة الأسعار"), MepDialogTone.Warning);
            return;
        }
        var label = string.Join(" / ", new[] { priceList.Supplier, priceList.Brand, priceList.Year?.ToString(CultureInfo.InvariantCulture), priceList.Name }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (!Confirm(Localized($"Delete the Price List '{label}' and its {priceList.ActiveRecords:N0} active record(s)?\n\nThe source document will not be deleted. Undo is available for 10 minutes.", $"حذف قائمة الأسعار '{label}' وبداخلها {priceList.ActiveRecords:N0} سجل نشط؟\n\nلن يُحذف مستند المصدر، ويمكن التراجع خلال 10 دقائق."), Localized("Delete Price List", "حذف قائمة الأسعار"), true)) return;
        var result = await _database.DeletePriceListAsync(priceList.Id, "Engineer deleted Price List from Cost Database");
        _lastDeleteBatchId = result.BatchId;
        DeletionStatusText.Text = Localized($"Deleted Price List ({result.Deleted:N0} records). Undo is available for 10 minutes.", $"تم حذف قائمة الأسعار ({result.Deleted:N0} سجل). التراجع متاح لمدة 10 دقائق.");
        await RefreshAllAsync();
    }

    /// <summary>
    /// Undoes the last rename if one is remembered; otherwise it restores the last deletion batch.
    /// A false result means the batch has expired or was already restored. In both deletion cases
    /// the batch id is cleared.
    /// </summary>
    private async void UndoDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_renamedEvidenceId is not null && _previousEvidenceName is not null)
        {
            await _database.RenameEvidenceAsync(_renamedEvidenceId, _previousEvidenceName);
            _renamedEvidenceId = null;
            _previousEvidenceName = null;
            await RefreshAllAsync();
            return;
        }
        if (_lastDeleteBatchId.Length == 0) return;
        var restored = await _database.UndoDeleteAsync(_lastDeleteBatchId);
        DeletionStatusText.Text = restored
            ? Localized("Deletion undone. Records restored.", "تم التراجع عن الحذف واستعادة السجلات.")
            : Localized("Undo window expired or this deletion was already restored.", "انتهت مهلة التراجع أو تمت استعادة هذا الحذف بالفعل.");
        _lastDeleteBatchId = string.Empty;
        await RefreshAllAsync();
    }

    /// <summary>
    /// Edits a record's description in a small modal window, where Save closes it only if the text
    /// isn't blank. After saving, the old name is kept for Undo and the button is enabled by hand.
    /// Only a search runs here, and RefreshUndoAsync would otherwise set the button from deletion
    /// batches alone.
    /// </summary>
    private async void RenameEvidence_Click(object sender, RoutedEventArgs e)
    {
        if (EvidenceGrid.SelectedItem is not CostEvidence evidence) return;
        var input = new WpfTextBox { Text = evidence.OriginalDescription, TextWrapping = System.Windows.TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 80, Margin = new Thickness(18) };
        var save = new WpfButton { Content = Localized("Save name", "حفظ الاسم"), Margin = new Thickness(18, 0, 18, 18), Height = 36 };
        var panel = new WpfStackPanel();
        panel.Children.Add(input); panel.Children.Add(save);
        var window = new System.Windows.Window { Title = Localized("Rename evidence", "تعديل اسم المصدر"), Owner = Window.GetWindow(this), Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel, ShowInTaskbar = false };
        save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) window.DialogResult = true; };
        if (window.ShowDialog() != true) return;
        try
        {
            await _database.RenameEvidenceAsync(evidence.EvidenceId, input.Text.Trim());
            _renamedEvidenceId = evidence.EvidenceId; _previousEvidenceName = evidence.OriginalDescription;
            await SearchAsync(); UndoDeleteButton.IsEnabled = true;
        }
        catch (Exception exception) { Show(exception.Message, Localized("Rename", "تعديل الاسم"), MepDialogTone.Warning); }
    }

    /// <summary>
    /// Shows or hides the overlay and enables or disables the import, folder, re-index and tender
    /// buttons to match. The message changes only when text is given, so SetBusy(false) keeps the
    /// last one.
    /// </summary>
    private void SetBusy(bool busy, string text = "")
    {
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (text.Length > 0) BusyText.Text = text;
        ImportButton.IsEnabled = !busy;
        ImportFolderButton.IsEnabled = !busy;
        ReindexButton.IsEnabled = !busy;
        TenderImportButton.IsEnabled = !busy;
        BusyOverlay.IsHitTestVisible = busy;
    }

    /// <summary>
    /// Enables the actions for the current selection. The record actions need a focused record, Use
    /// Rate also needs Verified status, and bulk delete needs at least one selected row.
    /// </summary>
    private void UpdateEvidenceActions()
    {
        var hasEvidence = EvidenceGrid.SelectedItem is CostEvidence;
        OpenSourceButton.IsEnabled = hasEvidence;
        CorrectButton.IsEnabled = hasEvidence;
        VerifyButton.IsEnabled = hasEvidence;
        RejectButton.IsEnabled = hasEvidence;
        ArchiveButton.IsEnabled = hasEvidence;
        ApplyRateButton.IsEnabled = EvidenceGrid.SelectedItem is CostEvidence { Status: CostDataStatus.Verified };
        DeleteSelectedCostButton.IsEnabled = EvidenceGrid.SelectedItems.Count > 0;
        DeletePriceListButton.IsEnabled = PriceListSelector.SelectedItem is CostPriceListSummary;
    }

    /// <summary>
    /// The page count is the total divided by PageSize, rounded up and never below 1, so 250
    /// records give 3 pages and 0 give 1. _page is clamped to that count when a search returns
    /// fewer records.
    /// </summary>
    private void UpdatePageChrome()
    {
        var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
        if (_page > pages) _page = pages;
        PageNumber.Text = $"{_page} / {pages}";
        PageInfo.Text = Localized($"{_total:N0} cost evidence records • page size {PageSize}", $"{_total:N0} سجل تكلفة • حجم الصفحة {PageSize}");
        PreviousButton.IsEnabled = _page > 1;
        NextButton.IsEnabled = _page < pages;
    }

    /// <summary>
    /// Message and title both go through TranslateMessage before display.
    /// </summary>
    private void Show(string message, string title, MepDialogTone tone = MepDialogTone.Information)
        => ModernDialogWindow.ShowMessage(Window.GetWindow(this), _localization.TranslateMessage(message), _localization.TranslateMessage(title), tone, _localization.Language);

    /// <summary>
    /// Returns the user's answer. The destructive flag marks the prompt as a destructive action.
    /// </summary>
    private bool Confirm(string message, string title, bool destructive = false)
        => ModernDialogWindow.ShowConfirmation(Window.GetWindow(this), _localization.TranslateMessage(message), _localization.TranslateMessage(title), _localization.Language, destructive, null);

    /// <summary>
    /// Shows an em dash in place of a blank value.
    /// </summary>
    private static string Fallback(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Picks the empty-state wording. An empty library, judged by the summary count, asks for a
    /// first import; otherwise the hint suggests clearing filters.
    /// </summary>
    private void UpdateEmptyStateText()
    {
        if (_summaryCostRecords == 0)
        {
            EmptyStateTitle.Text = Localized("No cost records yet", "لا توجد سجلات تكلفة بعد");
            EmptyStateHint.Text = Localized("Import a supplier Price List to start building the commercial cost library.", "استورد قائمة أسعار مورد لبدء بناء مكتبة التكلفة التجارية.");
            return;
        }
        EmptyStateTitle.Text = Localized("No cost records match these filters", "لا توجد سجلات تكلفة مطابقة لهذه المرشحات");
        EmptyStateHint.Text = Localized("Clear one or more filters and search again.", "امسح مرشحًا أو أكثر ثم أعد البحث.");
    }

    /// <summary>
    /// Reads the selected ComboBoxItem's string Tag as an enum value. No selection, a Tag that
    /// isn't a string, or a Tag that doesn't parse, such as the blank 'All' tag, gives null, which
    /// means no filter.
    /// </summary>
    private static T? EnumTag<T>(WpfComboBox combo) where T : struct
        => combo.SelectedItem is WpfComboBoxItem { Tag: string tag } && Enum.TryParse<T>(tag, out var value) ? (T?)value : null;
}
