/*
 * Produces the navigation that ties exported workbook rows to their item-analysis entries: anchor
 * names, worksheet hyperlinks, wrapped detail lines and tender notes with old generated
 * diagnostics removed. When the type initializes, it reads a note format from an embedded JSON
 * resource and builds case-insensitive label sets from it. The set of catalog family ids is built
 * only when a diagnostic check first needs it. ManualNotes and Details produce text, and Add
 * writes a hyperlink to the Anchor name for an item, so that anchor must exist in the workbook
 * under the same name.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>Export-time machine navigation only. No estimating, price, unit, or rate authority.</summary>
internal static class ItemAnalysisNavigation
{
    /// <summary>
    /// SpreadsheetML namespace shared with QsWorkbookPackage, so the hyperlink elements created
    /// here match the sheet's own elements.
    /// </summary>
    private static readonly XNamespace S = QsWorkbookPackage.S;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the anchor is a single token with no
    /// punctuation.
    /// </summary>
    internal static string Anchor(Guid itemId) => "MEPX_Item_" + itemId.ToString("N");

    /// <summary>
    /// Static fields initialize in textual order, so this must stay above the two label sets that
    /// read it; if the resource is missing, the whole type fails to initialize.
    /// </summary>
    private static readonly HistoricalNoteFormat LegacyFormat = ReadHistoricalFormat();
    private static readonly HashSet<string> LegacyLabels = Translations(LegacyFormat.StatusLabels);
    private static readonly HashSet<string> LegacyManualLabels = Translations(LegacyFormat.PriceAuthorityLabels);
    private static readonly Lazy<HashSet<string>> CatalogIds = new(() =>
        DynamicFamilyCatalog.Default.Definitions.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));

    private static HistoricalNoteFormat ReadHistoricalFormat()
    {
        Assembly assembly = typeof(ItemAnalysisNavigation).Assembly;
        // Single throws if no resource, or more than one, ends with this suffix.
        string name = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(".legacy-export-notes.v1.json", StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize<HistoricalNoteFormat>(stream)
            ?? throw new InvalidDataException("Missing historical workbook note format.");
    }

    /// <summary>
    /// Each key is kept along with its QsLabels.Arabic form, so a note matches in either language,
    /// ignoring case.
    /// </summary>
    private static HashSet<string> Translations(string[] keys) =>
        keys.Concat(keys.Select(QsLabels.Arabic)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A diagnostic line splits into a status label, an optional price-authority label and an id,
    /// in that order; the last part must be a catalog family id, this entry's template id or its
    /// canonical item id.
    /// </summary>
    private static bool IsLegacyDiagnostic(string line, QsExportItem entry)
    {
        string[] parts = line.Split(LegacyFormat.Separators, StringSplitOptions.TrimEntries);
        if (parts.Length is < 2 or > 3 || !LegacyLabels.Contains(parts[0]))
        {
            return false;
        }

        if (parts.Length == 3 && !LegacyManualLabels.Contains(parts[1]))
        {
            return false;
        }

        string id = parts[^1];
        return CatalogIds.Value.Contains(id)
            || string.Equals(id, entry.Analysis?.Template.TemplateId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, entry.Match.CanonicalItemId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lines are trimmed and blank lines dropped, then lines equal to the title and diagnostic
    /// lines are removed; empty notes yield an empty string.
    /// </summary>
    internal static string ManualNotes(QsExportItem entry)
    {
        BoqItem item = entry.Item;
        string title = item.ItemAnalysisTitle;
        IEnumerable<string> kept = item.TenderNotes
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line != title && !IsLegacyDiagnostic(line, entry));
        return string.Join("\n", kept);
    }

    /// <summary>
    /// Wraps "label · value" into pieces of at most 140 characters, breaking at the last space at
    /// or before index 139. For a 200-character text with that space at 120, the result is 120
    /// characters, then the trimmed remaining 79. If that space sits before index 60 or is absent,
    /// the text is cut hard at 140.
    /// </summary>
    private static void AddLabeled(List<string> lines, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string remaining = label + " · " + value;
        while (remaining.Length > 140)
        {
            int split = remaining.LastIndexOf(' ', 139);
            if (split < 60)
            {
                split = 140;
            }

            lines.Add(remaining[..split]);
            remaining = remaining[split..].TrimStart();
        }

        if (remaining.Length > 0)
        {
            lines.Add(remaining);
        }
    }

    internal static string Label(bool arabic) => arabic ? "تحليل البند" : "Item Analysis";

    internal static string[] Details(QsExportItem entry, bool arabic)
    {
        BoqItem item = entry.Item;
        List<string> details = [];
        // The source description is omitted when the title already contains it.
        if (!item.ItemAnalysisTitle.Contains(item.Description, StringComparison.Ordinal))
        {
            AddLabeled(details, arabic ? "التوصيف الأصلي" : "Source description", item.Description);
        }

        // Empty parts and a row of zero or less are dropped; item "12.3", sheet "Civil" and row 45
        // give "12.3 · Civil · 45", and if every part is empty no line is added.
        AddLabeled(details, arabic ? "مرجع البند" : "BOQ reference", string.Join(" · ",
            new[] { item.ItemNumber, item.SourceSheet, item.SourceRow <= 0 ? "" : item.SourceRow.ToString(CultureInfo.InvariantCulture) }
            .Where(v => v.Length > 0)));
        // A recognized family with no analysis yields a review prompt; with an analysis, no status
        // line is added.
        string? status = entry.FamilyState switch
        {
            FamilyResolutionState.ConflictingEvidence => arabic ? "الوحدة لا توافق عائلة البند المقترحة." : "The unit conflicts with the proposed family.",
            FamilyResolutionState.Ambiguous or FamilyResolutionState.MultiScope => arabic
                ? "ينطبق أكثر من تصنيف على هذا البند."
                : "More than one engineering family matches this item.",
            FamilyResolutionState.InsufficientEvidence or FamilyResolutionState.UnsupportedFamily => arabic
                ? "المعلومات غير كافية لتحديد عائلة البند."
                : "Insufficient evidence to identify the engineering family.",
            _ => entry.Analysis is null
                ? (arabic ? "راجع الوحدة والتوصيف قبل التسعير." : "Check the unit and description before pricing.")
                : null
        };
        if (status is not null)
        {
            details.Add(status);
        }

        // Add-on notes identical to the description after trimming are skipped as redundant.
        foreach (ScopeAddOn saved in item.ScopeAddOns?.Items ?? [])
        {
            string? note = saved.Decision?.SourceNote;
            if (!string.IsNullOrWhiteSpace(note) && !string.Equals(note.Trim(), item.Description.Trim(), StringComparison.Ordinal))
            {
                AddLabeled(details, ScopeAddOnRuleCatalog.DisplayName(saved, arabic), note);
            }
        }

        return [.. details];
    }

    /// <summary>
    /// SpreadsheetML fixes the order of worksheet children, so a new hyperlinks element goes before
    /// the first element that must follow it, or at the end if none exists.
    /// </summary>
    internal static void Add(XElement sheet, int row, BoqItem item)
    {
        XElement? links = sheet.Element(S + "hyperlinks");
        if (links is null)
        {
            links = new XElement(S + "hyperlinks");
            XElement? after = sheet.Elements().FirstOrDefault(e =>
                e.Name.LocalName is "printOptions" or "headerFooter" or "pageMargins" or "pageSetup"
                    or "rowBreaks" or "colBreaks" or "drawing" or "legacyDrawing" or "extLst");
            if (after is null)
            {
                sheet.Add(links);
            }
            else
            {
                after.AddBeforeSelf(links);
            }
        }

        // The tooltip is cut to 240 characters.
        links.Add(new XElement(S + "hyperlink",
            new XAttribute("ref", "E" + row),
            new XAttribute("location", Anchor(item.Id)),
            new XAttribute("tooltip", item.ItemAnalysisTitle.Length <= 240 ? item.ItemAnalysisTitle : item.ItemAnalysisTitle[..240])));
    }

    /// <summary>
    /// The shape of the embedded JSON; with default serializer options, property names must match
    /// in case.
    /// </summary>
    private sealed record HistoricalNoteFormat(string[] StatusLabels, string[] PriceAuthorityLabels, string[] Separators);
}
