/*
 * Immutable record pairing a named attribute's raw and normalized values with a decimal
 * confidence.
 */
namespace RenriRio.Core.Domain;

public sealed record KnowledgeAttribute(
    string Name,
    string Value,
    string NormalizedValue,
    decimal Confidence);
