/*
 * Picks a shared general description for a breakdown's child BoQ items. It prefers a working
 * family scope that every child shares, then the existing label if it is still useful, then a
 * series of fallback fields that must agree across all children. Common and Single compare values
 * after EngineeringItemUnderstanding.Normalize using ordinal equality. TranslateEstablishedLabel
 * moves a chosen label between English and Arabic through a small fixed table. An empty string
 * means no candidate qualified.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class BreakdownGeneralDescriptionResolver
{
    public static string ResolveForItem(BoqItem item)
    {
        return BreakdownPresentationResolver.ParentScope(item);
    }

    public static string Resolve(string existing, IReadOnlyList<BoqItem> children, bool arabic)
    {
        // With no children, the existing text is only deduplicated, with no usefulness check and
        // no translation.
        if (children.Count == 0)
            return BreakdownPresentationResolver.DeduplicateScope(existing);

        var family = Common(children, item => item.WorkingFamilyScope);
        // A shared family scope is returned as it is and is not translated into the requested
        // language.
        if (!string.IsNullOrWhiteSpace(family))
            return family;

        var current = BreakdownPresentationResolver.DeduplicateScope(existing);
        if (BreakdownPresentationResolver.UsefulParentScope(current, children))
            return TranslateEstablishedLabel(current, arabic);

        // Candidates are tried in this order and the first that passes UsefulParentScope wins; a
        // null from Common still goes through DeduplicateScope.
        foreach (var candidate in new[]
        {
            Common(children, BreakdownPresentationResolver.ParentScope),
            Common(children, item => Single(item.SourceOccurrences.Select(source => source.InheritedDescriptionContext))),
            Common(children, item => item.Section),
            Common(children, item => item.System),
            Common(children, item => BreakdownPresentationResolver.FamilyTitle(item, null))
        })
        {
            var normalized = BreakdownPresentationResolver.DeduplicateScope(candidate);
            if (BreakdownPresentationResolver.UsefulParentScope(normalized, children))
                return TranslateEstablishedLabel(normalized, arabic);
        }

        return "";
    }

    static string? Common(IReadOnlyList<BoqItem> children, Func<BoqItem, string?> selector)
    {
        var values = children.Select(selector).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        // Any child with a blank value makes the result null, just as disagreement does; for
        // example, three children across two sections give null.
        if (values.Length != children.Count) return null;
        var distinct = values.Select(value => EngineeringItemUnderstanding.Normalize(value ?? "")).Distinct(StringComparer.Ordinal).ToArray();
        // The first child's raw value is returned, not its normalized form.
        return distinct.Length == 1 ? values[0] : null;
    }

    static string? Single(IEnumerable<string?> values)
    {
        var distinct = values.Where(value => !string.IsNullOrWhiteSpace(value))
            .DistinctBy(value => EngineeringItemUnderstanding.Normalize(value ?? ""), StringComparer.Ordinal)
            .ToArray();
        // A value comes back only when all non-blank contexts normalize to one value; zero or
        // several distinct contexts give null.
        return distinct.Length == 1 ? distinct[0] : null;
    }

    static string TranslateEstablishedLabel(string candidate, bool arabic)
    {
        // Any character in the Arabic block U+0600–U+06FF marks the text as Arabic, and a match
        // with the requested language returns it untouched.
        var candidateIsArabic = candidate.Any(character => character is >= '\u0600' and <= '\u06FF');
        if (candidateIsArabic == arabic)
            return candidate;
        Dictionary<string, string> labels = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Pipes"] = "مواسير",
            ["Pipework"] = "أعمال المواسير",
            ["Valves"] = "محابس",
            ["Lighting Fixtures"] = "وحدات الإضاءة",
            ["Plumbing"] = "الأعمال الصحية",
            ["Cold water"] = "المياه الباردة",
            ["Hot water"] = "المياه الساخنة",
            ["Mechanical"] = "الأعمال الميكانيكية",
            ["Electrical"] = "الأعمال الكهربائية",
            ["MEP"] = "الأعمال الكهروميكانيكية"
        };
        if (arabic && labels.TryGetValue(candidate, out var translated)) return translated;
        if (!arabic)
        {
            // The reverse lookup matches the Arabic value exactly; when nothing matches, the
            // default pair has a null Key, so the label falls through unchanged.
            var match = labels.FirstOrDefault(pair => pair.Value == candidate);
            if (match.Key is not null) return match.Key;
        }
        return candidate;
    }
}
