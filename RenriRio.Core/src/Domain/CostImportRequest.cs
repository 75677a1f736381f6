/*
 * Pairs a preview with the column mappings actually chosen and document details such as supplier,
 * currency and date.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Mappings are held apart from Preview.SuggestedMappings, and EngineerApproved is false unless
/// set.
/// </summary>
public sealed record CostImportRequest(
    CostImportPreview Preview,
    IReadOnlyList<CostColumnMapping> Mappings,
    string DocumentName,
    string Project,
    string Supplier,
    string Manufacturer,
    string Brand,
    string Currency,
    DateTimeOffset? DocumentDate,
    string Location,
    string Notes,
    IReadOnlyDictionary<string, string> Metadata,
    bool EngineerApproved = false);
