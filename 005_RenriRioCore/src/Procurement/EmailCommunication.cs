namespace RenriRio.Core.Procurement;

public enum EmailProviderKind { Microsoft, Google }
public enum EmailConnectionStatus { NotConfigured, Disconnected, Connected, NeedsReconnect, Expired, Failed, ReconnectRequired }
public enum ContactVerification { ImportedUnverified, VerifiedOfficial, VerifiedProjectSource, VerifiedPreviousQuotation, UserConfirmed, Stale, NeedsVerification, Deliverable, PublicMultiplePublished, VERIFIED_CONTACT_PAGE, VERIFIED_DATASHEET_CONTACT, VERIFIED_MANUAL_ENTRY, VERIFIED_PUBLIC_EMAIL, VerifiedContactPoint }
