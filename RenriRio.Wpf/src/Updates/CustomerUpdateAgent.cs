/*
 * Runs the customer update cycle for the WPF app: a background loop checks a signed release feed
 * through an UpdateSession, the agent downloads a verified installer, and the installer is
 * launched when the app closes. One semaphore serializes opening the session, checking,
 * downloading and scheduling, while the Phase and Progress properties feed an UpdateWindow through
 * the Changed event raised on the UI dispatcher. Small JSON and text files in the update cache
 * folder carry the last check, retry backoff, a one-day reminder and failure notices across
 * restarts. Start must be called once before the loop runs, and OnApplicationExit must be called
 * at shutdown for a scheduled install to happen.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Updates;

namespace RenriRio.Wpf.Updates;

public sealed partial class CustomerUpdateAgent : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose; ends the periodic loop and any session check, download or installer
    /// lock that received its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Single permit, so session open, check, download and schedule never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _http = UpdateTransfer.CreateClient();
    private UpdateSession? _session;
    private UpdateWindow? _window;
    /// <summary>
    /// Version already handled for the VerifiedUpdateAvailable event, so the event fires at most
    /// once per version in this process.
    /// </summary>
    private string? _notifiedVersion;
    private bool _started;
    private bool _installAtExit;
    /// <summary>
    /// MinValue means a check is allowed at once; a failed check moves it forward as a backoff.
    /// </summary>
    private DateTimeOffset _retryAfter = DateTimeOffset.MinValue;
    private Reminder? _reminder;
    private bool _arabic;
    public UpdatePhase Phase { get; private set; }
    public double Progress { get; private set; }
    /// <summary>
    /// The check record, reminder and failure files all sit in the folder that holds FailurePath.
    /// </summary>
    private static string CheckRecordPath => Path.Combine(Path.GetDirectoryName(FailurePath)!, "last-check.json");
    public DateTimeOffset? LastCheck { get; private set; }
    public DateTimeOffset? LastSuccessfulCheck { get; private set; }
    public string? LatestLabel { get; private set; }
    private static string ReminderPath => Path.Combine(Path.GetDirectoryName(FailurePath)!, "update-reminder.json");
    /// <summary>
    /// True only while a reminder exists for this exact version and its time has not yet passed.
    /// </summary>
    internal bool IsDeferred(string version) => _reminder?.Version == version && _reminder.Until > DateTimeOffset.UtcNow;
    internal bool TakeDueReminder(string version)
    {
        // Succeeds only for an expired reminder of the same version; the file is deleted first, so
        // if deletion fails the in-memory reminder stays and a later call tries again.
        if (_reminder?.Version != version || IsDeferred(version)) return false;
        try { UpdateFiles.NoReparse(ReminderPath); File.Delete(ReminderPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejectedException) { return false; }
        _reminder = null;
        return true;
    }
    internal void RemindLater(string version)
    {
        // Ignores any version other than the one currently offered; a failed save still defers it
        // for the rest of this run.
        if (version != Version) return;
        _reminder = new(version, DateTimeOffset.UtcNow.AddDays(1));
        try { UpdateFiles.SaveAtomicAsync(ReminderPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_reminder), CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejectedException) { }
    }
    public string? FailureCode { get; private set; }
    /// <summary>
    /// Before a session or envelope hash exists the prefix is "feed", e.g.
    /// "feed:metadata_expired_or_future".
    /// </summary>
    public string FailureIdentity => (_session?.CheckedEnvelopeHash ?? "feed") + ":" + FailureCode;
    public string? FailureDescription(bool arabic) => DescribeFailure(FailureCode, arabic);
    /// <summary>
    /// Several codes share one message; null and unknown codes fall through to the generic
    /// authentication text.
    /// </summary>
    internal static string DescribeFailure(string? code, bool arabic) => code switch
    {
        "metadata_expired_or_future" => arabic ? "فترة صلاحية بيان الإصدار لا تشمل الوقت الحالي. راجع ساعة الجهاز ثم أعد التحقق." : "The release manifest is outside its validity period. Check the device clock and retry.",
        "installer_hash_invalid" or "installer_size_invalid" or "download_size_mismatch" or "download_incomplete" =>
            arabic ? "لا تطابق الحزمة بيانات الإصدار الموقّعة. تم حظر التثبيت." : "The package differs from the signed release. Installation was blocked.",
        "metadata_rollback_rejected" or "release_version_reused" => arabic ? "يتعارض بيان الإصدار مع سجل التحديثات الموثّق على هذا الجهاز." : "This release conflicts with the verified update history on this device.",
        _ => arabic ? "تعذّر توثيق بيانات التحديث. تحقق مجددًا أو أرسل رمز المشكلة إلى الدعم." : "The update could not be authenticated. Check again or give the diagnostic code to support.",
    };
    public bool Arabic
    {
        get => _arabic;
        set
        {
            // Skips the window refresh when the language is unchanged.
            if (_arabic == value) return;
            _arabic = value;
            _window?.RefreshLanguage();
        }
    }
    public string? Version => _session?.Available?.Release.Version;
    public string? PublicVersion => MarketVersion(_session?.Available?.Release);
    private static string? MarketVersion(UpdateRelease? release)
    {
        if (release == null) return null;
        var english = release.NotesEn.Split('\n', 2)[0].TrimEnd('\r');
        if (english.StartsWith("MEP RalviNo v", StringComparison.Ordinal)
            && release.NotesAr.Split('\n', 2)[0].TrimEnd('\r') == english
            && System.Version.TryParse(english["MEP RalviNo v".Length..], out var parsed)
            && parsed.Build >= 0 && parsed.Revision < 0 && parsed.ToString(3) == english["MEP RalviNo v".Length..])
            return parsed.ToString(3);
        return ProductPresentation.PublicVersionFor(release.Version);
    }
    public string Notes(bool arabic) => (arabic ? _session?.Available?.Release.NotesAr : _session?.Available?.Release.NotesEn) ?? "";
    public bool InstallAtExit => _installAtExit;
    /// <summary>
    /// Reads the settings file on every call, so a changed setting takes effect on the next loop
    /// round; callers may replace the delegate.
    /// </summary>
    public Func<bool> AutomaticCheckEnabled { get; set; } = () =>
        new ApplicationSettingsStore(AppStorageOptions.CreateDefault().RootFolder).Load().AutomaticUpdates;
    public event Action? Changed;
    public event Action<string>? VerifiedUpdateAvailable;
    /// <summary>
    /// Runs once; loads the UI language, then any reminder and check record, before starting the
    /// loop.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        Arabic = new Services.UserPreferencesStore(Path.Combine(
            AppStorageOptions.CreateDefault().RootFolder, "user-preferences.json")).Load() == RenriRio.Core.Domain.AppLanguage.Arabic;
        try
        {
            UpdateFiles.NoReparse(ReminderPath);
            // Files of 512 bytes or more are ignored rather than parsed.
            if (File.Exists(ReminderPath) && new FileInfo(ReminderPath).Length < 512)
                _reminder = System.Text.Json.JsonSerializer.Deserialize<Reminder>(File.ReadAllBytes(ReminderPath));
            UpdateFiles.NoReparse(CheckRecordPath);
            if (File.Exists(CheckRecordPath) && new FileInfo(CheckRecordPath).Length < 512)
            {
                var record = System.Text.Json.JsonSerializer.Deserialize<CheckRecord>(File.ReadAllBytes(CheckRecordPath));
                // A record dated in the future, or one whose backoff ends more than six hours
                // after its check, is dropped so a bad file cannot block checks for long. Any read
                // or parse failure leaves the defaults.
                if (record != null && record.Checked <= DateTimeOffset.UtcNow && record.RetryAfter <= record.Checked.AddHours(6))
                { LastCheck = record.Checked; _retryAfter = record.RetryAfter; LastSuccessfulCheck = record.Succeeded; LatestLabel = record.Latest; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or UpdateRejectedException) { }
        // Started without awaiting; it stops only through _lifetime.
        _ = PeriodicAsync();
    }
    private async Task PeriodicAsync()
    {
        try
        {
            // First round waits 12 seconds after Start.
            await Task.Delay(TimeSpan.FromSeconds(12), _lifetime.Token);
            var startup = true;
            while (!_lifetime.IsCancellationRequested)
            {
                // A shown failure notice, a scheduled install or disabled automatic updates skips
                // the round. Otherwise it checks once the backoff has passed, or on the first
                // round when the last recorded success is no older than the last attempt.
                if (!ShowDeferredFailure() && !_installAtExit && AutomaticCheckEnabled() && (DateTimeOffset.UtcNow >= _retryAfter
                    || (startup && LastSuccessfulCheck is { } ok && LastCheck is { } began && ok >= began))) await CheckAsync();
                startup = false;
                // After a failure the next round comes in 30 minutes, otherwise in 6 hours.
                await Task.Delay(Phase == UpdatePhase.Unavailable ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(6), _lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Phase changes at once on the calling thread; listeners are notified later on the UI thread.
    /// </summary>
    private void Set(UpdatePhase phase) { Phase = phase; Application.Current.Dispatcher.BeginInvoke(() => Changed?.Invoke()); }
    public async Task CheckAsync()
    {
        // The session is opened lazily; when opening is rejected it stays null and the next call
        // tries again.
        if (_session == null)
        {
            Set(UpdatePhase.Checking);
            await _gate.WaitAsync();
            try { _session = await UpdateSession.OpenDefaultAsync(_lifetime.Token); }
            catch (UpdateRejectedException ex) { FailureCode = ex.Code; Set(UpdatePhase.Unavailable); return; }
            finally { _gate.Release(); }
        }
        await _gate.WaitAsync();
        try
        {
            // The attempt time is stamped before the network call so a failure can compute its
            // backoff from it.
            FailureCode = null;
            LastCheck = DateTimeOffset.UtcNow;
            Set(UpdatePhase.Checking);
            var next = await _session.CheckAsync(DateTimeOffset.UtcNow, _lifetime.Token);
            LastSuccessfulCheck = LastCheck;
            LatestLabel = next.Release.Version;
            // A success is saved with RetryAfter at MinValue; if saving fails the in-memory check
            // details are cleared.
            try { UpdateFiles.SaveAtomicAsync(CheckRecordPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new CheckRecord(LastCheck!.Value, DateTimeOffset.MinValue, LastSuccessfulCheck, LatestLabel)), CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejectedException)
            { LastCheck = null; LastSuccessfulCheck = null; LatestLabel = null; }
            _retryAfter = DateTimeOffset.MinValue;
            // Already current gives Current, an installer already on disk gives Ready, anything
            // else gives Available and drops an expired reminder for that version.
            UpdatePhase expected;
            if (next.AlreadyCurrent)
            { expected = UpdatePhase.Current; }
            else if (_session.InstallerAvailable(next))
            { expected = UpdatePhase.Ready; }
            else
            {
                expected = UpdatePhase.Available;
                if (_reminder?.Version == next.Release.Version && _reminder.Until <= DateTimeOffset.UtcNow) _reminder = null;
            }
            Set(expected);
            // _notifiedVersion is set even when the conditions below suppress the event, so a
            // suppressed version is not announced later in this run.
            if (_notifiedVersion != next.Release.Version && _session.InstallerAvailable(next))
            {
                _notifiedVersion = next.Release.Version;
                if (_window?.IsVisible != true && _session.InstallerAvailable(next) && !_installAtExit && AutomaticCheckEnabled()
                    && !IsDeferred(next.Release.Version))
                {
                    // Posted at idle priority so the notice waits until the UI is otherwise free.
                    _ = Application.Current.Dispatcher.InvokeAsync(() => {
                            VerifiedUpdateAvailable?.Invoke(next.Release.Version);
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
            // DownloadAsync passes its phase test at once, then waits on the gate until this
            // method releases it.
            if (expected == UpdatePhase.Available)_ = DownloadAsync();
        }
        catch (UpdateRejectedException ex) { FailureCode = ex.Code; Set(UpdatePhase.Unavailable); }
        catch
        {
            // Reached when the save above cleared LastCheck; no backoff is kept then.
            if (LastCheck is not { } checkedAt) { Set(UpdatePhase.Unavailable); return; }
            try
            {
                // Next(5) yields 0–4, so the retry comes 16, 32, 64, 128 or 256 seconds after the
                // attempt, well inside the six-hour bound Start accepts.
                _retryAfter = checkedAt + TimeSpan.FromMilliseconds(16_000L << Random.Shared.Next(5));
                UpdateFiles.SaveAtomicAsync(CheckRecordPath,
                    System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new CheckRecord(checkedAt, _retryAfter, LastSuccessfulCheck, LatestLabel)),
                    CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejectedException) { }
            Set(UpdatePhase.Unavailable);
        }
        finally { _gate.Release(); }
    }
    public async Task DownloadAsync()
    {
        // Early exit without the gate; the phase is tested again after waiting because another
        // call may have changed it.
        if (_session == null || Phase != UpdatePhase.Available) return;
        await _gate.WaitAsync();
        try
        {
            FailureCode = null;
            if (Phase != UpdatePhase.Available) return;
            Set(UpdatePhase.Downloading);
            // Each progress report stores the value and raises Changed on the UI dispatcher.
            await _session.DownloadAsync(new Progress<double>(value => { Progress = value; Application.Current.Dispatcher.BeginInvoke(() => Changed?.Invoke()); }), _lifetime.Token);
            Set(UpdatePhase.Ready);
        }
        catch (UpdateRejectedException ex) { FailureCode = ex.Code; Set(UpdatePhase.Unavailable); }
        catch { Set(UpdatePhase.Unavailable); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Holds "start_failed:en" or "start_failed:ar" written by OnApplicationExit.
    /// </summary>
    private static string FailurePath => Path.Combine(UpdateHistory.CacheRoot("customer-stable"), "last-start-failure.txt");
    /// <summary>
    /// Reports, once, a failure saved by an earlier step: an installer that could not be started
    /// at exit, or an installer that was locked when the update was scheduled. Each file is deleted
    /// when read; true means a message was shown, so this round does not check again.
    /// </summary>
    private bool ShowDeferredFailure()
    {
        foreach (var path in new[] { FailurePath, Path.Combine(Path.GetDirectoryName(FailurePath)!, "last-schedule-locked.txt") })
        {
            string saved;
            try
            {
                UpdateFiles.NoReparse(path);
                // A file over 64 bytes is left in place and skipped.
                if (!File.Exists(path) || new FileInfo(path).Length > 64) continue;
                saved = File.ReadAllText(path, Encoding.ASCII);
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateRejectedException) { continue; }
            // Both "ar" and "start_failed:ar" end in "ar", so the language comes from the suffix.
            var arabic = saved.EndsWith("ar", StringComparison.Ordinal);
            var startFailed = path == FailurePath;
            if (startFailed) Set(UpdatePhase.InstallationFailed);
            string T(string english, string translation) => arabic ? translation : english;
            Application.Current.Dispatcher.BeginInvoke(() => RenriRio.Updates.Presentation.UpdateMessageWindow.Show(null,
                startFailed ? T("The update did not start", "لم يبدأ التحديث") : T("Update not scheduled", "لم تتم جدولة التحديث"),
                startFailed
                    ? T("The installer could not be started when MEP RalviNo closed. Your current version is unchanged. Open the updates window to try again.",
                        "تعذر تشغيل برنامج التثبيت عند إغلاق MEP RalviNo. لم يتغير إصدارك الحالي. افتح نافذة التحديثات للمحاولة مجددًا.")
                    : T("The downloaded installer was in use, so the update was not scheduled. Try again from the updates window.",
                        "كان برنامج التثبيت الذي تم تنزيله قيد الاستخدام، لذلك لم تتم جدولة التحديث. حاول مجددًا من نافذة التحديثات."),
                arabic, RenriRio.Updates.Presentation.UpdateMessageTone.Warning));
            // Stops after the first notice; a second file waits for the next round.
            return true;
        }
        return false;
    }
    public void Show(Window? owner = null)
    {
        // The main window's update language takes precedence when it is the owner.
        if (owner is MainWindow main) Arabic = main.UpdateArabic;
        if (_window is { IsVisible: true }) { _window.Activate(); return; }
        _window = new UpdateWindow(this);
        // Owner is only set to a visible window other than the update window itself.
        if (owner is { IsVisible: true } && owner != _window) _window.Owner = owner;
        _window.Show();
        // Entering the window triggers a fresh check unless a release is already offered or in
        // progress.
        if (Phase is UpdatePhase.Idle or UpdatePhase.Current or UpdatePhase.Unavailable) _ = CheckAsync();
    }
    internal async Task StartSelectedAsync(Window owner, string version)
    {
        // The phase is tested again after Show because the window may not open or the offer may
        // change meanwhile.
        if (Version != version || Phase is not (UpdatePhase.Available or UpdatePhase.Ready)) return;
        Show(owner);
        if (Version == version && Phase is UpdatePhase.Available or UpdatePhase.Ready
            && _window is { IsVisible: true } selected) await selected.RunSelectedAsync();
    }
    public async Task<bool> ScheduleAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // The installer is locked only to confirm it is ready; the lock is released at once
            // and taken again at exit.
            var installer = await _session!.LockReadyInstallerAsync(_lifetime.Token);
            installer.Dispose();
            _installAtExit = true;
            Set(UpdatePhase.Scheduled);
            return true;
        }
        catch (UpdateRejectedException ex) when (ex.Code is "installer_access_locked" or "file_changed_while_reading" or "localappdata_access_denied")
        {
            var path = Path.Combine(Path.GetDirectoryName(FailurePath)!, "last-schedule-locked.txt");
            try { UpdateFiles.SaveAtomicAsync(path, Encoding.ASCII.GetBytes(Arabic ? "ar" : "en"), CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception saveEx) when (saveEx is IOException or UnauthorizedAccessException or UpdateRejectedException) { }
            return false;
        }
        catch (Exception) { Set(UpdatePhase.Unavailable); return false; }
        finally { _gate.Release(); }
    }
    public void CancelScheduled()
    {
        _installAtExit = false;
        // Only a Scheduled phase returns to Ready.
        if (Phase == UpdatePhase.Scheduled) Set(UpdatePhase.Ready);
    }
    public void OnApplicationExit()
    {
        if (!_installAtExit || _session == null) return;
        try
        {
            // The installer stays locked until the process has been started and this method
            // returns.
            using var installer = _session.LockReadyInstallerAsync(CancellationToken.None).GetAwaiter().GetResult();
            using var current = Process.GetCurrentProcess();
            var start = new ProcessStartInfo(_session.InstallerPath)
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_session.InstallerPath)! };
            // Passes this process's id, its UTC start time in ticks, the install folder, the
            // verified metadata path and the language; ArgumentList quotes each entry.
            foreach (var argument in new[]
            {
                "/update","/parent=" + current.Id,"/parent-start=" + current.StartTime.ToUniversalTime().Ticks,
                "/dir=" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                "/metadata=" + _session.MetadataPath,"/language=" + (Arabic ? "ar" : "en")})
                start.ArgumentList.Add(argument);
            Process.Start(start)?.Dispose();
        }
        catch (Exception)
        {
            // Any failure leaves a notice that the next run shows through ShowDeferredFailure.
            try { UpdateFiles.SaveAtomicAsync(FailurePath, Encoding.ASCII.GetBytes(Arabic ? "start_failed:ar" : "start_failed:en"), CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Cancelling first stops the loop and pending session work before the client goes away.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _http.Dispose(); }
    /// <summary>
    /// Stored in last-check.json; a null Succeeded means no check has succeeded yet.
    /// </summary>
    private sealed record CheckRecord(DateTimeOffset Checked, DateTimeOffset RetryAfter,
        DateTimeOffset? Succeeded = null, string? Latest = null);
    private sealed record Reminder(string Version, DateTimeOffset Until);
}
