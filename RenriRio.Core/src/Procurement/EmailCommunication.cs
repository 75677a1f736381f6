/*
 * Names the supported mail providers, the state of a mail account connection, and how far a
 * contact address has been verified.
 */
namespace RenriRio.Core.Procurement;

public enum EmailProviderKind { Microsoft, Google }
public enum EmailConnectionStatus { NotConfigured, Disconnected, Connected, NeedsReconnect, Expired, Failed, ReconnectRequired }
public enum ContactVerification { ImportedUnverified, VerifiedOfficial, VerifiedProjectSource, VerifiedPreviousQuotation, UserConfirmed, Stale, NeedsVerification }
