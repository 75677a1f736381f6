/*
 * Holds the import state of one discovered file: its category, status, extraction counts and
 * timings. The path properties read through to Source, and with-expressions on the record change
 * the rest.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public sealed record CommercialFileReport(
    CommercialDiscoveredFile Source,
    CommercialFileCategory Category = CommercialFileCategory.NeedsReview,
    string Status = "Discovered",
    string Reason = "",
    string Method = "",
    string Supplier = "",
    string Brand = "",
    int? Year = null,
    int Pages = 0,
    int CurrentPage = 0,
    int Extracted = 0,
    int Accepted = 0,
    int Review = 0,
    int Rejected = 0,
    int CacheHits = 0,
    string DuplicateOf = "",
    IReadOnlyDictionary<string, double>? Timings = null,
    CostImportPreview? Preview = null)
{
    public string FileName => Source.FileName;
    public string Archive => Source.Archive;
    public string RelativePath => Source.RelativePath;
    public string Extension => Source.Extension;
    /// <summary>
    /// Adds up every timing value, so {2.0, 1.5} gives 3.5 seconds; a null Timings gives 0.
    /// </summary>
    public double ElapsedSeconds => Timings?.Values.Sum() ?? 0;
}
