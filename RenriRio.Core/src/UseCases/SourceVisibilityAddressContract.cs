namespace RenriRio.Core.UseCases;

/// <summary>
/// Serializable inventory address fields for provider-neutral selection.
/// </summary>
/// <param name="FolderId">Provider folder identifier.</param>
/// <param name="WorkbookId">Provider workbook identifier.</param>
/// <param name="SheetId">Provider worksheet identifier.</param>
/// <param name="Path">Filesystem path.</param>
/// <param name="Workbook">Workbook title or technical label.</param>
/// <param name="Sheet">Worksheet name.</param>
public sealed record SourceVisibilityAddress(
    string FolderId,
    string WorkbookId,
    string SheetId,
    string Path,
    string Workbook,
    string Sheet);

/// <summary>
/// Source-agnostic inventory node returned by provider discovery.
/// </summary>
/// <param name="Id">Unique inventory transport identifier.</param>
/// <param name="ParentId">Optional parent node identifier.</param>
/// <param name="Level">Depth and decision axis.</param>
/// <param name="Name">Folder, workbook, or worksheet name.</param>
/// <param name="Location">Relative or technical source location.</param>
/// <param name="Workbook">Containing workbook name.</param>
/// <param name="FileCount">Workbook fanout under a folder.</param>
/// <param name="SheetCount">Worksheet fanout under a folder or workbook.</param>
/// <param name="ItemCount">Discoverable item count.</param>
/// <param name="Classification">Diagnostic discipline, stage, system, and scope.</param>
public sealed record SourceVisibilityNode(
    string Id,
    string? ParentId,
    SourceVisibilityLevel Level,
    string Name,
    string Location,
    string Workbook,
    int FileCount,
    int SheetCount,
    int ItemCount,
    SourceVisibilityClassification Classification);

/// <summary>
/// Aggregate source visibility counts.
/// </summary>
public sealed record SourceVisibilitySummary(
    int IncludedItems,
    int ExcludedItems,
    int PartialItems,
    int ReviewItems,
    int SelectedFolders,
    int SelectedFiles,
    int SelectedSheets);
