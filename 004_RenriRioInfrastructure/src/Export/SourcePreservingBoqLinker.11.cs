using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>The row being written and its number, handed by reference to the cell writers.</summary>
    private struct Ctx
    {
        public XElement row;
        public int rowIndex;
    }
}
