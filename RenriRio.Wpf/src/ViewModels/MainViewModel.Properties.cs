/*
 * Exposes the main window's bindable project state: import stage scope, per-discipline stage
 * filters, pricing editors, currency, automation summaries and counts drawn from MechanicalItems,
 * ElectricalItems, Candidates and State. Setters write the new value through to the shared State
 * object and raise notifications for properties that depend on it, such as the three scope flags.
 * Most read-only values are recomputed from the collections on every get, so the view shows new
 * values only when a change notification names them. Changing ProjectCurrency marks the project
 * unsaved and raises CurrencyChanged.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Services;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public WorkStageScope ImportWorkStageScope
    {
        get => _importWorkStageScope;
        set
        {
            // When Set reports no change, State and the dependent flags are left alone, so a
            // repeated assignment raises no extra notifications.
            if (!Set(ref _importWorkStageScope, value))
            {
                return;
            }

            State.ImportWorkStageScope = value;
            // The three boolean flags are derived from the scope, so each must be notified here or
            // the bound options would keep showing the old choice.
            OnPropertyChanged(nameof(ImportAllStagesSelected));
            OnPropertyChanged(nameof(ImportFirstFixSelected));
            OnPropertyChanged(nameof(ImportSecondFixSelected));
        }
    }

    public bool ImportAllStagesSelected
    {
        get => ImportWorkStageScope == WorkStageScope.AllStages;
        set
        {
            // Assigning false does nothing, so the scope changes only when an option is chosen;
            // unchecking an option can never leave the scope unset.
            if (value)
            {
                ImportWorkStageScope = WorkStageScope.AllStages;
            }
        }
    }

    public bool ImportFirstFixSelected
    {
        get => ImportWorkStageScope == WorkStageScope.FirstFix;
        set
        {
            if (value)
            {
                ImportWorkStageScope = WorkStageScope.FirstFix;
            }
        }
    }

    public bool ImportSecondFixSelected
    {
        get => ImportWorkStageScope == WorkStageScope.SecondFix;
        set
        {
            if (value)
            {
                ImportWorkStageScope = WorkStageScope.SecondFix;
            }
        }
    }

    public WorkStage? MechanicalWorkStageFilter
    {
        get => _mechanicalWorkStageFilter;
        set
        {
            if (Set(ref _mechanicalWorkStageFilter, value))
            {
                State.MechanicalWorkStageFilter = value;
                // The view's filter reads this value, so it must be re-run after the change for
                // the grid to show only matching rows; null means no stage filter.
                MechanicalView.Refresh();
            }
        }
    }

    public WorkStage? ElectricalWorkStageFilter
    {
        get => _electricalWorkStageFilter;
        set
        {
            if (Set(ref _electricalWorkStageFilter, value))
            {
                State.ElectricalWorkStageFilter = value;
                ElectricalView.Refresh();
            }
        }
    }

    /// <summary>
    /// A new list is built on each read; the null entry backs the "All Stages" choice for the
    /// nullable filters above.
    /// </summary>
    public IReadOnlyList<WorkStageFilterOption> WorkStageOptions =>
    [
        new("All Stages", null),
        new("First Fix", WorkStage.FirstFix),
        new("Second Fix", WorkStage.SecondFix),
        new("Final Fix", WorkStage.FinalFix),
        new("Equipment", WorkStage.Equipment),
        new("Testing & Commissioning", WorkStage.TestingCommissioning),
        new("Mixed", WorkStage.Mixed),
        new("Unclassified", WorkStage.Unclassified)
    ];

    public BreakdownPercentageEditor MechanicalPricing
    {
        get => _mechanicalPricing;
        private set => Set(ref _mechanicalPricing, value);
    }

    public BreakdownPercentageEditor ElectricalPricing
    {
        get => _electricalPricing;
        private set => Set(ref _electricalPricing, value);
    }

    /// <summary>
    /// Options are built from the items currently loaded, so they follow imports and removals on
    /// each read.
    /// </summary>
    public IReadOnlyList<BreakdownFilterOption> MechanicalFilterOptions =>
        ActualFilterOptions(MechanicalItems);

    public IReadOnlyList<BreakdownFilterOption> ElectricalFilterOptions =>
        ActualFilterOptions(ElectricalItems);

    public string ProjectName => State.ProjectName;

    public IReadOnlyList<ProjectCurrencyInfo> CurrencyOptions =>
        ProjectCurrencyCatalog.Supported;

    public string ProjectCurrency
    {
        // Reads are normalized, so the bound value matches a catalog code even if State holds an
        // unnormalized string.
        get => ProjectCurrencyCatalog.Normalize(State.PricingCurrency);
        set
        {
            var normalized = ProjectCurrencyCatalog.Normalize(value);
            // The comparison uses the normalized input, so a value that normalizes to the stored
            // code causes no revision bump, status change or event.
            if (State.PricingCurrency == normalized)
            {
                return;
            }

            State.PricingCurrency = normalized;
            qsEditRevision++;
            OnPropertyChanged(nameof(ProjectCurrency));
            OnPropertyChanged(nameof(ProjectCurrencyDisplay));
            Status = "Unsaved changes";
            // Only the currency code changes; stored rates keep their numbers, and the message
            // says so.
            ProgressDetail = $"Project pricing currency is now {normalized}. Stored rates were not converted.";
            CurrencyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string ProjectCurrencyDisplay =>
        ProjectCurrencyCatalog.Supported.First(value => value.Code == ProjectCurrency).DisplayName;

    /// <summary>
    /// Any pricing method other than LumpSum or Mixed falls through to the BOQ / Unit Rate label.
    /// </summary>
    public string AutomationPricingSummary =>
        State.AutomationConfiguration.UserPricingMethod switch
        {
            TenderMode.LumpSum => L("Lump Sum", "مبلغ مقطوع"),
            TenderMode.Mixed => L("Mixed Pricing", "تسعير مختلط"),
            _ => L("BOQ / Unit Rate", "مقايسة / سعر وحدة")
        };

    /// <summary>
    /// Any scope other than CoreAndShell or Custom is shown as fully finished.
    /// </summary>
    public string AutomationScopeSummary =>
        State.AutomationConfiguration.ProjectScope switch
        {
            PackageMode.CoreAndShell => L("Core & Shell", "عظم وواجهات"),
            PackageMode.Custom => L("Custom Scope", "نطاق مخصص"),
            _ => L("Fully Finished", "تشطيب كامل")
        };

    public string AutomationStagesSummary
    {
        get
        {
            var selected = State.AutomationConfiguration.SelectedWorkStages;
            // If every catalog stage is selected the summary collapses to "All Stages"; otherwise
            // the labels are joined in selection order. An empty selection against a non-empty
            // catalog yields an empty string, while an empty catalog always yields "All Stages".
            if (AutomationWorkStageCatalog.All.All(selected.Contains))
            {
                return L("All Stages", "كل المراحل");
            }

            return string.Join(
                L(" + ", " + "),
                selected.Select(StageLabel));
        }
    }

    public string AutomationSystemsSummary
    {
        get
        {
            // Compares the included count with the catalog size, e.g. 7 of 12 gives "7 of 12
            // selected"; N0 adds group separators from 1,000 up.
            var selected = State.AutomationConfiguration.IncludedSystems.Count;
            var total = MepAutomationSystemCatalog.All.Count;
            return L(
                $"{selected:N0} of {total:N0} selected",
                $"تم اختيار {selected:N0} من {total:N0}");
        }
    }

    public string AutomationSetupStatus =>
        State.AutomationConfiguration.IsValid
            ? L("Ready", "جاهز")
            : L("Setup required", "يلزم استكمال الإعداد");

    public string MechanicalLocationSummary =>
        ContextSummary(MechanicalItems.Select(item => item.DisplayLocation), "All Buildings");

    public string ElectricalLocationSummary =>
        ContextSummary(ElectricalItems.Select(item => item.DisplayLocation), "All Buildings");

    public string MechanicalBuildingTypeSummary =>
        ContextSummary(MechanicalItems.Select(item => item.DisplayBuildingType), "Mixed / Multiple");

    public string ElectricalBuildingTypeSummary =>
        ContextSummary(ElectricalItems.Select(item => item.DisplayBuildingType), "Mixed / Multiple");

    public string RootFolder => State.RootFolder;
    public int MechanicalCount => MechanicalItems.Count;
    public int ElectricalCount => ElectricalItems.Count;
    /// <summary>
    /// An item counts as linked only with a positive final rate; zero or negative rates count as
    /// missing, so linked plus missing equals the item count.
    /// </summary>
    public int MechanicalLinkedCount => MechanicalItems.Count(item => item.FinalUnitRate > 0);
    public int ElectricalLinkedCount => ElectricalItems.Count(item => item.FinalUnitRate > 0);
    public int MechanicalMissingRateCount => MechanicalItems.Count(item => item.FinalUnitRate <= 0);
    public int ElectricalMissingRateCount => ElectricalItems.Count(item => item.FinalUnitRate <= 0);
    /// <summary>
    /// Reviewed needs both a positive rate and a non-blank supplier, so it never exceeds the linked
    /// count.
    /// </summary>
    public int MechanicalReviewedCount => MechanicalItems.Count(item => item.FinalUnitRate > 0 && !string.IsNullOrWhiteSpace(item.Supplier));
    public int ElectricalReviewedCount => ElectricalItems.Count(item => item.FinalUnitRate > 0 && !string.IsNullOrWhiteSpace(item.Supplier));
    public int PricedItemCount => MechanicalLinkedCount + ElectricalLinkedCount;
    public int MissingRateCount => MechanicalMissingRateCount + ElectricalMissingRateCount;
    public int RfqSelectedCount => MechanicalItems.Concat(ElectricalItems).Count(item => item.SelectedForRfq);
    public int MechanicalRfqSelectedCount => MechanicalItems.Count(item => item.SelectedForRfq);
    public int ElectricalRfqSelectedCount => ElectricalItems.Count(item => item.SelectedForRfq);
    public int SupplierResponseCount => MechanicalItems.Concat(ElectricalItems).Count(item => !string.IsNullOrWhiteSpace(item.Supplier));
    /// <summary>
    /// Sums candidates whose decision is NeedsReview, Ignored or NotBoq with every unclassified
    /// item held in State.
    /// </summary>
    public int ReviewCount => Candidates.Count(candidate => candidate.Classification.Decision is CandidateDecision.NeedsReview or CandidateDecision.Ignored or CandidateDecision.NotBoq) + State.UnclassifiedItems.Count;
    public int KnowledgeReadyCount => MechanicalItems.Concat(ElectricalItems).Count(item => item.KnowledgeStatus == KnowledgeLinkStatus.Linked);
    public int KnowledgeReviewCount => MechanicalItems.Concat(ElectricalItems).Count(item => item.KnowledgeStatus is KnowledgeLinkStatus.AmbiguousMatch or KnowledgeLinkStatus.NeedsReview);
    /// <summary>
    /// Totals come from cached fields and are not recomputed from the items on read.
    /// </summary>
    public decimal MechanicalTotal => _mechanicalTotal;
    public decimal ElectricalTotal => _electricalTotal;
    public decimal GrandTotal => MechanicalTotal + ElectricalTotal;
    public int AcceptedWorkbookCount => Candidates.Count(candidate => candidate.Classification.IsAccepted);
    public string ProjectFolderDisplay => string.IsNullOrWhiteSpace(RootFolder) ? "No project folder selected" : RootFolder;

    public string LastProjectActivity
    {
        get
        {
            // Takes the last batch in list order that has not been undone, whether or not it
            // imported any files.
            var latest = State.ImportBatches
                .LastOrDefault(item => !item.Undone);

            // Batch times are stored in UTC and shown in local time.
            return latest is not null
                ? latest.CompletedAtUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm")
                : "Not imported yet";
        }
    }

    public int ProjectProgress
    {
        get
        {
            // Each later milestone overwrites the earlier value, so the result is the furthest
            // stage reached, not a sum. With accepted workbooks and items but no supply rate or
            // folders the result is 55; a recorded export folder alone gives 100 even with no
            // items.
            var completed = AcceptedWorkbookCount > 0 ? 25 : 0;
            if (MechanicalCount + ElectricalCount > 0)
            {
                completed = 55;
            }

            if (MechanicalItems.Concat(ElectricalItems).Any(item => item.MaterialSupplyRate > 0))
            {
                completed = 75;
            }

            if (!string.IsNullOrWhiteSpace(State.LastRfqFolder))
            {
                completed = 85;
            }

            if (!string.IsNullOrWhiteSpace(State.LastExportFolder))
            {
                completed = 100;
            }

            return completed;
        }
        // Assignments are discarded; the value is always recomputed from project state.
        set { }
    }
    public string ProjectProgressText => $"{ProjectProgress}%";
    public string LastImportSummary
    {
        get
        {
            // Unlike LastProjectActivity, a batch must also have imported at least one file to
            // count.
            var latest = State.ImportBatches.LastOrDefault(item => !item.Undone && item.ImportedFiles.Count > 0);
            return latest is null
                ? "No BOQ package has been imported yet."
                : $"Last import: {latest.ImportedFiles.Count:N0} workbook(s) · {latest.CompletedAtUtc.ToLocalTime():dd MMM yyyy, HH:mm}";
        }
    }
    /// <summary>
    /// Rows are rebuilt on each read, from the quantity survey's source state when
    /// ImportPresentationIsQs is set and from the project State otherwise.
    /// </summary>
    public IReadOnlyList<ImportedFileRow> ImportedFiles => BuildImportedFiles(
        ImportPresentationIsQs ? State.QuantitySurvey.SourceState(State) : State,
        ImportPresentationIsQs);
}
