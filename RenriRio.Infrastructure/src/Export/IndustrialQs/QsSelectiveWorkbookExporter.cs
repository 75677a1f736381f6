/*
 * Fills a bundled Excel template package, edited as XML, with one project's mechanical and
 * electrical pricing: cost factors, per-item analysis cards, discipline breakdown sheets, a
 * summary and JSON evidence rows. The constructor loads the English or Arabic template and swaps
 * in the project currency and translated labels. Export then runs fixed phases in which each
 * writer leaves state for later ones. WriteAnalyses stores each item's card cells in
 * analysisLocations before WriteBreakdown links breakdown cost columns to them and records
 * targets, which WriteSummary then uses for allocation formulas on the _QSMap sheet. Row ranges
 * gathered in safeBlocks drive page breaks, print scale and card borders, and the Summary is
 * finally rebuilt from a reference workbook.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

public sealed partial class QsSelectiveWorkbookExporter
{
    /// <summary>
    /// Spreadsheet XML namespace used to find and build the worksheet, style and workbook elements
    /// below.
    /// </summary>
    static readonly XNamespace S = QsWorkbookPackage.S;
    /// <summary>
    /// The two fixed analysis sheets of the template; cloned extra pages are tracked in
    /// analysisTemplates, and both lists are walked together for page breaks and card borders.
    /// </summary>
    static readonly string[] ItemAnalysisSheetNames = ["Mechanical Item Analysis", "Electrical Item Analysis"];
    /// <summary>
    /// Filled by WriteSummary with one entry per cost group and read by ApplyApprovedSummary, so
    /// WriteSummary has to run first.
    /// </summary>
    readonly List<FinancialGroup> financialGroups = [];
    readonly QsExportPlan plan;
    readonly QsWorkbookPackage book;
    /// <summary>
    /// Copies prototype rows of the template sheets; used here for the extra Cost Factors rows and
    /// the breakdown bands and item rows.
    /// </summary>
    readonly QsTemplateBlocks blocks = new();
    readonly DynamicAnalysisStyleReference analysisStyle;
    /// <summary>
    /// The internal mapping worksheet, addressed as '_QSMap' in formulas, which receives one row
    /// per summary cost allocation.
    /// </summary>
    readonly XElement map;
    /// <summary>
    /// Item id to the breakdown sheet, row and D cell that hold its final unit rate. WriteBreakdown
    /// fills it, WriteSummary reads it, and Export returns it. Adding the same item twice throws.
    /// </summary>
    readonly Dictionary<Guid, BreakdownRateTarget> targets = [];
    /// <summary>
    /// Cloned analysis page name, for example "Mechanical Item Analysis 2", mapped to the sheet it
    /// was cloned from; it is also passed to QsWorkbookLayout.Finalize.
    /// </summary>
    readonly Dictionary<string, string> analysisTemplates = [];
    /// <summary>
    /// Item id to the position of its analysis card. WriteAnalyses fills it, and WriteBreakdown and
    /// WritePricing require an entry for every item they write; a missing entry throws.
    /// </summary>
    readonly Dictionary<Guid, AnalysisLocation> analysisLocations = [];
    /// <summary>
    /// Per sheet, inclusive row ranges that must print together, such as an item row with its bands
    /// or one whole analysis card. Page breaks go before each range after the first, and card
    /// borders are drawn around each range.
    /// </summary>
    readonly Dictionary<string, List<(int First, int Last)>> safeBlocks = [];
    /// <summary>
    /// Factor key (Vat, Freight and so on) mapped to the most common rate among plan items, as
    /// written to Cost Factors %.
    /// </summary>
    readonly Dictionary<string, decimal> factors = [];
    readonly Dictionary<Guid, QsExportItem> items;
    readonly Dictionary<Guid, ResolvedItemPricingContext> pricingContexts;
    readonly CancellationToken token;
    readonly IProgress<string>? progress;
    readonly bool arabic;
    /// <summary>
    /// Returns the QsLabels Arabic text when the project language is Arabic; otherwise returns the
    /// English text unchanged.
    /// </summary>
    string Label(string en) => arabic ? QsLabels.Arabic(en) : en;
    /// <summary>
    /// Rebuilds one quoted number-format literal in the current language. The captured text is
    /// trimmed and a trailing colon is dropped before translation, and ": " is restored when the
    /// text contained a colon. For "Total:" in Arabic the result is the translated Total followed
    /// by ": ".
    /// </summary>
    string QuotedLabel(Match m) => "\"" + Label(m.Groups[1].Value.Trim().TrimEnd(':')) + (m.Groups[1].Value.Contains(':') ? ": " : "") + "\"";
    /// <summary>
    /// True when formula or reference text points into the Summary sheet, quoted or not, in any
    /// letter case. Because of the word boundary, "=Summary!G10" and "='summary'!G10" match, while
    /// "=MySummary!A1" does not.
    /// </summary>
    internal static bool ReferencesSummary(string value) => Regex.IsMatch(value,
        @"(?:'Summary'|\bSummary)!",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Highest row used on the mapping sheet. WriteSummary raises it, and EvidenceRows numbers its
    /// rows from the next row on.
    /// </summary>
    int mapRow = 1;
    /// <summary>
    /// Ordinal set of the defined names already in workbook.xml. It is built on the first Name
    /// call, so later duplicates are caught without rescanning the XML.
    /// </summary>
    HashSet<string>? definedNameIndex;
    /// <summary>
    /// One Summary line. Formula recalculates in Excel, Amount is the cached total only when every
    /// allocation is priced, and Status is the text cached when there is no amount.
    /// </summary>
    sealed record FinancialGroup(MepDiscipline Trade, string Label, string Formula, decimal? Amount, string Status);
    /// <summary>
    /// Caches the style index made for each analysis sheet, driver label and unit, so identical
    /// driver cells share one style.
    /// </summary>
    readonly Dictionary<(string Font, string Label, string Unit), int> driverStyles = [];
    /// <summary>
    /// Driver input cells collected by WriteAnalyses; FinishEngineeringCards later gives them
    /// number formats, entry prompts and data validation.
    /// </summary>
    readonly List<DriverCell> engineeringDrivers = [];
    /// <summary>
    /// The column H header cell of each analysis card. FinishEngineeringCards relabels these cells
    /// and gives their rows a medium bottom border.
    /// </summary>
    readonly List<XElement> engineeringHeaders = [];
    /// <summary>
    /// Extra row-break positions that ConfigureItemAnalysisScale adds when a card is taller than
    /// one page; ApplyItemAnalysisPageBreaks merges them with the block breaks.
    /// </summary>
    readonly Dictionary<string, List<int>> analysisContinuationBreaks = [];
    /// <summary>
    /// Direct is the sheet reference of the direct total, or "0" for an item without an analysis.
    /// Buckets holds a SUM of cost cells per bucket. FinalCell receives the link back to the
    /// breakdown rate. Complete decides whether breakdown cells may point at these cells instead of
    /// carrying literal values.
    /// </summary>
    sealed record AnalysisLocation(string Sheet, int Row, string Direct, Dictionary<ComponentCostBucket, string> Buckets, XElement FinalCell, bool Complete);
    /// <summary>
    /// Divisors holds the cell addresses that the analysis formulas use as divisors;
    /// FinishEngineeringCards turns a zero minimum into a strictly positive rule for those cells.
    /// </summary>
    sealed record DriverCell(string Sheet, XElement Cell, AnalysisDriver Driver, decimal? Value, IReadOnlySet<string> Divisors);

    /// <summary>
    /// Writes one mapping-sheet row per cost allocation, from row 2 on, with the quantity in BA and
    /// an amount formula in BB, then turns each cost group into a FinancialGroup for the Summary.
    /// It needs targets from both breakdown passes, because each allocation's rate is read from its
    /// owner's breakdown D cell.
    /// </summary>
    void WriteSummary()
    {
        // Cost groups are built against the recorded original project root when there is one, and
        // against the current root folder otherwise.
        string projectRoot = string.IsNullOrWhiteSpace(plan.Project.OriginalProjectRoot)
            ? plan.Project.RootFolder : plan.Project.OriginalProjectRoot;
        var costGroups = ProjectCostGroups.Create(plan.Items.Select(x => x.Item), projectRoot, arabic, token);
        // Existing mapping rows by number, so rows already in the sheet are reused and only absent
        // rows are appended.
        var existing = Data(map).Elements(S + "row").ToDictionary(QsWorkbookPackage.RowNumber);
        // Row 1 is not touched; the first allocation lands on row 2.
        int sourceRow = 1;
        foreach (var group in costGroups)
        {
            // First mapping row of this group. A group with no allocations ends with a groupCount
            // of zero.
            int groupStart = sourceRow + 1;
            decimal groupTotal = 0m;
            int pricedCount = 0;
            bool anyMissingQuantity = false;
            foreach (var allocation in group.Allocations)
            {
                token.ThrowIfCancellationRequested();
                // 1,048,576 is Excel's worksheet row limit, and the check runs before the row is
                // created.
                if (++sourceRow > 1048576)
                    throw new InvalidDataException("The cost allocation exceeds the Excel worksheet row limit.");
                if (!existing.TryGetValue(sourceRow, out XElement? row))
                    Data(map).Add(row = new XElement(S + "row", new XAttribute("r", sourceRow)));
                // Every allocation owner must already have a breakdown target; the dictionary
                // indexer throws KeyNotFoundException when one is absent.
                var owner = targets[allocation.Owner.Id];
                int ownerRow = owner.Row;
                string ratePath = Ref(owner.SheetName, "D", ownerRow);
                // Allocations that come from the owner read the quantity live from the breakdown
                // quantity column, AF on the mechanical sheet and AG on the electrical sheet.
                // Other allocations use the quantity written to this row's BA.
                string sourceQuantityPath = allocation.FromOwner
                    ? Ref(owner.SheetName, group.Discipline == MepDiscipline.Mechanical ? "AF" : "AG", ownerRow)
                    : "BA" + sourceRow;
                var quantity = QsWorkbookPackage.Cell(row, "BA");
                // A missing quantity leaves BA empty, so the formula's ISNUMBER test yields "Q".
                if (!allocation.MissingQuantity) QsWorkbookPackage.SetNumber(quantity, allocation.Quantity, null);
                var amount = QsWorkbookPackage.Cell(row, "BB");
                // In Excel the result is "Q" when the quantity is not a number, quantity times
                // rate when the rate is a number, and "P" otherwise. For example, a quantity of 12
                // at a rate of 150 in D gives 1800.
                string amountFormula = $"IF(NOT(ISNUMBER({sourceQuantityPath})),\"Q\",IF(ISNUMBER({ratePath}),{sourceQuantityPath}*{ratePath},\"P\"))";
                bool priced = QsExportPlan.HasCommercialInput(allocation.Owner);
                // Rows without a quantity or a price cache the "Q" or "P" marker as text instead
                // of a number, and the group formula counts these markers.
                if (allocation.MissingQuantity || !priced)
                {
                    SetFinancialCell(amount, amountFormula, null, allocation.MissingQuantity ? "Q" : "P");
                    anyMissingQuantity |= allocation.MissingQuantity;
                }
                else
                {
                    // The cached value mirrors the formula using the owner's computed final unit
                    // rate. Only priced rows add to the group total and the priced count.
                    decimal value = allocation.Quantity * allocation.Owner.FinalUnitRate;
                    QsWorkbookPackage.SetNumber(amount, value, amountFormula);
                    groupTotal += value;
                    pricedCount++;
                }
            }
            // Absolute BB range that covers only this group's rows.
            string amountRange = $"'_QSMap'!$BB${groupStart}:$BB${sourceRow}";
            int groupCount = sourceRow - groupStart + 1;
            // Status used when the total is not fully priced. A missing quantity comes first, then
            // no priced row at all, then partial pricing. With 3 allocations, 2 of them priced and
            // none lacking a quantity, the status is Incomplete pricing and Amount is null.
            string unitRate = anyMissingQuantity ? MissingQuantity : pricedCount == 0 ? MissingPrice : IncompletePrice;
            // Excel version of the same choice. SUM is used only when every BB cell is numeric;
            // otherwise a "Q" count, and then a zero numeric count, choose the status text.
            string amountFormulaForGroup = $"IF(COUNT({amountRange})={groupCount},SUM({amountRange}),IF(COUNTIF({amountRange},\"Q\")>0,\"{MissingQuantity}\",IF(COUNT({amountRange})=0,\"{MissingPrice}\",\"{IncompletePrice}\")))";
            financialGroups.Add(new FinancialGroup(
                group.Discipline,
                group.Label,
                amountFormulaForGroup,
                pricedCount == groupCount ? groupTotal : null,
                unitRate));
        }
        // Keeps the highest row written, so the evidence rows start below the allocation rows.
        mapRow = Math.Max(mapRow, sourceRow);
        // Summary gets no blocks here; ApplyApprovedSummary computes its own page breaks.
        safeBlocks["Summary"] = [];
    }

    /// <summary>
    /// These status texts serve both as cached cell values and inside formulas, so the cached text
    /// equals what the formula returns.
    /// </summary>
    string MissingQuantity => arabic ? "كمية غير محددة" : "Missing quantity";
    string MissingPrice => arabic ? "سعر غير محدد" : "Unpriced";
    string IncompletePrice => arabic ? "تسعير غير مكتمل" : "Incomplete pricing";
    /// <summary>
    /// Writes the formula and the cached amount. When there is no amount, the cell becomes a
    /// string-result formula cell whose cached value is the status text, so the status shows before
    /// Excel recalculates.
    /// </summary>
    static void SetFinancialCell(XElement cell, string formula, decimal? amount, string status)
    {
        QsWorkbookPackage.SetNumber(cell, amount, formula);
        if (amount is not null) return;
        cell.SetAttributeValue("t", "str");
        cell.SetElementValue(S + "v", status);
    }

    /// <summary>
    /// Loads the template for the project language and builds the lookups. All currency and label
    /// localisation of the first six template sheets and of the number formats happens here, before
    /// any export phase runs.
    /// </summary>
    public QsSelectiveWorkbookExporter(QsExportPlan plan, CancellationToken token = default, IProgress<string>? progress = null)
    {
        this.plan = plan;
        this.token = token;
        this.progress = progress;
        // Only the exact code "ar" selects Arabic output; any other language value gives English.
        arabic = plan.Project.QsProfile.Language == "ar";
        book = QsWorkbookPackage.Resource(arabic ? "IndustrialQs.ar.xlsx" : "IndustrialQs.en.xlsx");
        // The mapping sheet is added before any writing, so later formulas can address it.
        map = book.AddInternalMappingSheet();
        // Throws when two plan items share an id.
        items = plan.Items.ToDictionary(x => x.Item.Id);
        // Pricing contexts keyed by source item id, kept only for dynamic items that resolved one.
        // Without a dynamic batch the map is empty.
        pricingContexts = plan.DynamicBatch?.Items
            .Where(i => i.Resolved.PricingContext is not null)
            .ToDictionary(i => i.Source.Id, i => i.Resolved.PricingContext!)
            ?? [];
        // Style reference workbook whose rows, merges and styles are copied into the analysis
        // sheets.
        analysisStyle = new(QsWorkbookPackage.Resource("DynamicAnalysisReference.xlsx"), book);
        // Replaces the literal currency code EGP with the project pricing currency in the shared
        // or inline text cells of the first six sheets. ToArray takes a snapshot of the cells
        // before they are rewritten.
        foreach (var current in book.Sheets.Take(6))
            foreach (var text in book.Xml(current.XmlPath).Descendants(S + "c")
                .Where(c => (string?)c.Attribute("t") is "s" or "inlineStr").ToArray())
            {
                string value = book.Text(text);
                if (value.Contains("EGP", StringComparison.Ordinal))
                    QsWorkbookPackage.SetText(text, value.Replace("EGP", plan.Project.PricingCurrency, StringComparison.Ordinal));
            }
        // Makes the same currency swap inside number format codes; the template must have a
        // numFmts element, or the null-forgiving access throws.
        foreach (var format in book.Xml("xl/styles.xml").Root!.Element(S + "numFmts")!.Elements())
            format.SetAttributeValue("formatCode",
                ((string)format.Attribute("formatCode")!).Replace("EGP", plan.Project.PricingCurrency, StringComparison.Ordinal));
        // For Arabic output, translates the same text cells after the currency swap, together with
        // the quoted literals in every number format.
        if (arabic)
        {
            foreach (var current in book.Sheets.Take(6))
                foreach (var text in book.Xml(current.XmlPath).Descendants(S + "c")
                    .Where(c => (string?)c.Attribute("t") is "s" or "inlineStr").ToArray())
                    QsWorkbookPackage.SetText(text, Label(book.Text(text)));
            // Each quoted literal is translated in the same way as QuotedLabel, and the ": "
            // suffix is kept when the source text had a colon.
            foreach (var format in book.Xml("xl/styles.xml").Root!.Element(S + "numFmts")!.Elements())
                format.SetAttributeValue("formatCode", Regex.Replace((string)format.Attribute("formatCode")!,
                    "\"([^\"]*)\"", m => "\"" + Label(m.Groups[1].Value.Trim().TrimEnd(':')) + (m.Groups[1].Value.Contains(':') ? ": " : "") + "\""));
        }
    }

    /// <summary>
    /// Runs every phase in a fixed order, saves the workbook to path and returns the breakdown rate
    /// target of each item. Analyses come before the breakdown of the same discipline because
    /// breakdown pricing links into analysis cells. WriteSummary follows both breakdowns because it
    /// reads their targets.
    /// </summary>
    public IReadOnlyDictionary<Guid,BreakdownRateTarget> Export(
        string path,
        MepDiscipline? independentDiscipline = null,
        bool overwrite = true)
    {
        // An independent export is allowed only for Mechanical or Electrical, and only when every
        // item and every analysis in the plan belongs to that discipline.
        if (independentDiscipline is not null &&
            (independentDiscipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical) ||
             plan.Items.Any(i => i.Item.Discipline != independentDiscipline) ||
             plan.Analyses.Any(a => a.Instance.Discipline != independentDiscipline)))
            throw new InvalidDataException("Independent Breakdown export requires a matching discipline-filtered plan.");
        OperationExecution.Report("Preparing workbook", "Writing project cost factors", 15, 1, 8);
        token.ThrowIfCancellationRequested();
        using (PipelineTiming.Measure("Detailed export factors")) WriteFactors();
        int phase = 0;
        // The four writes report steps 2 to 5 at 25, 38, 51 and 64 percent, out of 8 steps in
        // total.
        foreach (var discipline in new[]{MepDiscipline.Mechanical,MepDiscipline.Electrical})
        {
            OperationExecution.Report("Writing analyses", discipline.ToString(), 25 + phase * 13, 2 + phase, 8);
            progress?.Report("Generating selected " + discipline + " analyses");
            using (PipelineTiming.Measure("Detailed export analyses")) WriteAnalyses(discipline);
            phase++;
            OperationExecution.Report("Writing Breakdown", discipline.ToString(), 25 + phase * 13, 2 + phase, 8);
            progress?.Report("Generating " + discipline + " Breakdown");
            using (PipelineTiming.Measure("Detailed export item rows")) WriteBreakdown(discipline);
            phase++;
        }
        using (PipelineTiming.Measure("Detailed export summary")) WriteSummary();
        OperationExecution.Report("Validating layout", "Checking alignment and print layout", 82, 6, 8);
        progress?.Report("Checking alignment, text sizing and protected print layout");
        // Layout finalisation receives the collected blocks and the cloned analysis page names
        // before the analysis page breaks and borders are applied.
        using (PipelineTiming.Measure("Detailed export layout validation"))
            QsWorkbookLayout.Finalize(book, safeBlocks, arabic, token, null, null, false, analysisTemplates);
        // Page breaks run before FinishEngineeringCards; both read safeBlocks, and the scale step
        // inside this call may add continuation breaks.
        ApplyItemAnalysisPageBreaks();
        FinishEngineeringCards();
        // Rebuilds Summary from the groups gathered by WriteSummary; the reference variant depends
        // on the independent discipline.
        ApplyApprovedSummary(independentDiscipline);
        // Removes the PO Number column from each breakdown sheet: column 8 (H) on the mechanical
        // sheet and column 9 (I) on the electrical sheet, the positions WritePricing left for it.
        QsBreakdownColumns.RemovePo(book, "Mechanical works breakdown", 8);
        QsBreakdownColumns.RemovePo(book, "Electrical works breakdown", 9);
        analysisStyle.CompactUnusedNumberFormats();
        // Removes horizontalDpi and verticalDpi page-setup attributes whose value parses as zero;
        // other values stay.
        foreach (var current in book.Sheets)
            foreach (var a in book.Xml(current.XmlPath).Descendants(S + "pageSetup").Attributes()
                         .Where(a => a.Name.LocalName is "horizontalDpi" or "verticalDpi").ToArray())
                if (uint.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value) && value == 0)
                    a.Remove();
        // Sheets are removed only after all writing, so the dependency checks see the final
        // formulas.
        if (independentDiscipline is { } selected) RemoveUnrelatedDisciplineSheets(selected);
        OperationExecution.Report("Saving workbook", Path.GetFileName(path), 94, 7, 8);
        // When any analysis uses an electrical profile, the package's SelectSingleSheet step runs
        // before saving.
        if (plan.Analyses.Any(a => a.Template.ElectricalProfileId.Length > 0)) book.SelectSingleSheet();
        progress?.Report("Committing validated Excel workbook");
        // EvidenceRows is an iterator, so its temporary file and JSON chunks are produced while
        // Save consumes it, in the output file's directory.
        using(PipelineTiming.Measure("Detailed export serialization")) book.Save(path, token, overwrite,
            EvidenceRows(Path.GetDirectoryName(Path.GetFullPath(path))!));
        return targets;
    }

    /// <summary>
    /// Deletes the other discipline's breakdown sheet and item analysis sheet. It first throws if
    /// any formula, validation formula or hyperlink target on a kept sheet, or any defined name not
    /// scoped to a removed sheet, mentions a removed sheet name.
    /// </summary>
    void RemoveUnrelatedDisciplineSheets(MepDiscipline selected)
    {
        string removedOther = (selected == MepDiscipline.Mechanical ? "Electrical" : "Mechanical");
        var removed = new[]
        {
            removedOther + " works breakdown",
            removedOther + " Item Analysis"
        };
        var sheets = book.Sheets;
        // Sheet positions are taken before removal, because localSheetId in defined names counts
        // sheets in their current order.
        var removedSheets = sheets.Select((s, i) => (sheet:s, index:i))
            .Where(p => removed.Contains(p.sheet.Name)).Select(p=>p.index).ToHashSet();
        var definedNames = book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames");
        foreach (var sheet in sheets.Where(s=>!removed.Contains(s.Name)))
        {
            var doc = book.Xml(sheet.XmlPath);
            // Plain case-insensitive substring test on the whole expression text.
            static bool MentionsRemoved(string expression, string[] removedSheets) =>
                removedSheets.Any(n => expression.Contains(n, StringComparison.OrdinalIgnoreCase));
            if (doc.Descendants().Any(e => e.Name.LocalName is "f" or "formula" or "formula1" or "formula2" && MentionsRemoved(e.Value, removed)) ||
                doc.Descendants(S + "hyperlink").Attributes("location").Any(a => MentionsRemoved(a.Value, removed)))
                throw new InvalidDataException("Independent export has an unexpected cross-discipline worksheet dependency.");
        }
        // Names whose localSheetId is a removed sheet are removed with it. Workbook-level names,
        // which have no localSheetId and count as -1, must not mention a removed sheet.
        foreach (var dn in definedNames?.Elements() ?? Array.Empty<XElement>())
            if (!removedSheets.Contains((int?)dn.Attribute("localSheetId") ?? -1) &&
                removed.Any(n=>dn.Value.Contains(n, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Independent export has an unexpected cross-discipline defined-name dependency.");
        foreach (string name in removed) book.RemoveSheet(name);
        // Brings the document-properties sheet list in line with the remaining sheets, but only
        // when the heading pairs hold exactly two entries and a single Worksheets heading.
        if (book.HasPart("docProps/app.xml"))
        {
            var ext = book.Xml("docProps/app.xml").Root!;
            XNamespace va=ext.Name.Namespace,vt="http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
            var titles = ext.Element(va+"TitlesOfParts")?.Element(vt+"vector");
            var countParent = ext.Element(va + "HeadingPairs")?.Element(vt + "vector");
            if (titles is not null && countParent?.Elements().Count() == 2 &&
                countParent.Descendants(vt + "lpstr").SingleOrDefault()?.Value == "Worksheets")
            {
                titles.ReplaceNodes(book.Sheets.Select(s=>new XElement(vt+"lpstr",s.Name)));
                titles.SetAttributeValue("size", book.Sheets.Count);
                // The single i4 value is the worksheet count under the Worksheets heading.
                countParent.Descendants(vt + "i4").Single(). Value=book.Sheets.Count.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Finds a sheet's XML root by exact name; throws unless exactly one sheet has that name.
    /// </summary>
    XElement Sheet(string name) => book.Xml(book.Sheets.Single(s=>s.Name==name).XmlPath).Root!;
    static XElement Data(XElement sheet)=> sheet.Element(S+"sheetData")!;
    /// <summary>
    /// Throws unless the row number exists exactly once in the sheet data.
    /// </summary>
    static XElement Row(XElement sheet,int number)=> Data(sheet).Elements().Single(r=>QsWorkbookPackage.RowNumber(r)==number);
    XElement Append(XElement sheet,XElement row){Data(sheet).Add(row);return row;}
    /// <summary>
    /// Next row after the last row element, which relies on rows being kept in ascending order; an
    /// empty sheet gives 1.
    /// </summary>
    static int Next(XElement sheet)=> Data(sheet).LastNode is XElement last ? QsWorkbookPackage.RowNumber(last)+1 : 1;
    static void Text(XElement row,string col,string value)=>QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(row,col),value);
    static void Number(XElement row,string col,decimal value,string? formula=null)=>QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,col),value,formula);
    /// <summary>
    /// Adds a workbook-level defined name and creates definedNames right after sheets when it is
    /// absent. A name that already exists throws, which is how duplicate analysis anchors surface.
    /// </summary>
    void Name(string name,string reference)
    {
        var workbook=book.Xml("xl/workbook.xml").Root!;var names=workbook.Element(S+"definedNames");
        if(names==null){names=new XElement(S+"definedNames");workbook.Element(S+"sheets")!.AddAfterSelf(names);}
        definedNameIndex ??= new(names.Elements().Select(e => (string?)e.Attribute("name") ?? ""), StringComparer.Ordinal);
        if (!definedNameIndex.Add(name))
            throw new InvalidDataException("Duplicate exported analysis name: " + name);
        names.Add(new XElement(S+"definedName",new XAttribute("name",name),reference));
    }

    /// <summary>
    /// Absolute quoted reference; for example, Ref("Cost Factors %","B",3) gives 'Cost Factors
    /// %'!$B$3.
    /// </summary>
    static string Ref(string sheet,string col,int row)=>$"'{sheet}'!${col}${row}";
    /// <summary>
    /// Writes eleven workbook-wide factor rates to Cost Factors % and names each one QF_ plus its
    /// key, so item formulas can refer to the shared rate when an item uses it.
    /// </summary>
    void WriteFactors()
    {
        var sheet=Sheet("Cost Factors %");
        // Each entry holds the key used in QF_ names and in factors, the English label for column
        // A, and the item rate it summarises.
        var specs=new[]
        {
            ("Vat","VAT",new Func<BoqItem,decimal>(i=>i.VatRate)),
            ("Freight","Transportation",new Func<BoqItem,decimal>(i=>i.TransportationRate)),
            ("Waste","Material Wastage",new Func<BoqItem,decimal>(i=>i.WastageRate)),
            ("Tools","General Tools & Small Plant",new Func<BoqItem,decimal>(i=>i.ToolsRate)),
            ("Testing","T&C Contingency",new Func<BoqItem,decimal>(i=>i.TestingRate)),
            ("Site","HSE, QA/QC & BIM",new Func<BoqItem,decimal>(i=>i.HseQaQcBimRate)),
            ("Overhead","Overheads",new Func<BoqItem,decimal>(i=>i.OverheadsRate)),
            ("Storage","Storage & Handling",new Func<BoqItem,decimal>(i=>i.StorageHandlingRate)),
            ("Plant","Plant & Equipment",new Func<BoqItem,decimal>(i=>i.PlantEquipmentRate)),
            ("Risk","Risk / Contingency",new Func<BoqItem,decimal>(i=>i.RiskContingencyRate)),
            ("Margin","Target Profit Margin",new Func<BoqItem,decimal>(i=>i.TargetProfitMarginRate))
        };
        for(int index=0;index<specs.Length;index++)
        {
            var spec=specs[index];
            // Takes the most common rate among the items. A tie keeps the value seen first, and an
            // empty plan gives 0. For rates 0.14, 0.14 and 0.05 the factor is 0.14.
            decimal value=plan.Items.Select(x=>spec.Item3(x.Item)).GroupBy(x=>x).OrderByDescending(g=>g.Count()).Select(g=>g.Key).FirstOrDefault();
            // The first seven factors reuse template rows 2 to 8; the last four copy prototype row
            // 8 to rows 9 to 12.
            var row=index<7?Row(sheet,index+2):Append(sheet,blocks.Copy("Cost Factors %",8,index+2,true));
            Text(row,"A",Label(spec.Item2));Number(row,"B",value);factors[spec.Item1]=value;Name("QF_"+spec.Item1,Ref("Cost Factors %","B",index+2));
        }
    }
    /// <summary>
    /// Returns the QF_ name only when the item's rate exactly equals the workbook factor; for other
    /// rates the callers write the number as a literal.
    /// </summary>
    string? Factor(string key,decimal value)=>factors[key]==value ? "QF_"+key : null;
    /// <summary>
    /// Writes the cost columns of one breakdown row: the Template2 cost chain with the PO Number
    /// column at H (mechanical) or I (electrical), so every cost column sits one to the right.
    /// Rates equal to the workbook factor refer to its QF_ name; buckets of a complete analysis
    /// link to its cells. Unpriced rows keep the formulas with no cached value.
    /// </summary>
    void WritePricing(string sheetName,XElement row,QsExportItem export,bool mep)
    {
        // Unpriced items keep every formula but get no cached numbers.
        var i=export.Item;int r=QsWorkbookPackage.RowNumber(row);bool priced=QsExportPlan.HasCommercialInput(i);
        // own marks items whose applied costs exclude installation factors; for these the tools,
        // testing, site and plant rates below become zero.
        var location=analysisLocations[i.Id];var applied=i.QsAppliedCosts;bool own=applied?.ExcludeInstallationFactors==true;
        static string Num(decimal v)=>v.ToString(CultureInfo.InvariantCulture);
        void Cost(string col,decimal value,string formula)=>QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,col),priced?value:null,formula);
        // A bucket links to the analysis SUM only when the card is complete; otherwise the literal
        // value is written, so an incomplete card never feeds the breakdown.
        string Working(ComponentCostBucket bucket,decimal value)=>location.Complete&&location.Buckets.TryGetValue(bucket,out var at)?at:Num(value);
        // Electrical letters start one column to the right of mechanical. With no waste column,
        // electrical tools still land on O, and its extra plant column P pushes the later costs
        // one column right again.
        string material=mep?"I":"J",accessories=mep?"J":"K",vat=mep?"K":"L",direct=mep?"L":"M",transport=mep?"M":"N",tools="O",
            civil=mep?"P":"Q",excavation=mep?"Q":"R",backfill=mep?"R":"S",labour=mep?"S":"T",testingRate=mep?"U":"V",site=mep?"V":"W",
            dry=mep?"W":"X",riskOverhead=mep?"X":"Y",quantity=mep?"AF":"AG",total=mep?"AG":"AH";
        // Per-row factor columns in the order Vat, Freight, Waste, Tools, Testing, Site, Overhead;
        // the electrical sheet has no waste column, its factor stays in the formula.
        string?[] columns=mep?["Y","Z","AA","AB","AC","AD","AE"]:["Z","AA",null,"AB","AD","AE","AF"];
        string[] keys=["Vat","Freight","Waste","Tools","Testing","Site","Overhead"];
        // A rate becomes zero when applied costs already cover that cost: wastage when owned,
        // tools and site under own, and testing when an approved testing cost exists without
        // separate commercial T&C risk, or under own.
        decimal[] rates=[i.VatRate,i.TransportationRate,applied?.OwnsWastage==true?0:i.WastageRate,own?0:i.ToolsRate,
            applied?.TestingCost.HasValue==true&&!i.HasSeparateCommercialTcRisk||own?0:i.TestingRate,own?0:i.HseQaQcBimRate,i.OverheadsRate];
        // Writes each per-row factor cell, as a QF_ formula when the rate equals the workbook
        // factor.
        for(int f=0;f<keys.Length;f++) if(columns[f] is {} column) Number(row,column,rates[f],Factor(keys[f],rates[f]));
        // Reference to a factor inside cost formulas. It is the row's own factor cell when the
        // sheet has one, for example Y20 for VAT on mechanical row 20. Otherwise it is the QF_
        // name or the literal, as for electrical waste.
        string F(string key){int f=Array.IndexOf(keys,key);return columns[f] is {} c?c+r:Factor(key,rates[f])??Num(rates[f]);}
        // For factors without a row column, gives the QF_ name when the rate equals the workbook
        // factor, and otherwise the number in invariant culture.
        string G(string key,decimal value)=>Factor(key,value)??Num(value);
        decimal plantRate=own||applied?.OwnsPlantEquipment==true?0:i.PlantEquipmentRate;
        // A manual numeric input's own Excel formula takes precedence over the analysis link or
        // the literal.
        Cost(material,i.EffectiveMaterialSupplyRate,i.NumericInputExcelFormula("MaterialSupplyRate",i.EffectiveMaterialSupplyRate)??Working(ComponentCostBucket.Material,i.EffectiveMaterialSupplyRate));
        Cost(accessories,i.EffectiveAccessories,i.NumericInputExcelFormula("Accessories",i.EffectiveAccessories)??Working(ComponentCostBucket.Accessories,i.EffectiveAccessories));
        Cost(vat,i.VatCost,$"({material}{r}+{accessories}{r})*{F("Vat")}");
        Cost(direct,i.TotalMaterialCost,$"{material}{r}+{accessories}{r}+{vat}{r}");
        // An approved transport amount replaces the freight percentage with the analysis link or
        // literal. Storage and handling is added as a rate on direct cost in both cases.
        Cost(transport,i.TransportationCost+i.Pricing.StorageHandlingCost,applied?.TransportationCost is {} approvedTransport
            ?$"{Working(ComponentCostBucket.Transportation,approvedTransport)}+{direct}{r}*{G("Storage",i.StorageHandlingRate)}"
            :$"{direct}{r}*({F("Freight")}+{G("Storage",i.StorageHandlingRate)})");
        if(mep) Cost("N",i.Pricing.MaterialWastageCost,$"{direct}{r}*{F("Waste")}");
        string working=Working(ComponentCostBucket.Equipment,i.EffectivePlantAndEquipment);
        // On mechanical rows, O also carries the plant factor and the analysis equipment amount.
        // Electrical rows put these in P, using the plant rate written to AC.
        Cost(tools,mep?i.Pricing.ToolsAndEquipmentCost+i.Pricing.PlantEquipmentFactorCost+i.EffectivePlantAndEquipment:i.Pricing.ToolsAndEquipmentCost,
            $"{direct}{r}*{F("Tools")}"+(mep?$"+{direct}{r}*{G("Plant",plantRate)}+{working}":""));
        if(!mep)
        {
            Number(row,"AC",plantRate,Factor("Plant",plantRate));
            Cost("P",i.EffectivePlantAndEquipment+i.Pricing.PlantEquipmentFactorCost,$"{working}+{direct}{r}*AC{r}");
        }
        Cost(civil,i.CivilWorks,Working(ComponentCostBucket.CivilWorks,i.CivilWorks));
        Cost(excavation,i.Excavation,Working(ComponentCostBucket.Excavation,i.Excavation));
        Cost(backfill,i.Backfilling,Working(ComponentCostBucket.Backfilling,i.Backfilling));
        Cost(labour,i.EffectiveInstallationLabour,Working(ComponentCostBucket.InstallationLabour,i.EffectiveInstallationLabour));
        string testing=Working(ComponentCostBucket.TestingCommissioning,applied?.TestingCost??0);
        // Subtotal used for the testing, site and dry costs. Mechanical uses the total direct cost
        // in T. Electrical builds it inline and adds waste as a rate on direct cost, because it
        // has no waste column.
        string beforeTest=mep?$"T{r}":$"{direct}{r}+SUM(N{r}:T{r})+{direct}{r}*{F("Waste")}";
        if(mep) Cost("T",i.TotalDirectCost,$"{direct}{r}+SUM(M{r}:S{r})");
        else Cost("U",applied?.TestingCost??0,testing);
        Cost(testingRate,i.Pricing.CommercialTestingContingencyCost,$"({beforeTest})*{F("Testing")}");
        Cost(site,i.HseQaQcBimCost,$"({beforeTest})*{F("Site")}");
        // Dry cost adds the testing and site shares plus the approved testing cost, which is
        // linked on mechanical rows and read from U on electrical rows.
        Cost(dry,i.DryCost,$"({beforeTest})+{testingRate}{r}+{site}{r}+"+(mep?testing:$"U{r}"));
        string risk=G("Risk",i.RiskContingencyRate);
        // Risk is applied to dry cost, then overhead to dry cost plus risk. With dry 100, risk
        // 0.05 and overhead 0.1, the result is 5 + 105×0.1 = 15.5.
        Cost(riskOverhead,i.Pricing.RiskContingencyCost+i.CorporateOverheadCost,$"{dry}{r}*{risk}+({dry}{r}+{dry}{r}*{risk})*{F("Overhead")}");
        // An entered rate is written as its input formula or literal. Otherwise the rate is
        // grossed up for margin and rounded up to a whole unit: dry 100 plus 15.5 at a 10% margin
        // gives ROUNDUP(128.33,0) = 129.
        Cost("D",i.FinalUnitRate,i.HasEnteredRate
            ?i.NumericInputExcelFormula("EditableFinalUnitRate",i.FinalUnitRate)??Num(i.FinalUnitRate)
            :$"ROUNDUP(({dry}{r}+{riskOverhead}{r})/(1-{G("Margin",i.TargetProfitMarginRate)}),0)");
        // The amount is the rate times the row's quantity cell.
        Cost(total,i.FinalAmount,$"D{r}*{quantity}{r}");
    }
    /// <summary>
    /// Writes the header captions and every family band, description band and item row of one
    /// discipline's breakdown sheet. Each item is priced through WritePricing, and its analysis
    /// card's final cell is linked back to the breakdown rate. WriteAnalyses must already have
    /// filled analysisLocations for this discipline.
    /// </summary>
    void WriteBreakdown(MepDiscipline discipline)
    {
        // mep is true only for Mechanical, and every column choice below depends on it.
        bool mep=discipline==MepDiscipline.Mechanical;string name=discipline+" works breakdown";var sheet=Sheet(name);
        safeBlocks[name]=[];
        var identity=plan.Project.OutputIdentity;
        Text(Row(sheet,3),"A",Label("PROJECT :") + " " + plan.Project.ProjectName);
        Text(Row(sheet,4),"A",Label("Company :") + (string.IsNullOrWhiteSpace(identity.CompanyName) ? "" : " " + identity.CompanyName!.Trim()));
        Text(Row(sheet,4),mep?"O":"P",plan.Project.QsProfile.Country);
        Text(Row(sheet,4),mep?"Y":"Z",plan.Project.PricingCurrency);
        Text(Row(sheet,5),"D",Label("Unit Rate")+" "+plan.Project.PricingCurrency);
        Text(Row(sheet,5),mep?"AG":"AH",Label("Estimated Amount")+" "+plan.Project.PricingCurrency);
        Text(Row(sheet,5),mep?"X":"Y",Label("Overheads & Risk"));
        if(mep) Text(Row(sheet,5),"O",Label("Tools & Equipment"));
        else {Text(Row(sheet,5),"P",Label("Plant & Equipment"));Text(Row(sheet,5),"AC",Label("Plant & Equipment")+" %");}

        // Families in canonical breakdown order, with families that have no items dropped.
        var families = BreakdownPackagePresentation.ExportFamilies(
            CanonicalBreakdownOrganization.Bind(
                plan.Project,
                discipline,
                plan.Items.Select(x => x.Item),
                assignDisplayFields: false), plan.Project)
            .Where(f => f.Items.Count > 0).ToArray();

        // Appends a copy of a template prototype row (7 for the discipline band, 9 for a family,
        // 10 for a description) at the next row with its merges and writes column A. The second
        // text goes into B, or into the B:E description region for prototype 10.
        int Band(int prototype,string a,string ar)
        {
            int r=Next(sheet);Append(sheet,blocks.Copy(name,prototype,r,true));
            blocks.CopyMerges(name,prototype,prototype,r,sheet);
            Text(Row(sheet,r),"A",a);
            if(prototype==10)
            {
                BreakdownDescriptionRegion.TryFill(book,sheet,$"B{r}:E{r}",ar);
            }
            else Text(Row(sheet,r),"B",ar);
            return r;
        }
        string currentDiscipline="";
        foreach(var family in families)
        {
            token.ThrowIfCancellationRequested();
            int startRow = Next(sheet);
            var presentation = BreakdownPackagePresentation.Resolve(family.Items[0]);
            // A discipline band is written only when the presentation key differs from the
            // previous family's.
            if (presentation.Key != currentDiscipline)
            {
                Band(7, presentation.Title, "");
                currentDiscipline = presentation.Key;
            }
            Band(9,family.Number,family.Title);
            // Item numbers keep counting across all contexts of a family, for example 3.1 and 3.2,
            // then 3.3 in the next context.
            int id=0;
            // Legacy families remain one printed group: 9 -> N -> 11.
            foreach(var context in family.Contexts.Count==0 ? (new[]{family}) : family.Contexts)
            {
                // Each later context starts a new block, so its description stays with its items.
                if(id>0) startRow=Next(sheet);
                string description=context.HasManualPresentation
                    ? context.Description
                    : BreakdownGeneralDescriptionResolver.Resolve(
                        context.Description,context.Items,arabic);
                var paragraphs=QsWorkbookLayout.DescriptionParts(
                    book,name,description,arabic);
                for(int descriptionOffset=0;descriptionOffset<paragraphs.Count;
                    descriptionOffset++)
                {
                    // Each extra description paragraph closes the block so far and starts a new
                    // one, which allows a page break between paragraphs.
                    if(descriptionOffset>0)
                    {
                        safeBlocks[name].Add((startRow,Next(sheet)-1));
                        startRow=Next(sheet);
                    }
                    Band(10,Label("Description"),paragraphs[descriptionOffset]);
                }
                for(int itemIndex=0;itemIndex<context.Items.Count;itemIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var i=context.Items[itemIndex];
                    int r=Next(sheet);
                    // Item rows are copies of template row 11.
                    var row=Append(sheet,blocks.Copy(name,11,r,true));
                    Text(row,"A",family.Number+"."+ ++id);
                    Text(row,"B",i.TenderVariant);
                    Text(row,"C",i.Unit);
                    Text(row,"E",ItemAnalysisNavigation.Label(arabic));
                    var location=analysisLocations[i.Id];
                    ItemAnalysisNavigation.Add(sheet,r,i);
                    WorkbookCellNotes.Add(book,name,sheet,r,ItemAnalysisNavigation.ManualNotes(items[i.Id]));
                    Text(row,mep?"G":"H",i.Supplier);Text(row,mep?"H":"I",i.PoNumber);
                    // The cached value is the captured quantity. An unresolved source quantity
                    // gets no formula, so nothing recalculates the cell.
                    QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,mep?"AF":"AG"),
                        i.CapturedQuantity,
                        i.HasUnresolvedSourceQuantity
                            ? null
                            : i.NumericInputExcelFormula("Quantity", i.Quantity));
                    // Number of source occurrences behind the item, written as text.
                    Text(row,mep?"AH":"AI",i.SourceOccurrences.Count.ToString(CultureInfo.InvariantCulture));
                    WritePricing(name,row,items[i.Id],mep);
                    // The analysis card's final rate cell shows the breakdown rate live, or blank
                    // while that rate is not a number; a rate is cached only for priced items.
                    if(location.FinalCell!=null)
                        QsWorkbookPackage.SetNumber(location.FinalCell,
                            QsExportPlan.HasCommercialInput(i)?i.FinalUnitRate:null,
                            $"IF(ISNUMBER({Ref(name,"D",r)}),{Ref(name,"D",r)},\"\")");
                    // Records the rate cell for the summary formulas and for Export's caller.
                    // Unpriced items carry a null rate with CachedRateIsBlank set.
                    targets.Add(i.Id,new(name,r,"D"+r,discipline,
                        QsExportPlan.HasCommercialInput(i)?i.FinalUnitRate:null) {CachedRateIsBlank=!QsExportPlan.HasCommercialInput(i)});
                    // The first item of a context carries the bands above it in its block; each
                    // later item is a one-row block.
                    safeBlocks[name].Add((itemIndex==0?startRow:r,r));
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields rows numbered from mapRow + 1. Each row holds a record kind in A, an id in B,
    /// a character offset in C and up to 30,000 characters of JSON in D, which stays under Excel's
    /// 32,767-character cell limit. Dynamic analysis data comes first, then each BOQ item, each
    /// analysis and the project profile.
    /// </summary>
    IEnumerable<XElement> EvidenceRows(string directory)
    {
        int rowNumber = mapRow;
        var analysis = plan.DynamicBatch;
        if (analysis is not null)
        {
            // Uses a uniquely named temporary file beside the output. CreateNew throws rather than
            // reuse an existing file, and DeleteOnClose deletes the file when the stream is
            // disposed.
            string path = Path.Combine(directory, $".mepx-evidence-{Guid.NewGuid():N}.tmp");
            // Serialise to the evidence workbook directory instead of expanding the rate table in RAM.
            using var stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.DeleteOnClose);
            // Serialised by blocking on the async call, because an iterator method cannot contain
            // await.
            JsonSerializer.SerializeAsync(
                    stream,
                    new
                    {
                        analysis.Language,
                        analysis.StructureCoverage,
                        analysis.DatabaseRateCoverage,
                        analysis.Audit,
                        Analyses = analysis.Analyses.Select(a => new
                        {
                            a.Instance,
                            a.Resolved.Identity,
                            a.Rates,
                            a.MissingRates,
                            a.Readiness,
                            a.TenderReady
                        })
                    },
                    cancellationToken: token)
                .GetAwaiter().GetResult();
            // Rewinds the stream to read the JSON back as text.
            stream.Position = 0;
            using var reader = new StreamReader(stream);
            var chunk=new char[30000];
            long offset=0;
            // The offset counts characters already emitted (0, 30000, 60000 and so on), so the
            // pieces join back in order.
            for(int length;(length=reader.ReadBlock(chunk,0,chunk.Length))>0;offset+=length)
            {
                token.ThrowIfCancellationRequested();
                yield return Row("DYNAMIC-ANALYSIS",plan.Project.ProjectId.ToString(),offset,new string(chunk,0,length));
            }
        }
        foreach (var item in plan.Items)
        {
            token.ThrowIfCancellationRequested();
            // Per-item record of identity, quantity, match, engineering analysis, applied costs,
            // manual inputs and price source fields.
            string json=JsonSerializer.Serialize(new{item.Item.Id,item.Item.ItemNumber,item.Item.Description,item.Item.GeneralDescription,item.Item.Quantity,item.Match,item.Item.SourceOccurrences,item.Item.EngineeringAnalysis,item.Item.ScopeAddOns,item.Item.QsAppliedCosts,item.Item.EnteredRate,item.Item.WorkingDescription,item.Item.WorkingFamilyScope,item.Item.WorkingVariant,item.Item.Supplier,item.Item.SupplierManuallyApproved,item.Item.ManualNumericInputs,item.Item.PriceSourceType,item.Item.PriceSourceDocumentPath,item.Item.PriceSourceSheet,item.Item.PriceSourceCell,item.Item.PriceSourceVendor,item.Item.PriceSourceReference});
            foreach (var row in Rows("BOQ",item.Item.Id.ToString(),json)) yield return row;
        }
        foreach (var a in plan.Analyses)
            foreach (var row in Rows("ANALYSIS",a.Key,JsonSerializer.Serialize(a.Instance))) yield return row;
        foreach (var row in Rows("PROJECT",plan.Project.ProjectId.ToString(),JsonSerializer.Serialize(plan.Project.QsProfile))) yield return row;

        // Splits a JSON string into 30,000-character pieces. A 65,000-character string gives
        // offsets 0, 30000 and 60000, the last piece holding 5,000 characters; an empty string
        // gives no row.
        IEnumerable<XElement> Rows(string kind,string id,string json)
        {
            for(int offset=0;offset<json.Length;offset+=30000)
            {
                token.ThrowIfCancellationRequested();
                yield return Row(kind,id,offset,json.Substring(offset,Math.Min(30000,json.Length-offset)));
            }
        }
        // Creates the next numbered row. The counter is shared by all record kinds, so the rows
        // stay contiguous.
        XElement Row(string kind,string id,long offset,string content)
        {
            var row=new XElement(S+"row",new XAttribute("r",++rowNumber));
            Text(row,"A",kind);
            Text(row,"B",id);
            Number(row,"C",offset);
            Text(row,"D",content);
            return row;
        }
    }
    /// <summary>
    /// Rebuilds one discipline's item analysis sheet from the style reference and writes one card
    /// per item, with items spread over pages of 400 cloned from the first sheet. Each card
    /// registers a navigation defined name, its location for breakdown links, its driver cells and
    /// its row block.
    /// </summary>
    void WriteAnalyses(MepDiscipline discipline)
    {
        // Resolved dynamic analyses by key; null when the plan has no dynamic batch.
        var generatedByKey = plan.DynamicBatch?.Analyses.ToDictionary(a => a.Key);
        string name = discipline + " Item Analysis";
        var sheet=Sheet(name);safeBlocks[name]=[];
        analysisStyle.CopySheetLayout(name);
        // Existing data rows are discarded and replaced by the reference heading rows.
        Data(sheet).RemoveNodes();
        Data(sheet).Add(analysisStyle.HeadingRows(name));
        if (sheet.Element(S + "cols") is { } cols)
        {
            // Splits any column range that covers column B so that B alone is hidden while its
            // neighbours keep their width and style. A range from 1 to 4 becomes 1, then 2
            // (hidden), then 3 to 4.
            foreach (var a in cols.Elements(S + "col").Where(c => (int)c.Attribute("min")! <= 2 && (int)c.Attribute("max")! >= 2).ToArray())
            {
                int min = (int)a.Attribute("min")!, max = (int)a.Attribute("max")!;
                if (min < 2) { var before = new XElement(a); before.SetAttributeValue("max", 1); a.AddBeforeSelf(before); }
                if (max > 2) { var after = new XElement(a); after.SetAttributeValue("min", 3); a.AddAfterSelf(after); }
                a.SetAttributeValue("min", 2); a.SetAttributeValue("max", 2);
                a.SetAttributeValue("hidden", 1);
            }
        }
        // Only merges within the heading rows 1 to 5 are kept; card merges are added row by row as
        // the cards are written.
        if (sheet.Element(S + "mergeCells") is { } merges)
            merges.Elements().Where(e => ((string)e.Attribute("ref")!).Split(':').Any(a => QsWorkbookPackage.AddressRow(a) > 5)).Remove();
        Text(Row(sheet,1),"A",arabic
            ? (discipline == MepDiscipline.Mechanical
                ? "تحليل أسعار الأعمال الميكانيكية"
                : "تحليل أسعار الأعمال الكهربائية")
            : (discipline + " Item Analysis"));
        Text(Row(sheet,2),"A",plan.Project.ProjectName +
            (plan.Project.OutputIdentity.IsComplete ? " · " + plan.Project.OutputIdentity.DisplayLine : string.Empty));
        Text(Row(sheet,3),"C",plan.Project.ProjectName);Text(Row(sheet,4),"C",plan.Project.QsProfile.Country);Text(Row(sheet,4),"G",plan.Project.PricingCurrency);
        Text(Row(sheet,3),"A",arabic ? "المشروع" : "PROJECT"); Text(Row(sheet,3),"E",arabic ? "النطاق" : "SCOPE");
        Text(Row(sheet,3),"G",arabic ? (discipline == MepDiscipline.Mechanical ? "الأعمال الميكانيكية" : "الأعمال الكهربائية") : discipline.ToString());
        Text(Row(sheet,4),"A",arabic ? "السوق" : "MARKET"); Text(Row(sheet,4),"E",arabic ? "العملة" : "CURRENCY");

        string templateSheet = name;
        // Items of this discipline in pages of 400. The first page is the sheet itself, and later
        // pages get names such as "Mechanical Item Analysis 2"; with no items, no card is written.
        var pages = plan.Items.Where(i => i.Item.Discipline == discipline)
            .Chunk(400).ToArray();
        string[] pageNames = Enumerable.Range(0, pages.Length)
            .Select(index => index == 0 ? templateSheet : templateSheet + " " + (index + 1)).ToArray();
        // Clones are made after the heading is written and before any card, so each page starts
        // with the heading alone.
        foreach (string pageName in pageNames.Skip(1))
        {
            book.CloneSheet(templateSheet, pageName, null);
            analysisTemplates.Add(pageName, templateSheet);
            safeBlocks[pageName] = [];
        }
        for (int pageIndex = 0; pageIndex < pages.Length; pageIndex++)
        {
            // name and sheet now refer to the current page, while templateSheet stays the source
            // of the prototype rows.
            name = pageNames[pageIndex];
            sheet = Sheet(name);
            foreach (var item in pages[pageIndex])
            {
                token.ThrowIfCancellationRequested();
                var analysis=item.Analysis;int start=Next(sheet);
                // An item without an analysis gets a short card: a title row, a final-rate row
                // whose G cell is later linked to the breakdown, and detail rows. Its location has
                // Direct "0", no buckets and Complete false, so its breakdown costs stay literal.
                if(analysis==null)
                {
                    var familyHeader=Append(sheet,analysisStyle.Row(templateSheet,"family",start));analysisStyle.CopyMerges(templateSheet,"family",start,sheet);
                    Text(familyHeader,"A",item.Item.ItemAnalysisTitle);
                    Name(ItemAnalysisNavigation.Anchor(item.Item.Id),Ref(name,"A",start));
                    int final=start+1;var total=Append(sheet,analysisStyle.Row(templateSheet,"total",final));analysisStyle.CopyMerges(templateSheet,"total",final,sheet);
                    Text(total,"A",arabic?"سعر الوحدة النهائي":"Final unit rate");Text(total,"H",plan.Project.PricingCurrency);
                    analysisLocations.Add(item.Item.Id,new(name,start,"0",new(),QsWorkbookPackage.Cell(total,"G"),false));
                    foreach(string detail in ItemAnalysisNavigation.Details(item,arabic))
                    {
                        var detailRow=Append(sheet,analysisStyle.Row(templateSheet,"scope",++final));analysisStyle.CopyMerges(templateSheet,"scope",final,sheet);Text(detailRow,"A",detail);
                    }
                    safeBlocks[name].Add((start,final)); continue;
                }
                // A dynamic resolution exists only for analyses generated in the batch; otherwise
                // the template descriptions are used.
                var dynamic=generatedByKey?.GetValueOrDefault(analysis.Key)?.Resolved;var template=analysis.Template;
                var drivers=new AnalysisQuantityDependencies(template).ActiveDrivers(analysis.Instance.Overrides);
                // Card layout: title at start, scope at start+1, header at start+2, then
                // max(components, drivers) body rows, with the direct total at total2. With start
                // 20, 4 components and 6 drivers, the body fills rows 23 to 28, the direct total
                // is row 29 and the final rate is row 30.
                int composed=Math.Max(template.Components.Count,drivers.Count),total2=start+3+composed;
                // Maps each template cell name to its sheet address (quantity E, rate F, cost G,
                // drivers H, total G) so AnalysisQuantityFormulas can translate the template
                // formulas.
                var locations=new Dictionary<string,string>(StringComparer.Ordinal);
                for(int i=0;i<template.Components.Count;i++)
                {
                    var c=template.Components[i];int row=start+3+i;locations[c.QuantityCell]="E"+row;
                    locations[c.RateCell]="F"+row;locations[c.CostCell]="G"+row;
                }
                for(int i=0;i<drivers.Count;i++)locations[drivers[i].Cell]="H"+(start+3+i);
                locations[template.TotalCell]="G"+total2;
                var formulas = new AnalysisQuantityFormulas(template, locations);
                var family=Append(sheet,analysisStyle.Row(templateSheet,"family",start));analysisStyle.CopyMerges(templateSheet,"family",start,sheet);Text(family,"A",item.Item.ItemAnalysisTitle);Name(ItemAnalysisNavigation.Anchor(item.Item.Id),Ref(name,"A",start));
                var scopeHeader=Append(sheet,analysisStyle.Row(templateSheet,"scope",start+1));analysisStyle.CopyMerges(templateSheet,"scope",start+1,sheet);string scope=dynamic==null?template.Item.Description.Display(arabic?"ar":"en"):DynamicAnalysisPresentation.Scope(dynamic,arabic);Text(scopeHeader,"A",string.Join(" · ",new[]{item.Item.ItemNumber,item.Item.Unit,template.Item.Name.Display(arabic?"ar":"en"),scope}.Where(v=>v.Length>0)));
                var header=Append(sheet,analysisStyle.Row(templateSheet,"header",start+2));var headers=arabic
                    ? new[]{"م","نوع المكون","مكون التحليل","الوحدة","الكمية / المعامل","سعر الوحدة","تكلفة المكون","مدخلات التحليل / الملحقات"}
                    : new[]{"No.","Component Type","Analysis Component","UOM","Qty / Factor","Unit Rate","Component Cost","Driver Inputs / Add-ons"};
                // Writes headers for columns A to H; the unit rate and component cost headers get
                // the currency appended.
                for(int h=0;h<8;h++)Text(header,((char)('A'+h)).ToString(),headers[h]+(h is 5 or 6 ? " " + plan.Project.PricingCurrency : ""));
                // The header's H cell is kept so FinishEngineeringCards can relabel it, and B is
                // blanked because that column is hidden.
                engineeringHeaders.Add(QsWorkbookPackage.Cell(header,"H"));Text(header,"B","");
                // Input review per component id, used to decide which cached values are known.
                var inputs=AnalysisInputReview.Assess(
                    template,analysis.Instance.Overrides,analysis.Calculation,
                    plan.Project.PricingCurrency).ToDictionary(v=>v.ComponentId);bool complete=true;
                for(int i=0;i<composed;i++)
                {
                    int r=start+3+i;var row=Append(sheet,analysisStyle.Row(templateSheet,"component",r));
                    if(i<template.Components.Count)
                    {
                        // Single throws unless the calculation holds exactly one result for this
                        // component.
                        var c=template.Components[i];var result=analysis.Calculation.Components.Single(x=>x.Component.Id==c.Id);
                        Text(row,"A",(i+1).ToString(CultureInfo.InvariantCulture));Text(row,"B",ComponentType(c.SourceType));
                        Text(row,"C",dynamic!=null && c.Id is "main-material" or "equipment"
                            ? dynamic.Family.Name.Display(arabic ? "ar" : "en")
                            : c.Label.Display(arabic ? "ar" : "en"));Text(row,"D",c.Unit);
                        // A component counts as known when it is excluded or when both its
                        // quantity and rate are known; any unknown component makes the whole card
                        // incomplete.
                        var status=inputs[c.Id];var quantity=formulas.Quantity(result,analysis.Instance.Overrides);bool known=status.State==AnalysisInputState.Excluded||(status.QuantityKnown&&status.RateKnown);complete&=known;
                        QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,"E"),status.QuantityKnown?result.Quantity:null,quantity);
                        // A known rate keeps its manual input formula when there is one; an
                        // unknown rate is left blank.
                        QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,"F"),status.RateKnown?result.UnitRate:null,
                                status.RateKnown
                                    ? analysis.Instance.Overrides.NumericInput($"rate:{c.Id}",result.UnitRate)?.ExcelFormula
                                    : null);
                        // Excluded components are set to 0. Other components multiply E by F only
                        // when both are non-negative numbers, and show blank otherwise.
                        QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(row,"G"),known?result.Cost:null,
                            status.State==AnalysisInputState.Excluded ? "0" : $"IF(AND(ISNUMBER(E{r}),E{r}>=0,ISNUMBER(F{r}),F{r}>=0),E{r}*F{r},\"\")");
                    }
                    // Drivers use column H of the same body rows, whether or not a component
                    // shares the row.
                    if(i<drivers.Count)
                    {
                        var key=drivers[i];var labelText=key.Label.Display(arabic?"ar":"en");var style=(templateSheet,labelText,key.Unit);
                        // Driver style lookups are cached per sheet, label and unit across all
                        // cards.
                        if(!driverStyles.TryGetValue(style,out int ds))driverStyles[style]=ds=analysisStyle.LabeledDriverStyle(templateSheet,labelText,key.Unit);
                        decimal? value=AnalysisQuantityFormulas.DriverValue(key,analysis.Instance.Overrides);
                        var cell=QsWorkbookPackage.Cell(row,"H");
                        cell.SetAttributeValue("s",ds);
                        // A missing driver value leaves the cell without a number, so
                        // FinishEngineeringCards can put an entry prompt there.
                        QsWorkbookPackage.SetNumber(cell,
                            value,
                            value is null
                                ? null
                                : analysis.Instance.Overrides.NumericInput($"driver:{key.Cell}", value.Value)?.ExcelFormula);
                        engineeringDrivers.Add(new(name,cell,key,value,formulas.Divisors));
                    }
                }
                var direct=Append(sheet,analysisStyle.Row(templateSheet,"total",total2));analysisStyle.CopyMerges(templateSheet,"total",total2,sheet);Text(direct,"A",arabic?"إجمالي التكلفة المباشرة للتحليل":"DIRECT ANALYSIS TOTAL");
                // Range of the component cost cells only, leaving out the driver-only rows below
                // them.
                string rng=$"G{start+3}:G{start+2+template.Components.Count}";
                // Inputs that match no template component are driver inputs. If any of them has an
                // unknown quantity or rate, the direct total is blanked.
                bool hasEngineeringProtection = inputs.Any(k =>
                    !template.Components.Any(c => c.Id == k.Key) &&
                    (!k.Value.QuantityKnown || !k.Value.RateKnown));
                // The Excel total appears only when every component cost is numeric, for example 4
                // out of 4 cells. An empty template or a pending driver gives an empty string.
                string sum = template.Components.Count == 0 || hasEngineeringProtection
                    ? "\"\""
                    : $"IF(COUNT({rng})={template.Components.Count},SUM({rng}),\"\")";
                QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(direct,"G"),
                    complete && !hasEngineeringProtection && template.Components.Count > 0 ? analysis.Calculation.DirectTotal : null,sum);
                Text(direct,"H",dynamic==null?template.Recommendations:DynamicAnalysisPresentation.Note(dynamic,arabic));
                var placements=new Dictionary<ComponentCostBucket,string>();
                // Per cost bucket, builds a SUM over absolute G references of that bucket's
                // components, or "0" when no component has that bucket; WritePricing links
                // breakdown cost columns to these.
                foreach(var bucket in Enum.GetValues<ComponentCostBucket>())
                {
                    var parts=template.Components.Where(c=>c.Bucket==bucket)
                        .Select(c=>$"'{name}'!$G${QsWorkbookPackage.AddressRow(locations[c.CostCell])}").ToArray();
                    placements.Add(bucket,parts.Length==0?"0":"SUM("+string.Join(",", parts)+")");
                }
                var finalTotal=Append(sheet,analysisStyle.Row(templateSheet,"total",total2+1));analysisStyle.CopyMerges(templateSheet,"total",total2+1,sheet);Text(finalTotal,"A",arabic?"سعر الوحدة النهائي":"Final unit rate");
                Text(finalTotal,"H",plan.Project.PricingCurrency);
                // Complete requires every component to be known, no pending driver and at least
                // one component.
                analysisLocations.Add(item.Item.Id,new(name,start,Ref(name,"G",total2),placements,QsWorkbookPackage.Cell(finalTotal,"G"),complete && !hasEngineeringProtection && template.Components.Count > 0));
                var finalScope=total2+1;
                // Trailing detail rows hold the navigation details plus any electrical length
                // notes, and the card's block runs from the title to the last of them.
                foreach(var detail in ItemAnalysisNavigation.Details(item,arabic).Concat(
                    ElectricalLengthAnalysis.ExportNotes(template,arabic)))
                {
                    finalScope++;
                    var detailRow=Append(sheet,analysisStyle.Row(templateSheet,"scope",finalScope));
                    analysisStyle.CopyMerges(templateSheet,"scope",finalScope,sheet);Text(detailRow,"A",detail);
                }
                safeBlocks[name].Add((start,finalScope));
            }
            // The merge count is refreshed once per page, after all cards are added.
            if(sheet.Element(S+"mergeCells") is {} writtenMerges)
                writtenMerges.SetAttributeValue("count",writtenMerges.Elements().Count());
        }
    }

    /// <summary>
    /// Arabic names for known component source types; unknown types fall back to the label table.
    /// English output keeps the type as given.
    /// </summary>
    string ComponentType(string type) => arabic ? type switch
    {
        "Material" => "خامات",
        "Equipment" => "معدات",
        "Accessory" => "ملحقات",
        "Support" => "حوامل",
        "Labour" or "Installation/Labour" => "عمالة تركيب",
        "Testing" => "اختبارات",
        "Commissioning" => "تشغيل وتسليم",
        "Civil" => "أعمال مدنية",
        "Architectural" => "أعمال معمارية",
        _ => Label(type)
    } : type;

    /// <summary>
    /// Finishes the analysis cards after page breaks. It relabels card headers, gives driver cells
    /// labelled number formats, entry prompts and decimal validation, and draws medium outer and
    /// emphasis borders around every block in safeBlocks. New styles, formats and borders are
    /// appended to styles.xml, and their counts are refreshed at the end.
    /// </summary>
    void FinishEngineeringCards()
    {
        foreach(var header in engineeringHeaders) QsWorkbookPackage.SetText(header,arabic ? "المدخلات الهندسية" : "Engineering Inputs");
        var styles=book.Xml("xl/styles.xml").Root!;XElement xfs=styles.Element(S+"cellXfs")!,formats=styles.Element(S+"numFmts")!,borders=styles.Element(S+"borders")!;
        var allXfs=xfs.Elements().ToList();
        // Existing number formats by code, so an identical code reuses its id. New ids continue
        // after the highest id and never start below 164, where custom format ids begin.
        var formatIds=formats.Elements().GroupBy(e=>(string)e.Attribute("formatCode")!).ToDictionary(g=>g.Key,g=>(int)g.First().Attribute("numFmtId")!);
        int nextFormatId=Math.Max(164,formatIds.Values.DefaultIfEmpty(163).Max()+1);
        // Returns a cellXfs index that copies a source style with a new number format and/or
        // border, where -1 keeps the existing one. Results are cached per combination, so each
        // variant is added once.
        var variants=new Dictionary<(int,int,int),int>();int Style(int original,int number,int border)
        {
            var key=(original,number,border);if(variants.TryGetValue(key,out int id))return id;
            var copy=new XElement(allXfs[original]);if(number>=0){copy.SetAttributeValue("numFmtId",number);copy.SetAttributeValue("applyNumberFormat",1);}
            if(border>=0){copy.SetAttributeValue("borderId",border);copy.SetAttributeValue("applyBorder",1);}
            int newId=allXfs.Count;allXfs.Add(copy);xfs.Add(copy);return variants[key]=newId;
        }
        var edgeStyles=new Dictionary<(string,string,string,string),int>();
        foreach(var group in engineeringDrivers.GroupBy(x=>x.Sheet))
        {
            var sheet=Sheet(group.Key);
            var validations=sheet.Element(S+"dataValidations");
            // dataValidations must come before these elements in the worksheet schema, so a new
            // one is inserted before the first of them that is present.
            if(validations==null)
            {
                validations=new XElement(S+"dataValidations");
                var trailing=sheet.Elements().FirstOrDefault(e=>e.Name.LocalName is "hyperlinks" or "printOptions" or "headerFooter" or "pageMargins" or "pageSetup" or "rowBreaks" or "colBreaks" or "drawing" or "extLst");
                if(trailing==null)sheet.Add(validations);else trailing.AddBeforeSelf(validations);
            }
            var decimalGroups=new Dictionary<(decimal Minimum,bool ExcludeZero),List<string>>();
            foreach(var driver in group)
            {
                var key=driver.Driver;string unit=key.Unit.Trim();
                string label=key.Label.Display(arabic?"ar":"en").Trim().TrimEnd(':','：');
                // Appends the unit unless the label already ends with it, so "Length" with unit m
                // becomes "Length (m)".
                if(unit.Length>0 && !label.EndsWith("("+unit+")",StringComparison.OrdinalIgnoreCase))
                    label+=" ("+unit+")";
                // Count units show up to four decimals, and area, volume and day units show at
                // least two; any other unit shows up to four.
                string precision=unit.ToLowerInvariant() switch
                {
                    "each" or "ea" or "no" or "nr" or "no." or "عدد" => "0.####",
                    "days" or "m²" or "m2" or "m³" or "m3" or "day" => "0.00##",
                    _ => "0.####"
                };
                // The format code shows the label as a literal prefix, as in "Length (m): "0.####.
                // Inner double quotes become single quotes so the literal stays well formed.
                string code="\""+label.Replace("\"","'")+": \""+precision;
                if(!formatIds.TryGetValue(code,out int number)) 
                {
                    number=nextFormatId++;
                    formats.Add(new XElement(S+"numFmt",new XAttribute("numFmtId",number),new XAttribute("formatCode",code)));
                    formatIds.Add(code,number);
                }
                var cell=driver.Cell;
                cell.SetAttributeValue("s",Style(cell.Attribute("s")!=null
                    ? (int)cell.Attribute("s")! : 0,number,-1));
                // An empty driver cell gets a prompt text such as "Enter Length (m)".
                if(driver.Value is null)QsWorkbookPackage.SetText(cell,(arabic?"أدخل ":"Enter ")+label);
                // A zero minimum becomes strictly positive only for cells used as divisors. Cells
                // are grouped by minimum and by this flag, so each group shares one rule set.
                bool excludeZero=key.Minimum==0 && driver.Divisors.Contains((string)cell.Attribute("r")!);
                var groupKey=(key.Minimum,excludeZero);
                if(!decimalGroups.TryGetValue(groupKey,out var refs))
                    decimalGroups[groupKey]=refs=[];
                refs.Add((string)cell.Attribute("r")!);
            }
            foreach(var decimalGroup in decimalGroups)
            {
                var ((minimum,excludeZero),refs)=decimalGroup;
                // Each validation rule lists at most 700 cell addresses.
                foreach(string[] chunk in refs.Chunk(700))
                validations.Add(new XElement(S+"dataValidation",
                    new XAttribute("type","decimal"),new XAttribute("operator",excludeZero ? "greaterThan" : "greaterThanOrEqual"),
                    new XAttribute("allowBlank","1"),new XAttribute("showErrorMessage","1"),
                    new XAttribute("errorStyle","stop"),new XAttribute("sqref",string.Join(" ",chunk)),
                    new XElement(S+"formula1",minimum.ToString(CultureInfo.InvariantCulture))));
            }
            validations.SetAttributeValue("count",validations.Elements().Count());
        }
        // Medium sides get a darker colour than thin ones.
        XElement Side(string side,string weight)=>new(S+side,new XAttribute("style",weight),new XElement(S+"color",new XAttribute("rgb",weight=="medium"?"FF58616B":"FFB6BDC4")));
        var cardHeaders=engineeringHeaders.ToHashSet();
        // Borders go on every row of every block on the analysis sheets and their cloned pages.
        foreach(string sheetName in ItemAnalysisSheetNames.Concat(analysisTemplates.Keys))
        {
            var rows=Data(Sheet(sheetName)).Elements().ToDictionary(QsWorkbookPackage.RowNumber);
            foreach(var (first,last) in safeBlocks[sheetName])
            for(int row=first;row<=last;row++)
            {
                var current=rows[row];bool directedCard=cardHeaders.Contains(QsWorkbookPackage.Cell(current,"H"));
                string label=book.Text(QsWorkbookPackage.Cell(current,"A"));bool emphasised=label=="DIRECT ANALYSIS TOTAL" || label=="إجمالي التكلفة المباشرة للتحليل"||label is "Final unit rate" or "سعر الوحدة النهائي";
                foreach(char column in "ABCDEFGH")
                {
                    // Side weights: medium left on A, medium right on H, medium top on the block's
                    // first row and on total rows, medium bottom on the block's last row and on
                    // the card header row, and thin everywhere else.
                    var key=(column=='A'?"medium":"thin",column=='H'?"medium":"thin",row==first||emphasised ?"medium":"thin",row==last||directedCard ?"medium":"thin");
                    if(!edgeStyles.TryGetValue(key,out int border))
                    {
                        var node=new XElement(S+"border",Side("left",key.Item1),Side("right",key.Item2),Side("top",key.Item3),Side("bottom",key.Item4),new XElement(S+"diagonal"));
                        // The new border's index is the element count taken before the append.
                        border=borders.Elements().Count();borders.Add(node);edgeStyles[key]=border;
                    }
                    var cell=QsWorkbookPackage.Cell(current,column.ToString());
                    // Keeps the cell's current style and changes only its border, through the
                    // cached variant.
                    cell.SetAttributeValue("s",Style((int?)cell.Attribute("s") ?? 0,-1,border));
                }
            }
        }
        // The count attributes must match the appended entries.
        foreach(var container in new[]{xfs,formats,borders})container.SetAttributeValue("count",container.Elements().Count());
    }

    /// <summary>
    /// For each analysis sheet, sets the print scale and switches views to page break preview at
    /// A1. It then replaces the manual row breaks with one before each block after the first, plus
    /// any continuation breaks.
    /// </summary>
    void ApplyItemAnalysisPageBreaks()
    {
        foreach(var sheetName in ItemAnalysisSheetNames.Concat(analysisTemplates.Keys))
        {
            var sheet=Sheet(sheetName);
            var blocks=safeBlocks.GetValueOrDefault(sheetName)
                     ?? [];
            // Runs first because it may add continuation breaks for this sheet.
            ConfigureItemAnalysisScale(sheetName,sheet,blocks);
            XElement views=sheet.Element(S+"sheetViews")!;
            // A missing sheetViews element is inserted after sheetPr and dimension, the only
            // elements that precede it in schema order.
            if(views==null)
            {
                views=new XElement(S+"sheetViews",new XElement(S+"sheetView",new XAttribute("workbookViewId","0")));
                XElement? anchor=sheet.Elements().FirstOrDefault(e=>e.Name.LocalName is not ("sheetPr" or "dimension"));
                if(anchor==null)sheet.Add(views);else anchor.AddBeforeSelf(views);
            }
            if(!views.Elements(S+"sheetView").Any())views.Add(new XElement(S+"sheetView",new XAttribute("workbookViewId","0")));
            foreach(var view in views.Elements(S+"sheetView"))
            {
                view.SetAttributeValue("view","pageBreakPreview");view.SetAttributeValue("topLeftCell","A1");
                foreach(var selection in view.Elements(S+"selection"))
                {selection.SetAttributeValue("activeCell","A1");selection.SetAttributeValue("sqref","A1");}
            }
            sheet.Element(S+"rowBreaks")?.Remove();
            // Each block after the first gives a break id of First−1, so block (40,55) gives 39;
            // duplicates are removed and the ids are sorted.
            int[] breaks=blocks.Skip(1).Select(b=>b.First-1)
                .Concat(analysisContinuationBreaks.GetValueOrDefault(sheetName)??[]).Distinct().Order().ToArray();
            // 1,026 is Excel's limit on manual page breaks per sheet.
            if(breaks.Length>1026)throw new InvalidDataException(sheetName+": analysis exceeds the supported page-break limit; split the selected export.");
            if(breaks.Length>0)
            {
                var rowBreaks=new XElement(S+"rowBreaks",
                    new XAttribute("count",breaks.Length),new XAttribute("manualBreakCount",breaks.Length),
                    breaks.Select(id=>new XElement(S+"brk",new XAttribute("id",id),
                        new XAttribute("min",0),new XAttribute("max",16383),new XAttribute("man",1))));
                // rowBreaks goes after the last present element that precedes it in schema order.
                XElement? after=sheet.Elements().LastOrDefault(e=>e.Name.LocalName is "sheetData" or "sheetCalcPr" or
                    "sheetProtection" or "protectedRanges" or "scenarios" or "autoFilter" or "sortState" or
                    "dataConsolidate" or "customSheetViews" or "mergeCells" or "phoneticPr" or "conditionalFormatting" or
                    "dataValidations" or "hyperlinks" or "printOptions" or "pageMargins" or "pageSetup" or "headerFooter");
                if(after==null)sheet.Add(rowBreaks);else after.AddAfterSelf(rowBreaks);
            }
        }
    }

    /// <summary>
    /// Computes one print scale at which the visible columns of the print area fit the page width,
    /// and refuses anything below 60%. It then checks each block's height at that scale and records
    /// continuation breaks for blocks taller than a page. Only the scale and fitToPage are written.
    /// </summary>
    void ConfigureItemAnalysisScale(string name,XElement sheet,
        IReadOnlyList<(int First,int Last)> blocks)
    {
        // With n blocks there are n−1 block breaks, so 1,027 blocks is the most that stays within
        // Excel's 1,026-break limit.
        if(blocks.Count>1027)
            throw new InvalidDataException(name+": Excel supports at most 1,026 horizontal page breaks; split this analysis export into smaller selections.");
        var pageSetup=sheet.Element(S+"pageSetup") ?? throw new InvalidDataException(name+": page setup is unavailable.");
        // Paper sizes in points for codes 1 Letter, 5 Legal, 8 A3, 9 A4 and 11 A5; any other size
        // stops the export.
        double pageWidth = (int?)pageSetup.Attribute("paperSize") switch
        {
            1 => 612, 5 => 612, 8 => 841.8897637795276, 9 => 595.2755905511812, 11 => 419.5275590551181,
            _ => throw new InvalidDataException(name + ": unsupported paper size for safe item pagination; existing settings were not changed.")
        };
        double pageHeight = (int?)pageSetup.Attribute("paperSize") switch
        {
            1 => 792, 5 => 1008, 8 => 1190.5511811023623, 9 => 841.8897637795276, 11 => 595.2755905511812,
            _ => 0 };
        // Landscape swaps the width and height.
        if ((string?)pageSetup.Attribute("orientation") == "landscape") (pageWidth, pageHeight) = (pageHeight, pageWidth);
        var margins=sheet.Element(S+"pageMargins");
        // Margins are in inches at 72 points each, defaulting to 0.7 left and right and 0.75 top
        // and bottom. A4 portrait leaves 595.28 − 100.8 = 494.48 pt of usable width.
        double usableWidth=pageWidth-72*((double?)margins?.Attribute("left")??.7)-72*((double?)margins?.Attribute("right")??.7);
        double usableHeight=pageHeight-72*((double?)margins?.Attribute("top")??.75)-72*((double?)margins?.Attribute("bottom")??.75);
        int index=book.Sheets.ToList().FindIndex(s=>s.Name==name);
        var definedNames=book.Xml("xl/workbook.xml").Descendants(S+"definedName");
        // The sheet must have exactly one print area scoped to it.
        string area=definedNames.Single(n=>(string?)n.Attribute("name")=="_xlnm.Print_Area" && (int?)n.Attribute("localSheetId")==index).Value;
        var points=area[(area.LastIndexOf('!')+1)..].Replace("$","",StringComparison.Ordinal).Split(':');
        // Only a single rectangular area is accepted.
        if(points.Length!=2||points.Any(r=>r.Contains(',')))throw new InvalidDataException(name+": multi-area printing needs an explicit pagination review.");
        var (firstColumn,firstRow)=QsFormula.ParseAddress(points[0]);
        var (lastColumn,lastRow)=QsFormula.ParseAddress(points[1]);
        var columns=sheet.Element(S+"cols")?.Elements(S+"col").ToArray()??[];
        var rows=sheet.Element(S+"sheetData")!.Elements(S+"row").ToDictionary(QsWorkbookPackage.RowNumber);
        // Row height in points: 0 for a hidden row, ht when set, and otherwise the sheet default
        // or 15.
        double toDpp(int row) => rows.TryGetValue(row, out var element)
            ? ((bool?)element.Attribute("hidden") ?? false ? 0d : (double?)element.Attribute("ht") ?? 15d)
            : (double?)sheet.Element(S+"sheetFormatPr")?.Attribute("defaultRowHeight") ?? 15d;
        // Sums the row heights from first to last inclusive; a reversed range gives 0.
        double PrintedWidth(int first,int last)=>last>=first
            ? Enumerable.Range(first,last-first+1).Sum(toDpp) : 0d;
        double baseWidth=0;
        for(int c=firstColumn;c<=lastColumn;c++)
        {
            // The last col element covering a column wins, and hidden columns add nothing.
            var column=columns.LastOrDefault(e=>(int)e.Attribute("min")!<=c&&(int)e.Attribute("max")!>=c);
            if(!((bool?)column?.Attribute("hidden")??false))
            {
                double columnWidth=(double?)column?.Attribute("width")
                    ?? (double?)sheet.Element(S+"sheetFormatPr")?.Attribute("defaultColWidth") ?? 8.43;
                // Converts character width to points: floor(width×7+5) pixels at 0.75 pt each, so
                // the default 8.43 gives 64 px, or 48 pt.
                baseWidth+=Math.Floor(columnWidth*7+5)*.75;
            }
        }
        // Excel prints in integral 1–100 percent scales; never reduce a body below 60%.
        int scale=(int)Math.Min(100,Math.Floor((usableWidth-2)/baseWidth*100));
        // With 494.48 pt usable and 600 pt of columns, the scale is floor(492.48/600×100) = 82%; 2
        // pt is held back from the width.
        if(scale<60)throw new InvalidDataException(name+$": existing columns require {scale}% print scaling, below the 60% readability guard. No content or dimensions were changed.");
        // Print titles, when present, must be a plain row range such as $1:$4, and their height
        // repeats on every page after the first.
        var titleRange=definedNames.FirstOrDefault(n=>(string?)n.Attribute("name")=="_xlnm.Print_Titles" && (int?)n.Attribute("localSheetId")==index)?.Value;
        double titlePoints=0;if(titleRange!=null)
        {
            var match=Regex.Match(titleRange,@"!\$(\d+):\$(\d+)$");
            if(!match.Success)throw new InvalidDataException(name+": print-title layout needs an explicit pagination review.");
            titlePoints=PrintedWidth(int.Parse(match.Groups[1].Value,CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value,CultureInfo.InvariantCulture));
        }
        // The first block is measured from the print area's first row, so the sheet heading counts
        // with it, and the last block runs to the print area's last row.
        for(int bi=0;bi<blocks.Count;bi++)
        {var (first,last)=blocks[bi];
         int physicalFirst=bi==0?firstRow:first;int physicalLast=bi==blocks.Count-1?lastRow:last;
         // Physical Page View bottom of first assessed block includes the leading header.
         double measured=(PrintedWidth(physicalFirst,physicalLast)+(bi==0?0:titlePoints))*scale/100;
         // A block taller than a page gets extra breaks inside it instead of a smaller scale.
         if(measured>usableHeight-2)
         {
             var continuationAllowed = analysisTemplates.ContainsKey(name) ||
                 name is "Mechanical Item Analysis" or "Electrical Item Analysis";
             if (!continuationAllowed)
                 throw new InvalidDataException(name +
                 $": analysis {bi + 1}, rows {first}–{last}, needs {measured:F1} pt but the existing page has {usableHeight:F1} pt at {scale}%.");
             var extra=analysisContinuationBreaks.TryGetValue(name,out var existing)
                 ? existing : analysisContinuationBreaks[name]=[];
             double used=(bi==0?0:titlePoints)*scale/100;
             // Walks the block row by row and puts a break before any row that would overflow, but
             // not within the card's first four rows. After a break, the new page starts with only
             // the title height used.
             for(int last0=physicalFirst;last0<=physicalLast;last0++)
             {
                 double row=toDpp(last0)*scale/100;
                 // Never leave a visual family heading or table header on the previous page.
                 if(used+row>usableHeight-2 && last0>first+3)
                 {extra.Add(last0-1);used=titlePoints*scale/100;}
                 used+=row;
             }
         }
        }
        // Excel uses a manual scale only while fitToPage is off, so fitToPage is set to 0 next to
        // the computed scale.
        var sheetPr=sheet.Element(S+"sheetPr");if(sheetPr==null){sheetPr=new XElement(S+"sheetPr");sheet.AddFirst(sheetPr);}
        var pageSetUpPr=sheetPr.Element(S+"pageSetUpPr");if(pageSetUpPr==null){pageSetUpPr=new XElement(S+"pageSetUpPr");sheetPr.Add(pageSetUpPr);}
        pageSetUpPr.SetAttributeValue("fitToPage",0);pageSetup.SetAttributeValue("scale",scale);
    }

    /// <summary>
    /// Replaces the Summary sheet body with rows copied from the reference workbook's variant sheet
    /// (one discipline, or Full MEP), filled with the financial groups. It then sets the layout,
    /// page breaks and print names. Because rows move, it first throws if anything outside Summary
    /// refers into it.
    /// </summary>
    void ApplyApprovedSummary(MepDiscipline? independentDiscipline)
    {
        var sheet=Sheet("Summary");
        var workbookXml=book.Xml("xl/workbook.xml").Root!;
        int index=book.Sheets.ToList().FindIndex(s=>s.Name=="Summary");
        var names=workbookXml.Element(S+"definedNames");
        // Only Summary-owned cached-value links can be refreshed safely.
        foreach(var current in book.Sheets.Where(s=>s.Name!="Summary"))
            if(book.Xml(current.XmlPath).Descendants().Any(e=>e.Name.LocalName is "f" or "formula" or "formula1" or "formula2" &&
                   ReferencesSummary(e.Value)) ||
               book.Xml(current.XmlPath).Descendants(S+"hyperlink")
                   .Attributes("location").Any(a=>ReferencesSummary(a.Value)))
                throw new InvalidDataException("Summary layout cannot move cells: an incoming worksheet dependency requires explicit mapping.");
        // Only Summary's own print area and print titles may mention it, because both are replaced
        // below.
        foreach(var dn in names?.Elements() ?? Array.Empty<XElement>())
            if (ReferencesSummary(dn.Value) &&
                !(((string?)dn.Attribute("name") is "_xlnm.Print_Area" or "_xlnm.Print_Titles") &&
                  (int?)dn.Attribute("localSheetId") == index))
                throw new InvalidDataException("Summary layout cannot move cells: incoming defined name "+(string?)dn.Attribute("name"));
        // These parts are tied to cell positions that the rebuild would move.
        if(sheet.Elements().Any(e=>e.Name.LocalName is "conditionalFormatting" or "dataValidations" or "hyperlinks" or "tableParts" or "drawing"))
            throw new InvalidDataException("Summary has unexpected cell-bound components; preserve them until explicitly mapped.");
        var reference=QsWorkbookPackage.Resource("UniversalCostSummaryReference.xlsx");
        var variant=independentDiscipline?.ToString() ?? "Full MEP";
        var original=reference.Xml(reference.Sheets.Single(s=>s.Name==variant).XmlPath).Root!;
        // Maps each reference cellXfs index to an index in this workbook.
        var styles=ImportSummaryStyles(reference);
        var prototypes=original.Element(S+"sheetData")!.Elements().ToDictionary(QsWorkbookPackage.RowNumber);
        var data=new XElement(S+"sheetData");var merges=new XElement(S+"mergeCells");
        // Clones a prototype row to targetRow, remaps its row and cell styles and clears the
        // values, keeping reference text when asked. Merges that lie wholly on the source row are
        // copied, shifted by the row difference.
        XElement Copy(int sourceRow,int targetRow,bool keepText=false)
        {
            token.ThrowIfCancellationRequested();
            var row=new XElement(prototypes[sourceRow]);row.SetAttributeValue("r",targetRow);
            var rowStyle=row.Attribute("s");if(rowStyle!=null)rowStyle.Value=styles[(int)rowStyle].ToString(CultureInfo.InvariantCulture);
            foreach(var cell in row.Elements(S+"c"))
            {
                cell.SetAttributeValue("r",QsWorkbookPackage.Column((string)cell.Attribute("r")!)+targetRow);
                cell.SetAttributeValue("s",styles[(int?)cell.Attribute("s")??0]);
                string text=keepText ? reference.Text(cell) : "";
                cell.Elements().Remove();cell.Attribute("t")?.Remove();
                if(text.Length>0)QsWorkbookPackage.SetText(cell,text);
            }
            foreach(var sourceMerge in original.Element(S+"mergeCells")?.Elements() ?? Array.Empty<XElement>())
            {
                string mergeReference=(string)sourceMerge.Attribute("ref")!;
                if(mergeReference.Split(':').All(p=>QsWorkbookPackage.AddressRow(p)==sourceRow))
                    merges.Add(new XElement(S+"mergeCell",new XAttribute("ref",
                        QsFormula.Translate(mergeReference,targetRow-sourceRow,0,true))));
            }
            data.Add(row);return row;
        }
        XElement SummaryRow(int number)=>data.Elements().Single(r=>QsWorkbookPackage.RowNumber(r)==number);
        var breakRows = new List<(int First, int Last)>();
        using var metrics=new QsTextMetrics();
        var xfs=book.Xml("xl/styles.xml").Root!.Element(S+"cellXfs")!;
        var wrapped=new Dictionary<int,int>();
        // Writes the text with a wrapping copy of the cell's style, one copy per source style, and
        // grows the row to fit. The height is measured pixels × 0.75 + 8 points, never below the
        // current height or 13.8. 409 points is Excel's row height limit.
        void WrappedText(XElement row,string col,string text,double width)
        {
            Text(row,col,text);
            var cell=QsWorkbookPackage.Cell(row,col);
            int styleIndex=(int)cell.Attribute("s")!;
            if(!wrapped.TryGetValue(styleIndex,out int wrappedIndex))
            {
                var xfList=xfs.Elements().ToList();
                var xf=new XElement(xfList[styleIndex]);
                var alignment=xf.Element(S+"alignment");
                if(alignment==null){alignment=new XElement(S+"alignment");xf.Add(alignment);}
                alignment.SetAttributeValue("wrapText",1);
                xf.SetAttributeValue("applyAlignment",1);
                wrappedIndex=xfs.Elements().Count();
                xfs.Add(xf);xfs.SetAttributeValue("count",wrappedIndex+1);
                wrapped[styleIndex]=wrappedIndex;
            }
            cell.SetAttributeValue("s",wrappedIndex);
            double desired=Math.Max((double?)row.Attribute("ht")??13.8,
                metrics.Height(text,"Arial",10,false,width,true,arabic)*.75+8);
            if(desired>409)
                throw new InvalidDataException("Summary text exceeds Excel row-height limit at "+
                    (string)cell.Attribute("r")!+"; no text was truncated.");
            row.SetAttributeValue("ht",desired);row.SetAttributeValue("customHeight","1");
        }

        // Rows 1 to 9 of the reference form the heading, text included; the project, company,
        // currency, date and amount captions are filled in after it.
        for(int headerRow=1;headerRow<=9;headerRow++)Copy(headerRow,headerRow,true);
        var projectRow=SummaryRow(5);WrappedText(projectRow,"C",plan.Project.ProjectName,345);
        var companyRow=SummaryRow(6);WrappedText(companyRow,"C",plan.Project.OutputIdentity.CompanyName,345);
        Text(SummaryRow(5),"G",plan.Project.PricingCurrency);
        Text(SummaryRow(7),"C",plan.Project.QsProfile.PricingDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
        Text(SummaryRow(9),"G","AMOUNT (" + plan.Project.PricingCurrency + ")");

        // The body starts at row 10. Prototype rows 10, 11, 16, 17, 25 and 26 serve as the
        // discipline heading, group line, discipline total, spacer between disciplines, spacer
        // before the grand total and grand total.
        int row=10,serial=0;decimal grand=0m;bool completeTotals=true;var totals=new List<int>();
        foreach (var discipline in independentDiscipline is { } selected ? new[]{selected} : new[]{
            MepDiscipline.Mechanical,MepDiscipline.Electrical})
        {
            var groups=financialGroups.Where(g=>g.Trade==discipline).ToArray();
            // A discipline with no groups gets no section and no serial number.
            if(groups.Length==0)continue;
            // From the second discipline on, a spacer row comes first.
            serial++;if(totals.Count>0)Copy(17,row++);int discStart=row;
            var number=Copy(10,row++);Text(number,"B",serial.ToString("00",CultureInfo.InvariantCulture));Text(number,"C",discipline.ToString().ToUpperInvariant()+" WORKS");
            int firstRow=row;int j=0;decimal disciplineTotal=0;
            foreach(var group in groups)
            {
                // Group lines are numbered serial.index, for example 02.03 for the third group of
                // the second discipline.
                var detail=Copy(11,row++);j++;Text(detail,"B",serial.ToString("00",CultureInfo.InvariantCulture)+"."+j.ToString("00",CultureInfo.InvariantCulture));
                WrappedText(detail,"C",group.Label,470);
                SetFinancialCell(QsWorkbookPackage.Cell(detail,"G"),group.Formula,group.Amount,group.Status);
                disciplineTotal+=group.Amount ?? 0m;
                // Each group line is one page block, and the first one also carries the discipline
                // heading.
                breakRows.Add((j==1?discStart:row-1,row-1));
            }
            int rowTotal=row++;var rowTotalXml=Copy(16,rowTotal);Text(rowTotalXml,"B","TOTAL "+discipline.ToString().ToUpperInvariant()+" WORKS");
            // The discipline total caches a number only when every group has an amount, and Excel
            // sums only when all group cells are numeric.
            bool complete=groups.All(g=>g.Amount is not null);completeTotals&=complete;SetFinancialCell(QsWorkbookPackage.Cell(rowTotalXml,"G"),$"IF(COUNT(G{firstRow}:G{rowTotal-1})={groups.Length},SUM(G{firstRow}:G{rowTotal-1}),\"{IncompletePrice}\")",complete?disciplineTotal:null,IncompletePrice);
            // The last group's block is extended to take in the discipline total.
            breakRows[^1]=(breakRows[^1].First,rowTotal);
            totals.Add(rowTotal);grand+=disciplineTotal;
        }
        // A grand total row is always written for full MEP. For an independent export it is
        // written only when there were no groups, using the discipline total prototype.
        if(independentDiscipline is null || totals.Count==0)
        {
            if(totals.Count>0)Copy(25,row++);
            var total=Copy(independentDiscipline is null?26:16,row);Text(total,"B","TOTAL "+(independentDiscipline?.ToString().ToUpperInvariant()??"MEP")+" WORKS");
                // With totals in G15 and G22 this gives
                // IF(COUNT(G15,G22)=2,SUM(G15,G22),"Incomplete pricing"); with no totals it gives
                // 0.
                string range=totals.Count==0 ? "0" : $"IF(COUNT({string.Join(",",totals.Select(r=>"G"+r))})={totals.Count},SUM({string.Join(",",totals.Select(r=>"G"+r))}),\"{IncompletePrice}\")";SetFinancialCell(QsWorkbookPackage.Cell(total,"G"),range,completeTotals?grand:null,IncompletePrice);
            // The grand total joins the last block, or forms a block of its own when there are no
            // others.
            if(breakRows.Count>0)breakRows[^1]=(breakRows[^1].First,row);
            else breakRows.Add((row,row));
        }
        else row--;

        // The reference file's own styles, print setup, column widths and A-H merges.
        merges.SetAttributeValue("count",merges.Elements().Count());
        // Worksheet child elements in schema order; Put inserts each replacement before the first
        // later element that is present.
        var order=new[]{"sheetPr","dimension","sheetViews","sheetFormatPr","cols","sheetData","sheetCalcPr","sheetProtection","protectedRanges","scenarios","autoFilter","sortState","dataConsolidate","customSheetViews","mergeCells","phoneticPr","conditionalFormatting","dataValidations","hyperlinks","printOptions","pageMargins","pageSetup","headerFooter","rowBreaks","colBreaks","extLst"};
        void Put(string name,XElement? replacement)
        {
            sheet.Element(S+name)?.Remove();
            if(replacement==null)return;
            int position=Array.IndexOf(order,name);
            var before=sheet.Elements().FirstOrDefault(e=>Array.IndexOf(order,e.Name.LocalName)>position);
            if(before==null)sheet.Add(replacement);else before.AddBeforeSelf(replacement);
        }
        // Layout parts are copied from the reference sheet with their column styles remapped, and
        // any relationship id attribute is removed.
        foreach(string name in new[]{"sheetPr","sheetViews","sheetFormatPr","cols","printOptions","pageMargins","pageSetup","headerFooter"})
        {
            var copy=original.Element(S+name)==null?null:new XElement(original.Element(S+name)!);
            if(name=="cols"&&copy!=null)foreach(var col in copy.Elements())
            {var style=col.Attribute("style");if(style!=null)style.Value=styles[(int)style].ToString(CultureInfo.InvariantCulture);}
            copy?.Attribute(QsWorkbookPackage.R+"id")?.Remove();Put(name,copy);
        }
        // The dimension spans A1 to column H of the last written row.
        Put("sheetData",data);Put("mergeCells",merges);Put("dimension",new XElement(S+"dimension",new XAttribute("ref","A1:H"+row)));
        // Any column breaks are cleared.
        Put("colBreaks",null);
        foreach(var view in sheet.Descendants(S+"sheetView"))
        {view.SetAttributeValue("view","pageBreakPreview");view.SetAttributeValue("showGridLines",0);
         view.SetAttributeValue("topLeftCell","A1");view.SetAttributeValue("tabSelected",0);
         // A frozen pane, when present, scrolls from row 10, below the heading.
         view.Element(S+"pane")?.SetAttributeValue("topLeftCell","A10");
         foreach(var selection in view.Elements(S+"selection"))
         {selection.SetAttributeValue("activeCell","A1");selection.SetAttributeValue("sqref","A1");}}
        var sheetPr=sheet.Element(S+"sheetPr");if(sheetPr==null){sheetPr=new XElement(S+"sheetPr");sheet.AddFirst(sheetPr);}
        var pageSetUpPr=sheetPr.Element(S+"pageSetUpPr");if(pageSetUpPr==null){pageSetUpPr=new XElement(S+"pageSetUpPr");sheetPr.Add(pageSetUpPr);}
        pageSetUpPr.SetAttributeValue("fitToPage",0);
        // Required by the Summary handoff for One A4 and 74%, whatever the source template carried.
        var pageSetup=sheet.Element(S+"pageSetup");pageSetup.SetAttributeValue("paperSize",9);
        pageSetup.SetAttributeValue("scale",74);

        // Row heights in points; a row without one counts as 13.8.
        var heights=data.Elements().ToDictionary(QsWorkbookPackage.RowNumber,
            r => (double?)r.Attribute("ht") ?? 13.8);
        // Fixed page-height budget that the Summary pagination is measured against.
        const double bandHeight = 991.7416216216216;
        // The heading rows 1 to 9 repeat as print titles, so every page starts with their height
        // already used.
        double bandUsed = heights.Where(p => p.Key <= 9).Sum(p => p.Value);
        double headerRows(int first,int last) => Enumerable.Range(first,last-first+1).Sum(r =>
            heights.GetValueOrDefault(r, 13.8));
        double pageUsed=bandUsed;var extra=new List<int>();
        int previousLast = 9;
        foreach(var block in breakRows)
        {
            // A block's height includes any spacer rows between it and the previous block.
            double blockHeight = headerRows(previousLast + 1, block.Last);
            // A block that cannot fit even on a fresh page stops the export.
            if (bandUsed + blockHeight > bandHeight)
                throw new InvalidDataException("Summary rows " + block.First + "–" + block.Last +
                    " cannot fit the approved A4 scale; no content was shrunk or truncated.");
            // Otherwise a break goes before the block when the current page would overflow.
            if (pageUsed + blockHeight > bandHeight)
            {
                extra.Add(block.First - 1);
                pageUsed = bandUsed;
            }
            pageUsed += blockHeight;
            previousLast = block.Last;
        }
        Put("rowBreaks",new XElement(S+"rowBreaks",new XAttribute("count",extra.Count),new XAttribute("manualBreakCount",extra.Count),
            extra.Select(n=>new XElement(S+"brk",new XAttribute("id",n),new XAttribute("min",0),new XAttribute("max",16383),new XAttribute("man",1)))));
        // Summary's print area becomes A1 to H of the last row, and its print titles become rows 1
        // to 9.
        foreach(var old in names!.Elements().Where(e=>(int?)e.Attribute("localSheetId")==index &&
            (string?)e.Attribute("name") is "_xlnm.Print_Area" or "_xlnm.Print_Titles").ToArray())old.Remove();
        names.Add(new XElement(S+"definedName",new XAttribute("name","_xlnm.Print_Area"),new XAttribute("localSheetId",index),"'Summary'!$A$1:$H$"+row));
        names.Add(new XElement(S+"definedName",new XAttribute("name","_xlnm.Print_Titles"),new XAttribute("localSheetId",index),"'Summary'!$1:$9"));
    }
    // Reuse approved Summary XFs by value; their fonts, fills, borders and number formats are imported with them.
    int[] ImportSummaryStyles(QsWorkbookPackage reference)
    {
        // Returns, for each cellXfs entry of the reference workbook, the matching index in this
        // workbook's styles.
        var input=reference.Xml("xl/styles.xml").Root!;var output=book.Xml("xl/styles.xml").Root!;
        var maps=new Dictionary<string,Dictionary<int,int>>();
        // Maps one entry of a style collection, memoised per collection and id. Cell formats first
        // map their font, fill, border and parent xf recursively, then any custom number format by
        // its code. Finally an equal existing entry is reused, or the copy is appended.
        int Map(string collection,int id)
        {
            if(!maps.TryGetValue(collection,out var map))maps[collection]=map=[];
            if(map.TryGetValue(id,out int mapped))return mapped;
            var item=input.Element(S+collection)!.Elements().ElementAt(id);var copy=new XElement(item);
            // Import only the local dependencies of each direct-reference cell style.
            // Do not copy the template's unrelated branding/theme/format tables over
            // the hardened workbook styles.
            if(collection is "cellXfs" or "cellStyleXfs")
            {
                foreach(var dep in new[]{("fontId","fonts"),("fillId","fills"),("borderId","borders"),("xfId","cellStyleXfs")})
                {
                    var a=copy.Attribute(dep.Item1);
                    if(a!=null)a.Value=Map(dep.Item2,(int)a).ToString(CultureInfo.InvariantCulture);
                }
                // Built-in number formats have no numFmts entry and keep their id.
                int number=(int?)copy.Attribute("numFmtId") ?? 0;
                var format=input.Element(S+"numFmts")?.Elements().SingleOrDefault(f=>(int?)f.Attribute("numFmtId")==number);
                if(format is not null)
                {
                    var formats=output.Element(S+"numFmts")!;string code=(string)format.Attribute("formatCode")!;
                    var existing=formats.Elements().FirstOrDefault(f=>(string)f.Attribute("formatCode")==code);
                    if(existing==null)
                    {
                        // A new custom format id follows the highest id in use and is at least
                        // 164.
                        int newId=Math.Max(164,formats.Elements().Select(f=>(int)f.Attribute("numFmtId")!).DefaultIfEmpty(163).Max()+1);
                        existing=new XElement(format);existing.SetAttributeValue("numFmtId",newId);formats.Add(existing);
                        formats.SetAttributeValue("count",formats.Elements().Count());
                    }
                    copy.SetAttributeValue("numFmtId",(int)existing.Attribute("numFmtId")!);
                }
            }
            var target=output.Element(S+collection)!;
            // Deep XML equality lets identical styles reuse this workbook's index instead of
            // growing the table.
            var match=target.Elements().Select((e,i)=>(e,i)).FirstOrDefault(p=>XNode.DeepEquals(p.e,copy));
            if(match.e!=null)return map[id]=match.i;
            int index=target.Elements().Count();target.Add(copy);target.SetAttributeValue("count",index+1);return map[id]=index;
        }
        // Every reference cellXfs index is mapped, so copied rows can remap any style they use.
        return Enumerable.Range(0,input.Element(S+"cellXfs")!.Elements().Count()).Select(i=>Map("cellXfs",i)).ToArray();
    }
}
