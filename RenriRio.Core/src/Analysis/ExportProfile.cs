/*
 * Positional record bundling language, resource name and fingerprint version; equality compares
 * all three.
 */
namespace RenriRio.Core.Analysis;

public sealed record ExportProfile(
    string Language,
    string ResourceName,
    string FingerprintVersion);
