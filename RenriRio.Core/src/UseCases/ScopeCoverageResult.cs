/*
 * Groups two lists of Guid identifiers with a list of ScopeEvidence entries.
 */
using System;
using System.Collections.Generic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Record equality compares the list references, not their elements.
/// </summary>
public sealed record ScopeCoverageResult(
    IReadOnlyList<Guid> Covered,
    IReadOnlyList<Guid> Possible,
    IReadOnlyList<ScopeEvidence> Evidence);
