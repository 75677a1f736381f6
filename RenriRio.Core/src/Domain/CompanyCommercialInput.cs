/*
 * Two immutable records describe a sheet: its used range, role, orientation, cell and formula
 * counts, merges, zones, metadata and formula patterns.
 */
namespace RenriRio.Core.Domain;

public sealed record CompanySheetSchema(string Name,string PackagePart,string Visibility,string UsedRange,string Role,string Orientation,int CellCount,int FormulaCount,IReadOnlyList<string> Merges,IReadOnlyList<CompanyTemplateZone> Zones,IReadOnlyDictionary<string,string> Metadata,IReadOnlyDictionary<string,string> FormulaPatterns);
/// <summary>
/// A zone labels one CompanyRange with a kind and its evidence text.
/// </summary>
public sealed record CompanyTemplateZone(string Kind,CompanyRange Range,string Evidence);
