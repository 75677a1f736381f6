/*
 * Stores one linked export so it can be regenerated later: the generator kind and the inputs that
 * scope it, the files it produced with their hashes and cell links, and its synchronization
 * history.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Export;
public sealed class LinkedExportPackage
{
    public int Version { get; set; } = 1;
    public string DirectoryIdentity { get; set; } = "";
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public string Destination { get; set; } = "";
    /// <summary>
    /// Must match one of the kind strings LinkedExportGenerators handles, or regeneration throws.
    /// </summary>
    public string Kind { get; set; } = "FullPackage";
    public string PrimaryFile { get; set; } = "";
    public MepDiscipline? Discipline { get; set; }
    public WorkStage? WorkStage { get; set; }
    public string BasisFileName { get; set; } = "";
    public string LinkedBoqDirectory { get; set; } = "";
    public List<string> QuantitySurveyPackageIds { get; set; } = [];
    /// <summary>
    /// Keys are QS package ids. Under QuantitySurveySelected, a package with no key keeps no rows.
    /// </summary>
    public Dictionary<string, List<Guid>> QuantitySurveyItemIds { get; set; } = new();
    /// <summary>
    /// Read as a CustomBreakdownTemplateSelection whenever the package is regenerated.
    /// </summary>
    public string SettingsJson { get; set; } = "";
    public string Language { get; set; } = "en";
    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastSynchronized { get; set; }
    public Guid? LastTransaction { get; set; }
    public Dictionary<string, string> Inputs { get; set; } = new();
    public List<LinkedExportFile> Files { get; set; } = [];
    public List<LinkedExportHistory> History { get; set; } = [];
}
public sealed class LinkedExportFile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string RelativePath { get; set; } = "";
    public string RelinkedPath { get; set; } = "";
    public string Hash { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string Dependency { get; set; } = "pricing";
    public List<Guid> ItemIds { get; set; } = [];
    public List<LinkedExportCell> Cells { get; set; } = [];
}
/// <summary>
/// A cell from an item with no source occurrence has empty source fields and SourceRow 0.
/// </summary>
public sealed record LinkedExportCell(Guid ItemId, string SourcePath, string SourceSheet,
    int SourceRow, string OutputSheet, string OutputCell, MepDiscipline Discipline);
