/*
 * Declares two immutable records: an email delivery outcome, and a batch paired with its RFQ
 * records.
 */
using System.Collections.Generic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

public sealed record EmailDeliveryResult(string Status, string Path, bool Sent);

/// <summary>
/// Record equality compares the list by reference, not by its contents.
/// </summary>
public sealed record PreparedRfqBatch(RfqBatch Batch, IReadOnlyList<RfqRecord> Rfqs);
