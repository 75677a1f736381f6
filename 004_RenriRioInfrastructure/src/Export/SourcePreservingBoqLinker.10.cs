namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
}
