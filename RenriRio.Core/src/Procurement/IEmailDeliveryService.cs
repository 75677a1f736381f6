/*
 * Two mail contracts: one builds an RFQ draft with attachments for a destination, taking competing
 * recipients and an engineer confirmation flag; the other connects, disconnects and sends through
 * a single provider kind.
 */
namespace RenriRio.Core.Procurement;

public interface IEmailDeliveryService
{
    bool CanSendDirectly { get; }
    Task<EmailDeliveryResult> CreateDraftAsync(RfqEmailDraft draft, IReadOnlyList<string> attachments, string destination, IReadOnlyList<string> competingRecipients, bool engineerConfirmed, CancellationToken token = default);
}

public interface IEmailProvider
{
    EmailProviderKind Kind { get; }
    Task<EmailAccountConnection> GetConnectionAsync(CancellationToken cancellationToken = default);
    Task<EmailAccountConnection> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<EmailSendResult> SendAsync(EmailSendRequest request, CancellationToken cancellationToken = default);
}
