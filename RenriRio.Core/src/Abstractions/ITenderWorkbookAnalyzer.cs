/*
 * Declares one cancellable asynchronous analysis that turns a source file path into a
 * TenderStudyAnalysis.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface ITenderWorkbookAnalyzer
{
    Task<TenderStudyAnalysis> AnalyzeAsync(string sourceFile, CancellationToken cancellationToken = default);
}
