/*
 * Builds a separate quantity-survey ProjectState from survey packages so that source folder
 * visibility can be evaluated against it. The constructor copies the owner's root folder, source
 * exclusions and filters into a fresh state. It turns each package row into a new BoqItem,
 * enriched from a matching mechanical or electrical source, and indexes that item by package and
 * row id. Open starts a visibility session on this state for one package and discipline.
 * VisiblePackages evaluates each row's item against the current state and returns package copies
 * holding only the visible rows.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class QuantitySurveySourceVisibility
{
    /// <summary>
    /// Maps each package row to the BoqItem built for it, so VisiblePackages can evaluate the row
    /// through its item.
    /// </summary>
    private readonly Dictionary<QsItemKey, BoqItem> items = new();
    private readonly IReadOnlyList<QuantitySurveyPackage> packages;
    public ProjectState State { get; }

    public QuantitySurveySourceVisibility(ProjectState owner, IReadOnlyList<QuantitySurveyPackage> packages)
    {
        this.packages = packages;
        // Exclusions get new lists and filters a new dictionary, so changes made through this
        // state do not alter the owner's collections.
        State = new ProjectState
        {
            RootFolder = owner.QuantitySurvey?.RootFolder ?? owner.RootFolder,
            OriginalProjectRoot = owner.QuantitySurvey?.RootFolder ?? owner.RootFolder,
            BreakdownSourceExclusions = owner.QuantitySurveySourceExclusions.ToDictionary(p => p.Key, p => p.Value.ToList()),
            BreakdownSourceFilters = new Dictionary<string, BreakdownSourceFilters>(owner.QuantitySurveySourceFilters)
        };
        // Where sources share an Id, only the first is kept, mechanical before electrical, so
        // ToDictionary cannot fail on duplicates.
        var originals = (owner.QuantitySurvey?.MechanicalSources ?? []).Concat(owner.QuantitySurvey?.ElectricalSources ?? []).GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        foreach (var package in packages)
        {
            foreach (var row in package.Rows)
            {
                // Falls back to the first row source whose SourceBoqItemId matches a survey
                // source; with no match, the classification fields below get empty strings or
                // Unclassified.
                var original = originals.GetValueOrDefault(row.Id) ?? row.Sources.Select(s => originals.GetValueOrDefault(s.SourceBoqItemId)).FirstOrDefault(i => i != null);
                var item = new BoqItem
                {
                    Id = Guid.NewGuid(),
                    ItemNumber = row.Code,
                    Description = row.Description,
                    Unit = row.Unit,
                    Quantity = row.Quantity,
                    Discipline = row.Discipline,
                    FinalResolvedDiscipline = row.Discipline,
                    LogicalPackageId = package.Id,
                    LogicalPackageName = package.Name,
                    SourceOccurrences = row.Sources.ToList(),
                    Section = string.Join(" / ", row.Hierarchy),
                    GeneralDescription = row.GeneralDescription,
                    System = original?.System ?? "",
                    MepSystem = original?.MepSystem ?? "",
                    Engineering = original?.Engineering,
                    ClassificationSubdiscipline = original?.ClassificationSubdiscipline ?? "",
                    ScopePackageKey = original?.ScopePackageKey ?? "",
                    WorkStage = original?.WorkStage ?? WorkStage.Unclassified
                };
                // Add throws if two rows share both a package id and a row id.
                items.Add(new QsItemKey(row.PackageId, row.Id), item);
                (row.Discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems).Add(item);
            }
        }
    }

    public SourceVisibilitySession Open(string packageId, MepDiscipline discipline) => new(State, SourceFolderVisibility.FolderId(discipline, packageId));

    /// <summary>
    /// A visible row with OriginalQuantity set and three sources keeps its own Quantity only while
    /// all three stay visible; if the evaluation keeps two, the evaluated quantity is used instead.
    /// </summary>
    public IReadOnlyList<QuantitySurveyPackage> VisiblePackages() => packages.Select(package => package with
    {
        Rows = package.Rows.Select(row => (row, effect: SourceFolderVisibility.Evaluate(State, items[new QsItemKey(row.PackageId, row.Id)], null)))
            .Where(pair => pair.effect.IsVisible)
            .Select(pair => pair.row with { Quantity = pair.row.OriginalQuantity.HasValue && pair.effect.Sources.Count == pair.row.Sources.Count ? pair.row.Quantity : pair.effect.Quantity, Sources = pair.effect.Sources })
            .ToArray()
    }).ToArray();
}
