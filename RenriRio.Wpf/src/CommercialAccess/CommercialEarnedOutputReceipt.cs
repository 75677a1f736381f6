/*
 * Records one processing output; a receipt built from its six required values starts uncompleted,
 * undelivered and unclaimed, with generation 0.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed record CommercialEarnedOutputReceipt(
    string ProcessingToken,
    string SourceRevision,
    Guid ProjectId,
    string CommitMarker,
    string SnapshotJson,
    Dictionary<string, string> SourceHashes,
    bool Completed = false,
    string? ClaimKey = null,
    string? ClaimOperationToken = null,
    bool Delivered = false,
    CommercialSnapshotReference? Snapshot = null,
    long Generation = 0
);
