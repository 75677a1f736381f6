/*
 * Keeps a JSON file for each connected sender mailbox that lists recipient addresses with a use
 * count and a last-used time. Loads and changes for the same file wait on one shared semaphore
 * keyed by its path. A change reads the file and applies a callback. Only when the callback
 * reports a change are the entries sorted by recency, then by count, and written back. Removing an
 * address only hides it, and a later recorded send shows it again.
 */
using RenriRio.Core.Procurement;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Infrastructure.Persistence;

/// <summary>Account-scoped recipient identities, kept separately for each connected sender mailbox.</summary>
public sealed class RfqRecipientHistoryStore
{
    /// <summary>
    /// Static, so every instance shares one gate per file path; gates are never discarded.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Writers = new(StringComparer.OrdinalIgnoreCase);
    private string root, applicationAccount;
    public RfqRecipientHistoryStore(string root, string applicationAccount) { this.root = root; this.applicationAccount = applicationAccount; }
    /// <summary>
    /// Returns null, and callers then do nothing, when there is no application account, the sender
    /// is not connected, or its address fails the policy check. The key is a JSON array, so its
    /// fields cannot run together, and its SHA-256 hash gives a 64-character hex file name.
    /// </summary>
    private string? PathFor(EmailAccountConnection sender)
    {
        if (string.IsNullOrWhiteSpace(applicationAccount) || sender.Status != EmailConnectionStatus.Connected || !RfqMailDraftPolicy.ValidRecipients(sender.EmailAddress)) return null;
        var key = JsonSerializer.Serialize(new[] { applicationAccount, sender.Provider.ToString(), sender.AccountId, sender.EmailAddress.Trim().ToLowerInvariant() });
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(root, "RfqRecipientHistory", name + ".json");
    }
    public async Task<IReadOnlyList<RfqRecipientHistoryEntry>> LoadAsync(EmailAccountConnection sender)
    {
        // Removed entries stay in the file but are filtered out here.
        var path = PathFor(sender); if (path is null) return [];
        var gate = Writers.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try { return (await Read(path).ConfigureAwait(false)).Where(e => !e.Removed).ToArray(); }
        finally { gate.Release(); }
    }
    public Task RemoveAsync(EmailAccountConnection sender, string email) => Change(sender, entries =>
    {
        var entry = entries.FirstOrDefault(e => e.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        // Returning false for a missing or already removed address skips the write.
        if (entry is null || entry.Removed) return false;
        entry.Removed = true;
        return true;
    });
    public Task RecordAcceptedAsync(EmailAccountConnection sender, EmailSendResult acceptance, IEnumerable<string> destinations, string displayName = "")
    {
        // Only successful sends whose reported sender matches this mailbox, ignoring case and
        // surrounding spaces, are recorded.
        if (!acceptance.Succeeded || !acceptance.Sender.Trim().Equals(sender.EmailAddress.Trim(), StringComparison.OrdinalIgnoreCase)) return Task.CompletedTask;
        // One destination string may hold several addresses; repeats collapse, so "a@x" and "A@x"
        // count once.
        var addresses = destinations.SelectMany(RfqMailDraftPolicy.Addresses).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return Change(sender, entries =>
        {
            foreach (var address in addresses)
            {
                var entry = entries.FirstOrDefault(e => e.Email.Equals(address, StringComparison.OrdinalIgnoreCase));
                // A display name is kept only when the send had exactly one address, because it
                // cannot be assigned among several.
                if (entry is null) { entry = new RfqRecipientHistoryEntry { Email = address.ToLowerInvariant(), DisplayName = addresses.Length == 1 ? displayName : "" }; entries.Add(entry); }
                entry.Removed = false; entry.UseCount++; entry.LastUsedAtUtc = acceptance.AttemptedAtUtc;
            }
            // An empty address list skips the write.
            return addresses.Length > 0;
        });
    }

    /// <summary>Reconciles records left before the downstream write completed. Only already accepted,
    /// locally saved provider messages may seed history; no additional network send is possible.</summary>
    public Task RecoverAcceptedAsync(EmailAccountConnection sender, IEnumerable<RfqCommunicationRecord> receipts, IEnumerable<RenriRio.Infrastructure.Email.TrackedRfqMail>? tracked = null)
    {
        // Matches sent records by sender address and by provider, also accepting the "Microsoft
        // Graph" label for a Microsoft sender.
        var persisted = receipts.Where(r => r.Status == RfqSupplierCommunicationStatus.Sent && r.SentAtUtc is not null &&
            sender.EmailAddress.Equals(r.SenderAccount?.Trim(), StringComparison.OrdinalIgnoreCase) && (sender.Provider.ToString().Equals(r.Provider, StringComparison.OrdinalIgnoreCase) ||
            sender.Provider == EmailProviderKind.Microsoft && string.Equals(r.Provider, "Microsoft Graph", StringComparison.OrdinalIgnoreCase)))
            .Select(r => (Key: string.IsNullOrEmpty(r.CorrelationId) ? "legacy:" + r.Id : r.CorrelationId, Recipients: new[] { r.ActualRecipient, r.CopyRecipients }, Sent: r.SentAtUtc!.Value));
        var cache = (tracked ?? []).Select(r => (Key: r.Correlation, Recipients: new[] { r.Recipient }, Sent: r.Sent));
        // Each (message key, address) pair counts once, so a message found both in the receipts
        // and in the tracked cache is not doubled. Grouping by address then yields the number of
        // distinct messages per recipient.
        var accepted = persisted.Concat(cache).SelectMany(r => r.Recipients
            .Where(RfqMailDraftPolicy.ValidRecipients).SelectMany(RfqMailDraftPolicy.Addresses).Select(address => (r.Key, Address: address.ToLowerInvariant(), Sent: r.Sent)))
            .DistinctBy(r => (r.Key, r.Address)).GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase).ToArray();
        if (accepted.Length == 0) return Task.CompletedTask;
        return Change(sender, entries =>
        {
            var changed = false;
            var index = entries.ToDictionary(e => e.Email, StringComparer.OrdinalIgnoreCase);
            foreach (var group in accepted)
            {
                if (!index.TryGetValue(group.Key, out var entry)) { entry = new RfqRecipientHistoryEntry { Email = group.Key.ToLowerInvariant() }; entries.Add(entry); }
                var count = group.Count();
                // Counts and times only ever rise, and Removed is left as it is. For example, 3
                // messages against a stored UseCount of 5 change nothing.
                if (count > entry.UseCount) { entry.UseCount = count; changed = true; }
                var latest = group.Max(row => row.Sent);
                if (latest > entry.LastUsedAtUtc) { entry.LastUsedAtUtc = latest; changed = true; }
            }
            return changed;
        });
    }
    private async Task Change(EmailAccountConnection sender, Func<List<RfqRecipientHistoryEntry>, bool> change)
    {
        var path = PathFor(sender); if (path is null) return;
        var gate = Writers.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = (await Read(path).ConfigureAwait(false)).ToList();
            // A false result leaves the file untouched.
            if (!change(entries)) return;
            entries = entries.OrderByDescending(e => e.LastUsedAtUtc).ThenByDescending(e => e.UseCount).ToList();
            // A unique temp name keeps concurrent writers apart. The move replaces the target in
            // one step, and the finally block deletes a leftover temp file if the write or move
            // fails.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(entries)).ConfigureAwait(false); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A missing file, or a file holding JSON null, reads as an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<RfqRecipientHistoryEntry>> Read(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<List<RfqRecipientHistoryEntry>>(await File.ReadAllTextAsync(path).ConfigureAwait(false)) ?? [] : [];
}
