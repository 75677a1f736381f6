using RenriRio.Core.Analysis;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>
/// A complete linked final template and computed result aggregate.
/// </summary>
public sealed record QsExportAnalysis(ProjectAnalysisInstance Instance, AnalysisTemplateVersion Template, AnalysisCalculation Calculation, string Key);
