/*
 * Result of parsing one number cell, with ambiguity and OCR-confusion flags.
 */
namespace RenriRio.Infrastructure.Import;
public sealed record ParsedDocumentNumber(decimal? Value, string NormalizedText, bool IsUnambiguous, bool ContainsOcrConfusion);
