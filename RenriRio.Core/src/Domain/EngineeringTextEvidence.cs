/*
 * Immutable records that pair text with a locator, or with evidence and a document kind.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringEvidenceStatement(string Text, EngineeringEvidenceReference Evidence, EngineeringDocumentKind Kind);
public sealed record EngineeringTextBlock(string Locator, string Text);
