/*
 * Describes a QuickDrop job and checks it before any work starts. The job has sources, a
 * destination and two option flags. Validate checks the count of inputs, that each path is
 * absolute and exists, which file types are accepted, and whether the destination fits. The
 * destination rules depend on IsSingleWorkbook: a single workbook gets a new .xlsx file, and any
 * other input gets an existing folder. QuickDropStatePolicy is separate from the request. It maps
 * each UI state to whether the instruction shows, whether a worker is active, and which commands
 * are offered.
 */
namespace RenriRio.LocalBridge;

public sealed record QuickDropRequest(
    Guid Id,
    string[] Sources,
    string Destination,
    bool QuantitySurvey,
    bool Arabic)
{
    public const string LauncherArgument = "--quickdrop";

    /// <summary>
    /// Returns true only for one non-folder path with a workbook extension, compared without regard
    /// to case. For example, ["C:\In\Boq.XLSB"] qualifies. The method does not check that the file
    /// exists.
    /// </summary>
    public static bool IsSingleWorkbook(IReadOnlyList<string> sources)
        => sources.Count == 1
           && Directory.Exists(sources[0]) is false
           && new[] { ".xlsx", ".xlsm", ".xls", ".xlsb" }.Contains(
               Path.GetExtension(sources[0]),
               StringComparer.OrdinalIgnoreCase);

    public void Validate()
    {
        // A null Sources array fails the property pattern, so it is rejected along with an empty
        // Id, zero inputs and more than 256 inputs.
        if (Id == Guid.Empty || Sources is not { Length: > 0 and <= 256 })
            throw new InvalidDataException("Choose between 1 and 256 inputs.");
        foreach (var source in Sources)
        {
            if (!Path.IsPathFullyQualified(source))
                throw new InvalidDataException("Choose absolute input paths.");
            BridgePaths.RejectLinks(source);
            // Folders skip the extension and existence checks. Files must exist and be a workbook
            // or one of the archive types.
            if (Directory.Exists(source)) continue;
            if (!File.Exists(source) || !new[] { ".xlsx", ".xlsm", ".xls", ".xlsb", ".zip", ".rar", ".7z" }
                    .Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Choose existing BOQ workbooks, folders or supported archives.");
        }
        if (!Path.IsPathFullyQualified(Destination))
            throw new InvalidDataException("Choose an absolute output destination.");
        // For a single workbook, the destination is a file path and its parent folder must already
        // exist. Otherwise the destination itself must be an existing folder.
        var parent = IsSingleWorkbook(Sources)
            ? Path.GetDirectoryName(Destination)!
            : Destination;
        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException(parent);
        BridgePaths.RejectLinks(Destination);
        // The output must be .xlsx even when the single source is .xls, .xlsm or .xlsb.
        if (IsSingleWorkbook(Sources)
            && !Path.GetExtension(Destination).Equals(
                ".xlsx",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Save the generated workbook as .xlsx.");
        // Full paths are compared without regard to case, so "C:\Data\A.xlsx" and "c:\data\a.xlsx"
        // count as the same path and are refused.
        if (Sources.Any(source =>
                string.Equals(
                    Path.GetFullPath(source),
                    Path.GetFullPath(Destination),
                    StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "The source cannot be the output destination.");
    }
}

public enum QuickDropUiState
{
    Idle,
    DragHover,
    ActionSelection,
    QuickReview,
    DeepReviewRunning,
    Exporting,
    Validation,
    NeedsRepair,
    Completed,
    RestoringMainApp,
    Error,
    Preparing,
    Dormant,
    Waiting,
    Ready,
    Hover,
    ProcessingExtract,
    ProcessingValidation,
    OutputResult,
    FailedResult,
    PausedResume
}

public sealed record QuickDropStatePolicy(
    bool Instruction,
    bool WorkerActive,
    IReadOnlyList<string> Commands)
{
    /// <summary>
    /// Instruction is true only for Idle and DragHover. WorkerActive is true only for
    /// DeepReviewRunning, Exporting and Validation.
    /// </summary>
    public static QuickDropStatePolicy For(QuickDropUiState state) => state switch
    {
        QuickDropUiState.Idle or QuickDropUiState.DragHover => new(
            true,
            false,
            ["drop", "restore", "close"]),
        QuickDropUiState.ActionSelection => new(
            false,
            false,
            ["export", "import", "cancel", "restore"]),
        QuickDropUiState.QuickReview => new(
            false,
            false,
            ["review", "deep-review", "rescan", "cancel", "restore"]),
        QuickDropUiState.DeepReviewRunning or QuickDropUiState.Exporting
            or QuickDropUiState.Validation => new(
                false,
                true,
                ["cancel", "review", "restore"]),
        QuickDropUiState.NeedsRepair => new(
            false,
            false,
            ["repair", "review", "open-partial", "cancel", "restore"]),
        QuickDropUiState.Completed => new(
            false,
            false,
            ["open", "undo-preview", "review", "restore"]),
        QuickDropUiState.RestoringMainApp => new(false, false, []),
        _ => new(false, false, ["retry", "review", "cancel", "restore"])
    };
}
