using System.Text.Json.Serialization;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Per-file fingerprint stored in an export manifest: the source file's identity
/// (path, hash, length, last-modified time) plus the hash of the produced output.
/// </summary>
internal sealed record ExportFileReceipt(
    string Source,
    string SourceHash,
    long SourceLength,
    System.DateTime SourceModified,
    string OutputHash)
{
    /// <summary>
    /// Hash of the pricing map that drove this export. Omitted from the
    /// serialized manifest when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PricingMapHash { get; init; }

    /// <summary>
    /// Hash of the BOQ summary-map that drove this export. Omitted from the
    /// serialized manifest when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BoqMapHash { get; init; }

    /// <summary>
    /// The BOQ generation guid. Omitted from the serialized manifest when it is
    /// the default (all zeros) value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public System.Guid BoqGeneration { get; init; }
}
