/*
 * Describes what the setup gets from its host: a working folder, payload extraction, process-stop
 * checks, shortcut writing, registry snapshot and restore, registration, launch, and where the
 * cached installer and registration snapshot go.
 */
namespace RenriRio.Setup;

internal sealed record InstallationPlatform(
    string TemporaryRoot,
    Func<string, CancellationToken, Task> ExtractPayload,
    Action<string> DemandStopped,
    string StartMenuShortcut,
    string DesktopShortcut,
    string? CachedInstaller,
    Action<string, string, string> WriteShortcut,
    Func<Action?> SnapshotRegistration,
    Action<string, ProductManifest> RegisterProduct,
    Action<string> LaunchApplication,
    Action<string>? PersistRegistration);
