/*
 * Builds package file candidates from a stored manifest instead of scanning the disk, rewrites
 * stored paths in a snapshot when a source root moves, and removes extraction scratch files using
 * an append-only receipt. The enumerator fills its context list and counters while it runs, so
 * callers read those only after enumeration has started. Relocation round-trips the snapshot
 * through the SQLite repository and a temporary JSON file. Cleanup trusts a receipt only when its
 * first line names the expected root, and deletes a file only if its length and hash still match
 * what Record wrote.
 */
using System.Runtime.CompilerServices;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.LocalBridge;
using System.Collections.Immutable;

namespace RenriRio.Infrastructure.Packaging;

internal sealed class ManifestFileEnumerator : IPackageFileEnumerator
{
    private PackageManifest _manifest;
    public ManifestFileEnumerator(PackageManifest manifest) { _manifest = manifest; ContextFiles = Array.Empty<PackageFileCandidate>(); }
    /// <summary>
    /// Counts distinct manifest directories, ignoring case, so "a\x.xlsx" and "A\y.pdf" count as
    /// one folder.
    /// </summary>
    public int LastFoldersScanned => _manifest.Entries.Select(e => Path.GetDirectoryName(e.RelativePath)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public int LastExcelFilesFound { get; private set; }
    public IReadOnlyList<PackageFileCandidate> ContextFiles { get; private set; }
    public int ContextFilesOmitted { get; private set; }
    /// <summary>
    /// The body runs on the first MoveNextAsync, so ContextFiles and ContextFilesOmitted stay at
    /// their constructor values until enumeration begins.
    /// </summary>
    public async IAsyncEnumerable<PackageFileCandidate> EnumerateAsync(string rootFolder, PackageScanOptions options, IProgress<ScanProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var candidateEntries = _manifest.Entries.Where(e => PricingDocumentPolicy.IsCandidate(e.RelativePath)).ToArray();
        // With 300 candidate entries, 256 become context files and 44 are reported as omitted.
        ContextFilesOmitted = Math.Max(0, candidateEntries.Length - 256);
        // Context files keep the manifest's length and timestamp, while workbooks below are
        // re-read from disk through FileInfo.
        ContextFiles = candidateEntries.Take(256).Select(e => new PackageFileCandidate(BridgePaths.RequireChild(rootFolder, Path.Combine(rootFolder, e.RelativePath)), e.RelativePath, Path.GetFileName(e.RelativePath), e.Extension, e.Length, e.LastWriteTimeUtc)).ToArray();
        // At most MaximumExcelFiles workbook entries are taken, in manifest order.
        foreach (var e in _manifest.Entries.Where(e => e.WorkbookCandidate).Take(options.MaximumExcelFiles))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var p = BridgePaths.RequireChild(rootFolder, Path.Combine(rootFolder, e.RelativePath));
            var info = new FileInfo(p);
            LastExcelFilesFound++;
            yield return new PackageFileCandidate(p, e.RelativePath, info.Name, e.Extension, info.Length, info.LastWriteTimeUtc);
            // After every 25 yielded workbooks, yields to the scheduler so long manifests do not
            // hold the thread.
            if (LastExcelFilesFound % 25 == 0) { await Task.Yield(); }
        }
    }
}
internal static class PackageSourceRelocator
{
    public static async Task RelocateAsync(string snapshot, string previousRoot, string currentRoot, IReadOnlyDictionary<string,string>? moved, CancellationToken token=default)
    {
        // The snapshot is written to a temporary file and then parsed here as JSON text, so the
        // rewrite works on the serialized form.
        var state=await Persistence.SqliteProjectRepository.ReadSnapshotAsync(snapshot,token);
        var temporary=snapshot+".relocating";
        await Persistence.SqliteProjectRepository.WriteSnapshotAsync(state,temporary,token);
        var root=System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(temporary,token))!;
        // The trailing separator stops "C:\Old" from matching "C:\Older\file.xlsx".
        var prefix=Path.GetFullPath(previousRoot).TrimEnd('\\')+"\\";
        // Explicit moves win first; then equal roots leave values unchanged; an exact root becomes
        // currentRoot; "C:\Old\a\b.xlsx" becomes Path.Combine(currentRoot, "a\b.xlsx"). Exact
        // matching uses previousRoot as passed, not its full path.
        string Map(string value)=>moved!=null&&moved.TryGetValue(value,out var replacement)?replacement:previousRoot==currentRoot?value:value.Equals(previousRoot,StringComparison.OrdinalIgnoreCase)?currentRoot:value.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)?Path.Combine(currentRoot,value[prefix.Length..]):value;
        void Walk(System.Text.Json.Nodes.JsonNode? current)
        {
            if(current is System.Text.Json.Nodes.JsonObject o)
            {
                // Copies the properties first because assigning o[key] while enumerating the
                // object would change the collection during the loop.
                foreach(var property in o.ToArray())
                {
                    // Every string value is mapped whatever its property name; other values are
                    // walked, and scalars fall through both branches unchanged.
                    if(property.Value is System.Text.Json.Nodes.JsonValue value&&value.TryGetValue<string>(out var text))o[property.Key]=Map(text);
                    else Walk(property.Value);
                }
            }
            else if(current is System.Text.Json.Nodes.JsonArray a)
            {
                for(var index=0;index<a.Count;index++)
                {
                    if(a[index] is System.Text.Json.Nodes.JsonValue value&&value.TryGetValue<string>(out var text))a[index]=Map(text);
                    else Walk(a[index]);
                }
            }
        }
        Walk(root);
        await File.WriteAllTextAsync(temporary,root.ToJsonString(),token);
        // The edited file is loaded back through the repository before the original snapshot is
        // overwritten.
        await Persistence.SqliteProjectRepository.WriteSnapshotAsync(await Persistence.SqliteProjectRepository.ReadSnapshotAsync(temporary,token),snapshot,token);
        File.Delete(temporary);
    }
}
public static class PackageStagingCleanup
{
    // Per-job receipt of every file/folder created by the extractor.
    public sealed record Entry(string Kind,string Path,string Hash="",long Length=0);
    /// <summary>
    /// Appends one JSON line per entry and flushes to disk, so each recorded item survives a crash
    /// after Record returns.
    /// </summary>
    public static void Record(string receipt, Entry entry) { Directory.CreateDirectory(Path.GetDirectoryName(receipt)!); using var bytes=new FileStream(receipt,FileMode.Append,FileAccess.Write,FileShare.Read); using var writer=new StreamWriter(bytes); writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(entry,BridgePaths.Json)); writer.Flush(); bytes.Flush(true); }
    // Only clean the staging scratch area. Selected project source roots are parent
    // extraction folders and may contain non-package project files.
    public static IReadOnlyList<string> Clean(string receipt,string expectedRoot,CancellationToken token=default,bool allowValidatedGeneratedRoot=false)
    {
        var blocked=new List<string>(); if(!File.Exists(receipt))return blocked; BridgePaths.RejectLinks(expectedRoot);
        // The first line must be a root entry for expectedRoot, and the folder name must carry the
        // extract prefix unless the caller allows a validated generated root.
        using var reader=new StreamReader(receipt); var first=System.Text.Json.JsonSerializer.Deserialize<Entry>(reader.ReadLine()??"",BridgePaths.Json); if(first?.Kind!="root"||!string.Equals(first.Path,expectedRoot,StringComparison.OrdinalIgnoreCase)||!allowValidatedGeneratedRoot&&!Path.GetFileName(expectedRoot).StartsWith(".mepx-extract-",StringComparison.Ordinal))throw new IOException("Staging ownership does not match this job.");
        // A file whose size or uppercase SHA-256 hex differs from the receipt is kept and
        // reported. Directories are only collected here so they can be removed after their files.
        string? line; var created=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); while((line=reader.ReadLine())!=null){token.ThrowIfCancellationRequested(); var e=System.Text.Json.JsonSerializer.Deserialize<Entry>(line,BridgePaths.Json); if(e is null)continue; var path=BridgePaths.RequireChild(expectedRoot,Path.Combine(expectedRoot,e.Path)); if(e.Kind=="directory")created.Add(path); else if(e.Kind=="file"&&File.Exists(path)){using(var stream=File.OpenRead(path)){if(stream.Length!=e.Length||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))!=e.Hash){blocked.Add("Modified temporary file retained: "+e.Path);continue;}}File.Delete(path);}}
        // Longest paths first removes children before parents; only directories that are already
        // empty are deleted, never recursively.
        foreach(var directory in created.OrderByDescending(p=>p.Length)) if(Directory.Exists(directory)&&!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory,false);
        if(Directory.Exists(expectedRoot))
        {
            // Remove the job folder when it is completely empty; retain only when
            // operator-visible residue remains.
            if(!Directory.EnumerateFileSystemEntries(expectedRoot).Any())
            {
                Directory.Delete(expectedRoot,false);
            }
            else
            {
                blocked.Add("Staging contains unverified or user-added files; retained for review: "+expectedRoot);
            }
        }
        // An empty list means everything recorded was removed, or that no receipt existed.
        return blocked;
    }
}
