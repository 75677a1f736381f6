namespace RenriRio.Infrastructure.Organization;

/// <summary>
/// Technical documents under the project root suggested for an RFQ; FromCache tells that the folder
/// index of the last five minutes was reused.
/// </summary>
public sealed record RfqDocumentSearch(
    IReadOnlyList<RfqDocumentSuggestion> Suggestions,
    int IndexedFiles,
    bool FromCache,
    bool Incomplete);

public sealed record RfqDocumentSuggestion(
    string Path,
    string RelativePath,
    long Length,
    DateTime LastWriteUtc,
    IReadOnlyList<Guid> ItemIds,
    string Evidence,
    string Warning);
