/*
 * Records for an encrypted snapshot reference and for a project state paired with its source-file
 * hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed record CommercialSnapshotReference(
    Guid Id,
    byte[] Key,
    byte[] IV,
    long Bytes,
    byte[] Sha256);

internal sealed record CommercialOutputSnapshot(
    ProjectState Project,
    Dictionary<string, string> SourceHashes);
