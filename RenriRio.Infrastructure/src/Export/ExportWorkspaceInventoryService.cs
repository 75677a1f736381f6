/*
 * Immutable records carrying workspace file entries and an inventory result that bundles them with
 * issue messages, source counts and an integrity flag.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Infrastructure.Export;

public sealed record ExportWorkspaceFile(int Category, string FileName, string SourcePath, string RelativePath, string Kind, string Discipline, string Supplier, string Currency, bool Exists, bool Generated, bool MappingPresent, DateTimeOffset CheckedAt, string Evidence)
{
    /// <summary>
    /// Outside the positional constructor, so set only by initializer or with-expression.
    /// </summary>
    public Guid EntryId { get; init; }
    public Guid? ParentId { get; init; }
    public bool Folder { get; init; }
}

public sealed record ExportWorkspaceInventoryResult(IReadOnlyList<ExportWorkspaceFile> Files, IReadOnlyList<string> Issues, int SourceCount, int UnresolvedSources, bool ProjectIntegrityPassed);
