/*
 * Records engineer-entered overrides on a BOQ item, one entry per field, and pushes them into the
 * item and its engineering profile. Set, Reset and RestoreSnapshot edit the override list, with
 * Reset and RestoreSnapshot writing pre-override values back through ApplyInput. Each then reruns
 * CanonicalMepItemEngine.ApplyIdentity and raises the item's change notification. ApplyProfile
 * lays the remaining fields over a computed profile. RestoreSourceOverrides carries overrides
 * across a re-import by matching source occurrences.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class EngineeringOverrideService
{
    /// <summary>
    /// Takes the last entry for the field, so if the list ever holds duplicates the newest wins;
    /// null means no override.
    /// </summary>
    public static string? Value(BoqItem item, EngineeringOverrideField field) => item.EngineeringOverrides.LastOrDefault(entry => entry.Field == field)?.Value;

    public static bool HasDisciplineOverride(BoqItem item)
    {
        var value = Value(item, EngineeringOverrideField.Discipline);
        // True only when the stored text parses and equals the item's current Discipline, so an
        // override that has not taken effect does not count.
        return value is not null && Enum.TryParse<MepDiscipline>(value, out var discipline) && discipline == item.Discipline;
    }

    public static void Set(BoqItem item, EngineeringOverrideField field, string value, string reason, string engineer)
    {
        Validate(field, value);
        if (string.IsNullOrWhiteSpace(reason) || string.IsNullOrWhiteSpace(engineer)) throw new ArgumentException("An engineer and reason are required.");
        // Keeps an existing entry's PreviousValue rather than the current value, so after several
        // Sets, Reset still returns to the value from before the first override; e.g. Unit m, set
        // to lm, then to m2, Reset restores m.
        var previous = item.EngineeringOverrides.FirstOrDefault(entry => entry.Field == field)?.PreviousValue ?? CurrentValue(item, field);
        // Removing before adding keeps at most one entry per field.
        item.EngineeringOverrides.RemoveAll(entry => entry.Field == field);
        // Value, reason and engineer are stored trimmed, with a UTC timestamp.
        item.EngineeringOverrides.Add(new EngineeringOverride(field, value.Trim(), previous, reason.Trim(), engineer.Trim(), DateTimeOffset.UtcNow, "1.0.2-canonical-family"));
        // Runs before the notification so listeners see the recomputed identity.
        CanonicalMepItemEngine.ApplyIdentity(item);
        item.NotifyEngineeringChanged();
    }

    public static void Reset(BoqItem item, EngineeringOverrideField field)
    {
        var entry = item.EngineeringOverrides.FirstOrDefault(value => value.Field == field);
        // No override means nothing changes and no notification is raised.
        if (entry is null) return;
        item.EngineeringOverrides.RemoveAll(value => value.Field == field);
        // Only fields handled by ApplyInput are written back; the others drop out by losing their
        // entry, since ApplyProfile then falls back to the computed profile.
        ApplyInput(item, field, entry.PreviousValue);
        CanonicalMepItemEngine.ApplyIdentity(item);
        item.NotifyEngineeringChanged();
    }

    public static void RestoreSnapshot(BoqItem item, IReadOnlyList<EngineeringOverride> snapshot)
    {
        // Fields overridden now but absent from the snapshot get their pre-override value back;
        // fields present in the snapshot are not written to the item here.
        foreach (var entry in item.EngineeringOverrides)
            if (!snapshot.Any(value => value.Field == entry.Field)) ApplyInput(item, entry.Field, entry.PreviousValue);
        // Copies the list, so later edits to the item's overrides do not change the caller's
        // snapshot list.
        item.EngineeringOverrides = snapshot.ToList();
        CanonicalMepItemEngine.ApplyIdentity(item);
        item.NotifyEngineeringChanged();
    }

    public static void ApplyInputs(BoqItem item)
    {
        // Applied in list order, so a later entry for the same field would overwrite an earlier
        // one.
        foreach (var entry in item.EngineeringOverrides) ApplyInput(item, entry.Field, entry.Value);
        // Sets confidence to 1 only when the discipline override actually took effect.
        if (HasDisciplineOverride(item))
        {
            item.FinalResolvedDiscipline = item.Discipline;
            item.ClassificationConfidence = 1;
        }
    }

    public static EngineeringItemProfile ApplyProfile(BoqItem item, EngineeringItemProfile profile)
    {
        var sizeText = Value(item, EngineeringOverrideField.Size);
        var measures = sizeText is null ? null : EngineeringSizeNormalizer.Parse(sizeText);
        // Enum.TryParse fails on a null, absent override, so the profile's scope is kept; the same
        // holds for status below.
        var scope = Enum.TryParse<CommercialScope>(Value(item, EngineeringOverrideField.CommercialScope), out var parsedScope) ? parsedScope : profile.CommercialScope;
        var status = Enum.TryParse<CommercialStatus>(Value(item, EngineeringOverrideField.CommercialStatus), out var parsedStatus) ? parsedStatus : profile.CommercialStatus;
        // A Family override also replaces ItemType. Conductor area comes from the parsed size when
        // it contains one, otherwise from the profile.
        return profile with
        {
            System = Value(item, EngineeringOverrideField.System) ?? profile.System,
            Subsystem = Value(item, EngineeringOverrideField.Subsystem) ?? profile.Subsystem,
            Family = Value(item, EngineeringOverrideField.Family) ?? profile.Family,
            ItemType = Value(item, EngineeringOverrideField.Family) ?? profile.ItemType,
            CommercialScope = scope,
            CommercialStatus = status,
            Measures = measures is null ? profile.Measures : ReplaceMeasures(profile.Measures, measures),
            ConductorAreaMm2 = measures?.FirstOrDefault(measure => measure.Kind == EngineeringMeasureKind.ConductorArea)?.Value ?? profile.ConductorAreaMm2
        };
    }

    private static IReadOnlyList<EngineeringMeasure> ReplaceMeasures(IReadOnlyList<EngineeringMeasure> original, IReadOnlyList<EngineeringMeasure> replacement)
    {
        // Geometry kinds act as one group: any geometry measure in the replacement drops all
        // geometry from the original, while any other kind drops only the same kind. Example:
        // original Length and ConductorArea, replacement Area, result ConductorArea then Area.
        var replacesGeometry = replacement.Any(measure => IsGeometry(measure.Kind));
        var kinds = replacement.Select(measure => measure.Kind).ToHashSet();
        return original.Where(measure => (!replacesGeometry || !IsGeometry(measure.Kind)) && !kinds.Contains(measure.Kind)).Concat(replacement).ToArray();
    }

    public static void RestoreSourceOverrides(IEnumerable<BoqItem> previous, IEnumerable<BoqItem> incoming)
    {
        // Maps each source key, compared ignoring case, to the previous item that owns it. Keys
        // claimed by more than one item Id are dropped, so a row shared by two overridden items
        // restores nothing.
        var owners = previous.Where(item => item.EngineeringOverrides.Count > 0)
            .SelectMany(item => item.SourceOccurrences.Select(source => (Key: SourceKey(source), Item: item)))
            .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(row => row.Item.Id).Distinct().Count() == 1)
            .ToDictionary(group => group.Key, group => group.First().Item, StringComparer.OrdinalIgnoreCase);
        // With no owned keys there is nothing to carry over.
        if (owners.Count == 0) return;
        foreach (var item in incoming)
        {
            var owner = item.SourceOccurrences.Select(source => owners.GetValueOrDefault(SourceKey(source))).Where(owner => owner is not null).Distinct().ToArray();
            // An incoming item whose sources point to two different previous items, or to none, is
            // skipped.
            if (owner.Length != 1 || owner[0] is null) continue;
            foreach (var entry in owner[0]!.EngineeringOverrides)
                if (!item.EngineeringOverrides.Any(existing => existing.Field == entry.Field)) item.EngineeringOverrides.Add(entry);
            // Pushes the merged overrides into the item's properties.
            ApplyInputs(item);
        }
    }

    /// <summary>
    /// Supplies the pre-override value that Set stores. With no Engineering profile, Subsystem
    /// falls back to empty and the commercial fields to Unknown; unmapped fields yield an empty
    /// string.
    /// </summary>
    public static string CurrentValue(BoqItem item, EngineeringOverrideField field) => field switch
    {
        EngineeringOverrideField.Description => item.Description,
        EngineeringOverrideField.Specification => item.Specification,
        EngineeringOverrideField.Discipline => item.Discipline.ToString(),
        EngineeringOverrideField.System => item.System,
        EngineeringOverrideField.Subsystem => item.Engineering?.Subsystem ?? "",
        EngineeringOverrideField.Family => item.Engineering?.Family ?? item.Family,
        EngineeringOverrideField.WorkStage => item.WorkStage.ToString(),
        EngineeringOverrideField.CommercialScope => item.Engineering?.CommercialScope.ToString() ?? CommercialScope.Unknown.ToString(),
        EngineeringOverrideField.CommercialStatus => item.Engineering?.CommercialStatus.ToString() ?? CommercialStatus.Unknown.ToString(),
        EngineeringOverrideField.Unit => item.Unit,
        EngineeringOverrideField.Size => item.SizeOrCapacity,
        EngineeringOverrideField.Hierarchy => item.Section,
        _ => "",
    };

    public static void Validate(EngineeringOverrideField field, string value)
    {
        // Whitespace-only values count as empty.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 16_000) throw new ArgumentException("A non-empty value of at most 16,000 characters is required.");
        // Discipline accepts only Mechanical or Electrical. The other enums must parse to a
        // defined member, which rejects numeric text such as 99 that Enum.TryParse alone accepts.
        // A size must parse to at least one measure, and other fields take any text.
        var valid = field switch
        {
            EngineeringOverrideField.Discipline => Enum.TryParse<MepDiscipline>(value, out var discipline) && discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical,
            EngineeringOverrideField.WorkStage => Enum.TryParse<WorkStage>(value, out var stage) && Enum.IsDefined(stage),
            EngineeringOverrideField.CommercialScope => Enum.TryParse<CommercialScope>(value, out var scope) && Enum.IsDefined(scope),
            EngineeringOverrideField.CommercialStatus => Enum.TryParse<CommercialStatus>(value, out var status) && Enum.IsDefined(status),
            EngineeringOverrideField.Size => EngineeringSizeNormalizer.Parse(value).Count > 0,
            _ => true
        };
        if (!valid) throw new ArgumentException("Choose a valid field value. Sizes require an explicit size system or unit.");
    }

    private static void ApplyInput(BoqItem item, EngineeringOverrideField field, string? value)
    {
        // System, Subsystem, Family, the commercial fields and Size are not written to the item
        // here; ApplyProfile reads them instead.
        switch (field)
        {
            case EngineeringOverrideField.Description: item.Description = value; break;
            case EngineeringOverrideField.Specification: item.Specification = value; break;
            // A value that does not parse, including null, leaves Discipline unchanged, and the
            // same holds for WorkStage; when it parses, all three discipline properties move
            // together.
            case EngineeringOverrideField.Discipline when Enum.TryParse<MepDiscipline>(value, out var discipline):
                item.Discipline = discipline; item.FinalResolvedDiscipline = discipline; item.MepValidatedDiscipline = discipline; break;
            case EngineeringOverrideField.WorkStage when Enum.TryParse<WorkStage>(value, out var stage): item.WorkStage = stage; break;
            case EngineeringOverrideField.Unit: item.Unit = value; break;
            case EngineeringOverrideField.Hierarchy: item.Section = value; break;
        }
    }

    /// <summary>
    /// Uses SourceIdentity when non-empty, otherwise a file|sheet|row composite such as
    /// a.xlsx|Sheet1|12.
    /// </summary>
    private static string SourceKey(SourceOccurrence source) => source.SourceIdentity.Length > 0
        ? source.SourceIdentity
        : $"{source.SourceFile}|{source.SourceSheet}|{source.SourceRow}";

    /// <summary>
    /// Count and Power are grouped with the spatial kinds, so a parsed count or power also replaces
    /// an original length or area.
    /// </summary>
    private static bool IsGeometry(EngineeringMeasureKind kind) => kind is EngineeringMeasureKind.Length or EngineeringMeasureKind.Area or EngineeringMeasureKind.AreaUpperBound
        or EngineeringMeasureKind.Volume or EngineeringMeasureKind.Count or EngineeringMeasureKind.Perimeter or EngineeringMeasureKind.Power;
}
