/*
 * Declares a mailbox contract that reports the account connection and reads a folder's mail
 * changes from an optional cursor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Email;

public interface IMicrosoftReplyMailbox
{
    Task<EmailAccountConnection> GetConnectionAsync(CancellationToken token = default);
    Task<MailDelta> ReadMailDeltaAsync(string folder, string? cursor, CancellationToken token, DateTimeOffset? since = null, string? expectedAccount = null);
}
