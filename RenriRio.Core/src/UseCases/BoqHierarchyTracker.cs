using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Builds the actual executable hierarchy as rows are scanned in source order.</summary>
public sealed class BoqHierarchyTracker(
    WorkbookSheetData sheet,
    int descriptionColumn,
    int quantityColumn,
    int unitColumn,
    int itemNumberColumn = 0)
{
    /// <summary>
    /// This is the stack of open headings by indent level. Each entry keeps the scope that was
    /// active when it was opened beneath a deeper indent.
    /// </summary>
    private readonly List<(int Level, string Text, int Row, string GoverningScope)> parents = [];
    private string scope = "";
    private int scopeRow;

    // A general-scope block stays "open" as the governing description until
    // the first numbered row that is no longer a descendant of the block's
    // code (e.g. item 2 following block 1.1's items) supersedes it.
    private string numberedScope = "";
    private bool hasNumberedChild;

    // Track the building/floor location apart from the section hierarchy.
    private string location = "";

    // Open-XML columnar readers may omit empty cells. Direct index probing is O(1)
    // for dense sheets; a sparse reader gets one O(n) row-number map instead of
    // O(n) IndexOf calls for every grouped scopes row.
    private Dictionary<int, int>? sparsePositions;
    /// <summary>
    /// Dense sheets store row N at index N-1. Any mismatch builds a single row-number map, and an
    /// unknown row returns -1.
    /// </summary>
    private int Position(WorkbookRow row)
    {
        var direct = row.RowIndex - 1;
        if ((uint)direct < (uint)sheet.Rows.Count && sheet.Rows[direct].RowIndex == row.RowIndex)
        {
            return direct;
        }
        sparsePositions ??= sheet.Rows
            .Select((r, p) => (r.RowIndex, p))
            .ToDictionary(pair => pair.RowIndex, pair => pair.p);
        return sparsePositions.GetValueOrDefault(row.RowIndex, -1);
    }

    private bool HasFollowingMeasurement(WorkbookRow row)
    {
        var position = Position(row);
        if (position < 0)
        {
            return false;
        }
        // Looks at most four rows ahead for a unit together with a quantity that contains a digit.
        for (var index = position + 1; index < Math.Min(sheet.Rows.Count, position + 5); index++)
        {
            var next = sheet.Rows[index];
            if (next.ValueAt(unitColumn).Trim().Length > 0 &&
                next.ValueAt(quantityColumn).Any(char.IsDigit))
            {
                return true;
            }
        }
        return false;
    }

    public StructuralBoqRole Observe(WorkbookRow row, string text)
    {
        // A short "Building 3" or "Floor (2)" line sets the location and never enters the heading
        // stack. Any other row clears the location.
        if (Regex.IsMatch(
            TextNormalizer.NormalizeForDiscipline(text).Trim(),
            @"^(?:(?:building|block|floor|zone|level|مبني|مبنى|مجمع سكني|دور|طابق|منطقه)\s+(?:no\.?\s*|رقم\s*)?)[\(\[\s]*[a-z0-9٠-٩]+[\)\]\s]*$",
            RegexOptions.IgnoreCase))
        {
            location = text.Trim();
            return StructuralBoqRole.Location;
        }
        location = "";
        var level = row.Cells.GetValueOrDefault(descriptionColumn)?.Indent ?? 0;
        var words = Regex.Matches(text, @"\S+").Count;
        var letters = text.Where(c => char.IsUpper(c) || char.IsLower(c)).ToArray();
        var upperCase = letters.Length > 0 && letters.All(c => !char.IsLower(c));
        // A merge that starts on this row and spans past the description column
        // marks a scope paragraph laid across the table.
        var mergedAcross = (sheet.MergedRanges ?? []).Any(m =>
            m.StartRow == row.RowIndex && m.StartColumn <= descriptionColumn && m.EndColumn > descriptionColumn);
        var hasFollowingMeasurement = HasFollowingMeasurement(row);
        // A sentence directly under the scope can extend it even when short, as long as it ends
        // with a period or is merged across and measured rows follow.
        var followsScope = scope.Length > 0 && scopeRow + 1 == row.RowIndex && !upperCase && words >= 5 &&
                           (text.TrimEnd().EndsWith('.') || mergedAcross) && hasFollowingMeasurement;
        var proseParagraph = followsScope || words >= 12 || text.Length >= 100 || text.Contains('\n') ||
                             mergedAcross && words >= 7;
        // An all-caps line stays a heading unless it is a long paragraph.
        if (proseParagraph && (!upperCase || words >= 16) &&
            (hasFollowingMeasurement || parents.Count > 0 || scope.Length > 0))
        {
            // New scope text belongs to the following measured rows. A prose
            // paragraph that continues the governing scope stays inclusive.
            var continues = scope.Length > 0 && scopeRow + 1 == row.RowIndex;
            // A paragraph on the next row is appended to the scope, dropping duplicate text. Any
            // other paragraph replaces it and resets the numbered block.
            scope = continues ? JoinDistinct(scope, text) : text.Trim();
            scopeRow = row.RowIndex;
            if (!continues)
            {
                numberedScope = NumberedCode(row);
                hasNumberedChild = false;
            }
            return continues ? StructuralBoqRole.Continuation : StructuralBoqRole.GeneralScope;
        }
        // A heading inherits the current scope only when it is indented deeper than the open
        // heading above it.
        var governingScope = parents.Count > 0 && level > parents[^1].Level ? scope : "";
        // Headings at the same or shallower indent are closed before the new one is pushed.
        while (parents.Count > 0 && parents[^1].Level >= level)
        {
            parents.RemoveAt(parents.Count - 1);
        }
        parents.Add((level, text.Trim(), row.RowIndex, governingScope));
        scope = "";
        scopeRow = 0;
        numberedScope = "";
        hasNumberedChild = false;
        return parents.Count <= 1 ? StructuralBoqRole.Section : StructuralBoqRole.Subsection;
    }

    /// <summary>
    /// Priority: the open scope, then the nearest inherited heading scope, then the item's own text
    /// with FromItemText set.
    /// </summary>
    public GoverningBoqContext ForItem(string description, WorkbookRow? measuredRow = null)
    {
        if (measuredRow is not null && numberedScope.Length > 0)
        {
            var code = NumberedCode(measuredRow);
            // A code such as "1.1.3" under block "1.1" marks the block as having children. The
            // trailing dot keeps "1.10" from matching.
            if (code.StartsWith(numberedScope + ".", StringComparison.Ordinal))
            {
                hasNumberedChild = true;
            }
            else if (hasNumberedChild && code.Length > 0 && code != numberedScope)
            {
                // The block concluded (an ancestor's next numbered assembly) and
                // stays closed: no later descendant reopens it.
                scope = "";
                scopeRow = 0;
                numberedScope = "";
                hasNumberedChild = false;
            }
        }
        if (scope.Length > 0)
        {
            return new GoverningBoqContext(scope, ParentTexts(), scopeRow, false);
        }
        // Fall back to the scope that governed the nearest heading opened under one.
        var nearest = parents.LastOrDefault(x => x.GoverningScope.Length > 0);
        if (nearest.GoverningScope is { Length: > 0 })
        {
            return new GoverningBoqContext(
                nearest.GoverningScope,
                ParentTexts(),
                nearest.Row,
                false);
        }
        return new GoverningBoqContext(description.Trim(), ParentTexts(), 0, true);
    }

    private string NumberedCode(WorkbookRow row)
    {
        if (itemNumberColumn <= 0)
        {
            return "";
        }

        // For example, "١.٢." becomes "1.2". Codes that are not dotted numbers return empty, so
        // they neither extend nor close a block.
        var value = TextNormalizer.WesternizeDigits(row.ValueAt(itemNumberColumn).Trim().TrimEnd('.'));
        return Regex.IsMatch(value, @"^\d+(?:\.\d+)*$",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            ? value
            : "";
    }

    private string[] ParentTexts() => parents.Select(x => x.Text)
        .Concat(location.Length > 0 ? [location] : Array.Empty<string>()).ToArray();

    /// <summary>
    /// Duplicates are compared ignoring case and runs of whitespace, and the first occurrence is
    /// kept.
    /// </summary>
    public static string JoinDistinct(params string[] descriptions) =>
        string.Join("\n", descriptions.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .DistinctBy(x => Regex.Replace(x.Normalize().ToUpperInvariant(), @"\s+", " ")));
}

public sealed record GoverningBoqContext(
    string GeneralDescription,
    string[] Parents,
    int GoverningRow,
    bool FromItemText);
