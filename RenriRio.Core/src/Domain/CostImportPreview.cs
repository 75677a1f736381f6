/*
 * Immutable description of one cost source sheet: its column names, rows, suggested column
 * mappings and any warnings.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Domain;

/// <summary>
/// DocumentProfile and Requirements default to null, so callers may omit them.
/// </summary>
public sealed record CostImportPreview(
    string SourceFile,
    CostSourceType SourceType,
    string SheetName,
    IReadOnlyList<string> Columns,
    IReadOnlyList<CostImportPreviewRow> Rows,
    IReadOnlyList<CostColumnMapping> SuggestedMappings,
    IReadOnlyList<string> Warnings,
    CommercialDocumentProfile? DocumentProfile = null,
    IReadOnlyList<TechnicalRequirement>? Requirements = null);
