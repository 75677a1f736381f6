/*
 * Turns bill-of-quantities items into quantity-survey packages of printed rows. Each public entry
 * point expands items into one atom per source occurrence, or one per item that has no
 * occurrences. The atoms are de-duplicated, grouped by package id, and merged into rows whose
 * identity matches, summing their quantities. Rows that share a discipline, hierarchy and general
 * description are then given one printed context. The project-state overload also resolves
 * combined-pricing originals, drops hidden sources and orders atoms by candidate file, sheet and
 * row before building, and every result passes QuantitySurveyIntegrity.Validate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static partial class QuantitySurveyProjection
{
    /// <summary>
    /// Builds packages from all mechanical items followed by all electrical items of the project.
    /// </summary>
    public static IReadOnlyList<QuantitySurveyPackage> Create(ProjectState state)
    {
        return Create(state, state.MechanicalItems.Concat(state.ElectricalItems));
    }

    /// <summary>
    /// The file map gives each candidate path, compared case-insensitively, the index of its first
    /// candidate. The originals map gives each non-empty SourceBoqItemId the first original item of
    /// a pricing-combination member that lists it. Atoms from files that are not candidates sort
    /// last through int.MaxValue. Ties are broken by sheet order and then by source row.
    /// </summary>
    public static IReadOnlyList<QuantitySurveyPackage> Create(
        ProjectState state,
        IEnumerable<BoqItem> items)
    {
        Dictionary<string, int> files = state.Candidates
            .Select((candidate, index) => (candidate.File.FullPath, index))
            .GroupBy(pair => pair.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.OrdinalIgnoreCase);
        Dictionary<Guid, BoqItem> originals = state.PricingCombinations
            .SelectMany(group => group.Members)
            .Where(member => member.OriginalItem is not null)
            .Select(member => member.OriginalItem!)
            .SelectMany(item => item.SourceOccurrences.Select(source => (source.SourceBoqItemId, item)))
            .Where(pair => pair.SourceBoqItemId != Guid.Empty)
            .GroupBy(pair => pair.SourceBoqItemId)
            .ToDictionary(group => group.Key, group => group.First().item);
        var hidden = SourcePartitionRegistry.HiddenIds(state);
        return Build(Expand(items, originals)
            .Where(atom => atom.Source is null || SourcePartitionRegistry.ExportEligible(atom.Source, hidden))
            .OrderBy(atom => files.GetValueOrDefault(atom.File, int.MaxValue))
            .ThenBy(atom => atom.SheetOrder)
            .ThenBy(atom => atom.Source?.SourceRow ?? atom.Owner.SourceRow));
    }

    /// <summary>
    /// Uses no originals, no hidden-source filter and no sorting, so rows follow the input order.
    /// </summary>
    public static IReadOnlyList<QuantitySurveyPackage> Create(IEnumerable<BoqItem> input)
    {
        return Build(Expand(input, new Dictionary<Guid, BoqItem>()));
    }

    /// <summary>
    /// Yields lazily. The input is copied to an array first because it is walked twice: once to
    /// detect sections from every source path and once to emit atoms.
    /// </summary>
    private static IEnumerable<Atom> Expand(
        IEnumerable<BoqItem> input,
        IReadOnlyDictionary<Guid, BoqItem> originals)
    {
        BoqItem[] items = input.ToArray();
        IReadOnlyDictionary<string, BreakdownPackageSection> detected = BreakdownPackagePresentation.Detect(items
            .SelectMany(item => item.SourceOccurrences.Count == 0
                ? new[] { SourceFile(item) }
                : item.SourceOccurrences.Select(SourceFile))
            .Where(path => !string.IsNullOrWhiteSpace(path)));
        foreach (var item in items)
        {
            // An item without occurrences becomes a single owner-only atom with a null source and
            // owner context set to true. A detected file section is used only when the item has no
            // logical package id of its own.
            if (item.SourceOccurrences.Count == 0)
            {
                BreakdownPackageSection inferredOwner =
                    string.IsNullOrWhiteSpace(item.LogicalPackageId) && detected.TryGetValue(SourceFile(item), out var detectedSection)
                        ? detectedSection
                        : BreakdownPackagePresentation.Resolve(item);
                yield return new(
                    item, null, inferredOwner.Key, inferredOwner.Title, item.Id, item.Discipline, item.Description, item.Unit,
                    item.Quantity,
                    new[] { item.System, item.Section }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray(),
                    item.GeneralDescription ?? "", true);
                continue;
            }

            // Owner context is false only for an item in a combined pricing group that has several
            // occurrences and whose occurrence has no known original. Such an item merges several
            // sources, so its own System, Section and GeneralDescription are kept out of this
            // occurrence's hierarchy and context.
            foreach (var source in item.SourceOccurrences)
            {
                bool hasOriginal = originals.TryGetValue(source.SourceBoqItemId, out var found);
                BoqItem original = hasOriginal && found is not null ? found : item;
                bool ownerContext = hasOriginal
                    || !item.CombinedPricingGroupId.HasValue
                    || item.SourceOccurrences.Count == 1;
                // The detected section for the source file takes priority when the owner has no
                // package id or no context. Package id and name given on the source override both.
                BreakdownPackageSection owner = (string.IsNullOrWhiteSpace(original.LogicalPackageId) || !ownerContext)
                    && detected.TryGetValue(SourceFile(source), out var sourceSection)
                    ? sourceSection
                    : BreakdownPackagePresentation.Resolve(original);
                string packageId = string.IsNullOrWhiteSpace(source.SourceLogicalPackageId) ? owner.Key : source.SourceLogicalPackageId!;
                string packageName = string.IsNullOrWhiteSpace(source.SourceLogicalPackageName) ? owner.Title : source.SourceLogicalPackageName!;
                string[] hierarchy = (source.OriginalHierarchy?.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray()
                    ?? Array.Empty<string>());
                // Falls back to the source section followed by the owner's System and Section.
                // Blanks are removed, and exact duplicates are removed once.
                if (hierarchy.Length == 0)
                {
                    hierarchy = new[] { source.SourceSection, ownerContext ? original.System : "", ownerContext ? original.Section : "" }
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct()
                        .ToArray();
                }
                string general = !string.IsNullOrWhiteSpace(source.InheritedDescriptionContext)
                    ? source.InheritedDescriptionContext!
                    : ownerContext ? original.GeneralDescription ?? "" : "";
                // Drops hierarchy levels that only repeat the general description, comparing by
                // DescriptionKey, so the same text is not printed twice.
                hierarchy = hierarchy.Where(value => DescriptionKey(value) != DescriptionKey(general)).ToArray();
                string description = string.IsNullOrWhiteSpace(source.OriginalDescription) ? original.Description : source.OriginalDescription;
                general = QuantitySurveyIntegrity.DistinctContext(description, general);
                // A source without its own id reuses the item id when it is the only occurrence.
                // Otherwise the id is a deterministic Guid taken from the first 16 bytes of a
                // SHA-256 of item id, file, sheet, row and package id, so repeated runs produce
                // the same id.
                var sourceId = source.SourceBoqItemId == Guid.Empty
                    ? (item.SourceOccurrences.Count == 1 ? item.Id : new Guid(SHA256.HashData(
                        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                        {
                            item.Id,
                            source.SourceFile,
                            source.SourceSheet,
                            source.SourceRow,
                            packageId
                        }))).AsSpan(0, 16)))
                    : source.SourceBoqItemId;
                // Occurrences not counted for MEP still produce an atom, but with quantity 0, so
                // they add nothing to a merged row's total.
                yield return new(original, source, packageId, packageName, sourceId,
                    (source.SourceDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
                        ? source.SourceDiscipline : original.Discipline,
                    description,
                    string.IsNullOrWhiteSpace(source.OriginalUnit) ? original.Unit : source.OriginalUnit,
                    source.MepQuantityCounted ? source.Quantity : 0m,
                    hierarchy, general, ownerContext);
            }
        }
    }

    /// <summary>
    /// Packages appear in order of the first atom carrying each package id, since GroupBy keeps
    /// first-appearance order.
    /// </summary>
    private static IReadOnlyList<QuantitySurveyPackage> Build(IEnumerable<Atom> input)
    {
        var output = new List<QuantitySurveyPackage>();
        foreach (var group in UniqueOccurrences(input).GroupBy(atom => atom.PackageId, StringComparer.Ordinal))
        {
            var rows = new List<QuantitySurveyRow>();
            var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var atom in group)
            {
                // Any atom whose discipline is neither Mechanical nor Electrical aborts the whole
                // build with InvalidDataException.
                if (atom.Discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))
                {
                    throw new InvalidDataException("A QS source has no confirmed Mechanical/Electrical discipline.");
                }

                string identity = Identity(atom);
                // A matching identity folds into the earlier row, adding the quantity and
                // appending the source. The row keeps the first atom's id, item number,
                // description and unit. For example, quantities 4 and 6 give one row of 10 with
                // two sources.
                if (offsets.TryGetValue(identity, out int offset))
                {
                    QuantitySurveyRow existing = rows[offset];
                    rows[offset] = existing with
                    {
                        Quantity = existing.Quantity + atom.Quantity,
                        Sources = existing.Sources.Concat(atom.Source is null ? Array.Empty<SourceOccurrence>() : new[] { atom.Source }).ToArray()
                    };
                    continue;
                }

                offsets.Add(identity, rows.Count);
                rows.Add(new QuantitySurveyRow(
                    atom.Id,
                    atom.PackageId,
                    atom.PackageName,
                    atom.Source?.ItemNumber ?? atom.Owner.ItemNumber,
                    atom.Description,
                    atom.Unit,
                    atom.Quantity,
                    atom.Source is null ? Array.Empty<SourceOccurrence>() : new[] { atom.Source })
                {
                    Discipline = atom.Discipline,
                    Hierarchy = atom.Hierarchy,
                    GeneralDescription = atom.GeneralDescription
                });
            }

            // Rows sharing the same discipline, hierarchy and general description
            // take the printed context of the first row in that group.
            QuantitySurveyRow[] printedRows = rows
                .GroupBy(row => JsonSerializer.Serialize(new
                {
                    row.Discipline,
                    Hierarchy = row.Hierarchy.Select(Normalize).ToArray(),
                    Description = DescriptionKey(row.GeneralDescription)
                }))
                .SelectMany(group => group.Select(row => row with
                {
                    Hierarchy = group.First().Hierarchy,
                    GeneralDescription = group.First().GeneralDescription
                }))
                .ToArray();
            output.Add(new QuantitySurveyPackage(group.Key, group.First().PackageName, printedRows));
        }
        QuantitySurveyIntegrity.Validate(output);
        return output;
    }

    /// <summary>
    /// The key is the occurrence key for sourced atoms and "owner:" plus the id for owner-only
    /// atoms. A null key is never tracked, so such atoms always pass through.
    /// </summary>
    private static IEnumerable<Atom> UniqueOccurrences(IEnumerable<Atom> input)
    {
        Dictionary<string, Atom> seen = new(StringComparer.Ordinal);
        foreach (Atom atom in input)
        {
            var exact = atom.Source is null
                ? "owner:" + atom.Id
                : QuantitySurveyIntegrity.OccurrenceKey(atom.Source);
            if (exact is null || !seen.TryGetValue(exact, out Atom? original))
            {
                if (exact is not null) seen.Add(exact, atom);
                yield return atom;
                continue;
            }

            // An exact repeat is skipped silently. A repeat that differs in any compared field,
            // including its identity or serialized source, throws instead of picking one. The
            // package name is not compared.
            if (atom.PackageId != original.PackageId || atom.Discipline != original.Discipline
                || atom.Description != original.Description || atom.Unit != original.Unit
                || atom.Quantity != original.Quantity || atom.GeneralDescription != original.GeneralDescription
                || !atom.Hierarchy.SequenceEqual(original.Hierarchy, StringComparer.Ordinal)
                || Identity(atom) != Identity(original)
                || JsonSerializer.Serialize(atom.Source) != JsonSerializer.Serialize(original.Source))
            {
                throw atom.Source is null
                    ? new InvalidDataException($"Conflicting QS item identity: {atom.Id}. Original records retained.")
                    : QuantitySurveyIntegrity.Conflict(atom.Source);
            }
        }
    }

    /// <summary>
    /// Atoms without a source, without owner context, with an empty hierarchy or with a blank unit
    /// only merge with atoms sharing package, discipline and id. All other atoms merge by
    /// normalized content, so two sources reading " Pipe  50mm " and "pipe 50mm" match.
    /// </summary>
    private static string Identity(Atom atom) => atom.Source is null || !atom.HasOriginalOwner || atom.Hierarchy.Length == 0 ||
        string.IsNullOrWhiteSpace(atom.Unit)
        ? JsonSerializer.Serialize(new { atom.PackageId, atom.Discipline, atom.Id })
        : JsonSerializer.Serialize(new
        {
            atom.PackageId,
            atom.Discipline,
            Hierarchy = atom.Hierarchy.Select(Normalize).ToArray(),
            Description = DescriptionKey(atom.GeneralDescription),
            Component = Normalize(atom.Description),
            Unit = EngineeringItemUnderstanding.UnitKey(atom.Unit),
            Spec = Normalize(atom.Owner.Specification),
            Material = Normalize(atom.Owner.Material),
            Size = Normalize(atom.Owner.SizeOrCapacity),
            Pressure = Normalize(atom.Owner.PressureOrRating),
            Application = Normalize(atom.Owner.Application),
            Qualifiers = Normalize(atom.Owner.TechnicalQualifiers),
            atom.Source!.SourceWorkStage,
            Attributes = atom.Owner.MepTechnicalAttributes
                .Where(pair => !pair.Key.Equals("Unit", StringComparison.OrdinalIgnoreCase))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new[] { Normalize(pair.Key), Normalize(pair.Value) })
                .ToArray(),
            Notes = (atom.Source.SourceNotes ?? Array.Empty<SourceItemNote>())
                .Select(note => Normalize(note.Text)).Distinct().OrderBy(value => value, StringComparer.Ordinal).ToArray()
        });

    /// <summary>
    /// Turns null into an empty string, collapses each whitespace run to one space, trims, and
    /// upper-cases with invariant culture.
    /// </summary>
    private static string Normalize(string? value) => Whitespace().Replace(value ?? "", " ").Trim().ToUpperInvariant();
    /// <summary>
    /// Also drops trailing periods, so "Supply and install." and "supply  and install" give the
    /// same key.
    /// </summary>
    private static string DescriptionKey(string? value) => Normalize(value).TrimEnd('.');
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)] private static partial Regex Whitespace();

    /// <summary>
    /// Falls back to the relative path when the absolute source file is blank. This is the path
    /// used to look up detected sections.
    /// </summary>
    private static string SourceFile(BoqItem item)
    {
        return string.IsNullOrWhiteSpace(item.SourceFile) ? item.SourceRelativePath : item.SourceFile;
    }

    private static string SourceFile(SourceOccurrence source)
    {
        return string.IsNullOrWhiteSpace(source.SourceFile) ? source.SourceRelativePath : source.SourceFile;
    }

    /// <summary>
    /// Owner is the resolved original, or the item itself when none was found, and supplies the
    /// specification fields used by Identity. HasOriginalOwner carries the owner-context flag.
    /// </summary>
    private sealed record Atom(
        BoqItem Owner,
        SourceOccurrence? Source,
        string PackageId,
        string PackageName,
        Guid Id,
        MepDiscipline Discipline,
        string Description,
        string Unit,
        decimal Quantity,
        string[] Hierarchy,
        string GeneralDescription,
        bool HasOriginalOwner)
    {
        /// <summary>
        /// Sort keys for the project-state overload, taken from the source when there is one and
        /// from the owner otherwise.
        /// </summary>
        public string File => Source?.SourceFile ?? Owner.SourceFile;
        public int SheetOrder => Source?.SourceSheetOrder ?? Owner.SourceSheetOrder;
    }
}
