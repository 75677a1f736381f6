/*
 * Checks a JSON reply against the inputs that were sent and turns it into typed results, for
 * either row classification or template header roles. Both parse methods first use Elements, which
 * checks the envelope, field set, order of ids and confidence range. Each then deserializes the
 * items and checks their string labels against the fixed lists here. Any failure throws
 * InvalidDataException for the whole batch, so no partial results are returned.
 */
using RenriRio.Core.Abstractions;
using System.Text.Json;

namespace RenriRio.Core.UseCases;

public static class SemanticContextValidation
{
    /// <summary>
    /// Allowed labels; a parsed value must match one of these exactly, including case.
    /// </summary>
    public static readonly string[] RowKinds = { "PricedItem", "Header", "Note", "Subtotal", "Unrelated", "Unclassified" };
    public static readonly string[] Disciplines = { "Mechanical", "Electrical", "Mixed", "Unclassified" };
    public static readonly string[] Stages = { "FirstFix", "SecondFix", "FinalFix", "Equipment", "TestingAndCommissioning", "Mixed", "Unclassified" };
    public static readonly string[] Scopes = { "SupplyAndInstall", "InstallationOnly", "SupplyOnly", "ClientSupplied", "FreeIssue", "TestingOnly", "ByOthers", "Unknown" };
    public static readonly string[] HeaderRoles = { "Description", "Unit", "Quantity", "ItemCode", "Section", "Size", "Material", "Installation", "FinalRate", "DirectCost", "Unknown" };
    /// <summary>
    /// Web defaults map camelCase JSON names such as "rowKind" onto the result properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IReadOnlyList<BoqContextResult> ParseContext(string json, IReadOnlyList<BoqContextInput> requested)
    {
        var values = Elements(json, requested.Select(x => x.SourceId).ToArray(),
            ["sourceId", "rowKind", "discipline", "system", "family", "workStage", "commercialScope", "confidence"])
            .Select(x => x.Deserialize<BoqContextResult>(Json)!)
            .ToArray();
        // System and Family must be present and at most 120 characters, so one 121-character
        // family rejects every row.
        if (values.Any(x => !RowKinds.Contains(x.RowKind) || !Disciplines.Contains(x.Discipline) || !Stages.Contains(x.WorkStage) || !Scopes.Contains(x.CommercialScope)
            || x.System is null or { Length: > 120 } || x.Family is null or { Length: > 120 }))
        {
            throw new InvalidDataException("Invalid classification result.");
        }

        return values;
    }

    public static IReadOnlyList<TemplateHeaderResult> ParseHeaders(string json, IReadOnlyList<TemplateHeaderInput> requested)
    {
        var values = Elements(json, requested.Select(x => x.SourceId).ToArray(), ["sourceId", "role", "confidence"])
            .Select(x => x.Deserialize<TemplateHeaderResult>(Json)!)
            .ToArray();
        if (values.Any(x => !HeaderRoles.Contains(x.Role)))
        {
            throw new InvalidDataException("Invalid template result.");
        }

        return values;
    }

    private static JsonElement[] Elements(string json, string[] ids, string[] fields)
    {
        // Elements are cloned before returning, so they stay usable after this document is
        // disposed.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The root must hold only "items", with one entry per requested id; an extra root property
        // fails.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1
            || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() != ids.Length)
        {
            throw new InvalidDataException("Invalid result envelope.");
        }

        var values = items.EnumerateArray().Select(x => x.Clone()).ToArray();
        for (var index = 0; index < values.Length; index++)
        {
            var item = values[index];
            // The two counts together require each field exactly once: with three fields, an item
            // that has "sourceId" twice plus "role" has 3 names but 2 distinct ones, so it is
            // rejected. sourceId must equal the id at the same index, so replies must keep the
            // request order.
            if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != fields.Length
                || item.EnumerateObject().Select(x => x.Name).Distinct().Count() != fields.Length
                || item.EnumerateObject().Any(x => !fields.Contains(x.Name)) || item.GetProperty("sourceId").GetString() != ids[index]
                || !item.GetProperty("confidence").TryGetDouble(out var confidence) || !double.IsFinite(confidence) || confidence is < 0 or > 1)
            {
                throw new InvalidDataException("Invalid result identity or confidence.");
            }
        }

        return values;
    }
}
