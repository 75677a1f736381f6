/*
 * Staged-processing settings; Default has three representative rows per sheet and caching enabled.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepStagedProcessingOptions(
    int RepresentativeRowsPerSheet = 3,
    bool EnableWorkbookCache = true)
{
    public static MepStagedProcessingOptions Default { get; } = new();
}
