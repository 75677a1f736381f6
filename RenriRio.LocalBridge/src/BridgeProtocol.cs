/*
 * Immutable records carry the bridge's messages: a request naming a command, a reply with optional
 * detail and a point, and one review row.
 */
namespace RenriRio.LocalBridge;

/// <summary>
/// Only Command is required; every other field has a default, with Activation defaulting to
/// RestoreFromQuickDrop.
/// </summary>
public sealed record BridgeMessage(
    string Command,
    string? Value = null,
    double X = 0,
    double Y = 0,
    bool Arabic = false,
    string? MainPipe = null,
    string? ProjectPath = null,
    string? ProjectRoot = null,
    ActivationReason Activation = ActivationReason.RestoreFromQuickDrop);

public sealed record BridgeReply(bool Ok, string? Detail = null, double X = 0, double Y = 0);

public sealed record ReviewRow(
    string Id,
    string Source,
    string Destination,
    string Discipline,
    string Category,
    bool Selected,
    bool RequiresReview,
    bool Conflict,
    string Reason);
