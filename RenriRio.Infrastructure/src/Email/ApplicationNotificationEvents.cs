/*
 * Static event point that hands each RfqSendEvent to every MailCompleted subscriber, carrying the
 * account and outbound mail through init-only properties.
 */
namespace RenriRio.Infrastructure.Email;

public sealed record RfqSendEvent(Guid ProjectId, Guid RfqId, string Reference, bool Accepted, bool Test)
{
    public string AccountId { get; init; } = "";
    public TrackedRfqMail? Outbound { get; init; }
}

/// <summary>Domain-neutral application event point. Raising it changes no business records.</summary>
public static class ApplicationNotificationEvents
{
    public static event Action<RfqSendEvent>? MailCompleted;
    public static void Sent(RfqSendEvent result)
    {
        // Handlers run one at a time so a throwing observer is skipped and later ones still run;
        // with no subscribers the list is empty.
        foreach (Delegate handler in MailCompleted?.GetInvocationList() ?? [])
        {
            try { ((Action<RfqSendEvent>)handler)(result); }
            catch (Exception)
            {
                // Ignore observer failures.
            }
        }
    }
}
