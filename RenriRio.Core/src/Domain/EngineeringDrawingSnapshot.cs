/*
 * Immutable records hold content taken from one drawing file: pages with their unit, scale and
 * extent, dimensions with their value, text and position, and a snapshot that groups these with
 * paths, labels, symbols and diagnostics.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringDrawingDimension(
    string EntityId,
    int Page,
    string Layer,
    double DrawingValue,
    string Text,
    EngineeringPoint Position);

public sealed record EngineeringDrawingPage(
    int Page,
    string Name,
    string DrawingUnit,
    EngineeringDrawingScale Scale,
    EngineeringPoint Minimum,
    EngineeringPoint Maximum);

public sealed record EngineeringDrawingSnapshot(
    string FilePath,
    string ContentFingerprint,
    string Provider,
    bool Succeeded,
    bool Complete,
    IReadOnlyList<EngineeringDrawingPage> Pages,
    IReadOnlyList<EngineeringDrawingPath> Paths,
    IReadOnlyList<EngineeringDrawingLabel> Labels,
    IReadOnlyList<EngineeringDrawingSymbol> Symbols,
    IReadOnlyList<EngineeringDrawingDimension> Dimensions,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Builds a snapshot marked neither succeeded nor complete, with every item list empty and the
    /// given reason kept as the only diagnostic.
    /// </summary>
    public static EngineeringDrawingSnapshot Failure(string path, string provider, string reason) =>
        new(path, "", provider, false, false, [], [], [], [], [], [reason]);
}
