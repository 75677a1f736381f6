/*
 * Defines 28 string constants that name metadata columns, every value prefixed with a double
 * underscore. Renaming a constant leaves the key untouched, while editing its string changes the
 * key itself.
 */
namespace RenriRio.Core.Domain;

public static class CostEvidenceMetadataColumns
{
    /// <summary>
    /// Provider, Confidence and Status map to keys with an Extraction prefix, so trace a column by
    /// its string value, not its constant name.
    /// </summary>
    public const string RawText = "__RawSourceText"; public const string OriginalRateText = "__OriginalRateText"; public const string SourcePage = "__SourcePage"; public const string SourceTable = "__SourceTable"; public const string SourceBounds = "__SourceBounds"; public const string Provider = "__ExtractionProvider"; public const string Confidence = "__ExtractionConfidence"; public const string Status = "__ExtractionStatus";
    /// <summary>
    /// Formula maps to __OriginalFormula. Being const, each literal is copied into referencing
    /// assemblies, which need a rebuild after a value change.
    /// </summary>
    public const string SourceLocation = "__SourceLocation"; public const string SourceSheet = "__SourceSheet"; public const string DescriptionCell = "__DescriptionCell"; public const string UnitCell = "__UnitCell"; public const string RateCell = "__RateCell"; public const string Formula = "__OriginalFormula"; public const string WorkbookHash = "__WorkbookHash"; public const string StudyDateSource = "__StudyDateSource"; public const string AlternativePrices = "__AlternativePrices";
    public const string RegionId = "__RegionId"; public const string CardId = "__CardId"; public const string RowId = "__RowId"; public const string ColumnId = "__ColumnId"; public const string OriginalHeader = "__OriginalHeader"; public const string OriginalDescription = "__OriginalDescription"; public const string OriginalSize = "__OriginalSize"; public const string OriginalCode = "__OriginalCode"; public const string ExtractionMethod = "__ExtractionMethod"; public const string LocalIntelligence = "__LocalIntelligence"; public const string RenderedPage = "__RenderedPage";
}
