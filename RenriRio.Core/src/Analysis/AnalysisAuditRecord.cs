/*
 * Immutable audit entry for an analysis action on a project, with an optional instance.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record AnalysisAuditRecord(
    Guid Id,
    Guid ProjectId,
    Guid? InstanceId,
    string Action,
    string Engineer,
    string Details,
    DateTimeOffset AtUtc);
