/*
 * Declares byte-sized enums for the usage-completion stages and for the kind of proof attached to
 * a usage commit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriRio.Wpf.CommercialAccess;

internal enum CommercialUsageCompletionStage : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte matches no stage.
    /// </summary>
    Armed = 1,
    Ready = 2
}

internal enum CommercialUsageCommitProofKind : byte
{
    None,
    ProjectSnapshot,
    ExportPackage
}
