/*
 * Holds a unit's category, symbol, scale factor and offset, with the offset defaulting to zero.
 */
namespace RenriRio.Core.Tools;

public sealed record EngineeringUnit(string Category, string Symbol, double Scale, double Offset = 0);
