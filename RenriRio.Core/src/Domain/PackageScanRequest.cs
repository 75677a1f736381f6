
/*
 * Immutable request pairing a root folder and mode with optional scan options.
 */
namespace RenriRio.Core.Domain;

public sealed record PackageScanRequest(string RootFolder, PackageMode PackageMode, PackageScanOptions? Options = null);
