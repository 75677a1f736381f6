/*
 * Immutable input record pairing a source identifier with its description and unit.
 */
namespace RenriRio.Core.Abstractions;

public sealed record BoqSemanticInput(
    string SourceId,
    string Description,
    string Unit);
