/*
 * Parses a JSON classification result and checks it strictly against the inputs that were
 * requested, returning one BoqSemanticItem per request in the same order. Parse checks the overall
 * shape first, then each element's field set, values and reason codes, using GetString for the
 * length-limited text fields. Any rule broken anywhere throws InvalidDataException with one shared
 * message, so a caller gets either a fully valid list or nothing. The BoqItemExtractor partial
 * declaration here adds no members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RenriRio.Core.Abstractions;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
}

public static class BoqSemanticValidation
{
    /// <summary>
    /// Ordinal comparison means discipline must match case exactly, so "mechanical" is rejected.
    /// </summary>
    private static readonly HashSet<string> Disciplines = new(StringComparer.Ordinal)
        { "Mechanical", "Electrical", "Mixed", "Unclassified" };
    /// <summary>
    /// Each element needs exactly these eight names; the count check and the name check together
    /// reject both extra and unknown properties.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
        { "sourceId", "isBoqItem", "discipline", "system", "family", "size", "confidence", "reasonCodes" };

    public static IReadOnlyList<BoqSemanticItem> Parse(
        string json,
        IReadOnlyList<BoqSemanticInput> requested)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The root may hold only "items", and its length must equal requested.Count, so three
        // requests answered with two items fail before any element is read.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1 ||
            !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array ||
            items.GetArrayLength() != requested.Count)
        {
            throw new InvalidDataException("Invalid classification result.");
        }

        var parsed = new List<BoqSemanticItem>(requested.Count);
        // Pairs each array element with the request at the same position; results are matched by
        // order, not looked up by id.
        var index = 0;
        foreach (var element in items.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object ||
                element.EnumerateObject().Count() != Fields.Count ||
                element.EnumerateObject().Any(field => !Fields.Contains(field.Name)))
            {
                throw new InvalidDataException("Invalid classification result.");
            }

            var sourceId = GetString(element, "sourceId", 80);
            var discipline = GetString(element, "discipline", 80);
            var system = GetString(element, "system", 120);
            var family = GetString(element, "family", 120);
            var size = GetString(element, "size", 120);
            var isBoq = element.GetProperty("isBoqItem");
            var confidenceElement = element.GetProperty("confidence");
            var reasonCodes = element.GetProperty("reasonCodes");
            // sourceId must equal the request at this position, and confidence must be a finite
            // number from 0 to 1 inclusive, so 1.0 passes and 1.01 fails.
            if (sourceId != requested[index++].SourceId ||
                !Disciplines.Contains(discipline) ||
                isBoq.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
                confidenceElement.ValueKind != JsonValueKind.Number ||
                !confidenceElement.TryGetDouble(out var confidence) ||
                !double.IsFinite(confidence) || confidence is < 0 or > 1 ||
                reasonCodes.ValueKind != JsonValueKind.Array || reasonCodes.GetArrayLength() > 10)
            {
                throw new InvalidDataException("Invalid classification result.");
            }

            // Select is lazy; ToArray forces it here, so a bad code throws before the item is
            // added.
            var codes = reasonCodes.EnumerateArray().Select(code =>
            {
                // A JSON null or non-string code fails, as does one longer than 80 UTF-16
                // characters; an empty string is accepted.
                if (code.ValueKind != JsonValueKind.String || code.GetString() is not { Length: <= 80 } value)
                {
                    throw new InvalidDataException("Invalid classification result.");
                }

                return value;
            }).ToArray();
            parsed.Add(new BoqSemanticItem(
                sourceId, isBoq.GetBoolean(), discipline, system, family, size, confidence, codes));
        }

        return parsed;
    }

    /// <summary>
    /// The property is known to exist because Parse checked the field set first; the limit counts
    /// UTF-16 characters, and an empty string passes.
    /// </summary>
    private static string GetString(JsonElement element, string property, int maxLength)
    {
        var value = element.GetProperty(property);
        return value.ValueKind == JsonValueKind.String && value.GetString() is { } text &&
            text.Length <= maxLength
            ? text
            : throw new InvalidDataException("Invalid classification result.");
    }
}
