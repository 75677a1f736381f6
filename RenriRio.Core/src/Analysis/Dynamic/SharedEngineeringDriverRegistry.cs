/*
 * Flattens every driver of every primitive into owner-tagged registrations, groups them by driver
 * id with ordinal comparison, and collapses each group into one resolution. A group throws when
 * its id is blank, its normalized unit is empty, or members disagree on normalized unit, semantic
 * identity, quantity meaning or identity version. Differing defaults do not throw; they zero the
 * default and flag the resolution as needing an explicit value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriRio.Core.Classification;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>Registers shared driver identities without cross-discipline equations or coefficients.</summary>
public static class SharedEngineeringDriverRegistry
{
    public sealed record Registration(string Owner, DynamicDriverDefinition Definition);
    public sealed record Resolution(DynamicDriverDefinition Definition, IReadOnlyList<Registration> Sources, bool RequiresExplicitValue);

    public static IReadOnlyList<Resolution> Resolve(IEnumerable<DynamicPrimitiveDefinition> primitives)
        => (from p in primitives from d in p.Drivers select new Registration(p.Id, d))
            .GroupBy(r => r.Definition.Id, StringComparer.Ordinal)
            .Select(group =>
            {
                // GroupBy yields no empty groups, so sources[0] exists; the first registration's
                // definition becomes the resolved definition.
                var sources = group.ToArray(); var first = sources[0].Definition; var unit = Unit(first.Unit);
                if (string.IsNullOrWhiteSpace(first.Id) || unit.Length == 0 || sources.Any(r => Unit(r.Definition.Unit) != unit || r.Definition.SemanticIdentity != first.SemanticIdentity || r.Definition.QuantityMeaning != first.QuantityMeaning || r.Definition.IdentityVersion != first.IdentityVersion))
                    throw new InvalidDataException($"Incompatible shared engineering driver '{group.Key}': {string.Join("; ", sources.Select(r => $"{r.Owner} [{r.Definition.SemanticIdentity}, {r.Definition.QuantityMeaning}, {r.Definition.Unit}, v{r.Definition.IdentityVersion}]"))}");
                // Defaults 5, 5, 7 give distinct {5, 7}, and skipping one leaves 7, so there is a
                // conflict; defaults 5, 5 leave nothing after the skip, so there is none.
                var defaultConflict = sources.Select(r => r.Definition.Default).Distinct().Skip(1).Any();
                // Sources keep every registration with its own default, while the resolved copy
                // takes default 0 whenever the defaults conflict.
                return new Resolution(first with { Default = defaultConflict ? 0m : first.Default }, sources, defaultConflict);
            }).ToArray();

    private static string Unit(string unit) => CostTechnicalNormalizer.NormalizeUnit(unit);
}
