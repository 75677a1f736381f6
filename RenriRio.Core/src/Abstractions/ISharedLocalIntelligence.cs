/*
 * Exposes runtime and configuration state, plus two asynchronous calls with nullable results:
 * document resolution from a context and candidate strings, and visible-text reading from a png
 * byte array.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface ISharedLocalIntelligence
{
    string Runtime { get; }

    bool IsConfigured { get; }

    Task<SharedDocumentResolution?> ResolveDocumentAsync(
        OrganizationDocumentContext context,
        IReadOnlyList<string> deterministicCandidates,
        CancellationToken cancellationToken = default);

    Task<SharedVisionEvidence?> ReadVisibleTextAsync(
        byte[] png,
        CancellationToken cancellationToken = default);
}
