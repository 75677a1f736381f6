/*
 * Installs, upgrades and uninstalls a per-user application from a zip payload embedded in the
 * setup executable, and rolls back a failed install. The short InstallAsync overload fills an
 * InstallationPlatform with real Windows operations and passes it to the transactional overload.
 * That overload extracts the payload, checks it against its manifest, checks free space and copies
 * every file it may touch into a backup journal. It then replaces files, deletes obsolete ones,
 * writes shortcuts and registers. On failure the journal and a registry snapshot restore the
 * previous state; if that is incomplete, the workspace and a pending marker are kept for manual
 * recovery. UninstallAsync removes what the installed manifest lists, plus shortcuts and,
 * optionally, the registration and cached installer.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using RenriRio.Updates;

namespace RenriRio.Setup;

internal static class InstallerEngine
{
    internal const string ProductName = "MEP RalviNo";
    /// <summary>
    /// Must equal the payload manifest's Product field during verification, and is written as the
    /// uninstall entry's DisplayName.
    /// </summary>
    private const string RegistrationName = "MEP RalviNo";
    private const string MainExecutable = "MEP RalviNo.exe";
    /// <summary>
    /// Per-user uninstall key: InstalledOrDefaultDirectory reads it, Register writes it,
    /// SnapshotRegistration restores it and UninstallAsync deletes it.
    /// </summary>
    private const string UninstallRegistry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MEP RalviNo";
    /// <summary>
    /// The same file name is used inside the payload and at the install root; verification expects
    /// it in the payload, and it is the last product file replaced.
    /// </summary>
    private const string ManifestName = "MEP RalviNo.install-manifest.json";
    private const string ResourceName = "RenriRio.Setup.Payload.zip";
    /// <summary>
    /// Appended to the main shortcut's base name to form the second shortcut; CreateShortcut
    /// recognises this suffix to add the --quickdrop argument.
    /// </summary>
    private const string QuickDropSuffix = " - Quick Drop Box.lnk";
    private const string MainShortcutArguments = "";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// The first entry is the main executable's base name, which matches the second entry
    /// case-insensitively, so Distinct leaves four names to check.
    /// </summary>
    internal static IReadOnlyList<string> ApplicationProcessNames { get; } = new[]
    {
        Path.GetFileNameWithoutExtension(MainExecutable),
        "MEP RalviNo",
        "MEP RalviNo Sandbox",
        "RalviNo.QuickDrop",
        "RalviNo.PackageWorker"
    }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// ToString(4) gives all four version parts; the payload manifest must carry exactly this
    /// string, and it is the target version written into the pending marker when rollback is
    /// incomplete.
    /// </summary>
    internal static string ProductVersion =>
        typeof(InstallerEngine).Assembly.GetName().Version?.ToString(4)
        ?? throw new InvalidOperationException("The compiled customer installer version is missing.");
    internal static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", ProductName);

    /// <summary>
    /// Uses the InstallLocation from the uninstall key when it is present and not blank; a missing
    /// key, a missing or blank value, or denied registry access falls back to DefaultDirectory.
    /// </summary>
    internal static string InstalledOrDefaultDirectory()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallRegistry);
            if (key?.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                return location;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Opening folder selection must not depend on registry deployment policy.
        }
        return DefaultDirectory;
    }

    /// <summary>
    /// Production entry point. The workspace gets a fresh GUID-named temp folder, so the overload's
    /// "already exists" check normally passes. CachedInstaller is null when setup itself runs from
    /// the cached copy, so that running file is neither captured nor marked as changed.
    /// </summary>
    internal static Task InstallAsync(InstallOptions options, IProgress<int>? progress = null, CancellationToken token = default)
    {
        return InstallAsync(options, progress, token, new InstallationPlatform(
            Path.Combine(Path.GetTempPath(), ".mepx-setup-" + Guid.NewGuid().ToString("N")),
            ExtractPayloadAsync, DemandApplicationsStopped, StartMenuShortcut, DesktopShortcut,
            IsCurrentCachedInstaller ? null : Path.Combine(InstallerCacheDirectory, "MEP RalviNo Setup.exe"), CreateShortcut,
            SnapshotRegistration, Register, executable =>
            {
                // Shell execute with the executable's own folder as working directory;
                // MainShortcutArguments is empty, matching the main shortcut.
                var start = new ProcessStartInfo(executable)
                {
                    WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
                    UseShellExecute = true,
                    Arguments = MainShortcutArguments
                };
                // The using only releases this process handle; the launched application keeps
                // running. A null result is treated as a launch failure.
                using var launched = Process.Start(start)
                    ?? throw new InvalidOperationException("Windows did not start the installed application.");
            }, PersistRegistrationSnapshot));
    }

    /// <summary>
    /// Runs the install in a fixed order: validate the root, lock, check for running processes,
    /// extract and verify, block downgrades, check space, capture snapshots, write the recovery
    /// plan, check processes again, write the pending marker, replace files, delete obsolete files,
    /// replace the manifest, write shortcuts, register, record the commit, remove the marker, then
    /// run optional startup verification. Each step that changes something is first captured in the
    /// journal, so the catch block can undo it.
    /// </summary>
    internal static async Task InstallAsync(
        InstallOptions options,
        IProgress<int>? progress,
        CancellationToken token,
        InstallationPlatform platform)
    {
        // A normalized absolute path with no trailing separator; later prefix checks append the
        // separator to it themselves.
        string installRoot = ValidateInstallRoot(options.InstallDirectory);
        // Held until the method returns, including rollback and the post-install launch.
        using var transactionLock = UpdateRecovery.AcquireInstallationLock(installRoot);
        // Written before the first change to the install root and deleted only after the commit
        // record exists; if rollback is incomplete it is rewritten to point at the kept workspace.
        string pendingPath = Path.Combine(installRoot, "MEP RalviNo.update-pending.json");
        // Checked before any work, and again just before changes begin, because extraction and
        // hashing give time for the application to be started.
        platform.DemandStopped(installRoot);
        string workingRoot = platform.TemporaryRoot;
        string payload = Path.Combine(workingRoot, "payload");
        string backup = Path.Combine(workingRoot, "backup");
        // The workspace must be new, so stale payload or backup files from another run cannot mix
        // with this one.
        if (Directory.Exists(workingRoot) || File.Exists(workingRoot))
            throw new IOException("The setup workspace already exists.");
        Directory.CreateDirectory(payload);
        Directory.CreateDirectory(backup);
        // Snapshots go into the backup folder; the finally block deletes them unless recovery must
        // be kept.
        var files = new InstallationFileJournal(backup);
        // Restore delegate from SnapshotRegistration; the catch block invokes it only after
        // registration has started.
        Action? registrySnapshot = null;
        bool registrationChanged = false;
        // Set only when rollback is incomplete; it makes the finally block keep the workspace.
        bool preserveRecovery = false;

        try
        {
            progress?.Report(5);
            // Extraction creates files with CreateNew, so the payload folder fills only from the
            // archive.
            await platform.ExtractPayload(payload, token).ConfigureAwait(false);
            ProductManifest manifest = await ReadAndVerifyManifestAsync(payload, token).ConfigureAwait(false);
            progress?.Report(20);

            // Checks the root and all its ancestors before anything is read from or written under
            // it.
            RejectReparsePoints(installRoot);
            string manifestPath = Path.Combine(installRoot, ManifestName);
            RejectReparsePoints(manifestPath);
            // Null on a fresh install, which leaves obsolete empty and skips the downgrade check.
            ProductManifest? existing = await ReadManifestIfPresentAsync(manifestPath, token).ConfigureAwait(false);
            // Only a strictly higher installed version is rejected, so reinstalling the same
            // version repairs the installation.
            if (existing != null && UpdateProtocol.TechnicalVersion(existing.Version) > UpdateProtocol.TechnicalVersion(manifest.Version))
                throw new InvalidDataException("A newer application is already installed. Downgrades are not permitted.");

            // Case-insensitive like Windows file names: an old "Lib\A.dll" and a new "lib\a.dll"
            // count as the same file, which is replaced rather than deleted.
            var newPaths = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Files the old manifest listed and the new one does not; each goes through SafeChild,
            // so an installed manifest cannot point outside the root.
            string[] obsolete = existing?.Files
                .Where(file => !newPaths.Contains(file.Path))
                .Select(file => SafeChild(installRoot, file.Path))
                .ToArray() ?? [];
            // Runs before any snapshot is copied, so a full disk fails with nothing written.
            CheckUpgradeSpace(installRoot, manifest, obsolete, options, platform, manifestPath, pendingPath);

            // Capture copies each existing target into the backup folder; every path later passed
            // to Changing must be captured here first.
            foreach (ProductFile file in manifest.Files)
                files.Capture(SafeChild(installRoot, file.Path));
            foreach (string removedPath in obsolete)
                files.Capture(removedPath);
            files.Capture(manifestPath);

            // Two entries per location, the main shortcut and its Quick Drop sibling, sharing one
            // enabled flag; disabled ones are captured too because they get deleted.
            var shortcuts = ShortcutPaths(platform.StartMenuShortcut, options.CreateStartMenuShortcut)
                .Concat(ShortcutPaths(platform.DesktopShortcut, options.CreateDesktopShortcut)).ToArray();
            foreach (var (shortcutPath, _) in shortcuts) files.Capture(shortcutPath);
            if (options.RegisterProduct)
            {
                // Preserve the uninstaller target for reviewed manual recovery even when an
                // older release replaces it using direct CLR file APIs.
                if (platform.CachedInstaller != null) files.Capture(platform.CachedInstaller);
                // Taken before any registry write; the delegate restores the key exactly as it is
                // now.
                registrySnapshot = platform.SnapshotRegistration();
            }
            // Captured so that a marker left by an earlier interrupted run is put back on
            // rollback.
            files.Capture(pendingPath);
            // Written after every capture, so it lists each backup with its hash; CreateNew fails
            // if a plan already exists.
            files.PersistRecoveryPlan(installRoot, existing?.Version, manifest.Version);
            if (options.RegisterProduct)
                platform.PersistRegistration?.Invoke(Path.Combine(backup, "registration.json"));

            // Cancelling here leaves nothing marked Changed, so rollback restores nothing and just
            // removes the workspace.
            token.ThrowIfCancellationRequested();
            platform.DemandStopped(installRoot);
            // A fresh install root may not exist yet.
            Directory.CreateDirectory(installRoot);
            // Changing is marked before each write, so a write that fails halfway is still
            // restored or removed by RollBack.
            files.Changing(pendingPath);
            await UpdateFiles.SaveAtomicAsync(
                pendingPath,
                JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, targetVersion = manifest.Version, recoveryRoot = workingRoot }, JsonOptions),
                token).ConfigureAwait(false);
            // Copying moves progress from 20 to 85. Example: with 10 files, after 4 copies it
            // reports 20 + (int)(65.0 * 4 / 10) = 46.
            int copied = 0;
            foreach (ProductFile file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                string source = SafeChild(payload, file.Path);
                string target = SafeChild(installRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                files.Changing(target);
                // Each file is copied from the verified payload through a staged rename, so the
                // target is either the old file or the complete new one.
                CopyFileAtomically(source, target);
                copied++;
                progress?.Report(20 + (int)(65.0 * copied / Math.Max(1, manifest.Files.Count)));
            }
            // Obsolete files are removed only after all new files are in place.
            foreach (string removedPath in obsolete)
            {
                token.ThrowIfCancellationRequested();
                files.Changing(removedPath);
                DeleteIfExists(removedPath);
            }

            token.ThrowIfCancellationRequested();
            files.Changing(manifestPath);
            // Replaced last, so until this point the installed manifest still describes the
            // previous file set.
            CopyFileAtomically(Path.Combine(payload, ManifestName), manifestPath);
            // Enabled shortcuts are written and disabled ones deleted; clearing an option removes
            // a shortcut left by an earlier install.
            foreach (var item in shortcuts)
            {
                files.Changing(item.Path);
                if (item.Enabled)
                    platform.WriteShortcut(item.Path, Path.Combine(installRoot, MainExecutable), installRoot);
                else DeleteIfExists(item.Path);
            }
            if (options.RegisterProduct)
            {
                // Register may overwrite the cached installer copy, so it must be restorable.
                if (platform.CachedInstaller != null) files.Changing(platform.CachedInstaller);
                // Set before the call, so a partly written registration is still reverted.
                registrationChanged = true;
                platform.RegisterProduct(installRoot, manifest);
            }
            token.ThrowIfCancellationRequested();
            // The commit record is written into the workspace before the pending marker is
            // removed; on success the finally block deletes the workspace.
            await UpdateFiles.SaveAtomicAsync(
                Path.Combine(backup, "committed.json"),
                JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, targetVersion = manifest.Version, committedAt = DateTimeOffset.UtcNow }, JsonOptions),
                token).ConfigureAwait(false);
            DeleteIfExists(pendingPath);
            // Runs inside the try, so a failed startup check rolls back files and registration
            // like any other failure.
            if (options.VerifyUpdatedStartup is { } verify) await verify(installRoot).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            var failures = new List<Exception>();
            // The registry is restored first; a failure there makes RollBack keep the pending
            // marker.
            if (registrationChanged && registrySnapshot != null)
            {
                try { registrySnapshot(); }
                catch (Exception registration) { failures.Add(registration); }
            }
            // RollBack restores the marker only when there was no registry failure and every file
            // restore succeeded.
            failures.AddRange(files.RollBack(pendingPath, preservePending: failures.Count != 0));
            if (failures.Count != 0)
            {
                preserveRecovery = true;
                try
                {
                    // Uses CancellationToken.None so a cancelled install cannot skip recording
                    // where the recovery files are.
                    await UpdateFiles.SaveAtomicAsync(
                        pendingPath,
                        JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, targetVersion = ProductVersion, recoveryRoot = workingRoot }, JsonOptions),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception pendingFailure)
                {
                    failures.Add(pendingFailure);
                }
                // The original exception comes first, followed by every restore failure.
                throw new AggregateException(
                    "Setup could not restore every previous item. Recovery files remain at: " + workingRoot,
                    [exception, .. failures]);
            }
            // Rollback was complete, so the original exception is rethrown with its stack.
            throw;
        }
        finally
        {
            // Best effort; a workspace that cannot be deleted is left behind silently.
            if (!preserveRecovery) TryDeleteDirectory(workingRoot);
        }
        progress?.Report(100);
        // A launch failure does not undo the completed install; it is reported as a separate
        // error.
        if (options.LaunchAfterInstall)
        {
            try
            {
                string executable = Path.Combine(installRoot, MainExecutable);
                platform.LaunchApplication(executable);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "Installation completed, but MEP RalviNo could not be opened. Open it from its installed shortcut.",
                    exception);
            }
        }
    }

    /// <summary>
    /// Deletes only files listed in the installed manifest, so other files stay and folders go only
    /// when empty. Without a manifest no product files are touched, but shortcuts and, if
    /// requested, registration and cache are still removed.
    /// </summary>
    internal static async Task UninstallAsync(InstallOptions options, CancellationToken token = default)
    {
        string installRoot = ValidateInstallRoot(options.InstallDirectory);
        using var transactionLock = UpdateRecovery.AcquireInstallationLock(installRoot);
        // Refuses while an interrupted install is pending, so uninstall does not delete the files
        // recovery needs.
        if (UpdateRecovery.InstallationPending(installRoot))
            throw new InvalidOperationException(
                "Complete or recover the interrupted installation before uninstalling. Keep the recovery files.");
        // Uses the real process check directly; this path takes no InstallationPlatform.
        DemandApplicationsStopped(installRoot);
        string manifestPath = Path.Combine(installRoot, ManifestName);
        RejectReparsePoints(manifestPath);
        ProductManifest? manifest = await ReadManifestIfPresentAsync(manifestPath, token).ConfigureAwait(false);
        if (manifest != null)
        {
            foreach (ProductFile file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                DeleteIfExists(SafeChild(installRoot, file.Path));
            }
            DeleteIfExists(manifestPath);
            RemoveEmptyDirectories(installRoot);
        }
        // The enabled flag is ignored here; ShortcutPaths just yields both shortcut names in both
        // locations.
        foreach (var item in ShortcutPaths(StartMenuShortcut, false).Concat(ShortcutPaths(DesktopShortcut, false)))
            DeleteIfExists(item.Path);
        if (options.RegisterProduct)
        {
            // Denied registry access is ignored, so the installer cache is still removed.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistry, throwOnMissingSubKey: false); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException) { }
            RemoveInstallerCache();
        }
    }

    /// <summary>
    /// Unpacks the embedded archive into the workspace: directory entries are skipped, names are
    /// deduplicated case-insensitively, every entry goes through SafeChild, and each file is
    /// created with CreateNew.
    /// </summary>
    private static async Task ExtractPayloadAsync(string destination, CancellationToken token)
    {
        await using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("This setup package does not contain the customer application payload.");
        using var archive = new ZipArchive(resource, ZipArchiveMode.Read, leaveOpen: false);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(entry.Name)) continue; // Directory entry.
            string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Two entries such as "a.txt" and "A.TXT" would map to one Windows file, so the
            // payload is rejected.
            if (!names.Add(relative))
                throw new InvalidDataException("The setup payload contains duplicate entries.");
            string target = SafeChild(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using Stream input = entry.Open();
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            await input.CopyToAsync(output, token).ConfigureAwait(false);
            await output.FlushAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Accepts the payload only if the manifest matches this setup (schema 1, product name, exact
    /// version, channel, at least one file). The files on disk must be exactly the listed files
    /// plus the manifest, and each file must match its listed size and SHA-256.
    /// </summary>
    private static async Task<ProductManifest> ReadAndVerifyManifestAsync(string root, CancellationToken token)
    {
        ProductManifest manifest = await ReadManifestIfPresentAsync(Path.Combine(root, ManifestName), token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The customer payload manifest is missing.");
        if (manifest.Schema != 1 || manifest.Product != RegistrationName || manifest.Version != ProductVersion || manifest.Files.Count == 0)
            throw new InvalidDataException("The customer payload manifest is not valid for this setup.");
        if (manifest.Channel != "customer-stable")
            throw new InvalidDataException("The payload belongs to a different Customer release channel.");
        // The manifest is part of the expected set, so any extra, missing or misnamed file makes
        // SetEquals fail.
        var expected = manifest.Files.Select(file => file.Path).Append(ManifestName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var actual = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!expected.SetEquals(actual))
            throw new InvalidDataException("The customer payload file set does not match its manifest.");

        foreach (ProductFile file in manifest.Files)
        {
            string path = SafeChild(root, file.Path);
            var info = new FileInfo(path);
            // The cheap length check runs before hashing.
            if (!info.Exists || info.Length != file.Bytes)
                throw new InvalidDataException("A customer payload file has an invalid size: " + file.Path);
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
            // Convert.ToHexString returns uppercase, so the comparison ignores case.
            if (!hash.Equals(file.SHA256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A customer payload file failed integrity verification: " + file.Path);
        }
        return manifest;
    }

    /// <summary>
    /// Returns null when the file is absent; JSON containing just null also deserializes to null.
    /// </summary>
    private static async Task<ProductManifest?> ReadManifestIfPresentAsync(string path, CancellationToken token)
    {
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        return await JsonSerializer.DeserializeAsync<ProductManifest>(stream, JsonOptions, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks free space per volume before snapshots are taken. Example: with the install root and
    /// temp on the same drive, a file growing from 4 MB to 10 MB adds 6 MB growth and 10 MB
    /// largest-file headroom for the staging copy. The 4 MB backup is also counted, plus 1 MiB, so
    /// 21 MB is required.
    /// </summary>
    private static void CheckUpgradeSpace(
        string root,
        ProductManifest manifest,
        IEnumerable<string> obsolete,
        InstallOptions options,
        InstallationPlatform platform,
        string manifestPath,
        string pendingPath)
    {
        // Missing files count as zero bytes.
        static long Existing(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
        var backups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var volumes = new Dictionary<string, (long NewBytes, long BackupBytes)>(StringComparer.OrdinalIgnoreCase);
        // Records growth (new size minus existing, never negative) and the largest single file per
        // volume root, and adds the path to the backup set.
        void Account(string path, long bytes)
        {
            // Grouped by path root, for example "C:\".
            string key = Path.GetPathRoot(path)!;
            (long newBytes, long backupBytes) = volumes.GetValueOrDefault(key);
            long existing = Existing(path);
            // checked makes an overflow throw OverflowException instead of wrapping.
            volumes[key] = (checked(newBytes + Math.Max(0, bytes - existing)),
                Math.Max(backupBytes, Math.Max(bytes, existing)));
            backups.Add(path);
        }

        foreach (ProductFile file in manifest.Files) Account(SafeChild(root, file.Path), file.Bytes);
        // Obsolete files add no new bytes, but their current contents must be backed up.
        foreach (string path in obsolete) backups.Add(path);
        // The installed manifest will become a copy of the extracted payload manifest, so its size
        // is used.
        Account(manifestPath, Existing(Path.Combine(platform.TemporaryRoot, "payload", ManifestName)));
        // The pending marker only needs backup space for any existing copy.
        backups.Add(pendingPath);
        // Each enabled shortcut is estimated at 4096 bytes; a disabled one adds no growth, but its
        // existing file is still backed up.
        foreach (var shortcut in ShortcutPaths(platform.StartMenuShortcut, options.CreateStartMenuShortcut)
                     .Concat(ShortcutPaths(platform.DesktopShortcut, options.CreateDesktopShortcut)))
            Account(shortcut.Path, shortcut.Enabled ? 4096 : 0);
        // The cached installer is sized as the running setup executable it will be copied from.
        if (options.RegisterProduct && platform.CachedInstaller is { } cachedInstaller &&
            Environment.ProcessPath is { } processPath) Account(cachedInstaller, Existing(processPath));

        // Registration copies a uninstaller; include state, temporary archive and new root.
        string backingRoot = Path.GetPathRoot(platform.TemporaryRoot)!;
        long backupBytes = backups.Sum(Existing);
        // Makes sure the temp volume is checked even when no target lives on it.
        volumes.TryAdd(backingRoot, (0, 0));
        foreach ((string volume, (long NewBytes, long BackupBytes)) in volumes)
        {
            long available = new DriveInfo(volume).AvailableFreeSpace;
            // Backups are charged only to the temp volume, where the backup folder lives.
            long required = checked(NewBytes + BackupBytes + (volume.Equals(backingRoot, StringComparison.OrdinalIgnoreCase) ? backupBytes : 0) + 1024 * 1024);
            if (available < required) throw new IOException("insufficient_upgrade_space");
        }
    }

    /// <summary>
    /// Normalizes the chosen folder and rejects relative paths, drive roots, the user profile and
    /// the Windows folder, then rejects links along the path.
    /// </summary>
    private static string ValidateInstallRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("Choose an absolute installation folder.");
        // Trailing separators are trimmed before comparing, so "C:\Users\name\" is treated like
        // "C:\Users\name".
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
        // Example: "C:\" becomes "C:", and its root "C:\" trimmed is also "C:", so a drive root is
        // refused.
        if (full.Equals(root, StringComparison.OrdinalIgnoreCase)
            || full.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
            || full.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a dedicated MEP RalviNo installation folder.");
        RejectReparsePoints(full);
        return full;
    }

    /// <summary>
    /// Resolves a manifest or archive path under a root and rejects anything that would escape it.
    /// </summary>
    private static string SafeChild(string root, string relative)
    {
        // A colon rejects drive-relative forms such as "C:x" and NTFS stream names.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathFullyQualified(relative) || relative.Contains(':'))
            throw new InvalidDataException("The setup payload contains an unsafe path.");
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative));
        // The trailing separator keeps "C:\App2\x" from passing as a child of "C:\App", and also
        // rejects a path that resolves to the root itself, such as ".".
        string rootPrefix = fullRoot + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The setup payload attempts to leave its installation folder.");
        return fullPath;
    }

    /// <summary>
    /// Checks the path and every ancestor up to the drive root. Components that do not exist yet
    /// are skipped, so targets not yet created still pass.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        // For example, "C:\A\B\f.dll" checks f.dll, B, A and "C:\"; GetDirectoryName returns null
        // at the root, which ends the loop.
        for (string? current = path; !string.IsNullOrWhiteSpace(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked installation folders are not supported.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Throws only when the name is in the process list and the executable lies under the chosen
    /// root, so a copy installed elsewhere may keep running.
    /// </summary>
    internal static void DemandApplicationStoppedForPath(string installRoot, string name, string executablePath)
    {
        // Only the selected installation matters for this update transaction.
        if (ApplicationProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            && Path.GetFullPath(executablePath).StartsWith(
                installRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Close MEP RalviNo, Quick DropBox and its processing worker before continuing setup.");
    }

    /// <summary>
    /// A running listed process whose path cannot be read stops setup, because its location cannot
    /// be checked.
    /// </summary>
    internal static void DemandApplicationsStopped(string installRoot)
    {
        foreach (string name in ApplicationProcessNames)
        {
            // Each Process object is disposed after it is inspected.
            foreach (Process process in Process.GetProcessesByName(name))
            using (process)
            {
                try
                {
                    // A process that exits between enumeration and inspection is ignored.
                    if (process.HasExited) continue;
                    string? path = process.MainModule?.FileName;
                    if (path != null) DemandApplicationStoppedForPath(installRoot, name, path);
                }
                catch (System.ComponentModel.Win32Exception exception)
                {
                    throw new InvalidOperationException(
                        "Windows could not inspect a running MEP RalviNo component. Close it before continuing setup.",
                        exception);
                }
            }
        }
    }

    /// <summary>
    /// Copies the running setup into the installer cache as the uninstaller, then writes the
    /// uninstall entry pointing at it.
    /// </summary>
    private static void Register(string installRoot, ProductManifest manifest)
    {
        string installerDirectory = InstallerCacheDirectory;
        RejectReparsePoints(installerDirectory);
        Directory.CreateDirectory(installerDirectory);
        string uninstaller = Path.Combine(installerDirectory, "MEP RalviNo Setup.exe");
        string currentExecutable = Environment.ProcessPath
            ?? throw new InvalidOperationException("Setup executable path is unavailable.");
        // The copy is skipped when setup already runs from the cache path, since the source and
        // destination would be the same file.
        if (!Path.GetFullPath(currentExecutable).Equals(Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
            File.Copy(currentExecutable, uninstaller, overwrite: true);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistry, writable: true)
            ?? throw new UnauthorizedAccessException("Windows could not register MEP RalviNo for uninstall.");
        key.SetValue("DisplayName", RegistrationName);
        key.SetValue("DisplayVersion", "1.0.8");
        // Keep the exact build revision available for support without exposing it as
        // the displayed version in Windows Apps & Features.
        key.SetValue("InternalBuildVersion", manifest.Version);
        key.SetValue("Publisher", "Contoso Engineering");
        key.SetValue("InstallLocation", installRoot);
        key.SetValue("DisplayIcon", Path.Combine(installRoot, MainExecutable));
        // Both paths are quoted so folders with spaces survive command-line parsing.
        key.SetValue("UninstallString", $"\"{uninstaller}\" /uninstall /dir=\"{installRoot}\"");
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /uninstall /quiet /dir=\"{installRoot}\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Reported in KiB and capped at int.MaxValue; for example, 52,428,800 payload bytes give
        // 51200.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, manifest.Files.Sum(file => file.Bytes) / 1024), RegistryValueKind.DWord);
    }

    /// <summary>
    /// Returns a restore action. If the key does not exist, restoring deletes it. Otherwise all
    /// values are read now, unexpanded and with their kinds; restoring deletes values added later
    /// and rewrites every captured one.
    /// </summary>
    private static Action? SnapshotRegistration()
    {
        using RegistryKey? original = Registry.CurrentUser.OpenSubKey(UninstallRegistry);
        // The key was absent before install, so restoring means removing whatever registration
        // created.
        if (original == null) return () => Registry.CurrentUser.DeleteSubKeyTree(UninstallRegistry, throwOnMissingSubKey: false);
        // GetValue returns null for a value that no longer exists, which aborts the snapshot.
        var values = original.GetValueNames().ToDictionary(
            name => name,
            name => (original.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                ?? throw new IOException("Windows uninstall registration could not be read."),
                original.GetValueKind(name)),
            StringComparer.OrdinalIgnoreCase);
        return () =>
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRegistry, writable: true)
                ?? throw new UnauthorizedAccessException("Windows uninstall registration could not be restored.");
            var failures = new List<Exception>();
            // Values not present at snapshot time are deleted; each failure is collected so the
            // remaining values are still attempted.
            foreach (string name in key.GetValueNames())
            {
                if (values.ContainsKey(name)) continue;
                try { key.DeleteValue(name, throwOnMissingValue: false); }
                catch (Exception exception) { failures.Add(exception); }
            }
            foreach (var item in values)
            {
                try { key.SetValue(item.Key, item.Value.Item1, item.Value.Item2); }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (failures.Count != 0)
                throw new AggregateException("Windows uninstall registration could not be fully restored.", failures);
        };
    }

    /// <summary>
    /// Writes a JSON copy of the uninstall key into the workspace for manual recovery. A missing
    /// key gives existed false and null values. CreateNew and write-through make the file new and
    /// durable.
    /// </summary>
    private static void PersistRegistrationSnapshot(string path)
    {
        using RegistryKey? original = Registry.CurrentUser.OpenSubKey(UninstallRegistry);
        var values = original?.GetValueNames()
            .Select(name => new {
                name,
                kind = original.GetValueKind(name).ToString(),
                value = original.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            }).ToArray();
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        JsonSerializer.Serialize(file, new {
            schema = 1,
            key = UninstallRegistry,
            existed = original != null,
            values
        }, JsonOptions);
        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Per-user folder that holds the uninstaller copy named in UninstallString.
    /// </summary>
    private static string InstallerCacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Contoso Engineering", "MEP RalviNo Installer");

    /// <summary>
    /// True when setup runs from the cached uninstaller path; it decides whether CachedInstaller is
    /// null.
    /// </summary>
    private static bool IsCurrentCachedInstaller
    {
        get
        {
            string? current = Environment.ProcessPath;
            string cached = Path.Combine(InstallerCacheDirectory, "MEP RalviNo Setup.exe");
            return current != null && Path.GetFullPath(current).Equals(Path.GetFullPath(cached), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The staging file sits beside the target, so the final move is a rename within one folder
    /// that replaces the target in one step.
    /// </summary>
    private static void CopyFileAtomically(string source, string target)
    {
        RejectReparsePoints(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A GUID in the name keeps concurrent or leftover stage files from colliding, which
        // matters because the copy does not overwrite.
        string stage = target + "." + Guid.NewGuid().ToString("N") + ".setup-new";
        try
        {
            File.Copy(source, stage, overwrite: false);
            // Checked again just before the move, in case a link appeared while copying.
            RejectReparsePoints(target);
            File.Move(stage, target, overwrite: true);
        }
        finally
        {
            // After a successful move the stage is gone and this does nothing; after a failure it
            // removes the partial copy.
            DeleteIfExists(stage);
        }
    }

    /// <summary>
    /// One snapshot per target path, keyed case-insensitively by full path. Capture must come
    /// before Changing; RollBack restores only entries marked Changed.
    /// </summary>
    private sealed class InstallationFileJournal(string backupRoot)
    {
        private sealed class FileSnapshot(string target, string? backup)
        {
            internal string Target { get; } = target;
            internal string? Backup { get; } = backup;
            internal bool Changed { get; set; }
        }

        private readonly Dictionary<string, FileSnapshot> _files = new(StringComparer.OrdinalIgnoreCase);

        internal void Capture(string target)
        {
            target = Path.GetFullPath(target);
            if (_files.ContainsKey(target)) return;
            RejectReparsePoints(target);
            string? snapshot = null;
            if (File.Exists(target))
            {
                // Named by capture count, so the seventh capture becomes "000006.saved"; targets
                // that did not exist also count, so numbers can skip.
                snapshot = Path.Combine(backupRoot, _files.Count.ToString("D6") + ".saved");
                File.Copy(target, snapshot, overwrite: false);
                // Flushed to disk, so the snapshot is durable before the target is changed.
                using var flushed = new FileStream(snapshot, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                flushed.Flush(flushToDisk: true);
            }
            // A null Backup means the target did not exist, and rollback deletes it.
            _files.Add(target, new FileSnapshot(target, snapshot));
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for a target that was never captured.
        /// </summary>
        internal void Changing(string target) => _files[Path.GetFullPath(target)].Changed = true;

        /// <summary>
        /// Records every snapshot with its target, whether it existed, its backup path and its
        /// SHA-256, so previous files can be found and checked after a crash.
        /// </summary>
        internal void PersistRecoveryPlan(string installRoot, string? previousVersion, string targetVersion)
        {
            var entries = _files.Values.Select(file => new
            {
                target = file.Target,
                existed = file.Backup != null,
                backup = file.Backup,
                sha256 = file.Backup == null ? null : HashSnapshot(file.Backup)
            }).ToArray();
            using var file = new FileStream(Path.Combine(backupRoot, "recovery-plan.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            JsonSerializer.Serialize(file, new {
                schema = 1,
                installRoot,
                previousVersion,
                targetVersion,
                entries,
                note = "Preserved snapshots for reviewed recovery. Never blindly execute paths from this document. Reapply the verified same/newer installer to finish a partial installation."
            }, JsonOptions);
            file.Flush(flushToDisk: true);
        }

        private static string HashSnapshot(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }

        /// <summary>
        /// Restores changed entries in reverse dictionary order, skipping the pending marker. The
        /// marker is restored or deleted only if every other restore succeeded and preservePending
        /// is false, so a marker remains whenever rollback is incomplete.
        /// </summary>
        internal IReadOnlyList<Exception> RollBack(string? pendingMarker = null, bool preservePending = false)
        {
            var failures = new List<Exception>();
            // Entries never marked Changed were not touched and are left as they are.
            FileSnapshot[] changed = _files.Values.Reverse().Where(file => file.Changed).ToArray();
            foreach (FileSnapshot file in changed.Where(file => !file.Target.Equals(pendingMarker, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    if (file.Backup == null) DeleteIfExists(file.Target);
                    else CopyFileAtomically(file.Backup, file.Target);
                }
                catch (Exception exception) { failures.Add(exception); }
            }
            if (!preservePending && failures.Count == 0)
                foreach (FileSnapshot file in changed.Where(file => file.Target.Equals(pendingMarker, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        if (file.Backup == null) DeleteIfExists(file.Target);
                        else CopyFileAtomically(file.Backup, file.Target);
                    }
                    catch (Exception exception) { failures.Add(exception); }
                }
            return failures;
        }
    }

    internal static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "MEP RalviNo.lnk");

    internal static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MEP RalviNo.lnk");

    /// <summary>
    /// Yields the main shortcut and its sibling in the same folder; for example
    /// "...\Programs\Name.lnk" also yields "...\Programs\Name - Quick Drop Box.lnk".
    /// </summary>
    private static IEnumerable<(string Path, bool Enabled)> ShortcutPaths(string main, bool enabled)
    {
        yield return (main, enabled);
        yield return (Path.Combine(Path.GetDirectoryName(main)!, Path.GetFileNameWithoutExtension(main) + QuickDropSuffix), enabled);
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding; both shortcuts target the main
    /// executable and its first icon.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string target, string workingDirectory)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows shortcut support is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = target;
        // The Quick Drop variant is recognised only by its file-name suffix, and only that variant
        // gets --quickdrop.
        bool quickDrop = shortcutPath.EndsWith(QuickDropSuffix, StringComparison.OrdinalIgnoreCase);
        shortcut.Arguments = quickDrop ? "--quickdrop" : "";
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = target + ",0";
        shortcut.Description = quickDrop ? "MEP RalviNo Quick Drop Box" : ProductName;
        shortcut.Save();
    }

    /// <summary>
    /// Deletes empty subfolders and then the root if it is empty; subfolders that are links are
    /// skipped during enumeration.
    /// </summary>
    private static void RemoveEmptyDirectories(string root)
    {
        if (!Directory.Exists(root)) return;
        RejectReparsePoints(root);
        IEnumerable<string> directories = Directory.EnumerateDirectories(
            root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false });
        // Longest paths first, so "root\a\b" is removed before "root\a" is checked for emptiness.
        foreach (string directory in directories.OrderByDescending(value => value.Length))
        {
            RejectReparsePoints(directory);
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        RejectReparsePoints(root);
        if (!Directory.EnumerateFileSystemEntries(root).Any()) Directory.Delete(root);
    }

    /// <summary>
    /// A missing file is a no-op, and only files are deleted, not folders.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        RejectReparsePoints(path);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Deletes the cached uninstaller and its folder. If setup is that cached file, it is locked
    /// while running, so a hidden PowerShell process waits three seconds and removes it after setup
    /// exits.
    /// </summary>
    private static void RemoveInstallerCache()
    {
        // Wraps a value in single quotes and doubles inner quotes, so "O'Neil" becomes 'O''Neil'
        // as a PowerShell literal.
        static string Literal(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        string cache = InstallerCacheDirectory;
        string cachedSetup = Path.Combine(cache, "MEP RalviNo Setup.exe");
        string? current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current) || !Path.GetFullPath(current).Equals(Path.GetFullPath(cachedSetup), StringComparison.OrdinalIgnoreCase))
        {
            DeleteIfExists(cachedSetup);
            TryDeleteDirectory(cache);
            return;
        }

        // A detached process removes the locked executable after its own exit without shell parsing.
        string command = "Start-Sleep -Seconds 3; " +
                    $"Remove-Item -LiteralPath {Literal(cachedSetup)} -Force -ErrorAction SilentlyContinue; " +
                    $"Remove-Item -LiteralPath {Literal(cache)} -Force -ErrorAction SilentlyContinue";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
        var start = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add("-NoLogo");
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-WindowStyle");
        start.ArgumentList.Add("Hidden");
        start.ArgumentList.Add("-EncodedCommand");
        start.ArgumentList.Add(encoded);
        // Setup does not wait for the helper; it only releases the process handle.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Best-effort recursive delete; I/O and access errors are ignored.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
