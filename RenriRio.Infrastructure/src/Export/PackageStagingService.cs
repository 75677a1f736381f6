/*
 * Reconciles a saved export package plan with the local file inventory, turns the plan back into
 * display rows, and applies customized entries to a staged export. Each inventory file is keyed by
 * an origin string: its category plus either the uppercased full source path or, with no path, its
 * kind and file name. Identity hashes that key, so a re-imported source gets the same entry Id.
 * Project merges new inventory into a copy of the saved plan, Present joins plan entries back to
 * inventory by origin, and ApplyAsync reworks the transaction's staging folder only when some
 * entry is customized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

public static class PackageStagingService
{
    public static string Origin(ExportWorkspaceFile file) => file.Category + "|" + (string.IsNullOrEmpty(file.SourcePath) ? file.Kind + "|" + file.FileName : Path.GetFullPath(file.SourcePath)).ToUpperInvariant();
    /// <summary>
    /// Uses the first 16 bytes of the SHA-256 digest, so the same origin always yields the same
    /// Guid across refreshes.
    /// </summary>
    public static Guid Identity(string origin) => new(SHA256.HashData(Encoding.UTF8.GetBytes(origin)).AsSpan(0, 16));
    // Refresh: reconcile the persisted plan with the current local inventory:
    //   - UNEDITED entries track the current inventory: a source that disappears is pruned and a new
    //     source appears;
    //   - CUSTOMIZED entries are never pruned - they stay until explicitly removed;
    //   - a source that already has an entry is never re-imported (Present() restores it from the
    //     plan), which is what keeps a deleted original from being resurrected after refresh.
    public static ExportPackageWorkspace Project(ExportPackageWorkspace saved, IReadOnlyList<ExportWorkspaceFile> inventory)
    {
        ExportPackageWorkspace plan = ExportPackageEditing.Copy(saved);
        HashSet<string> origins = inventory.Select(Origin).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries with an empty origin key are kept here just like customized ones.
        plan.Entries.RemoveAll(e => !e.Customized && e.OriginKey.Length > 0 && !origins.Contains(e.OriginKey));
        HashSet<string> represented = plan.Entries.Select(e => e.OriginKey).ToHashSet(StringComparer.Ordinal);
        // Only visible top-level names count as taken, so an excluded or nested entry does not
        // force a suffix on a new file.
        Dictionary<int, HashSet<string>> names = plan.Entries.Where(e => !e.Excluded && e.ParentId is null).GroupBy(e => e.Category).ToDictionary(g => g.Key, g => g.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
        Dictionary<(int, string), int> attempts = [];
        foreach (ExportWorkspaceFile file in inventory)
        {
            string origin = Origin(file);
            // Add also skips a second inventory file whose origin matches one seen earlier in this
            // loop.
            if (!represented.Add(origin))
                continue; // the checkbox state for already imported inventory lives in the plan
            if (!names.TryGetValue(file.Category, out HashSet<string>? folder))
                names[file.Category] = folder = new(StringComparer.OrdinalIgnoreCase);
            // Suffix numbering per category and file name resumes where the last same-named file
            // stopped: if report.pdf and report (2).pdf are taken, this yields report (3).pdf and
            // stores 4 for the next one.
            int nextDuplicate = attempts.GetValueOrDefault((file.Category, file.FileName), 2);
            string name = file.FileName;
            while (folder.Contains(name))
            {
                string stem = Path.GetFileNameWithoutExtension(file.FileName);
                name = $"{stem} ({nextDuplicate++}){Path.GetExtension(file.FileName)}";
            }
            attempts[(file.Category, file.FileName)] = nextDuplicate;
            name = ExportPackageEditing.ValidateName(name);
            folder.Add(name);
            plan.Entries.Add(new PackageContentEntry { Id = Identity(origin), OriginKey = origin, Name = name, Category = file.Category, SourcePath = file.SourcePath, OriginalRelativePath = file.RelativePath, Generated = file.Generated });
        }
        return plan;
    }
    public static IReadOnlyList<ExportWorkspaceFile> Present(ExportPackageWorkspace plan, IReadOnlyList<ExportWorkspaceFile> inventory)
    {
        // Inventory files sharing an origin collapse to the first one.
        Dictionary<string, ExportWorkspaceFile> lookup = inventory.GroupBy(Origin).ToDictionary(g => g.Key, g => g.First());
        return [.. plan.Entries.Where(e => !e.Excluded).Select(entry =>
        {
            ExportWorkspaceFile? source = lookup.GetValueOrDefault(entry.OriginKey);
            // Customized entries take their path from the plan, while others follow the current
            // source and fall back to the path recorded at import. The existence flag is set for
            // folders and generated entries without checking the disk.
            return new ExportWorkspaceFile(entry.Category, entry.Name, entry.SourcePath, entry.Customized ? ExportPackageEditing.RelativePath(plan, entry) : source?.RelativePath ?? entry.OriginalRelativePath, entry.Folder ? "Folder" : source?.Kind ?? "Package file", source?.Discipline ?? "", source?.Supplier ?? "", source?.Currency ?? "", entry.Folder || entry.Generated || File.Exists(entry.SourcePath), entry.Generated, source?.MappingPresent ?? true, source?.CheckedAt ?? DateTimeOffset.Now, source?.Evidence ?? "Package-only entry; original source is unchanged.") { EntryId = entry.Id, Folder = entry.Folder, ParentId = entry.ParentId };
        })];
    }
    internal static async Task ApplyAsync(ProjectState state, PackageExportTransaction transaction, CancellationToken token)
    {
        ExportPackageWorkspace plan = state.ExportPackage;
        if (!plan.Entries.Any(e => e.Customized))
            return; // unedited package: the original-selection export stays as staged
        ExportPackageEditing.Validate(plan);
        string root = transaction.Journal.StagingFolder;
        // Originals selected by this plan were staged by the existing collector.
        KeyValuePair<string, ExportFileReceipt>[] originalReceipts = [.. transaction.Journal.Files];
        foreach (PackageContentEntry entry in plan.Entries.Where(e => e.Customized && !e.Generated))
        {
            token.ThrowIfCancellationRequested();
            // RequireChild keeps the combined destination under the staging root.
            string destination = BridgePaths.RequireChild(root, Path.Combine(root, ExportPackageLayout.Folders[entry.Category], ExportPackageEditing.RelativePathForExcluded(plan, entry)));
            if (entry.Folder)
            {
                if (!entry.Excluded)
                    // Creating the folder the user created in the package plan.
                    Directory.CreateDirectory(destination);
                continue;
            }
            // A receipt belongs to this entry when its source path matches and its top-level
            // staging folder maps to the category number before the first '|' of the origin key.
            // Entries without an origin match nothing.
            KeyValuePair<string, ExportFileReceipt>[] originals = entry.OriginKey.Length == 0 ? [] : [.. originalReceipts.Where(p => p.Value.Source.Equals(entry.SourcePath, StringComparison.OrdinalIgnoreCase) && Category(p.Key) == int.Parse(entry.OriginKey.Split('|')[0], System.Globalization.CultureInfo.InvariantCulture))];
            if (entry.Excluded)
            {
                foreach ((string key, _) in originals)
                    transaction.RemoveStaged(key);
                continue;
            }
            // The collector already staged this file at its final name, so nothing needs to move.
            if (originals.Length == 1 && Path.GetFullPath(Path.Combine(root, originals[0].Key)).Equals(destination, StringComparison.OrdinalIgnoreCase))
                continue;
            // An existing file at the destination is accepted only when the transaction reports it
            // valid for this source; otherwise two entries claim the same name.
            if (File.Exists(destination) && !transaction.Valid(destination, entry.SourcePath))
                throw new IOException("Package filename conflict: " + Path.GetRelativePath(root, destination));
            if (!File.Exists(entry.SourcePath))
                throw new FileNotFoundException("Package source is unavailable; no original was changed.", entry.SourcePath);
            await transaction.CopyAsync(entry.SourcePath, destination, token: token);
            // Stale copies are removed only after the copy succeeds, so a failed copy leaves the
            // original staged file in place. A receipt that is already at the destination is kept.
            foreach ((string key, _) in originals)
                if (!Path.GetFullPath(Path.Combine(root, key)).Equals(destination, StringComparison.OrdinalIgnoreCase))
                    transaction.RemoveStaged(key);
        }
    }
    /// <summary>
    /// Maps a staging-relative path to a category by finding the index of its first segment among
    /// the layout folders, or -1 when that segment is not a package folder.
    /// </summary>
    public static int Category(string relative) { string first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]; return ExportPackageLayout.Folders.ToList().FindIndex(f => f.Equals(first, StringComparison.OrdinalIgnoreCase)); }
}
