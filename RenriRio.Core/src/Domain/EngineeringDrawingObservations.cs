/*
 * Records for observations taken from engineering drawings: a scale calibration, and paths, labels
 * and symbols, each tied to a page and the others to a layer.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Pairs a reference length on the drawing with its length in metres, stamped with who approved it
/// and when.
/// </summary>
public sealed record EngineeringScaleCalibration(
    string DocumentFingerprint,
    int Page,
    double ReferenceDrawingLength,
    double ReferenceMetres,
    string Engineer,
    DateTimeOffset ApprovedAtUtc);

/// <summary>
/// DrawingLength is stored as given, not derived here from Start and End.
/// </summary>
public sealed record EngineeringDrawingSegment(
    EngineeringPoint Start,
    EngineeringPoint End,
    double DrawingLength,
    bool Curved = false);

public sealed record EngineeringDrawingPath(
    string EntityId,
    int Page,
    string Layer,
    IReadOnlyList<EngineeringDrawingSegment> Segments,
    bool Closed = false);

public sealed record EngineeringDrawingLabel(
    string EntityId,
    int Page,
    string Layer,
    string Text,
    EngineeringPoint Position,
    bool IsOcr = false);

public sealed record EngineeringDrawingSymbol(
    string EntityId,
    int Page,
    string Layer,
    string BlockName,
    EngineeringPoint Position,
    IReadOnlyDictionary<string, string> Attributes);
