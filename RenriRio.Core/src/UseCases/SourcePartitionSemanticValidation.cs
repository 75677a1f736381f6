/*
 * Checks a JSON batch of partition interpretations against the source inputs it describes and
 * turns it into result records. The root may hold only an items array. Each entry must have
 * exactly the five expected fields, match one input by sourceId no more than once, and quote
 * evidence found in that input's own text. Any breach throws InvalidDataException, so one bad
 * entry rejects the whole batch.
 */
using System.Text.Json;
using RenriRio.Core.Abstractions;
namespace RenriRio.Core.UseCases;

public static class SourcePartitionSemanticValidation
{
    public static IReadOnlyList<SourcePartitionSemanticResult> Parse(string json, IReadOnlyList<SourcePartitionSemanticInput> input)
    {
        using var document = JsonDocument.Parse(json);
        Fields(document.RootElement, "items");
        var entries = document.RootElement.GetProperty("items");
        // The batch may cover fewer inputs than were supplied, and an empty array gives an empty
        // list, but it may never cover more.
        if (entries.ValueKind != JsonValueKind.Array || entries.GetArrayLength() > input.Count)
        {
            throw new InvalidDataException("Invalid partition batch.");
        }

        var results = new List<SourcePartitionSemanticResult>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries.EnumerateArray())
        {
            Fields(entry, "sourceId", "title", "interpretation", "evidence", "confidence");
            var id = Text(entry, "sourceId", 80);
            // SingleOrDefault throws if two inputs share a SourceId.
            var source = input.SingleOrDefault(value => value.SourceId == id);
            if (source is null || !seen.Add(id))
            {
                throw new InvalidDataException("Unknown or duplicate partition identity.");
            }

            var evidence = entry.GetProperty("evidence");
            if (evidence.ValueKind != JsonValueKind.Array || evidence.GetArrayLength() is < 1 or > 8)
            {
                throw new InvalidDataException("Missing source evidence.");
            }

            var quotes = evidence.EnumerateArray().Select(value => value.GetString() ?? "").ToArray();
            // Quotes are matched case-insensitively against all source text joined by newlines, so
            // a quote spans two parts only if it contains that newline.
            var facts = string.Join("\n", new[] { source.SourceName, source.Worksheet, source.Section, source.Context }.Concat(source.Headings));
            if (quotes.Any(value => value.Length is < 3 or > 300 || !facts.Contains(value, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Interpretation cites unavailable source evidence.");
            }

            var confidence = entry.GetProperty("confidence").GetDouble();
            if (!double.IsFinite(confidence) || confidence is < 0 or > 1)
            {
                throw new InvalidDataException("Invalid confidence.");
            }

            results.Add(new(id, Text(entry, "title", 160), Text(entry, "interpretation", 1200), quotes, confidence));
        }
        return results;
    }

    private static string Text(JsonElement entry, string key, int max)
    {
        var value = entry.GetProperty(key).GetString();
        // Length is checked before trimming, and tab or carriage return fails the control check,
        // so "a\r\nb" is rejected while "a\nb" passes.
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(c => char.IsControl(c) && c != '\n'))
        {
            throw new InvalidDataException("Invalid interpretation text.");
        }
        return value.Trim();
    }

    private static void Fields(JsonElement entry, params string[] names)
    {
        // Rejects non-objects, any unknown property and any object whose property count differs
        // from the expected names.
        if (entry.ValueKind != JsonValueKind.Object || entry.EnumerateObject().Count() != names.Length ||
            entry.EnumerateObject().Any(p => !names.Contains(p.Name, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("Unexpected interpretation fields.");
        }
    }
}
