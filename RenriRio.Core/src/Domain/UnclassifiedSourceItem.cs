using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

/// <summary>
/// A source row held back from the priced breakdowns for engineer review, with the reason, the
/// detector's discipline and confidence, and the row's original rate and amount. The empty form
/// serves object initializers; the last four positions default for callers that capture no
/// original pricing or stage.
/// </summary>
public sealed record UnclassifiedSourceItem(
    string SourceFile,
    string SourceRelativePath,
    string SourceSheet,
    int SourceRow,
    string ItemNumber,
    string Description,
    string Unit,
    decimal Quantity,
    string Reason,
    Guid ImportBatchId,
    MepDiscipline DetectedDiscipline,
    double Confidence,
    string NormalizedDescription,
    string ParentSection,
    string ClassifierVersion,
    Guid ImportSessionId,
    decimal OriginalUnitRate = 0m,
    decimal OriginalAmount = 0m,
    WorkStage WorkStage = WorkStage.Unclassified,
    bool QuantityUnresolved = false)
{
    public UnclassifiedSourceItem()
        : this("", "", "", 0, "", "", "", 0m, "", Guid.Empty, MepDiscipline.Unknown, 0d, "", "", "", Guid.Empty)
    {
    }

    [JsonIgnore] public string WorkbookName => Path.GetFileName(SourceFile);
    [JsonIgnore] public string SheetName => SourceSheet;
    [JsonIgnore] public int RowNumber => SourceRow;
}
