/*
 * Immutable record pairing an attribute name and value with its evidence text.
 */
namespace RenriRio.Core.UseCases;

public sealed record EngineeringAttribute(string Name, string Value, string Evidence);
