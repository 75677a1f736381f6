/*
 * Immutable records for one application notice, with an optional message key payload and mailbox
 * key set through init-only properties.
 */
namespace RenriRio.Infrastructure.Email;

public sealed record ApplicationNotice(string Id, string Kind, string Title, string Body, DateTimeOffset At,
    Guid ProjectId = default, Guid RfqId = default, string MessageUrl = "", bool Read = false)
{
    public NoticeMessage? Message { get; init; }
    public string? MailboxKey { get; init; }
}

public sealed record NoticeMessage(string Key, string Argument = "", bool Test = false, string Detail = "");
