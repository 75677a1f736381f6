/*
 * Reports an engineering route result: metre distances, allowances, routing factor, formula text,
 * evidence, review flag and issue list.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

public sealed record EngineeringRouteResult(
    double? BaseMetres,
    double HorizontalMetres,
    double VerticalMetres,
    double RiserAllowanceMetres,
    double ConnectionAllowanceMetres,
    double RoutingFactor,
    string Formula,
    EngineeringEvidenceReference Evidence,
    bool RequiresReview,
    IReadOnlyList<string> Issues);
