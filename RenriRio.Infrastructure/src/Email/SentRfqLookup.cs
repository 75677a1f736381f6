/*
 * Decides whether a sent RFQ can be looked up in the sender's sent folder, and finds its web link
 * there. CanCheckRecall needs a connected account matching the recorded sender, a GUID-shaped
 * account id other than one excluded value, and recipients that are all valid addresses outside a
 * fixed list of consumer domains. FindAsync pages through sent items and returns the link of the
 * first match.
 */
using System.Net.Mail;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Email;

public static class SentRfqLookup
{
    public static bool CanCheckRecall(EmailAccountConnection account, RfqCommunicationRecord record)
    {
        if (account.Status != EmailConnectionStatus.Connected || record.SentAtUtc is null ||
            !string.Equals(record.SenderAccount, account.EmailAddress, StringComparison.OrdinalIgnoreCase)) return false;
        // Takes the segment after the last dot; an id with no dot is used whole.
        var id = account.AccountId.Split('.').Last();
        if (!Guid.TryParse(id, out var actual) || id.Equals("9188040d-6c67-4c5b-b112-36a304b66dad", StringComparison.OrdinalIgnoreCase)) return false;
        var recipients = (record.ActualRecipient + ";" + record.CopyRecipients).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return recipients.Length > 0 && recipients.All(r => MailAddress.TryCreate(r, out var a) && !ConsumerDomains.Contains(a.Host));
    }
    static readonly HashSet<string> ConsumerDomains = new(StringComparer.OrdinalIgnoreCase)
    {"hotmail.com","outlook.com","live.com","msn.com","gmail.com","googlemail.com","yahoo.com","icloud.com","aol.com","proton.me","protonmail.com"};
    public static async Task<string?> FindAsync(IMicrosoftReplyMailbox mailbox, EmailAccountConnection account, RfqCommunicationRecord record, CancellationToken token)
    {
        if (!record.SentAtUtc.HasValue || !record.SenderAccount.Equals(account.EmailAddress, StringComparison.OrdinalIgnoreCase)) return null;
        // Records without a correlation id are matched as "legacy:" plus the record id.
        var tracked = new TrackedRfqMail(Guid.Empty, record.RfqId, record.RfqReference, string.IsNullOrEmpty(record.CorrelationId) ? "legacy:" + record.Id : record.CorrelationId, record.ActualRecipient, record.SentAtUtc.Value, "", "", record.Subject, "");
        string? cursor = null;
        // Reads at most 16 pages, starting five minutes before the send, and returns null if none
        // matches.
        for (var page = 0; page < 16; page++)
        {
            var delta = await mailbox.ReadMailDeltaAsync("sentitems", cursor, token, tracked.Sent.AddMinutes(-5), account.AccountId);
            var match = delta.Messages.FirstOrDefault(message =>
                SupplierReplyMatcher.Original(message, [tracked]) is not null &&
                message.Sender.Equals(account.EmailAddress, StringComparison.OrdinalIgnoreCase) &&
                OutlookMessageLink.Trusted(message.WebLink));
            if (match is not null) return match.WebLink;
            if (!delta.More) break; cursor = delta.Cursor;
        }
        return null;
    }
}
