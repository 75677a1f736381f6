/*
 * Keeps a registry of exported files on disk in step with project state and the files the exports
 * were built from. Register records a new set of published outputs with their hashes and an input
 * fingerprint. PrepareAsync compares the current fingerprint and the files on disk with the
 * registry, regenerates into a private folder only when needed, and classifies every file into a
 * change plan. CommitAsync applies that plan under a journal, with backups, so that Rollback and
 * RecoverLocked can undo interrupted work. Every public operation takes the store lock for the
 * package and runs recovery before it reads the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

public sealed class LinkedExportEngine
{
    /// <summary>
    /// Supplies the per-package lock, load, save and package directory used by every instance
    /// method.
    /// </summary>
    LinkedExportStore store;
    public LinkedExportEngine(LinkedExportStore store) { this.store = store; }
    public static LinkedExportEngine CreateDefault() => new(LinkedExportStore.CreateDefault());

    /// <summary>
    /// Builds the fingerprint that decides whether regeneration is needed: four digests of state
    /// slices plus one entry per referenced file. Comparing two results as sorted key/value pairs
    /// shows any drift.
    /// </summary>
    public static Dictionary<string, string> Inputs(ProjectState state, CancellationToken token = default,
        IEnumerable<string>? registeredSources = null)
    {
        // Gathers every file path the project depends on: item source occurrences, candidates,
        // non-excluded staged files, classified documents and caller-supplied sources. Blank paths
        // are dropped and case-insensitive duplicates are merged.
        var files = state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(i => i.SourceOccurrences).Select(s => s.SourceFile)
            .Concat(state.Candidates.Select(c => c.File.FullPath))
            .Concat(state.ExportPackage.Entries.Where(e => !e.Excluded && !e.Folder).Select(e => e.SourcePath))
            .Concat(state.DocumentClassifications.Select(d => d.CanonicalPath))
            .Concat(registeredSources ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase);
        // The "staging" digest covers only customized entries, so staging edits that are not
        // customized do not mark the package as changed.
        var values = new Dictionary<string, string>
        {
            ["pricing"] = LinkedExportStore.Digest(new { state.ProjectId, state.ProjectName, state.PricingCurrency, state.PackageMode,
                state.TenderMode, state.MechanicalItems, state.ElectricalItems, state.PricingCombinations, state.SourcePartitions, state.BreakdownPresentation,
                state.QsProfile, state.QsAnalyses, state.QsAnalysisMatches, state.EngineeringScaleCalibrations,
                state.BreakdownSourceExclusions, state.BreakdownSourceFilters, state.CustomBreakdownTemplate, state.OutputIdentity }),
            ["survey"] = LinkedExportStore.Digest(new { state.QuantitySurvey, state.ProjectName, state.PricingCurrency, state.OutputIdentity }),
            ["documents"] = LinkedExportStore.Digest(new { state.Vendors, state.Rfqs, state.SupplierQuotations, state.QuotationRateApplications }),
            ["staging"] = LinkedExportStore.Digest(state.ExportPackage.Entries.Where(e => e.Customized))
        };
        // Cancellation is checked per file because each existing file is hashed in full.
        foreach (string path in files) { token.ThrowIfCancellationRequested();
            // Keys are "source:" plus the upper-cased full path, which ProtectSources later strips
            // by its 7-character prefix. A file absent at this moment is recorded as "missing", so
            // its later appearance also counts as a change.
            values["source:" + Path.GetFullPath(path).ToUpperInvariant()] = File.Exists(path) ? LinkedExportStore.Hash(path) : "missing"; }
        return values;
    }

    /// <summary>
    /// Records outputs that already exist under destination as a new version-2 package.
    /// relativeSources maps each output's relative path to the source it came from, where "" means
    /// the whole project.
    /// </summary>
    public LinkedExportPackage Register(ProjectState state, string destination, string kind, IReadOnlyDictionary<string, string> relativeSources,
        string primaryFile = "", CancellationToken token = default, MepDiscipline? discipline = null, WorkStage? workStage = null,
        IReadOnlyDictionary<string, List<LinkedExportCell>>? cells = null, string basisFileName = "", string linkedBoqDirectory = "")
    {
        // Quantity survey ids and the serialized breakdown template are captured now, so later
        // comparisons see the state as it was at export time.
        var package = new LinkedExportPackage { ProjectId = state.ProjectId, Destination = Path.GetFullPath(destination), Kind = kind, PrimaryFile = primaryFile, Discipline = discipline, WorkStage = workStage,
            Language = state.QsProfile.Language, BasisFileName = basisFileName, LinkedBoqDirectory = linkedBoqDirectory,
            QuantitySurveyPackageIds = state.QuantitySurvey?.Packages.Select(p => p.Id).ToList() ?? [],
            QuantitySurveyItemIds = state.QuantitySurvey?.Packages.ToDictionary(p => p.Id, p => p.Rows.Select(r => r.Id).ToList()) ?? [],
            SettingsJson = System.Text.Json.JsonSerializer.Serialize(state.CustomBreakdownTemplate) };
        package.Inputs = Inputs(state, token, relativeSources.Values);
        // Package.Id is assigned by the new object itself, so this lock only serializes access to
        // this fresh registry entry.
        using var gate = store.Lock(package.ProjectId, package.Id);
        // One OutputRegistration is shared across all outputs so its owner lookups are built at
        // most once.
        var writer = new OutputRegistration(state);
        foreach (var output in relativeSources)
        {
            token.ThrowIfCancellationRequested();
            string published = LinkedExportStore.Child(package.Destination, output.Key);
            // A missing output aborts the whole registration, so the registry never lists a file
            // that was not published.
            if (!File.Exists(published)) throw new IOException("Cannot register a missing output: " + output.Key);
            package.Files.Add(writer.Create(published, output.Key, output.Value, cells?.GetValueOrDefault(output.Key)));
        }
        // An empty relativeSources map would otherwise save a package with nothing to track.
        if (package.Files.Count == 0) throw new IOException("No successful outputs to register.");
        package.Version = 2; package.DirectoryIdentity = ExportDirectoryIdentity.Read(package.Destination);
        package.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, Guid.Empty, "Exported", "Validated output registered", package.Files.Select(f => f.RelativePath).ToArray()));
        // The saved package holds an "Exported" history entry listing every registered relative
        // path.
        store.Save(package); return package;
    }

    /// <summary>
    /// Builds a LinkedExportPlan without touching published files. The generate callback is invoked
    /// only when inputs changed or an output is missing; it must write into the folder it is given
    /// and return a folder inside it.
    /// </summary>
    public async Task<LinkedExportPlan> PrepareAsync(ProjectState state, Guid packageId,
        Func<ProjectState, LinkedExportPackage, string, CancellationToken, Task<PreparedLinkedOutput>> generate, CancellationToken token = default)
    {
        using var gate = store.Lock(state.ProjectId, packageId);
        var package = store.Load(state.ProjectId, packageId);
        // Recovery may roll back an interrupted commit and save the registry, so the package is
        // loaded again afterwards.
        RecoverLocked(package);
        package = store.Load(state.ProjectId, packageId);
        LinkedExportStore.VerifyDestination(package);
        var changedInputs = Inputs(state, token, package.Files.Select(f => f.SourcePath));
        // Both fingerprints are sorted by key before comparison, because dictionary enumeration
        // order is not part of the contract.
        bool changed = !changedInputs.OrderBy(p => p.Key).SequenceEqual(package.Inputs.OrderBy(p => p.Key));
        bool missing = package.Files.Any(f => !File.Exists(LinkedExportStore.Target(package, f.RelativePath)));
        // Each prepare uses a fresh GUID folder, so concurrent or repeated previews never
        // overwrite each other's candidates.
        string directory = Path.Combine(store.PackageDirectory(state.ProjectId, packageId), "prepared", Guid.NewGuid().ToString("N")); var candidates = new List<LinkedExportFile>();
        if (changed || missing)
        {
            // Each registered source must still exist unless staging now marks it excluded.
            // Otherwise regeneration would quietly drop outputs, so the method refuses and leaves
            // the exports as they are.
            foreach (var source in package.Files.Select(f => f.SourcePath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!File.Exists(source) && !state.ExportPackage.Entries.Any(e => e.Excluded && e.SourcePath.Equals(source, StringComparison.OrdinalIgnoreCase))) throw new IOException("A registered source is unavailable. Existing exports are preserved: " + source);
            Directory.CreateDirectory(directory);
            // After this call the directory variable points at the generator's returned folder,
            // and all candidate paths below resolve against it.
            var prepared = await generate(state, package, directory, token); BridgePaths.RequireChild(directory, prepared.Folder); directory = prepared.Folder; var writer = new OutputRegistration(state);
            foreach (var output in prepared.Sources)
            {
                token.ThrowIfCancellationRequested();
                // Each candidate is checked structurally before it is hashed, so a corrupt
                // workbook fails here rather than at commit.
                string published = LinkedExportStore.Child(directory, output.Key); ValidateOutput(published);
                candidates.Add(writer.Create(published, output.Key, output.Value, prepared.Cells.GetValueOrDefault(output.Key)));
            }
            // Recomputes the fingerprint after the await. If a source or state slice changed while
            // the generator ran, the candidates may mix old and new data, so the plan is rejected.
            if (!changedInputs.OrderBy(p => p.Key).SequenceEqual(Inputs(state, token, package.Files.Select(f => f.SourcePath)).OrderBy(p => p.Key))) throw new IOException("An input changed during preparation. Refresh the synchronization preview.");
        }
        else candidates = package.Files.Select(f => JsonSerializer.Deserialize<LinkedExportFile>(JsonSerializer.Serialize(f))!).ToList();

        var changes = new List<LinkedExportChange>();
        // Registered files not matched by any candidate stay in this map and are reported as
        // removals after the loop.
        var old = package.Files.ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);
        foreach (var candidateFile in candidates)
        {
            // A matched candidate inherits the prior file's Id and RelinkedPath, so history and
            // relinks follow the same logical output across regenerations.
            token.ThrowIfCancellationRequested(); old.Remove(candidateFile.RelativePath, out var prior); if (prior != null) { candidateFile.Id = prior.Id; candidateFile.RelinkedPath = prior.RelinkedPath; }
            string target = LinkedExportStore.Target(package, candidateFile.RelativePath);
            string candidate = changed || missing ? LinkedExportStore.Child(directory, candidateFile.RelativePath) : "";
            // A target that cannot be read is reported as "Unavailable" instead of failing the
            // whole preview. That also blocks commit through the conflict check.
            string actual; try { actual = File.Exists(target) ? LinkedExportStore.Hash(target) : ""; }
            catch (IOException error) { changes.Add(new LinkedExportChange(candidateFile.RelativePath, "Unavailable", error.Message, "", candidate, candidateFile.Hash, candidateFile.Dependency, candidateFile.Id)); continue; }
            // Initial action: a new path with no file on disk becomes Add, while a new path whose
            // file already exists becomes Conflict. A registered path whose file is gone becomes
            // Restore missing; otherwise Unchanged, refined below.
            string action = prior == null ? (actual.Length == 0 ? "Add" : "Conflict") : actual.Length == 0 ? "Restore missing" : "Unchanged";
            if (prior != null && actual.Length > 0)
            {
                // The new content differs only if a candidate was regenerated. ContentHash is
                // preferred when the prior file has one, so a workbook that differs only in
                // core.xml created/modified timestamps does not count as changed.
                bool localChange = candidate.Length > 0 && (prior.ContentHash.Length > 0 ? candidateFile.ContentHash != prior.ContentHash : candidateFile.Hash != prior.Hash);
                // A disk hash that differs from the registered Hash means someone edited the file:
                // with new content as well it is a Conflict, otherwise the edit is kept. An
                // untouched file with new content becomes Update.
                if (actual != prior.Hash) action = localChange ? "Conflict" : "External edit retained"; else if (localChange) action = "Update";
            }
            // The fourth argument is the hash found on disk now, which CommitAsync requires to
            // still match before writing. The sixth is the hash the target must have afterwards.
            changes.Add(new LinkedExportChange(candidateFile.RelativePath, action,
                action == "Conflict" ? "External modification or filename collision; safe automatic merge is unavailable." : action == "Remove" ? "Remove registered output after confirmation; a recoverable backup is retained." : candidateFile.Dependency, actual, candidate, candidateFile.Hash, candidateFile.Dependency, candidateFile.Id));
        }
        // Dropped outputs become Remove only when the disk copy still matches the registered hash.
        // An edited copy is a Conflict, and an already-absent file is only noted.
        foreach (var removed in old.Values)
        {
            string target = LinkedExportStore.Target(package, removed.RelativePath); string hash = File.Exists(target) ? LinkedExportStore.Hash(target) : "";
            changes.Add(new LinkedExportChange(removed.RelativePath, hash.Length == 0 ? "No longer included" : hash == removed.Hash ? "Remove" : "Conflict",
                "No longer in the current package. Removal requires synchronization confirmation and keeps a recovery backup.", hash, "", "", removed.Dependency, removed.Id));
        }
        // With any conflict the plan is still returned, but only a history entry is saved; the
        // fingerprint is left as it was, so the next preview compares again.
        if (changes.Any(c => c.Action is "Conflict" or "Unavailable"))
        {
            package.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, Guid.Empty, "Conflicts found", "Review preserved all existing outputs",
                changes.Where(c => c.Action is "Conflict" or "Unavailable").Select(c => c.RelativePath).ToArray()));
            store.Save(package);
        }
        else if (changed && changes.All(c => c.Action is "Unchanged" or "External edit retained")) { package.Inputs = changedInputs; store.Save(package); }
        // PreparedFolder is empty when nothing was regenerated, matching the empty CandidatePath
        // on every change.
        return new LinkedExportPlan { Package = package, Inputs = changedInputs, Changes = changes, CandidateFiles = candidates,
            PreparedFolder = changed || missing ? directory : "" };
    }

    /// <summary>
    /// Applies a conflict-free plan. Actionable changes are backed up and verified first, a journal
    /// is written, and then files are replaced one by one with hash checks. afterWrite receives the
    /// running count of files written, starting at 1.
    /// </summary>
    public async Task<LinkedExportPackage> CommitAsync(LinkedExportPlan plan, CancellationToken token = default, Action<int>? afterWrite = null)
    {
        using var gate = store.Lock(plan.Package.ProjectId, plan.Package.Id);
        // Recovery runs first so an earlier interrupted transaction is settled before this one
        // starts.
        var current = store.Load(plan.Package.ProjectId, plan.Package.Id); RecoverLocked(current); current = store.Load(current.ProjectId, current.Id); LinkedExportStore.VerifyDestination(current);
        // The plan was built against a specific registry snapshot. A different digest means
        // another prepare, commit or relink happened in between.
        if (LinkedExportStore.Digest(current) != LinkedExportStore.Digest(plan.Package)) throw new IOException("The export registry changed. Refresh the preview.");
        if (plan.HasConflicts) throw new IOException("Resolve conflicts or unavailable files before synchronization. Existing outputs are unchanged.");
        // Unchanged, retained-edit and "No longer included" entries need no file operation and are
        // left out of the journal.
        var changes = plan.Changes.Where(c => c.Action is "Update" or "Add" or "Remove" or "Restore missing").ToList();
        var journal = new LinkedExportJournal { Before = current, Changes = changes };
        // The recovery folder is named after the journal id, which Restore later uses to locate
        // it.
        string recovery = Path.Combine(store.PackageDirectory(current.ProjectId, current.Id), "recovery", journal.Id.ToString("N")); Directory.CreateDirectory(recovery);
        string journalPath = Path.Combine(recovery, "journal.json");
        // Every planned entry, not only the actionable ones, must still match the hash seen at
        // preview time. Example: a file shown as Unchanged with hash H that now hashes to H'
        // aborts before anything is copied.
        foreach (var change in plan.Changes)
        {
            token.ThrowIfCancellationRequested(); string target = LinkedExportStore.Target(current, change.RelativePath);
            if ((File.Exists(target) ? LinkedExportStore.Hash(target) : "") != change.ExpectedHash) throw new IOException("Output changed after review: " + change.RelativePath);
        }
        foreach (var change in changes)
        {
            string target = LinkedExportStore.Target(current, change.RelativePath); ProtectSources(current, target);
            if (File.Exists(target))
            {
                // Opening with FileShare.None fails if another process holds the file open, and
                // the backup is read from that same locked handle.
                using var probe = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                string backup = Path.Combine(recovery, change.FileId.ToString("N") + ".backup");
                // CreateNew ensures each FileId's backup is written once per transaction;
                // Flush(true) pushes it to disk before the journal refers to it.
                using (var copy = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await probe.CopyToAsync(copy, token); copy.Flush(true); }
                // The backup must equal the hash planned at preview time, otherwise rollback could
                // restore the wrong content.
                if (LinkedExportStore.Hash(backup) != change.ExpectedHash) throw new IOException("Backup verification failed: " + change.RelativePath);
                journal.Backups[change.RelativePath] = backup;
            }
            // The candidate is validated and rehashed, so a prepared file altered after preview is
            // rejected.
            if (change.CandidatePath.Length > 0) { ValidateOutput(change.CandidatePath); if (LinkedExportStore.Hash(change.CandidatePath) != change.NewHash) throw new IOException("Prepared output changed; refresh the preview."); }
        }
        // The journal is persisted before any target is modified. An interruption from here on
        // leaves a journal that RecoverLocked can roll back.
        LinkedExportStore.Write(journalPath, journal);
        try
        {
            // "Committing" marks that targets may now be partly written.
            journal.Status = "Committing"; LinkedExportStore.Write(journalPath, journal);
            int written = 0;
            foreach (var change in changes)
            {
                token.ThrowIfCancellationRequested(); string target = LinkedExportStore.Target(current, change.RelativePath);
                // Checked again just before each write, because a file can change between the
                // backup pass and this point.
                if ((File.Exists(target) ? LinkedExportStore.Hash(target) : "") != change.ExpectedHash) throw new IOException("Output changed during synchronization: " + change.RelativePath);
                // For Remove, NewHash is "", so the check below expects the target to be gone.
                if (change.Action == "Remove") File.Delete(target); else AtomicCopy(change.CandidatePath, target);
                if ((File.Exists(target) ? LinkedExportStore.Hash(target) : "") != change.NewHash) throw new IOException("Published output failed verification: " + change.RelativePath);
                afterWrite?.Invoke(++written);
            }
            // The next registry is a deep copy, so the current package object stays intact for the
            // rollback path.
            var next = JsonSerializer.Deserialize<LinkedExportPackage>(JsonSerializer.Serialize(current))!;
            next.Files = plan.CandidateFiles;
            foreach (var file in next.Files)
            {
                // Every candidate must have exactly one plan entry with its Id, which PrepareAsync
                // guarantees by emitting one change per candidate.
                var change = plan.Changes.Single(c => c.FileId == file.Id);
                // A retained external edit keeps the old registered hash, so the file keeps
                // showing as externally edited. All others record the hash now on disk.
                file.Hash = change.Action == "External edit retained" ? current.Files.Single(f => f.Id == file.Id).Hash : LinkedExportStore.Hash(LinkedExportStore.Target(next, file.RelativePath));
            }
            next.Inputs = plan.Inputs;
            next.LastSynchronized = DateTimeOffset.UtcNow; next.LastTransaction = journal.Id;
            next.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, journal.Id, changes.Count == 0 ? "Already Up to Date" : "Synchronized", "Verified file-level publication", changes.Select(c => c.RelativePath).ToArray()));
            // The registry is saved before the journal is marked Committed. If the process stops
            // between the two, LastTransaction already equals the journal id and recovery only
            // finalizes the journal.
            store.Save(next); journal.Status = "Committed"; LinkedExportStore.Write(journalPath, journal); return next;
        }
        catch (Exception error)
        {
            // Once the registry holds this transaction, the files are already correct, so rolling
            // back would undo a recorded commit. The error is wrapped instead.
            if (store.Load(current.ProjectId, current.Id).LastTransaction == journal.Id) throw new IOException("Files and registry committed; journal finalization will be recovered on next open.", error);
            // Rolls back only files that reached their new hash, then records the rollback in the
            // unchanged registry before rethrowing.
            Rollback(journal, recovery); journal.Status = "Rolled back"; LinkedExportStore.Write(journalPath, journal);
            current.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, journal.Id, "Rolled back", error.Message, changes.Select(c => c.RelativePath).ToArray()));
            store.Save(current); throw;
        }
    }

    /// <summary>
    /// Public entry point that runs recovery for one package under its lock.
    /// </summary>
    public void Recover(Guid project, Guid package)
    { using var gate = store.Lock(project, package); RecoverLocked(store.Load(project, package)); }

    /// <summary>
    /// Must be called with the package lock held. It scans every journal under the recovery folder
    /// and finishes any left in "Prepared", "Committing" or "Restoring".
    /// </summary>
    void RecoverLocked(LinkedExportPackage package)
    {
        string root = Path.Combine(store.PackageDirectory(package.ProjectId, package.Id), "recovery"); if (!Directory.Exists(root)) return;
        foreach (string path in Directory.EnumerateFiles(root, "journal.json", SearchOption.AllDirectories))
        {
            var journal = LinkedExportStore.Read<LinkedExportJournal>(path);
            if (journal.Status is "Prepared" or "Committing" or "Restoring")
            {
                // A journal copied in from another package would roll back the wrong files, so a
                // differing identity stops recovery.
                if (journal.Before.ProjectId != package.ProjectId || journal.Before.Id != package.Id) throw new IOException("Recovery identity mismatch.");
                if (journal.Status == "Restoring")
                {
                    // An interrupted Restore is finished rather than undone, using the package's
                    // present locations so files that were relinked since are still found.
                    AdoptLocations(journal.Before, package);
                    Rollback(journal, Path.GetDirectoryName(path)!);
                    var restored = journal.Before;
                    // The restored snapshot keeps the current history list, so entries written
                    // after the snapshot remain.
                    restored.History = package.History;
                    restored.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, journal.Id, "Restored", "Interrupted restore completed", journal.Changes.Select(c => c.RelativePath).ToArray()));
                    store.Save(restored); journal.Status = "Restored";
                }
                else if (package.LastTransaction == journal.Id)
                    journal.Status = "Committed";
                else
                {
                    // The registry never recorded this transaction, so its file writes are undone
                    // from the backups.
                    Rollback(journal, Path.GetDirectoryName(path)!); journal.Status = "Recovered";
                    package.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, journal.Id, "Recovered", "Interrupted synchronization rolled back", journal.Changes.Select(c => c.RelativePath).ToArray()));
                    store.Save(package);
                }
                // Each handled journal is rewritten with a final status, so it is skipped on later
                // scans.
                LinkedExportStore.Write(path, journal);
            }
        }
    }

    /// <summary>
    /// Undoes a journal's changes in reverse order. Files still at their ExpectedHash are skipped,
    /// which makes a second pass after a crash harmless.
    /// </summary>
    static void Rollback(LinkedExportJournal journal, string recovery)
    {
        LinkedExportStore.VerifyDestination(journal.Before);
        foreach (var change in journal.Changes.AsEnumerable().Reverse())
        {
            string target = LinkedExportStore.Target(journal.Before, change.RelativePath); ProtectSources(journal.Before, target);
            string actual = File.Exists(target) ? LinkedExportStore.Hash(target) : "";
            if (actual == change.ExpectedHash) continue;
            // A file at neither the old nor the new hash was edited after the write, so recovery
            // stops rather than overwrite that edit; the backup stays in place.
            if (actual != change.NewHash) throw new IOException("Recovery blocked by a subsequent external edit. Backup retained: " + target);
            // Without a backup, the change created the file (an Add with ExpectedHash ""), so
            // undoing it means deleting the file.
            if (journal.Backups.TryGetValue(change.RelativePath, out var backup))
            {
                BridgePaths.RequireChild(recovery, backup); if (LinkedExportStore.Hash(backup) != change.ExpectedHash) throw new IOException("Recovery backup is invalid."); AtomicCopy(backup, target);
            }
            else if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// Points the whole package at a new directory after it was moved or copied. Every output there
    /// must match its registered hash before the new location is saved.
    /// </summary>
    public void Relink(Guid project, Guid id, string destination)
    {
        using var gate = store.Lock(project, id);
        var package = store.Load(project, id); RecoverLocked(package); package = store.Load(project, id); string prior = package.Destination;
        package.Destination = Path.GetFullPath(destination);
        // Version 1 packages have no stored directory identity, so only the destination check
        // applies.
        if (package.Version == 1) LinkedExportStore.VerifyDestination(package);
        else if (package.Version == 2)
        {
            string actual = ExportDirectoryIdentity.Read(package.Destination);
            // When the directory identity differs, at least one output must lack an individual
            // relink or have it under the old destination. An empty file list makes All true, so
            // this case throws.
            if (actual != package.DirectoryIdentity && package.Files.All(f => f.RelinkedPath.Length > 0 && !Path.GetFullPath(f.RelinkedPath).StartsWith(prior.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("No registered outputs in this directory can establish a copy of the package.");
            package.DirectoryIdentity = actual;
        }
        else throw new IOException("Unsupported linked export format.");
        foreach (var file in package.Files)
        {
            // Relinked paths that lived inside the old destination are rebuilt from the new
            // destination and their path relative to the old one. Example: prior C:\Out with
            // C:\Out\a\b.xlsx becomes D:\New\a\b.xlsx.
            if (file.RelinkedPath.StartsWith(prior.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                file.RelinkedPath = LinkedExportStore.Child(package.Destination, Path.GetRelativePath(prior, file.RelinkedPath));
            string target = LinkedExportStore.Target(package, file.RelativePath);
            // Sources are checked first, so relinking can never adopt an imported source file as
            // an output.
            ProtectSources(package, target); if (LinkedExportStore.Hash(target) != file.Hash) throw new IOException("Relink requires matching output fingerprints; this location contains changed or unrelated files.");
        }
        package.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, Guid.Empty, "Relinked", prior + " → " + package.Destination, Array.Empty<string>()));
        store.Save(package);
    }

    /// <summary>
    /// Points one missing output at a file chosen elsewhere. The file must match the registered
    /// hash and extension and must not already be another output's target.
    /// </summary>
    public void RelinkFile(Guid project, Guid id, Guid fileId, string destination)
    {
        using var gate = store.Lock(project, id);
        var package = store.Load(project, id); RecoverLocked(package); package = store.Load(project, id);
        LinkedExportStore.VerifyDestination(package);
        var file = package.Files.Single(f => f.Id == fileId);
        if (File.Exists(LinkedExportStore.Target(package, file.RelativePath))) throw new IOException("The registered output still exists. Relink is only needed for a missing output.");
        string extension = Path.GetExtension(file.RelativePath).ToLowerInvariant();
        // Workbooks in non-survey packages may be referenced by other outputs, so moving one alone
        // is refused.
        if (extension is ".xlsx" or ".xlsm" or ".xls" && package.Kind is not ("QuantitySurvey" or "QuantitySurveySelected")) throw new IOException("This workbook participates in package pricing links. Relink the complete package, or use Review Changes to restore its original linked path safely.");
        string target = Path.GetFullPath(destination);
        ExportDirectoryIdentity.RejectRedirects(target);
        ProtectSources(package, target);
        if (!Path.GetExtension(target).Equals(extension, StringComparison.OrdinalIgnoreCase) || LinkedExportStore.Hash(target) != file.Hash)
            throw new IOException("The selected file does not match the registered output fingerprint and format.");
        if (package.Files.Any(f => f.Id != fileId && LinkedExportStore.Target(package, f.RelativePath).Equals(target, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("This location is already linked to another output.");
        // Workbooks with xl/externalLinks parts depend on paths relative to the package, so they
        // cannot be relinked individually.
        if (extension is ".xlsx" or ".xlsm")
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(target);
            if (archive.Entries.Any(e => e.FullName.StartsWith("xl/externalLinks/", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("A workbook with external dependencies must retain its coordinated package paths.");
        }
        file.RelinkedPath = target;
        package.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, Guid.Empty, "File relinked", file.RelativePath + " → " + target, new[] { file.RelativePath }));
        store.Save(package);
    }

    /// <summary>
    /// Copies the current destination, directory identity and per-file relinks onto an older
    /// snapshot, so restoring content does not also revert the locations.
    /// </summary>
    static void AdoptLocations(LinkedExportPackage prior, LinkedExportPackage current)
    {
        prior.Destination = current.Destination; prior.DirectoryIdentity = current.DirectoryIdentity;
        foreach (var file in prior.Files) if (current.Files.FirstOrDefault(f => f.Id == file.Id) is { } restored) file.RelinkedPath = restored.RelinkedPath;
    }

    /// <summary>
    /// Reverts the most recent synchronization from its recovery backups. Each affected file must
    /// still hold exactly the hash that commit wrote.
    /// </summary>
    public void Restore(Guid project, Guid id, Guid transaction)
    {
        using var gate = store.Lock(project, id);
        var package = store.Load(project, id); RecoverLocked(package);
        // Older transactions are refused because later commits may have replaced the same files
        // again.
        if (package.LastTransaction != transaction) throw new IOException("Only the latest synchronization can be restored safely.");
        string recovery = Path.Combine(store.PackageDirectory(project, id), "recovery", transaction.ToString("N"));
        string path = Path.Combine(recovery, "journal.json"); var journal = LinkedExportStore.Read<LinkedExportJournal>(path);
        AdoptLocations(journal.Before, package);
        foreach (var change in journal.Changes) { string target = LinkedExportStore.Target(package, change.RelativePath); string actual = File.Exists(target) ? LinkedExportStore.Hash(target) : ""; if (actual != change.NewHash) throw new IOException("An output changed since synchronization; restore is blocked."); }
        // "Restoring" is written before any file is touched, so an interruption is completed by
        // RecoverLocked rather than left half done.
        journal.Status = "Restoring"; LinkedExportStore.Write(path, journal);
        Rollback(journal, recovery);
        var restored = journal.Before;
        restored.History = package.History;
        restored.History.Add(new LinkedExportHistory(DateTimeOffset.UtcNow, transaction, "Restored", "Previous verified export restored", journal.Changes.Select(c => c.RelativePath).ToArray()));
        store.Save(restored); journal.Status = "Restored"; LinkedExportStore.Write(path, journal);
    }

    /// <summary>
    /// Throws if target is a registered output's source or any source listed in the fingerprint, so
    /// no write, delete or relink ever lands on an input file.
    /// </summary>
    static void ProtectSources(LinkedExportPackage package, string target)
    {
        if (package.Files.Any(f => f.SourcePath.Length > 0 && Path.GetFullPath(f.SourcePath).Equals(target, StringComparison.OrdinalIgnoreCase)) ||
            package.Inputs.Keys.Where(k => k.StartsWith("source:", StringComparison.Ordinal)).Any(k => k[7..].Equals(target, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Synchronization cannot modify an imported source file.");
    }

    /// <summary>
    /// Writes through a temporary file in the target's folder, then replaces or moves it into
    /// place, so readers see either the old file or the complete new one.
    /// </summary>
    static void AtomicCopy(string source, string target)
    {
        ExportDirectoryIdentity.RejectRedirects(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary name includes a fresh GUID so parallel writers to the same target cannot
        // collide.
        string temp = target + ".mepx-" + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(source, temp, false); using (var flush = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
            // The finally block removes the temporary file only when the replace or move did not
            // consume it.
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Only checks that the file exists for other extensions. Archives are read entry by entry; for
    /// workbooks each .xml and .rels part must parse as XML and xl/workbook.xml must be present.
    /// </summary>
    public static void ValidateOutput(string path)
    {
        if (!File.Exists(path)) throw new IOException("Prepared file is missing.");
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".xlsx" or ".xlsm" or ".zip")
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(path);
            foreach (var entry in archive.Entries)
                if (!entry.FullName.EndsWith('/')) { using var stream = entry.Open(); if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) && (entry.FullName.EndsWith(".xml") || entry.FullName.EndsWith(".rels"))) XDocument.Load(stream); else stream.CopyTo(Stream.Null); }
            if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) && archive.GetEntry("xl/workbook.xml") == null) throw new IOException("Invalid workbook package.");
        }
    }

    /// <summary>
    /// Hash of meaningful content: equal to the file hash for non-archives. For archives it covers
    /// entry names and contents regardless of entry order.
    /// </summary>
    public static string ContentHash(string path) => ContentHash(path, null);
    static string ContentHash(string path, string? fileHash)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Register and prepare pass the file hash they already computed, which avoids reading the
        // file a second time.
        if (extension is not (".xlsx" or ".xlsm" or ".zip")) return fileHash ?? LinkedExportStore.Hash(path);
        using var archive = System.IO.Compression.ZipFile.OpenRead(path); using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Sorting entries by ordinal name makes the result independent of the order entries were
        // written in the archive.
        foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')).OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            // A zero byte separates each name from its content digest, so name and data boundaries
            // cannot shift into each other.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(entry.FullName)); hash.AppendData([0]);
            using var stream = entry.Open();
            if (entry.FullName == "docProps/core.xml" && !Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                && System.Xml.Linq.XDocument.Load(stream) is { } document)
            {
                // Removes created/modified timestamps from workbook core properties, so saving
                // identical data at a different time gives the same hash.
                document.Descendants().Where(e => e.Name.LocalName is "created" or "modified").Remove();
                hash.AppendData(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting))));
            }
            else hash.AppendData(System.Security.Cryptography.SHA256.HashData(stream));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Builds LinkedExportFile records for one export run. Item-to-source lookups are built lazily
    /// on first need and reused for later outputs.
    /// </summary>
    private sealed class OutputRegistration
    {
        private readonly ProjectState state;
        private ILookup<string, Guid>? sourceOwners;
        private Guid[]? allOwners;
        public OutputRegistration(ProjectState state) => this.state = state;
        private IEnumerable<BoqItem> Items => state.MechanicalItems.Concat(state.ElectricalItems);

        /// <summary>
        /// ItemIds come from the cells when any exist. Otherwise an empty source means every
        /// project item, and a named source means the items that list it as an occurrence.
        /// </summary>
        internal LinkedExportFile Create(string path, string relative, string source, List<LinkedExportCell>? cells)
        {
            string hash = LinkedExportStore.Hash(path);
            List<Guid> ids;
            if (cells is { Count: > 0 }) ids = cells.Select(cell => cell.ItemId).Distinct().ToList();
            else if (source.Length == 0) ids = (allOwners ??= Items.Select(i => i.Id).Distinct().ToArray()).ToList();
            else
            {
                sourceOwners ??= Items.SelectMany(item => item.SourceOccurrences
                    .Select(o => (Path: o.SourceFile, ItemId: item.Id)))
                    .ToLookup(pair => pair.Path, pair => pair.ItemId, StringComparer.OrdinalIgnoreCase);
                // Indexing a lookup with an unknown key yields an empty sequence, so an output
                // whose source no item references gets no ItemIds.
                ids = sourceOwners[source].Distinct().ToList();
            }
            // Category 0, 2 or 3 maps to "copy", 4 to "survey", and every other value to
            // "pricing".
            return new LinkedExportFile {
                RelativePath = relative, SourcePath = source, Hash = hash,
                ContentHash = LinkedExportEngine.ContentHash(path, hash),
                Dependency = PackageStagingService.Category(relative) switch { 0 or 2 or 3 => "copy", 4 => "survey", _ => "pricing" },
                Cells = cells ?? new(), ItemIds = ids };
        }
    }
}
