/*
 * Records an engineering unit and a measure, each keeping its original text.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringUnit(
    string Original,
    string Symbol,
    EngineeringDimension Dimension,
    bool IsKnown);

public sealed record EngineeringMeasure(
    string Original,
    EngineeringMeasureKind Kind,
    string Unit,
    decimal Value,
    decimal? SecondValue = null);
