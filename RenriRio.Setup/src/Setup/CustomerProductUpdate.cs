/*
 * Runs the update installer as a separate process: it parses its command line into an immutable
 * command, then shows a progress window and performs the whole update inside that window's Loaded
 * handler. The handler verifies the downloaded release metadata against the trust settings, its
 * cache location and the update history, and checks that this installer matches the release and
 * that the installed product is older. It then waits for the launching process and other
 * components to exit, checks the installed version and the online metadata again, installs, and
 * confirms the updated application starts. Any exception stops the sequence and becomes a user
 * message. The exit code is 0 only on success.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using RenriRio.Updates;
using RenriRio.Updates.Presentation;

namespace RenriRio.Setup;

internal sealed record CustomerUpdateCommand(int ParentId, long ParentStartTicks, string Directory, string Metadata, bool Arabic)
{
    /// <summary>
    /// Each argument has the form "/name=value" and is split at the first '=' only, so a value may
    /// itself contain '='. A bare switch such as "/update" is stored with an empty value. An
    /// unknown name or a repeated name (TryAdd returns false) rejects the whole command line.
    /// </summary>
    internal static CustomerUpdateCommand Parse(string[] args)
    {
        var allowed = new HashSet<string>(StringComparer.Ordinal) { "/update", "/parent", "/parent-start", "/dir", "/metadata", "/language" };
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in args)
        {
            var item = raw.Split('=', 2);
            if (!allowed.Contains(item[0]) || !values.TryAdd(item[0], item.Length == 2 ? item[1] : ""))
                throw new UpdateRejectedException("update_arguments_invalid");
        }
        // "/update" only has to be present; its value is ignored. The parent id and start ticks
        // must parse as positive numbers, and both paths must be fully qualified, so relative
        // paths are rejected rather than resolved.
        if (!values.ContainsKey("/update") || !int.TryParse(values.GetValueOrDefault("/parent"), out var parent) || parent <= 0
            || !long.TryParse(values.GetValueOrDefault("/parent-start"), out var start) || start <= 0
            || !values.TryGetValue("/dir", out var dir) || !Path.IsPathFullyQualified(dir)
            || !values.TryGetValue("/metadata", out var metadata) || !Path.IsPathFullyQualified(metadata))
            throw new UpdateRejectedException("update_arguments_invalid");
        // Trailing separators are trimmed so the directory compares equal to the trimmed
        // registered directory later, e.g. "C:\Apps\Tool\" becomes "C:\Apps\Tool". Arabic is
        // chosen only when "/language" is exactly "ar".
        return new(parent, start, Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(metadata), values.GetValueOrDefault("/language") == "ar");
    }
}

internal static class CustomerUpdateInstall
{
    /// <summary>
    /// Returns 1 unless the Loaded handler reaches the success line. app.Run blocks until the main
    /// window closes, so the returned code reflects the finished handler.
    /// </summary>
    internal static int Run(string[] args)
    {
        var command = CustomerUpdateCommand.Parse(args);
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var window = new UpdateInstallWindow(command.Arabic);
        var code = 1;
        window.Loaded += async (_, _) =>
        {
            // Called before any work, so the user cannot close the window mid-update until
            // Complete runs.
            window.BeginTransaction();
            try
            {
                window.Report(Text("Preparing your update", "جارٍ تجهيز التحديث"), Text("Verifying the release and waiting for MEP RalviNo to close.", "جارٍ التحقق من الإصدار وانتظار إغلاق التطبيق."), null);
                var trust = CustomerUpdateTrust.Read();
                UpdateFiles.NoReparse(command.Metadata);
                // The file size is capped at 64 KiB before any bytes are read.
                if (new FileInfo(command.Metadata).Length > 64 * 1024) throw new UpdateRejectedException("metadata_size");
                var verified = UpdateProtocol.Verify(await File.ReadAllBytesAsync(command.Metadata), trust, DateTimeOffset.UtcNow);
                var cache = UpdateHistory.CacheRoot(trust.Channel);
                var expected = Path.Combine(cache, verified.Release.Sha256.ToLowerInvariant(), "release.json");
                // The metadata must sit exactly at cache\<lowercase sha256>\release.json (compared
                // case-insensitively), so a verified file passed from any other location is still
                // rejected.
                if (!command.Metadata.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new UpdateRejectedException("metadata_path_invalid");
                // The history lock lives until the handler's try block ends, so it is held across
                // the whole install.
                await using var historyLock = await UpdateHistory.AcquireAsync(cache);
                if (await UpdateHistory.ReadAndCheckAsync(cache, verified, trust, DateTimeOffset.UtcNow) is null) throw new UpdateRejectedException("history_missing");
                if (verified.Release.Version != InstallerEngine.ProductVersion) throw new UpdateRejectedException("installer_version_mismatch");
                await using var ownLock = await UpdateFiles.OpenVerifiedAsync(Environment.ProcessPath ?? throw new UpdateRejectedException("installer_path_missing"), verified, trust, new WindowsInstallerAuthenticity());
                // The installed version is checked before waiting and again after the processes
                // exit, because the installation on disk may change while this installer waits.
                var installedBefore = await ReadInstalledAsync(command.Directory, trust.Channel);
                UpdateProtocol.RequireNewer(verified, UpdateProtocol.TechnicalVersion(installedBefore.Version));
                await WaitForParentAsync(command);
                await WaitForComponentsAsync(command.Directory);
                var installed = await ReadInstalledAsync(command.Directory, trust.Channel);
                UpdateProtocol.RequireNewer(verified, UpdateProtocol.TechnicalVersion(installed.Version));
                // Verification takes the current time, and the waits above can take minutes, so
                // the envelope is checked again just before installing.
                UpdateProtocol.Verify(verified.Envelope, trust, DateTimeOffset.UtcNow);
                using var client = UpdateTransfer.CreateClient();
                // The release is fetched again from the live metadata URL. Any difference in
                // version, hash, URL or size from the local copy rejects the update as withdrawn.
                var live = UpdateProtocol.Verify(await new UpdateTransfer(client).MetadataAsync(new Uri(trust.MetadataUrl)), trust, DateTimeOffset.UtcNow).Release;
                if (live.Version != verified.Release.Version || live.Sha256 != verified.Release.Sha256 || live.Url != verified.Release.Url || live.Bytes != verified.Release.Bytes)
                    throw new UpdateRejectedException("release_withdrawn");
                // Created on the UI thread, so reports are posted back to it. Integer percent is
                // scaled to 0–1, e.g. 45 becomes 0.45 and shows "45%".
                var progress = new Progress<int>(value => window.Report(Text("Installing your update", "جارٍ تثبيت التحديث"), Text("Your account data, projects and settings stay in their existing locations.", "تبقى بيانات حسابك ومشاريعك وإعداداتك في مواقعها الحالية."), value / 100d));
                // The shortcut flags reuse whichever desktop and Start-menu shortcuts exist now.
                var options = new InstallOptions(command.Directory, File.Exists(InstallerEngine.DesktopShortcut), File.Exists(InstallerEngine.StartMenuShortcut), false, true)
                {
                    VerifyUpdatedStartup = async directory =>
                    {
                        // This callback runs under Task.Run, off the UI thread, so the status
                        // update is queued through the dispatcher.
                        await window.Dispatcher.InvokeAsync(() => window.Report(Text("Opening the updated application", "جارٍ فتح التطبيق المحدّث"), Text("Checking startup before completing your update.", "جارٍ التحقق من بدء التشغيل قبل إكمال التحديث."), null));
                        await VerifyRelaunchAsync(directory);
                    }
                };
                // Runs the install on the thread pool so the window keeps responding.
                await Task.Run(() => InstallerEngine.InstallAsync(options, progress));
                code = 0;
                window.Complete(Text("Update installed", "اكتمل التحديث"), Text("MEP RalviNo reopened successfully.", "تم فتح MEP RalviNo بنجاح."), true);
            }
            catch (Exception exception)
            {
                // The branches are tested in order: the two IOException message checks come before
                // the general type checks. Any OperationCanceledException, including a timed-out
                // wait for the parent process, uses the connection message.
                var recovery = exception is AggregateException;
                window.Complete(Text("Update not completed", "لم يكتمل التحديث"), exception is IOException && exception.Message == "insufficient_upgrade_space"
                    ? Text("There is not enough free disk space to back up and install this release. Free space and try again.", "مساحة القرص غير كافية للنسخ الاحتياطي وتثبيت الإصدار. أفرغ مساحة ثم حاول مجددًا.")
                    : exception is UpdateRejectedException
                    ? Text("The update did not pass verification. No update was installed. Check for a new verified release in the application.", "لم يجتز التحديث عملية التحقق ولم يُثبَّت. تحقق من توفر إصدار موثَّق جديد داخل التطبيق.")
                    : exception is IOException && exception.Message == "updated_startup_failed"
                    ? Text("The updated application could not start. Setup restored the previous installation. Your projects and account stay in place.", "تعذر فتح التطبيق المحدّث. أعاد المثبّت النسخة السابقة. مشاريعك وحسابك في مكانهما.")
                    : exception is HttpRequestException or OperationCanceledException
                    ? Text("The official update service could not be reached. Reopen the application to retry when the connection is available.", "تعذر الاتصال بخدمة التحديث الرسمية. افتح التطبيق للمحاولة عند عودة الاتصال.")
                    : recovery ? Text("Recovery files were preserved. Contact support before trying another installation.", "تم الاحتفاظ بملفات الاستعادة. تواصل مع الدعم قبل محاولة التثبيت مجددًا.")
                    : Text("The update stopped safely. Your existing installation and data remain available. Reopen MEP RalviNo to check for updates again.", "توقف التحديث بأمان. يظل التطبيق الحالي وبياناتك متاحين. أعد فتح MEP RalviNo للتحقق من التحديثات مجددًا."), false);
            }
        };
        app.Run(window);
        return code;

        string Text(string en, string ar) => command.Arabic ? ar : en;
    }

    /// <summary>
    /// If the process id no longer exists, GetProcessById throws ArgumentException and the parent
    /// counts as already gone. A live process must match both the UTC start ticks and the expected
    /// executable path, so a reused id belonging to another program is rejected. The wait is capped
    /// at two minutes, after which cancellation propagates.
    /// </summary>
    private static async Task WaitForParentAsync(CustomerUpdateCommand command)
    {
        Process parent;
        try { parent = Process.GetProcessById(command.ParentId); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            if (parent.HasExited) return;
            var actualStart = parent.StartTime.ToUniversalTime();
            var actualPath = parent.MainModule?.FileName;
            var expected = Path.Combine(command.Directory, "MEP RalviNo.exe");
            if (actualStart.Ticks != command.ParentStartTicks || !string.Equals(actualPath, expected, StringComparison.OrdinalIgnoreCase)) throw new UpdateRejectedException("parent_identity_mismatch");
            using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await parent.WaitForExitAsync(wait.Token);
        }
    }

    /// <summary>
    /// A fresh GUID names a manual-reset event. If created is false, a handle with that name
    /// already existed, and the receipt is refused. The child gets the GUID as 32 hex digits ("N"
    /// format) in its environment. Every 180 ms, or when the child exits, the loop checks the
    /// event; once it is signalled, startup succeeded.
    /// </summary>
    private static async Task VerifyRelaunchAsync(string directory)
    {
        var receipt = Guid.NewGuid();
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, UpdateRecovery.StartupEvent(receipt), out var created);
        if (!created) throw new IOException("startup_receipt_collision");
        using var child = Process.Start(new ProcessStartInfo(Path.Combine(directory, "MEP RalviNo.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = directory,
            Environment = { ["MEPX_UPDATE_LAUNCH_RECEIPT"] = receipt.ToString("N") }
        }) ?? throw new IOException("updated_startup_failed");
        var exited = child.WaitForExitAsync();
        while (!ready.WaitOne(0))
        {
            if (exited.IsCompleted)
            {
                await exited;
                // The child may signal the event just before exiting, so the event is checked once
                // more before that exit is treated as a failure.
                if (ready.WaitOne(0)) return;
                await WaitForComponentsAsync(directory);
                throw new IOException("updated_startup_failed");
            }
            await Task.WhenAny(exited, Task.Delay(180));
        }
    }

    /// <summary>
    /// Retries every 400 ms while DemandApplicationsStopped throws InvalidOperationException. After
    /// 20 seconds the exception filter is false, so that exception propagates. Any other exception
    /// type propagates at once.
    /// </summary>
    private static async Task WaitForComponentsAsync(string directory)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (true)
        {
            try { InstallerEngine.DemandApplicationsStopped(directory); return; }
            catch (InvalidOperationException) when (DateTimeOffset.UtcNow < deadline) { await Task.Delay(400); }
        }
    }

    /// <summary>
    /// Accepts only the registered install directory, caps the manifest at 1 MiB, and requires the
    /// expected product name, the same channel and at least one listed file.
    /// </summary>
    private static async Task<ProductManifest> ReadInstalledAsync(string directory, string channel)
    {
        UpdateFiles.NoReparse(directory);
        var expected = Path.GetFullPath(InstallerEngine.InstalledOrDefaultDirectory()).TrimEnd(Path.DirectorySeparatorChar);
        if (!directory.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new UpdateRejectedException("update_target_not_registered");
        var manifestPath = Path.Combine(directory, "MEP RalviNo.install-manifest.json");
        UpdateFiles.NoReparse(manifestPath);
        if (new FileInfo(manifestPath).Length > 1024 * 1024) throw new UpdateRejectedException("installed_manifest_size");
        var manifest = JsonSerializer.Deserialize<ProductManifest>(await File.ReadAllBytesAsync(manifestPath), UpdateProtocol.Json);
        if (manifest is null || manifest.Product != "MEP RalviNo" || manifest.Channel != channel || manifest.Files.Count == 0) throw new UpdateRejectedException("installed_customer_channel_mismatch");
        return manifest;
    }

}
