/*
 * Keeps an encrypted per-account ledger of tracked RFQ sends and scans the mailbox for supplier
 * replies using delta cursors. One semaphore serializes RegisterAsync and SyncAsync; a sync that
 * finds it taken returns at once. SyncAsync first enriches tracked sends with ids from sent items,
 * then collects inbox candidates and passes each matched reply to notify.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Email;

public sealed class SupplierReplySync
{
    private sealed class Ledger
    {
        public string? Inbox { get; set; }
        public string? Sent { get; set; }
        public DateTimeOffset? Since { get; set; }
        public DateTimeOffset? LastScan { get; set; }
        public List<TrackedRfqMail> Outbound { get; set; } = [];
        public HashSet<string> Seen { get; set; } = [];
        public List<MailEnvelope> Pending { get; set; } = [];
    }
    /// <summary>
    /// Limits each folder to four pages per sync; later pages resume from the stored cursor.
    /// </summary>
    const int MaxSyncPages = 4;
    readonly IMicrosoftReplyMailbox provider;
    readonly string dataRoot;
    readonly SemaphoreSlim gate = new(1, 1);
    public SupplierReplySync(IMicrosoftReplyMailbox provider, string root)
    { this.provider = provider; dataRoot = root; Status = "Not connected / reading permission required"; }
    /// <summary>
    /// Gives a fixed 64-character hex file name without exposing the account id.
    /// </summary>
    public static string MailboxKey(string accountId) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountId)));
    string LedgerPath(string accountId) => Path.Combine(dataRoot, "Settings", "mail-" + MailboxKey(accountId) + ".dat");
    public Task<TrackedRfqMail[]> ReadTrackedSendsAsync(string accountId)
        => Task.Run(() => string.IsNullOrWhiteSpace(accountId) ? [] : Load(LedgerPath(accountId)).Outbound.ToArray());
    static Ledger Load(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<Ledger>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? new Ledger() : new Ledger();
    /// <summary>
    /// Skips sends with an empty or already tracked correlation. A send dated at or before the last
    /// scan is behind the cursors, so both cursors are cleared to force a re-read.
    /// </summary>
    static bool AddRecords(Ledger data, IEnumerable<TrackedRfqMail> records)
    {
        var changed = false;
        foreach (var entry in records)
            if (entry.Correlation.Length > 0 && !data.Outbound.Any(r => r.Correlation == entry.Correlation))
            { data.Outbound.Add(entry); changed = true; if (entry.Sent <= data.LastScan) { data.Inbox = null; data.Sent = null; } }
        return changed;
    }
    public async Task RegisterAsync(string accountId, TrackedRfqMail mail, CancellationToken token)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { var file = LedgerPath(accountId); var data = Load(file); if (AddRecords(data, [mail])) Save(file, data); }
        finally { gate.Release(); }
    }
    public string Status { get; private set; }
    public Task SyncAsync(IEnumerable<TrackedRfqMail> records, Func<MailEnvelope, TrackedRfqMail, Task> notify, CancellationToken token)
        => SyncAsync(records, notify, token, null);
    public async Task SyncAsync(IEnumerable<TrackedRfqMail> records, Func<MailEnvelope, TrackedRfqMail, Task> notify, CancellationToken token, string? expectedAccount)
    {
        if (!await gate.WaitAsync(0, token)) return;
        try
        {
            var account = await provider.GetConnectionAsync(token);
            if (account.Status != EmailConnectionStatus.Connected) { Status = "Microsoft email disconnected"; return; }
            if (expectedAccount is not null && account.AccountId != expectedAccount) return;
            var file = LedgerPath(account.AccountId);
            var data = Load(file);
            if (AddRecords(data, records)) Save(file, data);
            if (data.Outbound.Count == 0) { Status = "No tracked RFQ messages yet"; return; }
            // The window opens one day before the earliest send. Widening it drops the cursors so
            // the reads restart from the new start.
            var earliest = data.Outbound.Min(o => o.Sent).AddDays(-1);
            if (data.Since is null || earliest < data.Since) { data.Since = earliest; data.Inbox = null; data.Sent = null; }
            // An expired cursor is cleared and saved, and the folder is then read from the window
            // start.
            async Task<MailDelta> read(string folder) {
                try {
                    return await provider.ReadMailDeltaAsync(folder, folder == "inbox" ? data.Inbox : data.Sent, token, data.Since, account.AccountId);
                } catch (MailCursorExpiredException) {
                    if (folder == "inbox") data.Inbox = null; else data.Sent = null; Save(file, data);
                    return await provider.ReadMailDeltaAsync(folder, null, token, data.Since, account.AccountId);
                }
            }
            // Sent items go first so that tracked sends carry message ids before inbox matching.
            // The sent cursor is saved only by the inbox save.
            for (var page = 0; page < MaxSyncPages; page++)
            {
                var sentItems = await read("sentitems"); data.Sent = sentItems.Cursor;
                foreach (var message in sentItems.Messages)
                {
                    var original = SupplierReplyMatcher.Original(message, data.Outbound);
                    var originalIndex = original is null ? -1 : data.Outbound.FindIndex(item => item.Correlation == original.Correlation);
                    if (originalIndex >= 0) data.Outbound[originalIndex] = data.Outbound[originalIndex] with
                    { MessageId = message.MessageId, Conversation = message.Conversation, SentWebLink = OutlookMessageLink.Trusted(message.WebLink) ? message.WebLink : "" };
                }
                if (!sentItems.More) break;
            }
            for (var page = 0; page < MaxSyncPages; page++)
            {
                var delta = await read("inbox");
                foreach (var message in delta.Messages)
                    if (!string.IsNullOrWhiteSpace(message.MessageId) && !data.Seen.Contains(message.MessageId) &&
                        data.Outbound.Any(o => message.Received >= o.Sent && o.Recipient.Split([';', ',']).Any(a => a.Trim().Equals(message.Sender, StringComparison.OrdinalIgnoreCase))) &&
                        data.Pending.All(m => m.MessageId != message.MessageId)) data.Pending.Add(message with { Preview = SupplierReplyMatcher.Preview(message.Preview) });
                foreach (var message in data.Pending.ToArray())
                {
                    if (data.Outbound.Any(o => o.MessageId == message.MessageId)) { data.Pending.Remove(message); continue; }  // self
                    // Unmatched candidates stay pending for a later sync. A message is marked seen
                    // only after notify completes.
                    if (SupplierReplyMatcher.Match(message, data.Outbound) is { } match)
                    {
                        await notify(message, match);
                        data.Seen.Add(message.MessageId);
                        data.Pending.Remove(message);
                    }
                }
                // Saving after every inbox page keeps progress if a later page fails. Candidates
                // older than 30 days are dropped.
                data.Pending.RemoveAll(m => m.Received < DateTimeOffset.UtcNow.AddDays(-30)); data.LastScan = DateTimeOffset.UtcNow; data.Inbox = delta.Cursor; Save(file, data);
                if (!delta.More) break;
            }
            Status = "Connected — reply synchronization active";
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The temporary file plus a replacing move leaves the old ledger whole if the write fails.
    /// </summary>
    static void Save(string file, Ledger data) {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + ".tmp";
        try { File.WriteAllBytes(temporary, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser)); File.Move(temporary, file, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
