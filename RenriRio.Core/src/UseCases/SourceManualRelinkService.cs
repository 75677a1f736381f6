/*
 * Records for manually relinking source rows: each entry pairs a source occurrence with its saved
 * item, an optional linked item id and a review flag, and a match tags an entry with its kind.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed record ManualSourceEntry(
    string Key,
    SourceOccurrence Source,
    BoqItem SavedItem,
    Guid? LinkedItemId,
    bool NeedsReview)
{
    public string Description => Source.ItemDescription;
    public string Unit => Source.OriginalUnit;

    /// <summary>
    /// Empty parts are dropped and only the file name is kept, so Package "A", empty Building, file
    /// "x/y.xlsx", Sheet "S", empty Section and row 5 give "A · y.xlsx · S · #5".
    /// </summary>
    public string Location => string.Join(
        " · ",
        new[] { Source.Package, Source.Building, Path.GetFileName(Source.SourceFile), Source.SourceSheet, Source.SourceSection, $"#{Source.SourceRow}" }
            .Where(static s => s.Length > 0));
}

public sealed record ManualSourceMatch(ManualSourceEntry Entry, ManualMatchKind Kind);
