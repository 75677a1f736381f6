/*
 * Small immutable records that pair a BoqItem with its before and after states, or with an integer
 * index.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using System.Collections.Generic;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// The scope states are optional and default to null.
/// </summary>
internal sealed record EngineeringAnalysisChange(
    BoqItem Item,
    EngineeringPriceAnalysis Before,
    EngineeringPriceAnalysis After,
    ScopeAddOnState ScopeBefore = null,
    ScopeAddOnState ScopeAfter = null);
/// <summary>
/// The variant strings default to null when omitted.
/// </summary>
internal sealed record EngineeringOverrideChange(
    BoqItem Item,
    IReadOnlyList<RenriRio.Core.UseCases.EngineeringOverride> Before,
    IReadOnlyList<RenriRio.Core.UseCases.EngineeringOverride> After,
    string VariantBefore = null,
    string VariantAfter = null);
internal sealed record IndexedBreakdownItem(int Index, BoqItem Item);
