/*
 * Records here describe linked export packages, their planned changes and a refresh journal, while
 * LinkedExportStore keeps each package's metadata as package.json under root/project/package.
 * Writes go through a temp file that is then swapped in. Lock gives a per-package exclusive file
 * handle for callers to hold during an operation. Hash and Digest fingerprint files and serialized
 * values. Child, Target and VerifyDestination resolve and check output locations before any file
 * is touched.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

/// <summary>An immutable history event.</summary>
public sealed record LinkedExportHistory(
    DateTimeOffset At, Guid Transaction, string Outcome, string Detail, string[] Files);

/// <summary>ProjectId and PackageId must both match the registered package.</summary>
public sealed record LinkedExportMarker(Guid ProjectId, Guid PackageId);

/// <summary>A prepared output folder with its sources and cells.</summary>
public sealed record PreparedLinkedOutput(string Folder, IReadOnlyDictionary<string, string> Sources)
{
    public IReadOnlyDictionary<string, List<LinkedExportCell>> Cells { get; init; }
        = new Dictionary<string, List<LinkedExportCell>>();
}

public sealed record LinkedExportChange(
    string RelativePath, string Action, string Detail,
    string? ExpectedHash, string? CandidatePath, string? NewHash, string? Dependency, Guid FileId);

/// <summary>A prepared refresh of a linked package.</summary>
public sealed class LinkedExportPlan
{
    public required LinkedExportPackage Package { get; init; }
    public required Dictionary<string, string> Inputs { get; init; }
    public List<LinkedExportFile> CandidateFiles { get; init; } = [];
    public required IReadOnlyList<LinkedExportChange> Changes { get; init; }
    public string PreparedFolder { get; init; } = "";
    /// <summary>
    /// Action is compared as an exact, case-sensitive string, so only "Conflict" or "Unavailable"
    /// spelled this way blocks a plan.
    /// </summary>
    public bool HasConflicts => Changes.Any(c => c.Action is "Conflict" or "Unavailable");
    /// <summary>
    /// Only these four actions are counted. For example, a plan with one Update, one Conflict and
    /// one other action gives Updates 1 and HasConflicts true.
    /// </summary>
    public int Updates => Changes.Count(c => c.Action is "Update" or "Add" or "Remove" or "Restore missing");
}

/// <summary>Journal for a multi-file package refresh, with its backups.</summary>
public sealed class LinkedExportJournal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Status { get; set; } = "Prepared";
    public LinkedExportPackage Before { get; set; } = new();
    public List<LinkedExportChange> Changes { get; set; } = [];
    public Dictionary<string, string> Backups { get; set; } = [];
}

/// <summary>Registry of linked export packages per project.</summary>
public sealed class LinkedExportStore(string root)
{
    public static LinkedExportStore CreateDefault() =>
        new(Path.Combine(BridgePaths.DataRoot, "LinkedExports"));
    /// <summary>
    /// Both ids use the "N" format, which is 32 hex digits with no hyphens, so each package gets
    /// its own folder under its project folder.
    /// </summary>
    public string PackageDirectory(Guid project, Guid package) =>
        Path.Combine(root, project.ToString("N"), package.ToString("N"));
    public IReadOnlyList<LinkedExportPackage> List(Guid project)
    {
        string folder = Path.Combine(root, project.ToString("N"));
        // Every package.json below the project folder is read, at any depth. Entries whose
        // ProjectId differs are dropped, and the rest are sorted newest ExportedAt first. A
        // missing project folder yields an empty array, and one package.json whose JSON is null
        // makes the whole call throw.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "package.json", SearchOption.AllDirectories)
                .Select(Read<LinkedExportPackage>)
                .Where(p => p.ProjectId == project).OrderByDescending(p => p.ExportedAt).ToArray()
            : [];
    }
    public LinkedExportPackage Load(Guid project, Guid package)
    {
        var value = Read<LinkedExportPackage>(Path.Combine(PackageDirectory(project, package), "package.json"));
        // The stored ids must match the folder they were loaded from, so a package.json copied
        // into another package's folder is rejected.
        if (value.ProjectId != project || value.Id != package)
            throw new IOException("Export registry identity mismatch.");
        return value;
    }
    public void Save(LinkedExportPackage package) =>
        Write(Path.Combine(PackageDirectory(package.ProjectId, package.Id), "package.json"), package);
    public FileStream Lock(Guid project, Guid package)
    {
        string folder = PackageDirectory(project, package);
        Directory.CreateDirectory(folder);
        BridgePaths.RejectLinks(folder);
        // FileShare.None keeps any other open of operation.lock out until the returned stream is
        // disposed, and disposing it is the caller's job.
        return new FileStream(Path.Combine(folder, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        BridgePaths.RejectLinks(Path.GetDirectoryName(path)!);
        // A fresh Guid in the temp name, together with CreateNew, means concurrent writers never
        // share or overwrite one temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream s = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(s, value);
                // The data is flushed to disk before the swap, so the file that replaces the
                // target already holds its content.
                s.Flush(flushToDisk: true);
            }
            // Replace swaps the temp over an existing file, and the null backup means no copy of
            // the old one is kept. A first write uses Move instead.
            if (File.Exists(path)) File.Replace(temp, path, null!);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static T Read<T>(string path)
    {
        using FileStream stream = new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            64 * 1024, FileOptions.SequentialScan);
        // A file holding the JSON literal null deserializes to null and is reported with its path.
        return JsonSerializer.Deserialize<T>(stream)
            ?? throw new IOException("Invalid linked export metadata: " + path);
    }
    public static string Hash(string path)
    {
        using FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The result is SHA-256 of the file's bytes as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(s));
    }
    public static string Digest<T>(T value)
    {
        using SHA256 hash = SHA256.Create();
        using CryptoStream stream = new(Stream.Null, hash, CryptoStreamMode.Write);
        // Serialization streams straight into the hash through Stream.Null, so no JSON text is
        // kept. FlushFinalBlock must run before hash.Hash is read.
        JsonSerializer.Serialize(stream, value);
        stream.FlushFinalBlock();
        return Convert.ToHexString(hash.Hash!);
    }
    public static string Child(string root, string relative)
    {
        // Any "." or ".." segment is refused, whichever separator is used, so even "a/../b", which
        // would stay inside, is rejected.
        if (Path.IsPathRooted(relative) || relative.Split('\\', '/').Any(p => p == "." || p == ".."))
            throw new IOException("Invalid linked output path.");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The appended separator stops a root such as C:\out from admitting C:\outer\x, and the
        // comparison ignores case.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new IOException("Path escapes the linked export folder.");
        ExportDirectoryIdentity.RejectRedirects(full);
        return full;
    }
    public static string MarkerPath(LinkedExportPackage package) =>
        Path.Combine(package.Destination, ".mepx-link-" + package.Id.ToString("N") + ".json");
    public static string Target(LinkedExportPackage package, string relative)
    {
        // The first file whose RelativePath matches, ignoring case, decides the result. A
        // non-blank RelinkedPath is used as a full path without the Child containment check.
        string? out_ = package.Files.FirstOrDefault(f => f.RelativePath.Equals(
            relative, StringComparison.OrdinalIgnoreCase))?.RelinkedPath;
        string value = string.IsNullOrWhiteSpace(out_) ? Child(package.Destination, relative) : Path.GetFullPath(out_);
        ExportDirectoryIdentity.RejectRedirects(value);
        return value;
    }
    public static void VerifyDestination(LinkedExportPackage package)
    {
        // Version 2 packages are checked against their stored DirectoryIdentity. Version 1
        // packages need the marker file in the destination to carry both matching ids. Any other
        // version is refused.
        if (!Directory.Exists(package.Destination)) throw new DirectoryNotFoundException(
            "Linked export is missing. Relink its destination.");
        ExportDirectoryIdentity.RejectRedirects(package.Destination);
        if (package.Version == 2)
        {
            if (ExportDirectoryIdentity.Read(package.Destination) != package.DirectoryIdentity)
                throw new IOException("The registered directory was replaced. Relink and verify the package before synchronizing.");
            return;
        }
        if (package.Version != 1)
            throw new IOException("Unsupported linked export format.");
        string markerPath = MarkerPath(package);
        ExportDirectoryIdentity.RejectRedirects(markerPath);
        var marker = Read<LinkedExportMarker>(markerPath);
        if (marker.ProjectId != package.ProjectId || marker.PackageId != package.Id)
            throw new IOException("Linked export identity does not match this project.");
    }
}
