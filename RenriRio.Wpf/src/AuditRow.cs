/*
 * Immutable audit log entry: timestamp, type, reference, action, user, details.
 */
namespace RenriRio.Wpf;

public sealed record AuditRow(
    DateTimeOffset Timestamp,
    string Type,
    string Reference,
    string Action,
    string User,
    string Details);
