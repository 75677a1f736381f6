/*
 * Regenerates one pay-item table inside an XLSX worksheet. It finds the template's dynamic row
 * range, picks prototype rows for each heading kind and for the item row, and emits cloned rows
 * for the placements. Those rows come either from the project's canonical breakdown families or
 * from a discipline, division, section, family and general-description grouping. Generated rows
 * are buffered apart from the sheet; then the old dynamic rows are removed, and later rows,
 * formulas, merges, print titles and row breaks shift by the row-count change. Priced rows record
 * their final-rate cell in the shared target dictionary.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter {
    /// <summary>
    /// Mutates worksheet and workbook in place. Horizontal priced rows add their rate target here,
    /// and vertical blocks receive targets through CloneCompleteCompanyBlock. A reset plan is
    /// fetched by indexer for every placement's layout.
    /// </summary>
    private static void RewritePayItemTable(
        XDocument worksheet,
        XDocument workbook,
        string sheetName,
        CompanyItemLayout layout,
        IReadOnlyList<CompanyItemLayout> sheetLayouts,
        IReadOnlyList<Placement> placements,
        string[] shared,
        IDictionary<Guid, CustomTemplateRateTarget> targets,
        CancellationToken token,
        string? helperSheet = null,
        IReadOnlyDictionary<CompanyItemLayout, ManualPricingResetPlan>? resetPlans = null,
        ProjectState? project = null) {
        // A worksheet without sheetData fails before anything is changed.
        var sheetData = worksheet.Root!.Element(Main + "sheetData")
            ?? throw new InvalidDataException(sheetName + " has no worksheet data.");
        // The search range spans every layout on the sheet, using each layout's dynamic regions,
        // else its old blocks, else its whole block, so prototype rows kept by a sibling layout
        // are still found.
        var dynamicRanges = sheetLayouts.SelectMany(candidate =>
            candidate.DynamicRegions.Count > 0 ? candidate.DynamicRegions :
            candidate.OldBlocks.Count > 0 ? candidate.OldBlocks : [candidate.Block]).ToArray();
        // Rows come from the union of those ranges, from the lowest first row to the highest last
        // row, but columns stay at this layout's own block. Example: regions 12–20 and 25–40 give
        // rows 12–40.
        var @dynamic = new CompanyRange(
            dynamicRanges.Min(range => range.FirstRow),
            dynamicRanges.Max(range => range.LastRow),
            layout.Block.FirstColumn, layout.Block.LastColumn);
        // Deep copies are taken before any row is removed, so prototype clones later read the
        // untouched template content.
        var originalRows = sheetData.Elements(Main + "row")
            .Select(row => new XElement(row)).ToArray();
        // Without supplied plans, every sheet layout gets an empty plan, which keeps the
        // resetPlans lookups below valid.
        resetPlans ??= sheetLayouts.ToDictionary(candidate => candidate, _ => new ManualPricingResetPlan(new(), new(), new(), new()));
        // The description cell's row, or else the block's first row, is the prototype cloned for
        // each horizontal priced row.
        var titleRow = layout.Description?.Row ?? layout.Block.FirstRow;
        // Employee workbooks carry the tender hierarchy in four columns and
        // prove their native rows with long descriptions. Older representative
        // workbooks can still keep section bars inside the narrower text block.
        var dynamicTextPrototype = FindPrototypeRow(originalRows, shared, @dynamic, value => value.Length >= 80, titleRow);
        // Each search passes the previous result as its last argument, chaining the text,
        // division, discovered division and section prototypes in that order.
        var divisionPrototype = FindPrototypeRow(originalRows, shared, @dynamic,
            value => Regex.IsMatch(value, @"^all\s+(mechanical|electrical)\s+items$", RegexOptions.IgnoreCase), dynamicTextPrototype);
        var discoveredDivisionPrototype = FindPrototypeRow(originalRows, shared, @dynamic,
            value => value.Contains("division", StringComparison.OrdinalIgnoreCase), divisionPrototype);
        var discoveredSectionPrototype = FindPrototypeRow(originalRows, shared, @dynamic,
            value => value.TrimStart().StartsWith("section", StringComparison.OrdinalIgnoreCase), discoveredDivisionPrototype);
        // Employee workbooks carry the tender hierarchy in four columns, so
        // the family heading is separate from every section and subsection
        // prototype. Representative templates can reuse one prototype for
        // both divisions and sections, which already exercises family row
        // discovery.
        var familyPrototype = FindFamilyPrototype(
            originalRows,
            shared,
            @dynamic,
            dynamicTextPrototype,
            discoveredSectionPrototype);
        // Labels must stop at the sheet's own native price block: a template
        // can host several independently numbered column layouts (main cost
        // table plus a side summary table). Scanning the whole region would
        // graft one block's font styles onto the other's divisions, so each
        // kind of header paints from its own prototype instead.
        var ownValues = originalRows.Where(row => row.Attribute("r") is not null &&
                int.TryParse((string)row.Attribute("r")!, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber) &&
                rowNumber >= @dynamic.FirstRow && rowNumber <= @dynamic.LastRow)
            .SelectMany(row => row.Elements(Main + "c")).Select(cell => CellText(cell, shared)).ToArray();
        // Hierarchy headings are emitted only when this range already holds a discipline bar, a
        // division label or a section label.
        var useFamilyHierarchy = ownValues.Any(value =>
                Regex.IsMatch(value, @"^all\s+(mechanical|electrical)\s+items$", RegexOptions.IgnoreCase) ||
                value.Contains("division", StringComparison.OrdinalIgnoreCase) ||
                value.TrimStart().StartsWith("section", StringComparison.OrdinalIgnoreCase));
        // Generic description bars additionally need a cell of 80 or more characters in the range.
        var useGeneralDescriptions = useFamilyHierarchy &&
            ownValues.Any(value => value.Length >= 80);
        // Add/replace one independently managed pay-item block in place. Keep
        // the exact source rows; generated rows are inserted only at the
        // dynamic section-title/item prototype. Starting the filter at a
        // whole-block layout title would erase signed final rates.
        @dynamic = @dynamic with {
            LastRow = FindCompanyDynamicLastRow(originalRows, shared, layout, @dynamic, titleRow)
        };
        var dynamicFirst = @dynamic.FirstRow;
        // Only prototypes at or after the range start count, and the start itself is used if none
        // do. Example: a range of 10–40 with prototypes at 8 and 14 and the title at 16 gives 14.
        var presentationFirst = new[] {
            familyPrototype, divisionPrototype, discoveredSectionPrototype, discoveredDivisionPrototype,
            dynamicTextPrototype, titleRow
        }.Where(row => row >= @dynamic.FirstRow).DefaultIfEmpty(@dynamic.FirstRow).Min();
        // The loop body is empty because the condition does the work. Example: with FirstRow 10,
        // presentationFirst 14, and rows 10 and 11 detected as assumption rows while 12 is not,
        // scanning stops at 12, so rows 10–11 stay outside the replaced range.
        for (; dynamicFirst < presentationFirst &&
            IsCompanyAssumptionRow(originalRows, shared, dynamicFirst); dynamicFirst++) {
            // Some employee texts use the lead description cell on bold
            // bidder assumption rows. Leave those rows in place rather than
            // replacing them with generated item bars.
            // Those same styled rows carry pricing incentive/payment text
            // ("30% incentive after ...") and sometimes a lead signed zero.
            // They are administrative conditions, not resident estimate
            // descriptions. Preserve them exactly so generated final-rate
            // rows cannot replace what the workbook still contains.
        }
        @dynamic = @dynamic with { FirstRow = dynamicFirst };
        // Generated rows and merges are buffered and inserted only after the old rows are removed.
        // Numbering therefore starts at the range start and ends just before the row where shifted
        // later rows land.
        var generated = new List<XElement>();
        var generatedMerges = new List<XElement>();
        // The next sheet row to write; every emitted heading, row or block advances it.
        var position = @dynamic.FirstRow;
        var canonicalPainted = false;
        // A heading row (discipline, division, section, family or general description) cloned from
        // its prototype row, with the code in the item-code column when there is one.
        void EmitFamilyTitle(int prototype, string code, string title)
        {
            // Clones the prototype's cells across the block columns at the current position;
            // priced rows below use the same call with true.
            var titleRowElement = ClonePresentationRow(originalRows, prototype, position, layout.Block.FirstColumn, layout.Block.LastColumn, false, helperSheet, @dynamic);
            generated.Add(titleRowElement);
            // Single-row merges on the prototype are repeated on the new row.
            CloneSingleRowMerges(worksheet, prototype, position, generatedMerges);
            // A scratch sheetData lets SetText address the row by number while the same row
            // instance stays in generated.
            var data = new XElement(Main + "sheetData", titleRowElement);
            // The code goes into the item-code column only when one is given and the layout has
            // that column; every call here passes an empty code.
            if (code.Length > 0 && layout.ItemCode is not null) SetText(data, position, layout.ItemCode.Column, code);
            SetText(data, position, layout.Description!.Column, title);
            position++;
        }
        // When the project carries canonical families, they drive the headings and order instead
        // of the grouped fallback.
        if (project?.BreakdownPresentation?.Families is { Count: > 0 } canonical) {
            // Paint the same canonical discipline, division and typed-family
            // families as the other exports. The adapter still owns exact XLSX
            // geometry: cloned governing titles only, dynamic rows, and
            // same-sheet final-rate references.
            var canonicalPlacements = placements.ToDictionary(p => p.Item.Source.Id);
            // Disciplines follow their first appearance in placements, not a sorted order.
            foreach (var discipline in placements.Select(p => p.Item.Source.Discipline).Distinct()) {
                var selected = placements.Where(p => p.Item.Source.Discipline == discipline)
                    .Select(p => p.Item.Source).ToArray();
                // Families come from binding the discipline's items to the project's canonical
                // organization. Empty families are skipped, so no heading appears without rows.
                foreach (var family in RenriRio.Core.UseCases.BreakdownPackagePresentation.ExportFamilies(
                             RenriRio.Core.UseCases.CanonicalBreakdownOrganization.Bind(project, discipline, selected, false),
                             project).Where(f => f.Items.Count > 0)) {
                    EmitFamilyTitle(familyPrototype, string.Empty, family.Title);
                    // A family without contexts acts as its own single subgroup.
                    var subgroups = family.Contexts.Count > 0 ? family.Contexts : [family];
                    foreach (var subgroup in subgroups) {
                        // Subgroups with an empty description get no description bar.
                        if (subgroup.Description.Length > 0)
                            EmitFamilyTitle(dynamicTextPrototype, string.Empty, subgroup.Description);
                        foreach (var item in subgroup.Items) {
                            var generatedPlacement = canonicalPlacements[item.Id];
                            // Vertical layouts copy the whole template block per item. The call
                            // returns the number of rows it wrote, which advances position.
                            if (!layout.Horizontal) {
                                position += CloneCompleteCompanyBlock(worksheet, originalRows,
                                    generatedPlacement.Layout, item, position, generated,
                                    generatedMerges, targets, sheetName, token,
                                    resetPlans[generatedPlacement.Layout]);
                                continue;
                            }
                            var blockPlan = resetPlans[generatedPlacement.Layout];
                            // Horizontal layouts clone the title row once per item.
                            var generatedRow = ClonePresentationRow(originalRows, titleRow, position,
                                layout.Block.FirstColumn, layout.Block.LastColumn, true, helperSheet,
                                @dynamic, blockPlan);
                            generated.Add(generatedRow);
                            CloneSingleRowMerges(worksheet, titleRow, position, generatedMerges);
                            var row = new XElement(Main + "sheetData", generatedRow);
                            // The plan is applied with the offset from the template row; for
                            // example, titleRow 15 and position 22 give 7.
                            blockPlan.Apply(row, position - titleRow);
                            // With a section column, the family title goes there and the item
                            // number is not written.
                            if (layout.Section is not null) SetText(row, position, layout.Section.Column, family.Title);
                            if (layout.ItemCode is not null && layout.Section is null) SetText(row, position, layout.ItemCode.Column, item.ItemNumber);
                            SetText(row, position, layout.Description.Column, PriceRowDescription(generatedPlacement.Item, subgroup.Items));
                            if (layout.Unit is not null) SetText(row, position, layout.Unit.Column, item.Unit);
                            if (layout.Quantity is not null) SetNumber(row, position, layout.Quantity.Column, item.Quantity);
                            if (layout.Size is not null) SetText(row, position, layout.Size.Column, item.SizeOrCapacity);
                            // A formula already in the cloned rate cell is kept and only given the
                            // rate as its cached value; otherwise the rate is written as a plain
                            // number.
                            var rateCell = EnsureCell(row, position, layout.FinalRate.Column);
                            if (rateCell.Element(Main + "f") is null) SetNumber(row, position, layout.FinalRate.Column, item.FinalUnitRate);
                            else rateCell.Add(new XElement(Main + "v", item.FinalUnitRate.ToString(CultureInfo.InvariantCulture)));
                            var rateAddress = Address(position, layout.FinalRate.Column, false, false);
                            // The relative address of the rate cell is recorded per item id;
                            // IDictionary.Add rejects an id already present.
                            targets.Add(item.Id, new(sheetName, rateAddress, item.Discipline, item.FinalUnitRate));
                            position++;
                        }
                    }
                }
            }
            // Set so that the grouped fallback below is skipped.
            canonicalPainted = true;
        }
        // The fallback orders disciplines by key, then divisions, sections, normalized family
        // labels and general descriptions by natural text order.
        if (!canonicalPainted)
        foreach (var discipline in placements.GroupBy(placement => placement.Item.Source.Discipline).OrderBy(group => group.Key)) {
            token.ThrowIfCancellationRequested();
            if (useFamilyHierarchy)
                EmitFamilyTitle(divisionPrototype, string.Empty, discipline.Key == MepDiscipline.Mechanical ? "All Mechanical Items" : "All Electrical Items");
            foreach (var divisionGroup in discipline.GroupBy(placement => DivisionLabel(placement.Item)).OrderBy(group => group.Key, NaturalTextComparer.Instance)) {
                if (useFamilyHierarchy)
                    EmitFamilyTitle(discoveredDivisionPrototype, string.Empty, DivisionHeading(divisionGroup.Key));
                foreach (var sectionGroup in divisionGroup.GroupBy(placement => SectionLabel(placement.Item)).OrderBy(group => group.Key, NaturalTextComparer.Instance)) {
                    if (useFamilyHierarchy)
                        EmitFamilyTitle(discoveredSectionPrototype, string.Empty, SectionHeading(sectionGroup.Key));
                    // Family labels that Normalize maps to the same text share one subgroup,
                    // titled by the first label met.
                    foreach (var subgroup in sectionGroup.Select(placement => (Placement: placement, Label: FamilyLabel(placement.Item)))
                                 .GroupBy(entry => EngineeringItemUnderstanding.Normalize(entry.Label), StringComparer.Ordinal)
                                 .OrderBy(group => group.First().Label, NaturalTextComparer.Instance)) {
                        var subsectionTitle = subgroup.First().Label;
                        var subsectionItems = subgroup.Select(entry => entry.Placement.Item.Source).ToArray();
                        // Employee workbooks carry both a section and an
                        // independently formatted subsection header. Only
                        // the canonically discovered subsection label may
                        // repeat the governing section title.
                        if (useFamilyHierarchy) EmitFamilyTitle(familyPrototype, string.Empty, subsectionTitle);
                        // Items are grouped by their own resolved general description. The heading
                        // text is then resolved again from the whole group, using the first
                        // entry's Arabic flag.
                        foreach (var generalGroup in subgroup
                                     .Select(entry => (Placement: entry.Placement,
                                                       Description: ResolveGeneralDescriptionForExport(
                                                           [entry.Placement.Item.Source],
                                                           entry.Placement.Item.Analysis?.Instance.Language == "ar")))
                                     .GroupBy(entry => EngineeringItemUnderstanding.Normalize(entry.Description), StringComparer.Ordinal)
                                     .OrderBy(group => group.First().Description, NaturalTextComparer.Instance)) {
                            var generalItems = generalGroup.Select(entry => entry.Placement.Item.Source).ToArray();
                            var generalDescription = ResolveGeneralDescriptionForExport(generalItems,
                                generalGroup.First().Placement.Item.Analysis?.Instance.Language == "ar");
                            // The description bar appears only when enabled for this range and the
                            // resolved text is not blank.
                            if (useGeneralDescriptions && !string.IsNullOrWhiteSpace(generalDescription))
                                EmitFamilyTitle(dynamicTextPrototype, string.Empty, generalDescription);
                            // Equal general descriptions may contain different
                            // materials, roles, sizes, units, or pricing
                            // facts. Keep those product facts discrete instead
                            // of collapsing three finish schedules into one row.
                            foreach (var generated_entry in generalGroup
                                .OrderBy(item => SizeSortKey(item.Placement.Item.Source), NaturalTextComparer.Instance)
                                .ThenBy(item => item.Placement.Item.Source.Unit, StringComparer.OrdinalIgnoreCase)
                                .ThenBy(item => item.Placement.Item.Source.Id)) {
                                var item = generated_entry.Placement.Item.Source;
                                // Every item is checked against the destination layout's
                                // discipline before any row is written for it.
                                DisciplineIntegrityGuard.ValidateDestination(item, layout.Discipline);
                                if (!layout.Horizontal) {
                                    position += CloneCompleteCompanyBlock(worksheet, originalRows, generated_entry.Placement.Layout, item, position, generated, generatedMerges, targets, sheetName, token, resetPlans[generated_entry.Placement.Layout]);
                                    continue;
                                }
                                var blockPlan = resetPlans[generated_entry.Placement.Layout];
                                var generatedRow = ClonePresentationRow(originalRows, titleRow, position,
                                    layout.Block.FirstColumn, layout.Block.LastColumn, true, helperSheet,
                                    @dynamic, blockPlan);
                                generated.Add(generatedRow);
                                CloneSingleRowMerges(worksheet, titleRow, position, generatedMerges);
                                var row = new XElement(Main + "sheetData", generatedRow);
                                blockPlan.Apply(row, position - titleRow);
                                if (layout.Section is not null) SetText(row, position, layout.Section.Column, subsectionTitle);
                                // Item names/words are delivered only by sized
                                // children. Keep this family-title discipline;
                                // adding a generated Item Name or Scope of Work
                                // column would make Final BOQ nest leaves below
                                // another leaf.
                                if (layout.ItemCode is not null && layout.Section is null) SetText(row, position, layout.ItemCode.Column, item.ItemNumber);
                                // The description is built against the whole family subgroup, not
                                // only the general-description group.
                                SetText(row, position, layout.Description.Column, PriceRowDescription(generated_entry.Placement.Item, subsectionItems));
                                if (layout.Unit is not null) SetText(row, position, layout.Unit.Column, item.Unit);
                                if (layout.Quantity is not null) SetNumber(row, position, layout.Quantity.Column, item.Quantity);
                                if (layout.Size is not null) SetText(row, position, layout.Size.Column, item.SizeOrCapacity);
                                var rateCell = EnsureCell(row, position, layout.FinalRate.Column);
                                if (rateCell.Element(Main + "f") is null) SetNumber(row, position, layout.FinalRate.Column, item.FinalUnitRate);
                                else rateCell.Add(new XElement(Main + "v", item.FinalUnitRate.ToString(CultureInfo.InvariantCulture)));
                                var rateAddress = Address(position, layout.FinalRate.Column, false, false);
                                targets.Add(item.Id, new(sheetName, rateAddress, item.Discipline, item.FinalUnitRate));
                                position++;
                            }
                        }
                    }
                }
            }
        }
        // Example: a range of 20–29 (10 rows) and generation ending at position 34 give newCount
        // 14 and delta 4, so old row 30 becomes 34.
        var newCount = position - @dynamic.FirstRow;
        var originalCount = @dynamic.LastRow - @dynamic.FirstRow + 1;
        var delta = newCount - originalCount;
        foreach (var row in sheetData.Elements(Main + "row").ToArray()) {
            // Rows without an r attribute count as row 0: they are kept and not shifted, but their
            // formulas are still rewritten.
            var ordinal = (int?)row.Attribute("r") ?? 0;
            if (ordinal >= @dynamic.FirstRow && ordinal <= @dynamic.LastRow) row.Remove();
            else {
                if (ordinal > @dynamic.LastRow) ShiftRow(row, delta);
                // Only references below the old range shift. With delta 4, a reference to row 35
                // becomes 39, while row 25 inside the replaced range keeps its number.
                foreach (var formula in row.Descendants(Main + "f"))
                    formula.Value = RewriteFormula(formula.Value, (value, column, absoluteRow, absoluteColumn) =>
                        Address(value > @dynamic.LastRow ? value + delta : value, column, absoluteRow, absoluteColumn));
            }
        }
        // Generated rows are appended, then all rows are re-sorted by r, since XLSX rows must
        // appear in ascending order.
        foreach (var row in generated) sheetData.Add(row);
        sheetData.ReplaceNodes(sheetData.Elements(Main + "row").OrderBy(row => (int?)row.Attribute("r") ?? 0));
        var merges = worksheet.Root.Element(Main + "mergeCells");
        if (merges is not null) {
            foreach (var merge in merges.Elements(Main + "mergeCell").ToArray()) {
                var range = ParseRange((string)merge.Attribute("ref")!);
                // Merges touching the old range are dropped in favour of the generated ones,
                // merges wholly below move by delta, and merges above stay.
                if (range.FirstRow <= @dynamic.LastRow && range.LastRow >= @dynamic.FirstRow) merge.Remove();
                else if (range.FirstRow > @dynamic.LastRow) merge.SetAttributeValue("ref", RangeAddress(range with { FirstRow = range.FirstRow + delta, LastRow = range.LastRow + delta }));
            }
            merges.Add(generatedMerges);
            // The count attribute is kept in step with the merges actually present.
            merges.SetAttributeValue("count", merges.Elements(Main + "mergeCell").Count());
        }
        // Only print-title names mentioning both edge column letters of this block are rewritten,
        // using the same shift as cell formulas.
        foreach (var definedName in workbook.Descendants(Main + "definedName")
                     .Where(element => (string?)element.Attribute("name") == "_xlnm.Print_Titles" &&
                                       element.Value.Contains(RenriRio.Core.Analysis.QsFormula.ColumnName(layout.Block.FirstColumn), StringComparison.OrdinalIgnoreCase) &&
                                       element.Value.Contains(RenriRio.Core.Analysis.QsFormula.ColumnName(layout.Block.LastColumn), StringComparison.OrdinalIgnoreCase)))
            definedName.Value = RewriteFormula(definedName.Value, (value, column, absoluteRow, absoluteColumn) =>
                Address(value > @dynamic.LastRow ? value + delta : value, column, absoluteRow, absoluteColumn));
        var breaks = worksheet.Root.Element(Main + "rowBreaks");
        // A row break's id is its row number, so breaks after the old range move with their rows.
        if (breaks is not null) foreach (var break_ in breaks.Elements(Main + "brk")) {
            var id = (int?)break_.Attribute("id");
            if (id is { } breakId && breakId > @dynamic.LastRow) break_.SetAttributeValue("id", breakId + delta);
        }
        // The used-range dimension is recomputed after rows have moved.
        UpdateDimension(worksheet);
    }
}
