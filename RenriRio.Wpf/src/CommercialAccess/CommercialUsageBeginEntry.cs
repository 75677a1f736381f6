/*
 * Immutable record holding the meter, source revision, idempotency key, operation token and update
 * time of one usage-begin entry.
 */
#nullable enable
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriRio.LocalBridge;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed record CommercialUsageBeginEntry(
    string Meter, string SourceRevision, string IdempotencyKey,
    string OperationToken, DateTimeOffset UpdatedAt);
