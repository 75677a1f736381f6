/*
 * An immutable snapshot of a package: its title, BOQ items, source-file count, and main and nested
 * flags, both of which default to false.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

internal sealed record QsPackageState(
    string Title,
    IReadOnlyList<BoqItem> Items,
    int SourceFiles,
    bool Main = false,
    bool Nested = false);
