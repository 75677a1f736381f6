using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Infrastructure.Organization;

namespace RenriRio.Infrastructure;

/// <summary>
/// Reads the project's specification, contract and clarification documents through the bounded
/// local reader and attaches each one, indexed for pricing context, to the project profile. A
/// document that cannot be read is left out; the profile keeps what it had.
/// </summary>
public sealed class ProjectPricingDocumentIndexer(ILocalDocumentContentReader reader)
{
    public async Task<QsProjectProfile> IndexAsync(QsProjectProfile profile, IReadOnlyList<ProjectFileMetadata> files, ContextTarget? target = null, CancellationToken token = default)
    {
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var evidence = await reader.ReadAsync(file, true, token).ConfigureAwait(false);
            if (evidence.Failure.Length > 0 || string.IsNullOrWhiteSpace(evidence.Text)) continue;
            var kind = ProjectDocumentIntelligenceIndex.DetectKind(evidence.Title.Length > 0 ? evidence.Title : file.Name, evidence.Text);
            var document = ProjectDocumentIntelligenceIndex.Shared.Index(file.Path, evidence.Hash, evidence.Text, kind, target, token);
            profile = ProjectDocumentIntelligenceIndex.Attach(profile, document);
        }
        return profile;
    }

    /// <summary>
    /// The context files a package scan kept; those it omitted were never listed and stay out.
    /// </summary>
    public Task<QsProjectProfile> IndexPackageAsync(QsProjectProfile profile, IReadOnlyList<PackageFileCandidate> files, int omitted, CancellationToken token = default) =>
        IndexAsync(profile, files.Select(file => new ProjectFileMetadata(file.FullPath, Path.GetDirectoryName(file.FullPath) ?? "", file.FileName,
            file.Extension.ToLowerInvariant(), file.Length, file.LastWriteTimeUtc.UtcDateTime)).ToArray(), null, token);
}
