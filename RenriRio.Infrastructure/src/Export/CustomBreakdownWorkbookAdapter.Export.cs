/*
 * Exports a project's base-tender mechanical and electrical BOQ items into a copy of a saved
 * company workbook template by editing the xlsx package's XML directly. Export checks item ids,
 * assigns each item to a mapped region by section-name matching and confirms the template hash
 * before copying anything. It then works on a temporary copy: for each mapped sheet it grows
 * regions by cloning prototype row blocks, writes item fields, zeroes the final rate cells and
 * records their addresses as rate targets. Once the package is closed, further checks feed a
 * validation record that decides whether the copy is moved to the output path. On any failure the
 * copy is deleted and the exception rethrown.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Every check that can reject the export runs before the template is copied, and the working
    /// copy reaches outputPath only through the final move, so a failed export leaves no partial
    /// workbook at the destination.
    /// </summary>
    public static CustomTemplateExportResult Export(
        string sourceTemplate,
        CustomBreakdownTemplateDefinition definition,
        ProjectState project,
        string outputPath,
        CancellationToken cancellationToken,
        DynamicAnalysisBatch? analysis = null)
    {
        // Templates with company layouts take a separate path and return here. When no analysis is
        // supplied, one is built from the project with an empty rate snapshot.
        if (definition.Mapping.CompanyLayouts.Count > 0)
        {
            return ExportCompany(
                sourceTemplate,
                definition,
                project,
                outputPath,
                analysis ?? DynamicProjectAnalysisService.Build(
                    project,
                    DynamicRateSnapshot.Empty,
                    null,
                    null,
                    null,
                    null,
                    cancellationToken),
                cancellationToken);
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceTemplate);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (!File.Exists(sourceTemplate))
        {
            throw new FileNotFoundException(
                "Saved company template is unavailable.",
                sourceTemplate);
        }
        if (!definition.Mapping.IsReady)
        {
            throw new InvalidOperationException(
                "This template needs one quick setup before it can be used.");
        }

        DisciplineIntegrityGuard.ValidateProjectState(project);
        // Items come from both discipline lists, but only base-tender items whose discipline is
        // Mechanical or Electrical are exported.
        BoqItem[] items = project.MechanicalItems
            .Concat(project.ElectricalItems)
            .Where(item => item.Discipline is MepDiscipline.Mechanical
                or MepDiscipline.Electrical)
            .Where(item => item.IsBaseTenderScope)
            .ToArray();
        // Rate targets and the item map are keyed by item id, so empty or repeated ids are
        // rejected. Three items sharing one non-empty id count as a single duplicate group.
        int missingIds = items.Count(item => item.Id == Guid.Empty);
        int duplicateIds = items
            .GroupBy(item => item.Id)
            .Count(group => group.Key != Guid.Empty && group.Count() > 1);
        if (missingIds > 0 || duplicateIds > 0)
        {
            throw new InvalidDataException(
                "Project item identity must be resolved before Custom Template export.");
        }
        // Every item must be placed. The error message lists at most the first four unplaced
        // descriptions.
        AssignmentResult assignment = Assign(items, definition.Mapping.Regions);
        List<BoqItem> unmapped = assignment.Unmapped;
        if (unmapped.Count > 0)
        {
            throw new InvalidOperationException(
                $"{unmapped.Count:N0} current project item(s) need a safe section placement before export: {string.Join("; ", unmapped.Take(4).Select(item => item.Description))}");
        }
        // The hash is compared with the one stored at validation time. It is kept so the source
        // can be hashed again after export to confirm the file was left unchanged.
        string sourceHash = Hash(sourceTemplate);
        if (!sourceHash.Equals(
            definition.SourceSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The saved company template changed after validation. Replace it in My Templates to run structural validation again.");
        }

        string finalPath = Path.GetFullPath(outputPath);
        // The output directory is created if needed, but an existing output file is refused rather
        // than overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        if (File.Exists(finalPath))
        {
            throw new IOException(
                "The Custom Breakdown output already exists.");
        }
        // The working copy sits beside the final path with a random suffix, so concurrent exports
        // do not share a file. Copy with overwrite false fails instead of reusing a leftover file.
        string working = finalPath + ".mepx-working-"
            + Guid.NewGuid().ToString("N");
        File.Copy(sourceTemplate, working, overwrite: false);
        List<string> protectedRanges = [];
        Dictionary<Guid, CustomTemplateRateTarget> targets = [];
        int formulaCountBefore = 0, formulaCountAfter = 0;
        string printBefore = string.Empty, printAfter = string.Empty;
        try
        {
            using (ZipArchive archive = ZipFile.Open(
                working,
                ZipArchiveMode.Update))
            {
                XDocument workbook = Load(
                    archive,
                    "xl/workbook.xml");
                XDocument rels = Load(
                    archive,
                    "xl/_rels/workbook.xml.rels");
                // Maps each worksheet relationship id to its normalized package part path. A
                // repeated id makes ToDictionary throw.
                Dictionary<string, string> worksheetRels = rels.Root!
                    .Elements(Package + "Relationship")
                    .Where(node => (string?)node.Attribute("Type")
                        == WorksheetRelationship)
                    .ToDictionary(
                        node => (string?)node.Attribute("Id")!,
                        node => NormalizeWorksheetTarget(
                            (string?)node.Attribute("Target")),
                        StringComparer.Ordinal);
                // Sheets are looked up by name ignoring case, matching the case-insensitive
                // grouping of regions by sheet name below.
                Dictionary<string, XElement> sheets = workbook.Descendants(Main + "sheet")
                    .ToDictionary(
                        node => (string?)node.Attribute("name") ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase);
                foreach (IGrouping<string, CustomBreakdownItemRegion> sheetGroup in definition.Mapping.Regions
                    .GroupBy(region => region.SheetName, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!sheets.TryGetValue(sheetGroup.Key, out XElement? sheetNode))
                    {
                        throw new InvalidDataException(
                            "Mapped sheet is missing: " + sheetGroup.Key);
                    }
                    // The sheet's r:id links it through the relationship map to the worksheet part
                    // that is actually loaded and replaced.
                    string? rid = (string?)sheetNode.Attribute(Office + "id");
                    if (rid is null || !worksheetRels.TryGetValue(rid, out string? target))
                    {
                        throw new InvalidDataException(
                            "Mapped sheet relationship is invalid: " + sheetGroup.Key);
                    }
                    XDocument worksheet = Load(archive, target);
                    // Formula counts and print signatures are summed across sheets before and
                    // after editing. Validation later requires no loss of formulas and an
                    // identical print signature.
                    formulaCountBefore += worksheet.Descendants(Main + "f").Count();
                    printBefore += PrintSignature(worksheet);
                    // Regions on a sheet are filled bottom-up. Rows inserted for a lower region
                    // then sit below every region still to be processed, so their stored row
                    // numbers stay valid.
                    foreach (CustomBreakdownItemRegion region in sheetGroup.ToArray()
                        .OrderByDescending(region => region.FirstItemRow))
                    {
                        // A region with no assigned items is still adapted, so its template blocks
                        // are cleared.
                        List<BoqItem> regionItems = assignment.ByRegion.TryGetValue(region, out List<BoqItem>? regionList)
                            ? regionList : [];
                        AdaptRegion(
                            worksheet,
                            workbook,
                            sheetGroup.Key,
                            region,
                            regionItems,
                            targets,
                            cancellationToken);
                    }
                    // A #REF! left in any formula after row insertion and cloning aborts the
                    // export before the sheet is written back.
                    if (worksheet.Descendants(Main + "f").Any(formula =>
                        formula.Value.Contains("#REF!", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException(
                            "Formula validation found a broken reference in " + sheetGroup.Key + ".");
                    }
                    formulaCountAfter += worksheet.Descendants(Main + "f").Count();
                    printAfter += PrintSignature(worksheet);
                    Replace(archive, target, worksheet);
                }
                // These workbook-level steps run once, after every mapped sheet has been replaced.
                // The edited workbook part is written back after the recalculation and
                // defined-name changes.
                ApplyEngineerIdentity(archive, workbook, project.OutputIdentity);
                ForceRecalculation(archive, workbook, rels);
                ShiftDefinedNamesForInsertedRows(workbook, definition.Mapping.Regions, assignment.ByRegion);
                Replace(archive, "xl/workbook.xml", workbook);
                RemoveLegacyItemMaps(archive);
                WriteItemMap(archive, items, targets);
                CompactSharedStrings(archive);
            }
            // By this point the using block has closed the archive and written the package to
            // disk. The stale-input and broken-reference checks therefore read the finished
            // working file rather than the in-memory XML.
            bool preservedSource = Hash(sourceTemplate)
                .Equals(sourceHash, StringComparison.OrdinalIgnoreCase);
            int staleInputCells = CountStaleMappedInputs(
                working,
                definition.Mapping.Regions,
                assignment.ByRegion);
            // Combines counts and flags, including the formula and print-signature comparisons.
            // Its Passed result alone decides whether the file is published.
            var validation = new CustomTemplateExportValidation(
                items.Length,
                targets.Count,
                items.Count(item => item.Discipline == MepDiscipline.Mechanical),
                items.Count(item => item.Discipline == MepDiscipline.Electrical),
                unmapped.Count,
                targets.Count,
                BrokenReferences(working),
                duplicateIds,
                missingIds,
                staleInputCells,
                preservedSource,
                formulaCountAfter >= formulaCountBefore,
                printBefore == printAfter);
            if (!validation.Passed)
            {
                throw new InvalidDataException(
                    "Custom Template validation did not pass. No final workbook was published.");
            }
            // Publishing is a single move of the validated working file to the path checked as
            // free earlier.
            File.Move(working, finalPath);
            return new CustomTemplateExportResult(
                finalPath,
                definition.Id,
                targets,
                validation,
                protectedRanges);
        }
        catch
        {
            // Any failure, including cancellation, deletes the working copy. An IOException during
            // cleanup is swallowed so that the original exception is the one rethrown.
            try
            {
                if (File.Exists(working))
                {
                    File.Delete(working);
                }
            }
            catch (IOException)
            {
            }

            throw;
        }
    }
    /// <summary>
    /// Each item is compared only with regions of its own discipline. With a single candidate
    /// region the item goes there even if nothing matches. With several candidates, a zero best
    /// score or a tie between the top two positive scores leaves the item unmapped rather than
    /// guessing. For example, scores 6 and 6 leave it unmapped, while 6 and 4 place it in the first
    /// region.
    /// </summary>
    private static AssignmentResult Assign(
        IReadOnlyList<BoqItem> items,
        IReadOnlyList<CustomBreakdownItemRegion> regions)
    {
        var byRegion = regions.ToDictionary(
            region => region,
            _ => new List<BoqItem>());
        var unmapped = new List<BoqItem>();

        foreach (BoqItem item in items)
        {
            CustomBreakdownItemRegion[] candidates = regions
                .Where(region => region.Discipline == item.Discipline)
                .ToArray();
            if (candidates.Length == 0)
            {
                unmapped.Add(item);
                continue;
            }
            var scored = candidates
                .Select(region => (Region: region, Score: MatchScore(item, region)))
                .OrderByDescending(pair => pair.Score)
                .ToArray();
            if (scored[0].Score == 0 && candidates.Length > 1)
            {
                unmapped.Add(item);
            }
            else if (scored.Length > 1 && scored[0].Score == scored[1].Score && scored[0].Score > 0)
            {
                unmapped.Add(item);
            }
            else
            {
                byRegion[scored[0].Region].Add(item);
            }
        }
        // Each region's list is sorted by section, system, item number and id, so an item's row
        // does not depend on the order of the project lists.
        foreach (List<BoqItem> assigned in byRegion.Values)
        {
            assigned.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(
                ItemOrder(left),
                ItemOrder(right)));
        }
        return new AssignmentResult(byRegion, unmapped);
    }

    /// <summary>
    /// Joins the item's section, system, group and both descriptions into one normalized text. A
    /// region scores the normalized length of its longest section name or alias found in that text.
    /// Aliases of one character or less are ignored, and no match scores 0. An alias of normalized
    /// length 13 that is found therefore beats one of length 5.
    /// </summary>
    private static int MatchScore(
        BoqItem item,
        CustomBreakdownItemRegion region)
    {
        string haystack = Normalize(string.Join(
            " ",
            item.Section,
            item.System,
            item.Group,
            item.GeneralDescription,
            item.Description));
        return (region.SectionAliases.Append(region.Section)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(alias => Normalize(alias))
            .Where(alias => alias.Length > 1)
            .Select(alias => haystack.Contains(alias, StringComparison.Ordinal) ? alias.Length : 0)
            .DefaultIfEmpty(0)).Max();
    }

    /// <summary>
    /// The unit separator character keeps fields apart in the combined key, and the trailing id
    /// makes the key unique per item.
    /// </summary>
    private static string ItemOrder(BoqItem item)
        => $"{item.Section}\u001F{item.System}\u001F{item.ItemNumber}\u001F{item.Id:D}";

    /// <summary>
    /// Makes room for one block per item, then fills each block's first row with the item's fields
    /// and zeroes its rate cell. The resulting cell address is recorded as that item's rate target.
    /// </summary>
    private static void AdaptRegion(
        XDocument worksheet,
        XDocument workbook,
        string sheetName,
        CustomBreakdownItemRegion region,
        IReadOnlyList<BoqItem> items,
        IDictionary<Guid, CustomTemplateRateTarget> targets,
        CancellationToken cancellationToken)
    {
        XElement sheetData = worksheet.Root?.Element(Main + "sheetData")
            ?? throw new InvalidDataException(sheetName + " has no worksheet data.");
        int blockHeight = Math.Max(1, region.BlockHeight);
        // Integer division drops a partial trailing block: rows 10 to 17 with height 3 give 8 / 3
        // = 2 blocks. At least one block is assumed and at least one is required, so an empty item
        // list still clears the first block.
        int existingBlocks = Math.Max(1, (region.LastItemRow - region.FirstItemRow + 1) / blockHeight);
        int requiredBlocks = Math.Max(1, items.Count);
        if (requiredBlocks > existingBlocks)
        {
            // For example, 5 items in 2 existing blocks of height 3 inserts (5 - 2) * 3 = 9 rows
            // directly below the last whole block, so trailing rows move below the new blocks.
            int additionalRows = (requiredBlocks - existingBlocks) * blockHeight;
            int insertionRow = region.FirstItemRow + existingBlocks * blockHeight;
            InsertRows(
                worksheet,
                sheetName,
                insertionRow,
                additionalRows);
            // Runs after InsertRows, so the clones fill the gap opened at insertionRow.
            CloneBlocks(
                sheetData,
                region,
                existingBlocks,
                requiredBlocks - existingBlocks,
                insertionRow);
        }
        // Blocks beyond the item count are cleared and left blank, not removed.
        int capacity = Math.Max(existingBlocks, requiredBlocks);
        for (int block = 0; block < capacity; block++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int firstRow = region.FirstItemRow + block * blockHeight;
            ClearDynamicBlock(sheetData, firstRow, blockHeight, region);
            if (block >= items.Count)
            {
                continue;
            }
            BoqItem item = items[block];
            SetText(sheetData, firstRow, region.DescriptionColumn, item.Description);
            SetText(sheetData, firstRow, region.UnitColumn, item.Unit);
            SetNumber(sheetData, firstRow, region.QuantityColumn, item.Quantity);
            // Optional columns are written only when mapped to a positive column number.
            if (region.ItemCodeColumn > 0)
            {
                SetText(sheetData, firstRow, region.ItemCodeColumn, item.ItemNumber);
            }
            if (region.SizeColumn > 0)
            {
                SetText(sheetData, firstRow, region.SizeColumn, item.SizeOrCapacity);
            }
            if (region.BoqItemIdColumn > 0)
            {
                SetText(sheetData, firstRow, region.BoqItemIdColumn, item.Id.ToString("D"));
            }
            // The rate row offset is clamped into the block, so the rate cell never falls outside
            // it.
            int targetRow = firstRow + Math.Clamp(
                region.FinalUnitRateRowOffset,
                0,
                blockHeight - 1);
            XElement rateCell = EnsureCell(
                sheetData,
                targetRow,
                region.FinalUnitRateColumn);
            // A formula in the rate cell is kept, with its cached value reset to 0 and any type
            // attribute dropped so the value reads as a number. Otherwise a literal 0 is written.
            if (rateCell.Element(Main + "f") is not null)
            {
                rateCell.SetAttributeValue("t", null);
                rateCell.Element(Main + "v")?.Remove();
                rateCell.Add(new XElement(Main + "v", "0"));
            }
            else
            {
                SetNumber(sheetData, targetRow, region.FinalUnitRateColumn, 0m);
            }
            // The address is the column name from ColumnName followed by the row number formatted
            // invariantly.
            string address = OpenXmlWorkbookProbeService.ColumnName(
                    region.FinalUnitRateColumn)
                + targetRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Ids were checked unique earlier, so each item gets exactly one target, starting with
            // a rate of 0.
            targets[item.Id] = new CustomTemplateRateTarget(
                sheetName,
                address,
                item.Discipline,
                0m);
        }
        // Runs after all blocks are written, so the dimension covers any inserted rows.
        UpdateDimension(worksheet);
    }

    /// <summary>
    /// Resets one block before it is refilled. Formula cells keep their formula and get a cached
    /// value of 0. On the block's first row, mapped input columns lose their value, inline string
    /// and type. Elsewhere in the block, only plain numeric constants (a value with no type
    /// attribute) are cleared, so labels stored as strings survive.
    /// </summary>
    private static void ClearDynamicBlock(
        XElement sheetData,
        int firstRow,
        int blockHeight,
        CustomBreakdownItemRegion region)
    {
        var dynamicColumns = new HashSet<int>(new[]
        {
            region.DescriptionColumn,
            region.UnitColumn,
            region.QuantityColumn,
            region.ItemCodeColumn,
            region.SizeColumn,
            region.BoqItemIdColumn,
        }.Where(column => column > 0));
        // A row with no r attribute reads as 0, so it falls outside any block starting at row 1 or
        // later.
        foreach (XElement row in sheetData.Elements(Main + "row")
            .Where(candidate => ((int?)candidate.Attribute("r") ?? 0) >= firstRow
                && ((int?)candidate.Attribute("r") ?? 0) < firstRow + blockHeight))
        {
            foreach (XElement cell in row.Elements(Main + "c"))
            {
                if (cell.Element(Main + "f") is not null)
                {
                    cell.Element(Main + "v")?.Remove();
                    cell.Add(new XElement(Main + "v", "0"));
                    continue;
                }
                bool isDynamicInput = ((int?)row.Attribute("r") ?? 0) == firstRow
                    && dynamicColumns.Contains(ColumnIndex((string?)cell.Attribute("r")));
                bool isLiteralNumber = cell.Element(Main + "v") is not null
                    && (string?)cell.Attribute("t") is null;
                if (isDynamicInput || isLiteralNumber)
                {
                    cell.Elements(Main + "v").Remove();
                    cell.Elements(Main + "is").Remove();
                    cell.Attribute("t")?.Remove();
                }
            }
        }
    }

    /// <summary>
    /// Copies the prototype block's rows into the newly inserted rows, one copy per additional
    /// block. Prototype rows absent from sheetData are skipped, and any block offset beyond the
    /// rows found reuses the last row found.
    /// </summary>
    private static void CloneBlocks(
        XElement sheetData,
        CustomBreakdownItemRegion region,
        int existingBlocks,
        int additionalBlocks,
        int insertionRow)
    {
        XElement[] prototypes = Enumerable.Range(region.PrototypeRow, Math.Max(1, region.BlockHeight))
            .Select(index => sheetData.Elements(Main + "row")
                .FirstOrDefault(row => (int?)row.Attribute("r") == index))
            .Where(row => row is not null)
            .Cast<XElement>()
            .ToArray();
        if (prototypes.Length == 0)
        {
            throw new InvalidDataException(
                "Template block is unavailable in " + region.SheetName + ".");
        }
        for (int block = 0; block < additionalBlocks; block++)
        {
            int blockStart = insertionRow + block * region.BlockHeight;
            for (int offset = 0; offset < region.BlockHeight; offset++)
            {
                XElement prototype = prototypes[Math.Min(offset, prototypes.Length - 1)];
                int targetRow = blockStart + offset;
                var clone = new XElement(prototype);
                // The shift uses the prototype's own row number, so a prototype at row 10 cloned
                // to row 22 moves relative references down by 12.
                int sourceRow = (int?)prototype.Attribute("r") ?? region.PrototypeRow + offset;
                clone.SetAttributeValue("r", targetRow);
                foreach (XElement cell in clone.Elements(Main + "c"))
                {
                    string? reference = (string?)cell.Attribute("r");
                    // Each cell reference is rebuilt from its leading column letters plus the new
                    // row number.
                    string column = reference is null
                        ? string.Empty
                        : new string(reference.TakeWhile(char.IsLetter).ToArray());
                    cell.SetAttributeValue(
                        "r",
                        column + targetRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    XElement? formula = cell.Element(Main + "f");
                    if (formula is not null)
                    {
                        formula.Value = TranslateRelativeFormula(formula.Value, targetRow - sourceRow);
                    }
                }
                // The clone goes before the first row numbered higher than it, or at the end if
                // there is none, so rows stay in ascending order as SpreadsheetML requires.
                XElement? next = sheetData.Elements(Main + "row")
                    .FirstOrDefault(row => ((int?)row.Attribute("r") ?? int.MaxValue) > targetRow);
                if (next is null)
                {
                    sheetData.Add(clone);
                }
                else
                {
                    next.AddBeforeSelf(clone);
                }
            }
        }
    }
}
