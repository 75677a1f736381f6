/*
 * Import counts by item stage, the discipline targeted, and whether the import was partial.
 */
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Packaging;

public sealed record PackageImportResult(int Workbooks, int SourceItems,
    int CanonicalItems, int Consolidated, int ReviewItems,
    MepDiscipline? Target)
{
    public bool Partial { get; init; }
}
