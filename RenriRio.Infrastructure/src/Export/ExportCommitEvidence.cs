using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Proof that a metered export was published: one file inside the staging folder, so it arrives in
/// the final folder with the workbooks when staging is moved, and one under the evidence root that
/// names the final folder for the commit marker.
/// </summary>
public static class ExportCommitEvidence
{
    public const string FileName = ".mepx-commit-evidence.json";

    public static void Prepare(string evidenceRoot, string commitMarker, string stagingFolder, string finalFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commitMarker);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(finalFolder);
        var evidence = JsonSerializer.SerializeToUtf8Bytes(new
        {
            CommitMarker = commitMarker,
            Folder = Path.GetFullPath(finalFolder),
            PreparedUtc = DateTimeOffset.UtcNow
        });
        File.WriteAllBytes(Path.Combine(stagingFolder, FileName), evidence);
        if (string.IsNullOrWhiteSpace(evidenceRoot)) return;
        Directory.CreateDirectory(evidenceRoot);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(commitMarker)))[..32] + ".json";
        var temporary = Path.Combine(evidenceRoot, name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(temporary, evidence);
        File.Move(temporary, Path.Combine(evidenceRoot, name), overwrite: true);
    }
}
