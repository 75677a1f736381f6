// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From ProductOperations.cs: another
// version of InstallationPlatform (CachedInstaller and SnapshotRegistration's result not nullable, PersistRegistration
// optional). InstallationPlatform.cs declares the one the install transaction and Setup's callers use.
namespace RenriRio.Setup;

/// <summary>
/// Every install step reaches the system through these delegates, so the steps can run against
/// substitutes.
/// </summary>
internal sealed record InstallationPlatform(
    string TemporaryRoot,
    Func<string, CancellationToken, Task> ExtractPayload,
    Action<string> DemandStopped,
    string StartMenuShortcut,
    string DesktopShortcut,
    string CachedInstaller,
    Action<string, string, string> WriteShortcut,
    Func<Action> SnapshotRegistration,
    Action<string, ProductManifest> RegisterProduct,
    Action<string> LaunchApplication,
    Action<string>? PersistRegistration = null);
