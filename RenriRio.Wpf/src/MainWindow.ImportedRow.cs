/*
 * Adds to the nested ImportedRow record a Specification property read from its BoqItem, plus a
 * deconstructor that exposes twelve members at once.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    private sealed partial record ImportedRow
    {
        /// <summary>The imported item's specification line, shown under its description.</summary>
        public string Specification => Item.Specification;

        /// <summary>
        /// Positional deconstruction follows this parameter order, so reordering parameters
        /// silently changes what callers receive. The parameters share the property names, so
        /// "this." is required to read the properties.
        /// </summary>
        public void Deconstruct(
            out BoqItem Item, out string ItemNumber, out string Description, out string Unit,
            out decimal Quantity, out decimal FinalRate, out decimal Amount, out string Section,
            out int Sources, out int SourceRow, out decimal OriginalRate, out decimal OriginalAmount)
        {
            (Item, ItemNumber, Description, Unit) = (this.Item, this.ItemNumber, this.Description, this.Unit);
            (Quantity, FinalRate, Amount, Section) = (this.Quantity, this.FinalRate, this.Amount, this.Section);
            (Sources, SourceRow, OriginalRate, OriginalAmount) = (this.Sources, this.SourceRow, this.OriginalRate, this.OriginalAmount);
        }
    }
}
