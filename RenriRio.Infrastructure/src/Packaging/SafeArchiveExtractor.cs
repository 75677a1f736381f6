/*
 * Extracts an archive into a folder that does not exist yet, sending .zip, .rar and .7z files to
 * ProjectArchiveSource and reading anything else as a ZIP with System.IO.Compression. That
 * fallback makes two passes over one ZipArchive: the first checks every entry's path, link bits
 * and sizes and sums the expanded total, and the second writes files only after the whole archive
 * and the free space have passed. EnsureFolder shares target and receipt with the method and
 * records each folder before creating it.
 */
namespace RenriRio.Infrastructure.Packaging;

using System.IO.Compression;
using System.Security.Cryptography;

public static class SafeArchiveExtractor
{
    public static async Task ExtractAsync(string source, string target, IProgress<int>? progress = null, CancellationToken token = default, string? receipt = null)
    {
        if (ProjectArchiveSource.SupportedExtensions.Contains(Path.GetExtension(source)))
        {
            await ProjectArchiveSource.ExtractAsync(source, target, progress, token, receipt);
            return;
        }
        // No try block surrounds this branch, so exceptions from ZipArchive and the file system
        // reach the caller unchanged.
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("The extraction folder must be unused.");
        LocalBridge.BridgePaths.RejectLinks(source); LocalBridge.BridgePaths.RejectLinks(target);
        using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using ZipArchive zip = new(input, ZipArchiveMode.Read, false);
        // The count is tested on the whole entry collection, so no entry is examined when it
        // exceeds 100,000.
        if (zip.Entries.Count > 100_000) throw new InvalidDataException("Archive exceeds the 100,000 entry safety limit. Split the package before retrying.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase); long total = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Paths use backslashes here; a colon, a ".." segment or a segment ending in a space
            // or dot is rejected, while a "." segment passes.
            string relative = entry.FullName.Replace('/', '\\');
            if (relative.Contains(':') || relative.Split('\\').Any(p => p == ".." || (p.Length > 0 && p.TrimEnd(' ', '.') != p))) throw new InvalidDataException("Unsafe archive path.");
            string destination = LocalBridge.BridgePaths.RequireChild(target, Path.Combine(target, relative));
            // Duplicates are keyed on the destination path without a trailing backslash, ignoring
            // case; the attribute tests are the same as IsLink in ProjectArchiveSource.
            if (!seen.Add(destination.TrimEnd('\\')) || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) || (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("Archive contains duplicate paths or links.");
            total = checked(total + entry.Length);
            // The 20 GiB total, 1 GiB entry and 2,000-to-1 ratio limits match
            // ProjectArchiveSource, with the ratio applied to every entry.
            if (total > 21_474_836_480L || entry.Length > 1_073_741_824L || entry.Length > Math.Max(1L, entry.CompressedLength) * 2_000L)
                throw new InvalidDataException("Archive expansion exceeds safe limits. Review or split this package.");
        }
        DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(target))!);
        // 512 MiB of headroom is required beyond the expanded total.
        if (drive.AvailableFreeSpace < total + 512L * 1024 * 1024) throw new IOException("Insufficient free space for safe extraction.");
        if (receipt != null) Packaging.PackageStagingCleanup.Record(receipt, new("root", target, "", 0));
        Directory.CreateDirectory(target); long written = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            string path = LocalBridge.BridgePaths.RequireChild(target, Path.Combine(target, entry.FullName.Replace('/', '\\')));
            // A name ending in a separator marks a folder, which is created without writing a
            // file.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { EnsureFolder(path); continue; }
            EnsureFolder(Path.GetDirectoryName(path)!);
            using Stream content = entry.Open();
            using FileStream output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, FileOptions.Asynchronous);
            byte[] buffer = new byte[65_536]; long entryBytes = 0;
            // The checks run before each write, so an entry yielding more than its declared length
            // stops before the excess is written.
            while (await content.ReadAsync(buffer, token) is var read and > 0)
            {
                entryBytes += read; written += read;
                if (entryBytes > entry.Length || written > 21_474_836_480L) throw new InvalidDataException("Unexpected archive expansion.");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress?.Report((int)(written * 100 / Math.Max(1, total)));
            }
            // Short entries are rejected as well as long ones.
            if (entryBytes != entry.Length) throw new InvalidDataException("Incomplete archive entry.");
            // Disposing comes before the hash reopens the file, since it was opened with
            // FileShare.None; the entry time is always applied here.
            await output.FlushAsync(token); output.Dispose(); File.SetLastWriteTimeUtc(path, entry.LastWriteTime.UtcDateTime);
            if (receipt != null) { using var stream = File.OpenRead(path); Packaging.PackageStagingCleanup.Record(receipt, new("file", Path.GetRelativePath(target, path), Convert.ToHexString(SHA256.HashData(stream)), stream.Length)); }
        }

        // Walks up to the first existing ancestor, checking each level against target, then
        // creates folders outermost first.
        void EnsureFolder(string folder)
        {
            Stack<string> missing = new();
            for (string? current = folder; !Directory.Exists(current); current = Path.GetDirectoryName(current))
            { LocalBridge.BridgePaths.RequireChild(target, current!); missing.Push(current!); }
            while (missing.TryPop(out string? created))
            {
                if (receipt != null) Packaging.PackageStagingCleanup.Record(receipt, new("directory", Path.GetRelativePath(target, created), "", 0));
                Directory.CreateDirectory(created);
            }
        }
    }
}
