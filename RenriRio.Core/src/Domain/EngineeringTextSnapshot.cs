/*
 * Holds one file's engineering text blocks alongside its content fingerprint, success and
 * completeness flags, and diagnostic strings.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringTextSnapshot(
    string FilePath,
    string ContentFingerprint,
    bool Succeeded,
    bool Complete,
    IReadOnlyList<EngineeringTextBlock> Blocks,
    IReadOnlyList<string> Diagnostics);
