/*
 * Builds a MIME .eml draft on disk for a request-for-quotation email instead of sending it.
 * CreateDraftAsync first enforces preconditions: engineer confirmation, a contactable and verified
 * recipient, no competing vendor addresses when there are several recipients, a single-line
 * subject and existing attachments. It then streams headers, a plain text body, an optional
 * cleaned HTML alternative and base64 attachments into a uniquely named temporary file beside the
 * destination. Only once writing finishes without cancellation is that file renamed over the
 * destination. Encoded and WriteBase64 handle the header and body encodings.
 */
using System.Text;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Export;

public sealed class RfqEmailDraftService : IEmailDeliveryService
{
    /// <summary>
    /// Always false: this implementation writes files for the user to open and send, and never
    /// transmits mail itself.
    /// </summary>
    public bool CanSendDirectly => false;
    public async Task<EmailDeliveryResult> CreateDraftAsync(
        RfqEmailDraft draft, IReadOnlyList<string> attachments, string destination,
        IReadOnlyList<string> competingRecipients, bool engineerConfirmed, CancellationToken token = default)
    {
        if (!engineerConfirmed) throw new InvalidOperationException("Explicit engineer review is required to create a prepared email.");
        if (draft.Recipient.DoNotContact) throw new InvalidOperationException("Contact disabled.");
        if (draft.IsDeleted || !RfqMailDraftPolicy.ValidRecipients(draft.Recipient.Email))
            throw new InvalidOperationException("NO VERIFIED SALES CONTACT. Choose or confirm a usable recipient.");
        // Vendor-linked recipients need current evidence unless the engineer approved this exact
        // address string; a recipient with an empty VendorId skips the check.
        if (draft.Recipient.VendorId != Guid.Empty && !draft.Recipient.Evidence.IsCurrent(DateTimeOffset.UtcNow) &&
            draft.EngineerApprovedUnverifiedEmail != draft.Recipient.Email)
            throw new InvalidOperationException("Recipient verification is missing or stale. Confirm the contact before preparing the email.");
        var cc = RfqMailDraftPolicy.Addresses(draft.Cc);
        var bcc = RfqMailDraftPolicy.Addresses(draft.Bcc);
        // Case-insensitive set of the To, Cc and Bcc addresses, so duplicates differing only in
        // case count once.
        var all = RfqMailDraftPolicy.Addresses(draft.Recipient.Email).Concat(cc).Concat(bcc)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With a single address in total, the competing-vendor check is skipped.
        if (all.Count > 1 && all.Overlaps(competingRecipients))
            throw new InvalidOperationException("Competing vendor addresses cannot appear in CC or BCC.");
        if (draft.Subject.Contains('\r') || draft.Subject.Contains('\n'))
            throw new InvalidOperationException("Invalid subject header.");
        foreach (var path in attachments)
            if (!File.Exists(path)) throw new FileNotFoundException("RFQ attachment is missing.", path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // Writing next to the destination keeps the final File.Move on the same volume; CreateNew
        // fails rather than reuse an existing name.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            await using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" })
            {
                var boundary = "mepx_" + Guid.NewGuid().ToString("N");
                // Marks the message as unsent, so mail clients that honor this header open it as
                // an editable draft.
                await writer.WriteLineAsync("X-Unsent: 1");
                await writer.WriteLineAsync("To: " + string.Join(", ", RfqMailDraftPolicy.Addresses(draft.Recipient.Email)));
                if (cc.Count > 0) await writer.WriteLineAsync("Cc: " + string.Join(", ", cc));
                if (bcc.Count > 0) await writer.WriteLineAsync("Bcc: " + string.Join(", ", bcc));
                await writer.WriteLineAsync("Subject: " + Encoded(draft.Subject));
                await writer.WriteLineAsync("MIME-Version: 1.0");
                await writer.WriteLineAsync("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"");
                await writer.WriteLineAsync();
                await writer.WriteLineAsync("--" + boundary);
                var alternative = boundary + "_alternative";
                // With HTML, the text and HTML parts are nested in a multipart/alternative inside
                // the first mixed part; without it, the text part sits directly in the mixed part.
                if (draft.BodyHtml.Length > 0)
                {
                    await writer.WriteLineAsync("Content-Type: multipart/alternative; boundary=\"" + alternative + "\"");
                    await writer.WriteLineAsync();
                    await writer.WriteLineAsync("--" + alternative);
                }
                await writer.WriteLineAsync("Content-Type: text/plain; charset=utf-8");
                await writer.WriteLineAsync("Content-Transfer-Encoding: base64");
                await writer.WriteLineAsync();
                await WriteBase64(writer, Encoding.UTF8.GetBytes(draft.Body), token);
                if (draft.BodyHtml.Length > 0)
                {
                    await writer.WriteLineAsync("--" + alternative);
                    await writer.WriteLineAsync("Content-Type: text/html; charset=utf-8");
                    await writer.WriteLineAsync("Content-Transfer-Encoding: base64");
                    await writer.WriteLineAsync();
                    await WriteBase64(writer, Encoding.UTF8.GetBytes(RfqSafeHtml.Clean(draft.BodyHtml, draft.Body, draft.Language)), token);
                    await writer.WriteLineAsync("--" + alternative + "--");
                }
                // Paths differing only in case are attached once.
                foreach (var path in attachments.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    await writer.WriteLineAsync("--" + boundary);
                    await writer.WriteLineAsync("Content-Type: application/octet-stream");
                    await writer.WriteLineAsync("Content-Transfer-Encoding: base64");
                    await writer.WriteLineAsync(
                        "Content-Disposition: attachment; filename*=UTF-8''" + Uri.EscapeDataString(Path.GetFileName(path)));
                    await writer.WriteLineAsync();
                    await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
                    var buffer = new byte[29184]; // 29184 is divisible by 3, so chunks don't create padding.
                    while (input.Position < input.Length)
                    {
                        // Example: a 70000-byte file reads 29184, 29184, then 11632 bytes; each
                        // full chunk encodes to 38912 characters, exactly 512 lines of 76, so
                        // lines stay aligned across chunks.
                        var read = (int)Math.Min(buffer.Length, input.Length - input.Position);
                        await input.ReadExactlyAsync(buffer.AsMemory(0, read), token);
                        await WriteBase64(writer, buffer.AsMemory(0, read).ToArray(), token);
                    }
                }
                await writer.WriteLineAsync("--" + boundary + "--");
                await writer.FlushAsync(token);
            }

            // Checked before the move, so a cancelled run never replaces an existing destination.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
            return new EmailDeliveryResult("Draft created", destination, false);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on any exception it is
            // removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// RFC 2047 B encoding of the whole subject as a single encoded word.
    /// </summary>
    private static string Encoded(string value) =>
        "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
    private static async Task WriteBase64(StreamWriter writer, byte[] bytes, CancellationToken token)
    {
        var encoded = Convert.ToBase64String(bytes);
        // Splits the output into 76-character lines, the MIME limit; an empty array writes
        // nothing.
        for (var i = 0; i < encoded.Length; i += 76)
        {
            token.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(encoded.AsMemory(i, Math.Min(76, encoded.Length - i)), token);
        }
    }
}
