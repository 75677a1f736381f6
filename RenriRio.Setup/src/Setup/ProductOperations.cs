/*
 * Immutable records holding the user's install choices and a product manifest that lists each
 * shipped file with its path, byte size and SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenriRio.Setup;

internal sealed record InstallOptions(
    string InstallDirectory,
    bool CreateDesktopShortcut,
    bool CreateStartMenuShortcut,
    bool LaunchAfterInstall,
    bool RegisterProduct)
{
    /// <summary>
    /// Init-only rather than positional, so it stays null unless set in an object initializer.
    /// </summary>
    internal Func<string, Task>? VerifyUpdatedStartup { get; init; }
}

internal sealed record ProductFile(
    string Path,
    long Bytes,
    string SHA256);

internal sealed record ProductManifest(
    int Schema,
    string Product,
    string Version,
    List<ProductFile> Files,
    string? Channel = null);
