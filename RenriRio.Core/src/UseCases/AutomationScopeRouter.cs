/*
 * Defines routing result records: a decision with detected system and reason, and routed counts
 * per system.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed record AutomationScopeDecision(AutomationScopeDisposition Disposition, string DetectedSystem, string Reason);
public sealed record AutomationScopeRoutingReport(
    int RoutedCanonicalItems,
    int RoutedSourceRows,
    IReadOnlyDictionary<string, int> SourceRowsBySystem);
