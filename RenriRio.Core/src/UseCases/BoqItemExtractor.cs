/*
 * Checks a classified BOQ item against its destination discipline before it is admitted. If the
 * integrity guard accepts the item, the method returns true; if the guard rejects it, the item
 * goes into the review list with the guard's message and the method returns false.
 */
using System.Net.Mail;

using RenriRio.Core.Domain;
using RenriRio.Core.Classification;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Extracts raw BOQ line-items from source tender documents.
/// </summary>
public sealed partial class BoqItemExtractor
{
    private readonly IReadOnlyList<TaxonomyRule> taxonomy;
    private readonly MepDisciplineClassifier disciplineClassifier;

    private static bool TryAdmitFinalItem(BoqItem item, MepDiscipline destination, Guid batch, List<UnclassifiedSourceItem> review)
    {
        try
        {
            DisciplineIntegrityGuard.ValidateDestination(item, destination, batch);
            return true; // This signifies success; caller proceeds to add it
        }
        catch (DisciplineIntegrityException ex)
        {
            // Clears any earlier review row for the same file, sheet and row, comparing file and
            // sheet case-insensitively, so the item is listed only once.
            review.RemoveAll(row => row.SourceFile.Equals(item.SourceFile, StringComparison.OrdinalIgnoreCase)
                && row.SourceSheet.Equals(item.SourceSheet, StringComparison.OrdinalIgnoreCase)
                && row.SourceRow == item.SourceRow);
            // The guard's exception message becomes the review reason, kept alongside the item's
            // classification details.
            review.Add(new UnclassifiedSourceItem(item.SourceFile, item.SourceRelativePath, item.SourceSheet, item.SourceRow, item.ItemNumber, item.Description, item.Unit, item.Quantity, ex.Message, batch, item.Discipline, item.ClassificationConfidence, item.NormalizedDescription, item.Section, item.ClassifierVersion, batch, item.OriginalUnitRate, item.OriginalAmount, item.WorkStage, item.HasUnresolvedSourceQuantity));
            return false;
        }
    }
}
