/*
 * Writes each quantity-survey package to its own Excel workbook inside a folder named after the
 * project. Each workbook is first written to a hidden staging file, and its sheet names and
 * dimension ranges are checked. Only then is it moved into place or swapped in with File.Replace.
 * The public Export runs the shared core and then registers the produced workbooks with the linked
 * export engine. ExportTracked instead runs the core with a transaction, which can skip targets it
 * already holds and records each new one.
 */
using System;  using System.Collections.Generic;  using System.IO;  using System.Linq;  using System.Threading;
using RenriRio.Core.Domain;  using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// SourceExcerpts stays empty unless the export was selected-only.
/// </summary>
public sealed record QuantitySurveyExportResult(string Folder, IReadOnlyList<string> Workbooks)
{
    public IReadOnlyList<QuantitySurveySourceExcerpts.Report> SourceExcerpts { get; init; } = [];
}

public static class QuantitySurveyExportService
{
    /// <summary>
    /// Builds the packages from the project state through the projection, then runs the full export
    /// with registration.
    /// </summary>
    public static QuantitySurveyExportResult Export(ProjectState state, string destination, bool arabic, CancellationToken token = default) => Export(state, QuantitySurveyProjection.Create(state), destination, arabic, token);

    public static QuantitySurveyExportResult Export(
        ProjectState state, IReadOnlyList<QuantitySurveyPackage> packages, string destination,
        bool arabic, CancellationToken token = default, IProgress<int>? progress = null, bool selectedOnly = false, bool registerLinked = true)
    {
        var result = ExportCore(state, packages, destination, arabic, token, progress, selectedOnly, null);
        // Registration is skipped when no workbook was produced.
        if (registerLinked && result.Workbooks.Count > 0)
        {
            // The captured inventory is updated with the exported packages and the language, so
            // the registered record matches this export.
            var updated = ExportWorkspaceInventory.Capture(state, true);
            updated.QuantitySurvey ??= new QuantitySurveyWorkspace();
            updated.QuantitySurvey.Packages = packages.ToList();
            updated.QsProfile = updated.QsProfile with { Language = arabic ? "ar" : "en" };
            try
            {
                // Keys are workbook paths relative to the export folder, each paired with an empty
                // string.
                LinkedExportEngine.CreateDefault().Register(
                    updated, result.Folder,
                    selectedOnly ? "QuantitySurveySelected" : "QuantitySurvey",
                    result.Workbooks.ToDictionary(path => Path.GetRelativePath(result.Folder, path), _ => ""));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            { throw new IOException($"Quantity Survey files were exported and retained at {result.Folder}; linked export registration could not complete.", exception); }
        }
        return result;
    }

    /// <summary>
    /// Reports no progress and never runs selected-only; the transaction decides which targets are
    /// skipped or recorded.
    /// </summary>
    internal static QuantitySurveyExportResult ExportTracked(
        ProjectState state, IReadOnlyList<QuantitySurveyPackage> packages, string destination,
        bool arabic, CancellationToken token, PackageExportTransaction transaction)
        => ExportCore(state, packages, destination, arabic, token, null, false, transaction);

    /// <summary>Exports package-scoped Quantity Survey workbooks; one package produces one four-sheet workbook.</summary>
    private static QuantitySurveyExportResult ExportCore(
        ProjectState state, IReadOnlyList<QuantitySurveyPackage> packages, string destination,
        bool arabic, CancellationToken token, IProgress<int>? progress, bool selectedOnly, PackageExportTransaction? transaction)
    {
        // A relative path fails here even when the directory exists.
        if (!Path.IsPathFullyQualified(destination) || !Directory.Exists(destination))
            throw new DirectoryNotFoundException("Choose an existing Quantity Survey destination.");
        QuantitySurveyIntegrity.Validate(packages);
        packages = QuantitySurveyIntegrity.NormalizeDescriptions(packages);
        // Identity uniqueness is checked on the normalized list, using ordinal comparison.
        if (packages.Select(package => package.Id).Distinct(StringComparer.Ordinal).Count() != packages.Count)
            throw new InvalidDataException("Duplicate QS package identity.");
        // A source with a blank SourceLogicalPackageId is accepted; a non-blank one must equal the
        // package id.
        foreach (var package in packages)
            if (package.Rows.Any(row => row.PackageId != package.Id || row.Sources.Any(source => !string.IsNullOrWhiteSpace(source.SourceLogicalPackageId) && source.SourceLogicalPackageId != package.Id)))
                throw new InvalidDataException("A QS package contains another package's source records.");
        var folder = Path.Combine(destination, (selectedOnly ? "Selected Quantity Survey - " : "Quantity Survey - ") + SafeName(state.ProjectName));
        Directory.CreateDirectory(folder);
        var workbooks = new List<string>();
        var sourceExcerpts = new List<QuantitySurveySourceExcerpts.Report>();
        // Counts packages per sanitized name, ignoring case. For example, "Walls" and "walls" give
        // a count of 2, so both get an id suffix such as "Walls [P1]".
        var duplicateNames = packages.GroupBy(package => SafeName(package.Name), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var package in packages)
        {
            token.ThrowIfCancellationRequested();
            var packageName = SafeName(package.Name);
            if (duplicateNames[packageName] > 1) packageName += $" [{SafeName(package.Id)}]";
            var fileName = packageName + (selectedOnly ? " - Selected Quantity Survey" : " - Quantity Survey");
            var target = Path.Combine(folder, fileName + ".xlsx");
            // A target the transaction already accepts is counted toward progress without being
            // rewritten.
            if (transaction?.Valid(target) == true) { workbooks.Add(target); progress?.Report(workbooks.Count); continue; }
            transaction?.Prepare(target);
            // Staging and backup files sit in the target folder under random names, so a leftover
            // never collides with a real workbook.
            var staging = Path.Combine(folder, ".qs-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var backup = Path.Combine(folder, ".qs-backup-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                QuantitySurveyFourSheetExporter.Export(state, [package], staging, arabic, token);
                var verified = RenriRio.Infrastructure.Export.IndustrialQs.QsWorkbookPackage.Open(staging);
                // Sheet names must match the expected list exactly and in the same order.
                if (!verified.Sheets.Select(sheet => sheet.Name).SequenceEqual(QuantitySurveyWorkbookPresentation.SheetNames(arabic)))
                    throw new InvalidDataException("Generated QS workbook did not retain the four expected worksheets.");
                if (verified.Sheets.Any(sheet =>
                {
                    var dimension = verified.Xml(sheet.XmlPath).Root?.Element(RenriRio.Infrastructure.Export.IndustrialQs.QsWorkbookPackage.S + "dimension")?.Attribute("ref")?.Value;
                    // Every sheet's dimension must start with "A1:C". "A1:C40" passes, while
                    // "A1:D40" or a missing ref fails.
                    return dimension is not { Length: > 0 } || !dimension.StartsWith("A1:C", StringComparison.Ordinal);
                })) throw new InvalidDataException("Generated QS workbook has an invalid visible content range.");
                // This is the last cancellation point before an existing target is overwritten.
                token.ThrowIfCancellationRequested();
                // Replace keeps the old workbook as a backup until the swap succeeds, then deletes
                // it; a new target is simply moved.
                if (File.Exists(target)) { File.Replace(staging, target, backup, true); File.Delete(backup); } else File.Move(staging, target);
                transaction?.Record(target);
                workbooks.Add(target);
                // Excerpts are written only after the workbook has been placed.
                if (selectedOnly) sourceExcerpts.AddRange(QuantitySurveySourceExcerpts.Export(package, folder, token));
                progress?.Report(workbooks.Count);
            }
            finally { if (File.Exists(staging)) File.Delete(staging); if (File.Exists(backup) && File.Exists(target)) File.Delete(backup); }
        }
        return new QuantitySurveyExportResult(folder, workbooks) { SourceExcerpts = sourceExcerpts };
    }

    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_', then whitespace and trailing dots are trimmed.
        // For example, " A/B. " becomes "A_B", and an all-invalid or blank name falls back to
        // "Quantity Survey".
        var cleaned = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        return cleaned.Length == 0 ? "Quantity Survey" : cleaned;
    }
}
