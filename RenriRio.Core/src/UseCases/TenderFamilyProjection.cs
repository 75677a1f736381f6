/*
 * Groups bill-of-quantities items for one MEP discipline into numbered Tender families. Build
 * sends the whole set to BreakdownHierarchy.Project when any item carries a breakdown hierarchy.
 * Otherwise it filters by authoritative discipline, orders the items with the sequencing engine,
 * and nests groups by normalized system display, then by a per-item family key. Context derives
 * each item's title, description and key from its source hierarchies or its section fields.
 * LayoutKey compares spellings and UniqueScope removes repeated paragraph blocks. When
 * assignDisplayFields is true, Build writes sequence numbers and family keys back onto the input
 * items.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// The read-time, stage-scoped Tender Family grouping boundary.
/// </summary>
public static class TenderFamilyProjection
{
    /// <summary>
    /// Computes Tender's work-package-aware Direct Cost Presentation lineage.
    /// <para>
    /// This boundary deliberately does not call
    /// <see cref="WorkingFamilyProjection.Build"/>.  Tender merges compatible
    /// system names, reads but preserves the authored General Description, and
    /// never derives general scope from child material/header contest.  Its
    /// deterministic keys remain scoped to its own Direct Cost stage.
    /// A work-package-bearing stock breakdown owns its outline and receives a
    /// compatible grouping frame; Common Works family merging is NOT applied.
    /// </para>
    /// </summary>
    public static IReadOnlyList<TenderFamilyGroup> Build(
        IEnumerable<BoqItem> source,
        MepDiscipline discipline,
        bool assignDisplayFields = true)
    {
        // Materializes the input once, so the hierarchy check and the later grouping see the same
        // items.
        var sourceItems = source.ToArray();
        // One item with a breakdown hierarchy is enough to route every item to the breakdown
        // projection, which skips the discipline filtering below.
        if (sourceItems.Any(i => i.BreakdownHierarchy is not null))
        {
            return BreakdownHierarchy.Project(sourceItems, discipline, assignDisplayFields);
        }

        // Rebinding to the array keeps the filter below from enumerating the caller's sequence a
        // second time.
        source = sourceItems;
        var selected = source
            .Where(item => DisciplineIntegrityGuard.AuthoritativeDiscipline(item) == discipline)
            .ToArray();
        DisciplineIntegrityGuard.ValidateCollection(selected, discipline);
        var ordered = EngineeringSequencingEngine.Order(selected)
            .Select(item => (Item: item, Context: Context(item)))
            .ToArray();
        var groups = new List<TenderFamilyGroup>();
        var top = 0;
        // GroupBy keeps first-occurrence order, so system numbers follow the engineering sequence
        // rather than alphabetical order.
        foreach (var systemGroup in ordered.GroupBy(
                     row => EngineeringItemUnderstanding.Normalize(TenderDepartmentOrganization.Display(row.Item)),
                     StringComparer.Ordinal))
        {
            top++;
            var nested = 0;
            // Families within a system are sorted by the ordinal order of the natural form of
            // their keys. Items inside a family keep their engineering sequence order.
            foreach (var familyGroup in systemGroup
                         .GroupBy(row => row.Context.Key, StringComparer.Ordinal)
                         .OrderBy(
                             group => EngineeringSequencingEngine.Natural(group.Key),
                             StringComparer.Ordinal))
            {
                nested++;
                var items = familyGroup
                    .Select(row => row.Item)
                    .ToArray();
                // For example, the third family of the second system is numbered "2.3", and its
                // first item gets "2.3.1".
                var number = $"{top}.{nested}";
                // The flag is part of the loop condition, so with assignDisplayFields false no
                // item is modified.
                for (var index = 0; assignDisplayFields && index < items.Length; index++)
                {
                    items[index].TenderSequence = $"{number}.{index + 1}";
                    items[index].TenderFamilyGroupKey = familyGroup.Key;
                }
                // Title and description come from the first row's context. This is consistent
                // across the family because the shared key already encodes the title and revision
                // scope.
                var context = familyGroup.First().Context;
                groups.Add(new TenderFamilyGroup(
                    TenderDepartmentOrganization.Display(familyGroup.First().Item),
                    familyGroup.Key,
                    number,
                    context.Title,
                    context.Description,
                    items));
            }
        }

        return groups;
    }

    private static string SourceOrder(BoqItem item)
    {
        var positional = item.SourceOccurrences
            .Where(source => source.SourceRow > 0)
            .Select(source =>
                $"{source.SourceFile}\u001F{source.SourceSheet}\u001F{source.SourceRow:D10}")
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
        return positional
            ?? (item.SourceRow > 0
                ? $"{item.SourceFile}\u001F{item.SourceSheet}\u001F{item.SourceRow:D10}"
                : "\uFFFF");
    }

    private static FamilyContext Context(BoqItem item)
    {
        // Actual header completion may be stored in the general-scope field,
        // but once represented as the section/group hierarchy it is context,
        // not a general specification. A hierarchy with no separate material
        // text does therefore has no general description to report.
        var generalScope =
            item.GeneralDescription == item.Description ? string.Empty : item.GeneralDescription;
        // Each occurrence's original hierarchy loses its blank levels. Empty hierarchies are
        // dropped, and hierarchies whose levels all match by layout key collapse to one.
        var lineages = item.SourceOccurrences
            .Select(source => source.OriginalHierarchy)
            .Where(hierarchy => hierarchy is not null && hierarchy.Count > 0)
            .Select(hierarchy => hierarchy!.Where(text => !string.IsNullOrWhiteSpace(text)).ToArray())
            .Where(hierarchy => hierarchy.Length != 0)
            .DistinctBy(hierarchy => JsonSerializer.Serialize(hierarchy.Select(LayoutKey)))
            .ToArray();

        string title, scope, revisionScope;
        if (lineages.Length != 0)
        {
            // Distinct top levels, joined by newlines, form the title.
            var tops = lineages
                .Select(hierarchy => hierarchy[0])
                .DistinctBy(LayoutKey)
                .ToArray();
            title = string.Join("\n", tops);
            // A single-level hierarchy contributes the general scope unless that scope equals the
            // level itself. Deeper hierarchies contribute their remaining levels, deduplicated by
            // spelling.
            var subordinates = lineages
                .Select(hierarchy => hierarchy.Length == 1
                    ? hierarchy[0] == generalScope ? string.Empty : generalScope
                    : string.Join("\n", hierarchy.Skip(1).DistinctBy(LayoutKey)))
                .Select(UniqueScope)
                .DistinctBy(LayoutKey)
                .ToArray();
            // With one top level, the non-empty subordinate texts become paragraphs. With several
            // top levels, each full lineage is rendered as its own paragraph.
            scope = tops.Length == 1
                ? string.Join("\n\n", subordinates.Where(scope => scope.Length > 0))
                : string.Join("\n\n", lineages.Select(hierarchy => string.Join("\n", hierarchy)));
        }
        else
        {
            // Without source hierarchies, the title falls back from Group to Section to
            // EngineeringFamilyGroup, then to a fixed label.
            title = !string.IsNullOrWhiteSpace(item.Group)
                ? item.Group
                : !string.IsNullOrWhiteSpace(item.Section)
                    ? item.Section
                    : item.EngineeringFamilyGroup;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = "Unclassified items";
            }
            scope = generalScope;
        }

        title = BreakdownPresentationResolver.FamilyTitle(item, title);
        scope = BreakdownGeneralDescriptionResolver.Resolve(UniqueScope(scope), [item], ContainsArabic(scope));
        // WorkingFamilyScope, when non-null, replaces the resolved scope. The revision scope, not
        // the resolved scope, is what the key and the returned description use.
        revisionScope = UniqueScope(item.WorkingFamilyScope ?? scope);
        // The key is a JSON array of the title's layout key, the revision scope's layout key and
        // the work stage. An identical title in two stages therefore yields two families.
        return new FamilyContext(
            JsonSerializer.Serialize(new[]
            {
                LayoutKey(title),
                LayoutKey(revisionScope),
                // Gross and parallel net stages have separate accountability.
                item.WorkStage.ToString(),
            }),
            title,
            revisionScope);
    }

    // Compatible, source-only spellings identify one family in every Tender
    // surface. This normalizes only spelling, never scope, quantity, or price.
    private static string LayoutKey(string value) =>
        Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    value.Normalize(NormalizationForm.FormKC).ToUpperInvariant(),
                    @"(?<=\d),(?=\d)",
                    "."),
                @"[^\p{L}\p{N}./-]+",
                string.Empty),
            @"(?<!\d)[./-]|[./-](?!\d)",
            string.Empty);

    /// <summary>
    /// Canonicalizes the text, then removes paragraph blocks that repeat by layout key. For
    /// example, "A\n\nB\n\na" has blocks whose keys are A, B, A, so it becomes "A\n\nB".
    /// </summary>
    private static string UniqueScope(string value)
    {
        value = EngineeringItemUnderstanding.CanonicalScope(value);
        // Blocks are separated by a line break followed by one or more further line breaks, with
        // spaces or tabs allowed between them.
        var blocks = Regex.Split(
            value,
            @"(?:\r?\n)[ \t]*(?:\r?\n)+");
        // Text with no blank-line separator is returned in its canonical form without further
        // work.
        if (blocks.Length < 2)
        {
            return value;
        }

        var distinct = blocks.DistinctBy(LayoutKey).ToArray();
        // When nothing repeats, the canonical text is returned unchanged, keeping its original
        // separators.
        return distinct.Length == blocks.Length
            ? value
            : string.Join("\n\n", distinct);
    }

    /// <summary>
    /// Checks only the basic Arabic block U+0600 to U+06FF. The result is passed on to the general
    /// description resolver.
    /// </summary>
    private static bool ContainsArabic(string value) =>
        value.Any(character => character is >= '\u0600' and <= '\u06FF');

    private sealed record FamilyContext(string Key, string Title, string Description);
}

/// <summary>
/// Build fills only the positional members of this record.
/// </summary>
public sealed record TenderFamilyGroup(
    string System,
    string Key,
    string Number,
    string Title,
    string Description,
    IReadOnlyList<BoqItem> Items)
{
    /// <summary>
    /// None of these init-only properties are set by Build here. They default to empty strings,
    /// false, or empty lists, never null.
    /// </summary>
    public string Package { get; init; } = "";
    public string PresentationPackageId { get; init; } = "";
    public bool HasManualPresentation { get; init; }
    public string Variant { get; init; } = "";
    public bool IsPlanned { get; init; }
    public IReadOnlyList<TenderFamilyGroup> Contexts { get; init; } = [];
    public IReadOnlyList<string> OrganizationWarnings { get; init; } = [];
}
