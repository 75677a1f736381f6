/*
 * Works out relative export paths for archived RFQ files and their loose attachments, grouping
 * them into one folder per scope. Plan goes through eligible batches and reuses paths already
 * stored under the current Version. Other records get new paths that do not collide, and each
 * attachment is then placed beside its matching RFQ. The single-record Assign runs Plan over a
 * batch list that includes the record, then stores the scope, reference and path it gets back.
 * Path and folder lookups ignore case, so names that differ only in case count as the same.
 */
namespace RenriRio.Infrastructure.Export;

using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using System.IO;
using System.Text.RegularExpressions;

public static class RfqExportOrganization
{
    /// <summary>
    /// A stored ExportRelativePath is reused only when the record's ExportOrganizationVersion
    /// equals this value.
    /// </summary>
    public const string Version = "family-archive-v1";
    public static IReadOnlyList<RfqExportFile> Plan(ProjectState state, IEnumerable<RfqBatch>? batches = null)
    {
        var rfqs = state.Rfqs.ToDictionary(r => r.Id);
        var batchList = (batches ?? state.Procurement.Batches).Where(b => b.ProjectId == state.ProjectId && b.IncludeInFullPackage && !b.IsCancelled).ToArray();
        // Maps each relative path to the SHA-256 that claimed it, so files with the same hash can
        // share one path.
        var used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var scopes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var folderNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Caches one folder per raw scope; folderNames records which scope owns each folder, e.g.
        // "A/B" and "A:B" both become "A-B", so the second gets "A-B (2)".
        string UniqueScope(string scope) { if (scopes.TryGetValue(scope, out var existing)) return existing; var safe = SafeSegment(scope, "RFQ - Scope review"); var candidate = safe; var index = 2; while (folderNames.TryGetValue(candidate, out var occupied) && !occupied.Equals(scope, StringComparison.OrdinalIgnoreCase)) candidate = safe + " (" + (index++) + ")"; scopes[scope] = candidate; folderNames[candidate] = scope; return candidate; }
        var result = new List<RfqExportFile>();
        // First tries folder/leaf; if a different hash holds it, nests the file in a subfolder
        // named after the reference and revision, adding " (2)", " (3)" until the path is free.
        string Assign(string folder, string file, string hash, string reference, int revision)
        {
            var leaf = Leaf(file);
            var candidate = Path.Combine(folder, leaf);
            if (!used.TryGetValue(candidate, out var existing) || existing.Equals(hash, StringComparison.OrdinalIgnoreCase)) { used[candidate] = hash; return candidate; }
            var baseName = string.IsNullOrWhiteSpace(reference) ? "Attached RFQ" : reference;
            // Pads the revision to two digits, so revision 3 gives "Ref - R03".
            if (revision > 0) baseName += " - R" + revision.ToString("00");
            var safe = SafeSegment(baseName, "Attached RFQ"); var occupiedFolder = safe; var index = 2;
            while (true)
            {
                candidate = Path.Combine(folder, occupiedFolder, leaf);
                if (!used.TryGetValue(candidate, out existing) || existing.Equals(hash, StringComparison.OrdinalIgnoreCase)) { used[candidate] = hash; return candidate; }
                occupiedFolder = safe + " (" + (index++) + ")";
            }
        }
        // Records on the current version come first, so their stored paths are claimed before new
        // paths are worked out; attach time and Id keep the order stable.
        foreach (var pair in batchList.SelectMany(b => b.RfqArchive.DistinctBy(r => r.Id).Select(r => (b, r))).OrderBy(p => p.r.ExportOrganizationVersion == Version ? 0 : 1).ThenBy(p => p.r.AttachedAtUtc).ThenBy(p => p.r.Id))
        {
            var batch = pair.b; var record = pair.r;
            if (record.ProjectId != state.ProjectId || record.BatchId != batch.Id) throw new InvalidDataException("RFQ archive ownership mismatch.");
            var scope = Scope(record, batch, rfqs); var folder = UniqueScope(scope);
            string relative;
            // A stored path is checked, and its top folder is registered for this scope so other
            // scopes cannot take it; the same path with a different hash throws rather than moving
            // bytes already exported.
            if (record.ExportOrganizationVersion == Version && !string.IsNullOrWhiteSpace(record.ExportRelativePath)) { relative = ValidateRelative(record.ExportRelativePath, record.FileName); var rootFolder = Path.GetDirectoryName(relative)!.Split(Path.DirectorySeparatorChar)[0]; folderNames.TryAdd(rootFolder, scope); scopes.TryAdd(scope, rootFolder); if (used.TryGetValue(relative, out var existingHash) && !existingHash.Equals(record.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Conflicting persisted RFQ export paths; existing bytes must be preserved."); used[relative] = record.Sha256; }
            else relative = Assign(folder, record.FileName, record.Sha256, Reference(record, rfqs), record.Revision);
            result.Add(new(record, record.Path, relative, record.Sha256, false));
        }
        // Runs after every archive record has a path; generated RFQs, deleted files and
        // already-archived attachments are skipped.
        foreach (var batch in batchList) foreach (var attachment in batch.Attachments.Where(a => !a.IsDeleted && !a.IsGeneratedRfq && a.ArchiveId is null))
        {
            // Matches by DraftId when the attachment has one, otherwise by its RfqId appearing in
            // the record's RfqIds; the last match in result order wins.
            var generated = result.LastOrDefault(p => !p.Attachment && p.Record.BatchId == batch.Id && (attachment.DraftId is null ? attachment.RfqId is { } rid && p.Record.RfqIds.Contains(rid) : p.Record.DraftId == attachment.DraftId));
            // An attachment with no matching RFQ is left out; otherwise it goes in the RFQ's
            // directory, nesting under "Attachment - Rnn" on a clash.
            if (generated is null) continue; var relative = Assign(Path.GetDirectoryName(generated.RelativePath)!, attachment.FileName, attachment.Sha256, "Attachment", generated.Record.Revision);
            result.Add(new(generated.Record, attachment.Path, relative, attachment.Sha256, true));
        }
        return result;
    }
    /// <summary>
    /// Scope and reference are stored before Plan runs so Scope and Reference read them back;
    /// Single requires exactly one non-attachment entry for this record.
    /// </summary>
    public static void Assign(ProjectState state, RfqBatch batch, RfqArchiveRecord record)
    {
        var rfqs = state.Rfqs.ToDictionary(r => r.Id);
        record.ExportScopeName = Scope(record, batch, rfqs);
        record.ExportReference = Reference(record, rfqs);
        var candidate = new RfqBatch { Id = batch.Id, ProjectId = batch.ProjectId, Reference = batch.Reference, Emails = batch.Emails, Attachments = batch.Attachments, RfqArchive = batch.RfqArchive.Append(record).DistinctBy(r => r.Id).ToList() };
        var batches = state.Procurement.Batches.Where(b => b.Id != batch.Id).Append(candidate).ToArray();
        record.ExportRelativePath = Plan(state, batches).Single(p => p.Record.Id == record.Id && !p.Attachment).RelativePath;
        record.ExportOrganizationVersion = Version;
    }
    /// <summary>
    /// Precedence: stored scope name, a single procurement family, a single manual group override,
    /// a usable email subject, then the joined families or the fallback name.
    /// </summary>
    private static string Scope(RfqArchiveRecord record, RfqBatch batch, IReadOnlyDictionary<Guid, RfqRecord> rfqs)
    {
        if (!string.IsNullOrWhiteSpace(record.ExportScopeName)) return record.ExportScopeName!;
        var sent = record.RfqIds.Where(rfqs.ContainsKey).Select(id => rfqs[id]).ToArray();
        var families = sent.Select(r => r.ProcurementFamily.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (families.Length == 1) return families[0];
        var overrides = sent.Where(r => r.GroupingManuallyAdjusted).Select(r => r.GroupNameOverride.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (overrides.Length == 1) return overrides[0];
        var subject = batch.Emails.FirstOrDefault(d => d.Id == record.DraftId)?.Subject.Trim();
        // The subject is used only with several families, when it is longer than 10 characters,
        // has a letter and differs from the batch reference.
        if (families.Length > 1 && subject is { Length: > 10 } && subject.Any(char.IsLetter) && !subject.Equals(batch.Reference, StringComparison.OrdinalIgnoreCase)) return subject;
        // For example, families "Doors" and "Glass" give "Doors + Glass".
        return families.Length > 1 ? string.Join(" + ", families) : "RFQ - Scope review";
    }
    /// <summary>
    /// Falls back to the joined RFQ references, which can be empty; Assign in Plan then uses
    /// "Attached RFQ".
    /// </summary>
    private static string Reference(RfqArchiveRecord record, IReadOnlyDictionary<Guid, RfqRecord> rfqs) => !string.IsNullOrWhiteSpace(record.ExportReference) ? record.ExportReference! : string.Join(" + ", record.RfqIds.Where(rfqs.ContainsKey).Select(id => rfqs[id].Reference.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
    public static string SafeSegment(string value, string fallback = "RFQ")
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid and control characters become '-', whitespace runs shrink to one space, and
        // trailing dots are removed.
        var cleaned = Regex.Replace(new string(value.Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()), "\\s+", " ").Trim().TrimEnd('.');
        if (cleaned.Length == 0) cleaned = fallback;
        // Reserved device names are checked on the text before the first dot, so "con.txt" becomes
        // "_con.txt".
        if (Regex.IsMatch(cleaned.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) cleaned = "_" + cleaned;
        // Cuts to 72 characters, then trims any space or dot left at the end.
        return cleaned.Length <= 72 ? cleaned : cleaned[..72].TrimEnd(' ', '.');
    }
    private static string Leaf(string file) { if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || file.EndsWith('.') || file.EndsWith(' ')) throw new InvalidDataException("RFQ archive filename must be an unchanged, valid leaf filename."); return file; }
    /// <summary>
    /// Accepts only scope/file or scope/subfolder/file with no dot segments, ending in the
    /// unchanged file name; rebuilds it with the platform separator.
    /// </summary>
    public static string ValidateRelative(string relative, string file) { var parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries); if (Path.IsPathRooted(relative) || parts.Length < 2 || parts.Length > 3 || parts.Any(p => p is "." or ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || parts[^1] != Leaf(file)) throw new InvalidDataException("RFQ export path is not a safe family-relative path."); return Path.Combine(parts); }
}
