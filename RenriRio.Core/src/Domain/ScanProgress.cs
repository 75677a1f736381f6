/*
 * A snapshot of scan progress with phase, path, running counts and message; the theme defaults to
 * Neutral and the item counts to null.
 */
namespace RenriRio.Core.Domain;

public sealed record ScanProgress(
    string Phase,
    string CurrentPath,
    int FoldersScanned,
    int ExcelFilesFound,
    int FilesProbed,
    int AcceptedFiles,
    int ReviewFiles,
    string Message,
    DisciplineTheme DetectedTheme = DisciplineTheme.Neutral,
    int? ItemsCompleted = null,
    int? ItemsTotal = null);
