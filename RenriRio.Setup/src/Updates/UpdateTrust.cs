namespace RenriRio.Updates;

/// <summary>
/// Trust anchors of one update channel: the metadata signing keys (key id to base64
/// SubjectPublicKeyInfo), how the installer is trusted, the pinned certificate hashes and the
/// metadata URL. UpdateProtocol.ValidateTrust decides whether it is usable.
/// </summary>
public sealed record UpdateTrust(
    int Schema,
    string Channel,
    IReadOnlyDictionary<string, string> MetadataKeys,
    string InstallerTrust,
    string[] InstallerCertificateSha256,
    string MetadataUrl);

/// <summary>The signed metadata document: a base64 payload and its RSA-PSS signature.</summary>
public sealed record UpdateEnvelope(int Schema, string KeyId, string Payload, string Signature);

/// <summary>
/// The customer channel's trust configuration. The signing keys and certificate pins are
/// supplied by the publisher for a release build; until then they stay empty, and every update
/// check is refused as "update_trust_not_configured".
/// </summary>
public static class CustomerUpdateTrust
{
    public const string Channel = "customer-stable";
    public const string MetadataUrl = "https://downloads.example/updates/customer/customer-stable.json";
    private static readonly Dictionary<string, string> MetadataKeys = new(StringComparer.Ordinal);
    private static readonly string[] InstallerCertificateSha256 = [];

    public static UpdateTrust Read() =>
        new(1, Channel, MetadataKeys, "pinned-authenticode", InstallerCertificateSha256, MetadataUrl);
}
