/*
 * Counts duplicate documents found and how many occurrences were suppressed.
 */
namespace RenriRio.Core.UseCases;

public sealed record ExactDocumentCopyReport(int DuplicateDocuments, int SuppressedOccurrences);
