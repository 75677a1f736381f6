namespace RenriRio.Infrastructure.Export;

/// <summary>A small, renderable description of how far the export has progressed.</summary>
public sealed record TenderPackageProgress(int Percent, string Stage, string Detail);
