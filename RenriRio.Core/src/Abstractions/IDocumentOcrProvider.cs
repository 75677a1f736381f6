using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

/// <summary>
/// Optional online OCR for low-text evidence. Providers must keep keys outside source control and
/// never imply that deterministic estimation changed; they only supply document evidence.
/// </summary>
public interface IDocumentOcrProvider
{
    /// <summary>
    /// Name identifies the provider; IsConfigured tells callers whether ProcessAsync can be
    /// attempted.
    /// </summary>
    string Name { get; }
    bool IsConfigured { get; }
    /// <summary>
    /// Progress reports a double value; null callers receive no reports.
    /// </summary>
    Task<IReadOnlyList<DocumentPageLayout>> ProcessAsync(
        DocumentOcrRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}
