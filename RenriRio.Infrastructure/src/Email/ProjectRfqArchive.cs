/*
 * Keeps a per-project archive of RFQ attachment copies on disk, each beside a record.json, and
 * mirrors each copy into the most recently registered export package. Store checks the attachment
 * hash, reuses a matching earlier record or copies the bytes into a new record folder, marks older
 * unsent records for the same draft as superseded, then calls Synchronize.
 * RegisterCompletedPackage writes latest-package.json. Synchronize reads that file, checks the
 * package's identity hash and folder layout, and copies the archived file under the vendors RFQ
 * folder. JSON writes and file copies go to a uniquely named temp file first and are then moved
 * into place.
 */
using System.IO;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Export;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Email;

public sealed class ProjectRfqArchive
{
    private readonly string root;
    public ProjectRfqArchive(string storageRoot) => root = storageRoot;
    public static ProjectRfqArchive CreateDefault() => new(AppStorageOptions.CreateDefault().RootFolder);

    /// <summary>
    /// The project Guid is formatted with "N", 32 hex digits without hyphens, and the registration
    /// file and every record folder sit beneath this path.
    /// </summary>
    private string Root(Guid project) => Path.Combine(root, "RfqArchive", project.ToString("N"));

    /// <summary>
    /// IdentityFile is stored relative to Folder, and IdentityHash lets Synchronize notice a
    /// package that was replaced or edited after registration.
    /// </summary>
    private sealed record PackageRegistration(Guid ProjectId, Guid JobId, string Folder, string IdentityFile, string IdentityHash, string LayoutVersion);

    public void RegisterCompletedPackage(Guid project, Guid job, string folder, string identityFile)
    {
        string relativeIdentity = Path.GetRelativePath(folder, identityFile);
        // A relative path that starts with ".." or is rooted, such as one on another drive, means
        // the identity file lies outside the package folder, so no registration is written.
        if (relativeIdentity.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relativeIdentity)) throw new InvalidDataException("Package identity file is outside its package.");
        string registrationPath = Path.Combine(Root(project), "latest-package.json");
        // One registration per project is overwritten each time, so only the latest registered
        // package receives synchronized copies.
        WriteJson(registrationPath, new PackageRegistration(project, job, Path.GetFullPath(folder), relativeIdentity, Hash(identityFile), "six-folder-v4"));
    }

    /// <summary>
    /// IO, access and JSON failures become a "Pending synchronization" status rather than
    /// exceptions. InvalidDataException does not derive from IOException and propagates, but the
    /// finally block still saves the record.
    /// </summary>
    public void Synchronize(RfqArchiveRecord record)
    {
        try
        {
            string registration = Path.Combine(Root(record.ProjectId), "latest-package.json");
            if (!File.Exists(registration)) { record.SynchronizationStatus = "Pending package export"; return; }
            var package = JsonSerializer.Deserialize<PackageRegistration>(File.ReadAllText(registration)) ?? throw new InvalidDataException("Invalid package registration.");
            if (package.ProjectId != record.ProjectId || package.LayoutVersion != "six-folder-v4") throw new InvalidDataException("Package project or layout differs from the archived RFQ.");
            string packageRoot = Path.GetFullPath(package.Folder);
            string identity = BridgePaths.RequireChild(packageRoot, Path.Combine(packageRoot, package.IdentityFile));
            // A missing package, a missing identity file or a changed identity hash leaves the
            // record pending, so a later export can receive it.
            if (!Directory.Exists(packageRoot) || !File.Exists(identity) || Hash(identity) != package.IdentityHash) throw new IOException("Registered package is unavailable or changed; RFQ retained for the next package export.");
            foreach (string folder in ExportPackageLayout.Folders) if (!Directory.Exists(Path.Combine(packageRoot, folder))) throw new IOException("Registered package is incomplete.");
            // A name such as "sub/quote.pdf" differs from its GetFileName result "quote.pdf" and
            // is rejected.
            if (string.IsNullOrWhiteSpace(record.FileName) || record.FileName != Path.GetFileName(record.FileName)) throw new InvalidDataException("RFQ archive filename is not a leaf filename.");
            // family-archive-v1 records use their stored ExportRelativePath. Other records are
            // placed under a folder built by SafeSegment from the scope name, with "RFQ - Scope
            // review" passed as its fallback.
            string relativeExport = record.ExportOrganizationVersion == "family-archive-v1"
                ? RfqExportOrganization.ValidateRelative(record.ExportRelativePath, record.FileName)
                : RfqExportOrganization.ValidateRelative(Path.Combine(RfqExportOrganization.SafeSegment(record.ExportScopeName, "RFQ - Scope review"), record.FileName), record.FileName);
            string archive = BridgePaths.RequireChild(packageRoot, Path.Combine(packageRoot, "04 - Vendors & Quotations", "RFQ", relativeExport));
            // Reject redirected folders reached through the registered package, including the package root itself.
            DirectoryInfo? check = new(Path.GetDirectoryName(archive)!);
            // Walks from the destination's directory up to and including the package root, failing
            // on any existing reparse point. The comparison ignores case.
            while (check is not null)
            {
                if (check.Exists && (check.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("RFQ package synchronization does not follow redirected directories.");
                if (check.FullName.Equals(packageRoot, StringComparison.OrdinalIgnoreCase)) break;
                check = check.Parent;
            }
            Verify(record);
            // An identical file already at the destination counts as success. A different one is
            // kept, and the IOException leaves the status pending.
            CopyExact(record.Path, archive, record.Sha256);
            record.SynchronizationStatus = "Synchronized: " + archive;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { record.SynchronizationStatus = "Pending synchronization: " + ex.Message; }
        finally { Save(record); }
    }

    public RfqArchiveRecord Store(ProjectState state, RfqBatch batch, RfqEmailDraft draft, RfqAttachment attachment)
    {
        // Checked before any hashing or copying, so a mismatched batch writes nothing.
        if (batch.ProjectId != state.ProjectId) throw new InvalidDataException("RFQ archive project identity mismatch.");
        string actualHash = Hash(attachment.Path);
        if (actualHash != attachment.Sha256) throw new IOException("RFQ attachment bytes changed before archiving.");
        // Multi-RFQ drafts use RfqIds; otherwise the single RfqId is used.
        Guid[] ids = draft.RfqIds.Count > 0 ? [.. draft.RfqIds] : [draft.RfqId];
        // Reuse requires the same draft, bytes, fingerprint, recipient, Cc and Bcc. Changing any
        // addressing field produces a new record.
        var exact = batch.RfqArchive.FirstOrDefault(r => r.DraftId == draft.Id && r.Sha256 == actualHash && r.ContentFingerprint == attachment.ContentFingerprint && r.Recipient == draft.Recipient.Email && r.Cc == draft.Cc && r.Bcc == draft.Bcc);
        if (exact is not null)
        {
            // On reuse the attachment is pointed at the archived copy. If Verify finds that copy
            // missing or changed, an audit entry is added and a fresh record is created below.
            try { Verify(exact); attachment.ArchiveId = exact.Id; attachment.Path = exact.Path; Synchronize(exact); return exact; }
            catch (IOException ex) { batch.Audit.Add(new QuotationAuditEntry { Action = "RFQ_ARCHIVE_RETAINED", Details = $"archive={exact.Id}; {ex.Message}" }); }
        }
        var record = new RfqArchiveRecord
        {
            ProjectId = state.ProjectId,
            BatchId = batch.Id,
            DraftId = draft.Id,
            RfqIds = [.. ids],
            SourceItemIds = [.. batch.SourceItemIds],
            Revision = state.Rfqs.Where(r => ids.Contains(r.Id)).Select(r => r.Revision).DefaultIfEmpty(1).Max(),
            Recipient = draft.Recipient.Email,
            Cc = draft.Cc,
            Bcc = draft.Bcc,
            FileName = Path.GetFileName(attachment.FileName),
            Sha256 = actualHash,
            ContentFingerprint = attachment.ContentFingerprint
        };
        // Runs before the first Save and Synchronize, so both see the organization fields it sets.
        RfqExportOrganization.Assign(state, batch, record);
        string folder = Path.Combine(Root(state.ProjectId), record.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        record.Path = Path.Combine(folder, record.FileName);
        CopyExact(attachment.Path, record.Path, actualHash);
        Save(record);
        // The new record is not yet in batch.RfqArchive, so it is not superseded. Sent records
        // keep their status.
        foreach (var old in batch.RfqArchive.Where(r => r.DraftId == draft.Id && r.Status != RfqArchiveStatus.Sent)) { old.Status = RfqArchiveStatus.Superseded; Save(old); }
        batch.RfqArchive.Add(record);
        attachment.ArchiveId = record.Id;
        attachment.Path = record.Path;
        Synchronize(record);
        return record;
    }

    /// <summary>
    /// Nothing happens when no record matches ArchiveId. Verify throws before any status change if
    /// the archived bytes differ.
    /// </summary>
    public void RecordSent(RfqBatch batch, RfqAttachment attachment, DateTimeOffset at, string actualRecipient)
    {
        var record = batch.RfqArchive.SingleOrDefault(r => r.Id == attachment.ArchiveId);
        if (record is null) return;
        Verify(record);
        record.Status = RfqArchiveStatus.Sent;
        record.SentAtUtc = at;
        record.ActualSentRecipient = actualRecipient;
        Save(record);
    }

    private void Save(RfqArchiveRecord record)
    {
        string folder = Path.Combine(Root(record.ProjectId), record.Id.ToString("N"));
        Directory.CreateDirectory(folder);
        WriteJson(Path.Combine(folder, "record.json"), record);
    }
    /// <summary>
    /// CreateNew on a Guid-named temp file avoids colliding with another writer. Flush(true) forces
    /// the bytes to disk before the overwriting move, and the finally block removes a leftover temp
    /// file after a failure.
    /// </summary>
    private static void WriteJson<T>(string target, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, value); s.Flush(true); }
            File.Move(temp, target, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void Verify(RfqArchiveRecord record)
    {
        if (!File.Exists(record.Path) || Hash(record.Path) != record.Sha256) throw new IOException("Archived RFQ is missing or changed: " + record.FileName);
    }
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and callers compare hashes with ordinal equality,
    /// so stored hashes must use the same form.
    /// </summary>
    public static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
    }
    public static void CopyExact(string source, string destination, string expectedHash)
    {
        // Repeated calls with the same bytes are harmless no-ops. Differing existing content is
        // never overwritten.
        if (File.Exists(destination))
        {
            if (Hash(destination) == expectedHash) return;
            throw new IOException("Existing RFQ file preserved; archive destination conflicts.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var input = File.OpenRead(source)) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            // The temp copy is re-hashed so that a source changed mid-copy is caught before it
            // reaches the destination.
            if (Hash(temp) != expectedHash) throw new IOException("RFQ archive copy failed integrity verification.");
            // overwrite: false makes the move throw IOException if another writer created the
            // destination after the existence check.
            File.Move(temp, destination, overwrite: false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
