/*
 * Fills a bundled English or Arabic MEP breakdown workbook with a project's priced items, writing
 * live Excel formulas next to cached values so the workbook both recalculates and reads correctly
 * before recalculation. Export drives the work in a fixed order: shared cost factors, then the
 * mechanical and electrical cost and item-analysis sheets, then the cost summary, then
 * pricing-basis hyperlinks, package normalisation by Finish, and saving. Within a discipline, each
 * item's analysis card is written before its cost row, because the cost formulas use card cells
 * recorded in the cards map. Instance dictionaries carry common factor rates, total rows,
 * incomplete disciplines, cloned styles and parsed sheets between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export.IndustrialQs;
public sealed class Template2WorkbookExporter
{
    /// <summary>
    /// Main spreadsheet namespace taken from the package; every worksheet and styles element name
    /// is built from it.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace S = QsWorkbookPackage.S;
    private readonly QsExportPlan plan;
    private readonly QsWorkbookPackage book;
    /// <summary>
    /// True only when the QS profile language is exactly "ar". It selects the Arabic template,
    /// sheet names and labels throughout.
    /// </summary>
    private readonly bool ar;
    private readonly System.Threading.CancellationToken token;
    /// <summary>
    /// Cost-row styles keyed by the cell's original format index and the row role. Each combination
    /// adds one font, at most one fill and one cell format to styles.xml, however many rows use it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<(uint Style, CostRowRole Role), uint> costStyles = [];
    /// <summary>
    /// The component type column is removed right after loading, so every analysis column letter
    /// used later refers to the narrowed layout.
    /// </summary>
    public Template2WorkbookExporter(QsExportPlan plan, System.Threading.CancellationToken token = default)
    {
        this.plan = plan;
        this.token = token;
        this.ar = plan.Project.QsProfile.Language == "ar";
        this.book = QsWorkbookPackage.Resource(this.ar ? "MEP_Breakdown_AR.xlsx" : "MEP_Breakdown_EN.xlsx");
        RemoveComponentTypeColumn(this.book);
    }
    /// <summary>
    /// Styles column B of a cost row for its role and sets the row height to fit the text. It
    /// writes as much text as fits Excel's 409-point row maximum and returns the rest, so callers
    /// keep adding rows until the returned string is empty.
    /// </summary>
    private string FormatCostRow(System.Xml.Linq.XElement sheet, int number, string text, CostRowRole role)
    {
        System.Xml.Linq.XElement row = Row(sheet, number);
        System.Xml.Linq.XElement cell = QsWorkbookPackage.Cell(row, "B");
        System.Xml.Linq.XElement sheets = this.book.Xml("xl/styles.xml").Root!;
        System.Xml.Linq.XElement formats = sheets.Element(S + "cellXfs")!;
        // A cell without an s attribute uses cell format 0.
        uint current = (uint?)cell.Attribute("s") ?? 0;
        if (!this.costStyles.TryGetValue((current, role), out uint style))
        {
            // The existing format and font are cloned rather than edited, because other cells may
            // share them. The clones are appended under new indexes.
            System.Xml.Linq.XElement style0 = new(formats.Elements().ElementAt((int)current));
            System.Xml.Linq.XElement fonts = sheets.Element(S + "fonts")!;
            System.Xml.Linq.XElement font = new(fonts.Elements().ElementAt((int?)style0.Attribute("fontId") ?? 0));
            // Bold is removed first so the result does not depend on the source font: heading and
            // technical rows become bold, item rows plain.
            font.Elements(S + "b").Remove();
            if (role != CostRowRole.Item) font.AddFirst(new System.Xml.Linq.XElement(S + "b"));
            if (role == CostRowRole.Heading)
            {
                font.Elements(S + "color").Remove();
                font.Add(new System.Xml.Linq.XElement(S + "color", new System.Xml.Linq.XAttribute("rgb", "FFFFFFFF")));
                System.Xml.Linq.XElement fills = sheets.Element(S + "fills")!;
                // The new fill's index is the fill count before it is added, and the count
                // attribute is kept equal to the number of fills.
                int fillIndex = fills.Elements().Count();
                fills.Add(new System.Xml.Linq.XElement(S + "fill",
                    new System.Xml.Linq.XElement(S + "patternFill",
                        new System.Xml.Linq.XAttribute("patternType", "solid"),
                        new System.Xml.Linq.XElement(S + "fgColor", new System.Xml.Linq.XAttribute("rgb", "FF808080")),
                        new System.Xml.Linq.XElement(S + "bgColor", new System.Xml.Linq.XAttribute("indexed", 64)))));
                fills.SetAttributeValue("count", fillIndex + 1);
                style0.SetAttributeValue("fillId", fillIndex);
                style0.SetAttributeValue("applyFill", 1);
            }
            // The new font's id is the number of fonts before it is appended; style indexes in
            // this method all follow that pattern.
            int fontIndex = fonts.Elements().Count();
            fonts.Add(font);
            fonts.SetAttributeValue("count", fontIndex + 1);
            style0.SetAttributeValue("fontId", fontIndex);
            style0.SetAttributeValue("applyFont", 1);
            // Inside a cell format, alignment must come before protection, so a new alignment is
            // inserted ahead of any existing protection element.
            System.Xml.Linq.XElement? alignment = style0.Element(S + "alignment");
            if (alignment is null)
            {
                alignment = new(S + "alignment");
                System.Xml.Linq.XElement? protection = style0.Element(S + "protection");
                if (protection is null) style0.Add(alignment);
                else protection.AddBeforeSelf(alignment);
            }
            alignment.SetAttributeValue("horizontal", "center");
            alignment.SetAttributeValue("vertical", "center");
            alignment.SetAttributeValue("wrapText", 1);
            alignment.SetAttributeValue("shrinkToFit", 0);
            style0.SetAttributeValue("applyAlignment", 1);
            // The new format's index is the cellXfs count before appending, and it is cached under
            // the original style and role.
            style = (uint)formats.Elements().Count();
            formats.Add(style0);
            formats.SetAttributeValue("count", style + 1);
            this.costStyles[(current, role)] = style;
        }
        cell.SetAttributeValue("s", style);
        // Column B's width comes from the first cols entry whose min–max span covers column 2,
        // defaulting to 44. The font size defaults to 11 points.
        double width = (double?)sheet.Element(S + "cols")?.Elements(S + "col")
            .FirstOrDefault(c => (int)c.Attribute("min")! <= 2 && (int)c.Attribute("max")! >= 2)
            ?.Attribute("width") ?? 44;
        int fontId = (int?)formats.Elements().ElementAt((int)style).Attribute("fontId") ?? 0;
        double size = (double?)sheets.Element(S + "fonts")!.Elements().ElementAt(fontId).Element(S + "sz")?.Attribute("val") ?? 11;
        // Estimated characters per line: width 44 and size 11 give (44 − 4) × 11 / 11 × 0.85 = 34,
        // with a floor of 8.
        double capacity = System.Math.Max(8, (width - 4) * 11 / size * .85);
        // Counts the wrapped lines in each text line, at least one per line. The total is
        // multiplied by 1.45 × font size and 8 points are added, with a 22-point floor. For
        // example, 100 characters at 34 per line give 3 × 11 × 1.45 + 8 = 55.85.
        double Height(string value) => System.Math.Max(22, value.Replace("\r", "").Split('\n').Sum(line => System.Math.Max(1, (int)System.Math.Ceiling(line.Length / capacity))) * size * 1.45 + 8);
        int chars = text.Length;
        // 409 points is Excel's maximum row height, so any longer text is split across rows.
        if (Height(text) > 409)
        {
            // Binary search for the longest prefix whose height still fits. mid rounds up so low
            // always advances. If even one character is too tall, low stays at 1.
            int low = 1, high = text.Length;
            while (low < high)
            {
                int mid = low + (high - low + 1) / 2;
                if (Height(text[..mid]) <= 409) low = mid; else high = mid - 1;
            }
            chars = low;
            // Searches backwards from the last kept character for a space, tab or newline and cuts
            // just after it. It does so only when the cut keeps at least half of the prefix, so a
            // long unbroken word does not shrink the row too far.
            int natural = text.LastIndexOfAny([' ', '\t', '\n'], chars - 1);
            if (natural >= chars / 2) chars = natural + 1;
            // Stepping back when the cut would start on a low surrogate keeps the surrogate pair
            // together on the next row.
            if (chars < text.Length && chars > 1 && char.IsLowSurrogate(text[chars])) chars--;
        }
        string visible = text[..chars];
        QsWorkbookPackage.SetText(cell, visible);
        // The height is recomputed for the kept text and marked custom so the spreadsheet keeps
        // it.
        row.SetAttributeValue("ht", Height(visible));
        row.SetAttributeValue("customHeight", 1);
        // Returns an empty string when all the text fitted.
        return text[chars..];
    }
    /// <summary>
    /// Replaces any column breaks on a cost sheet with one manual break with id 5 that spans every
    /// row up to 1048575, the last zero-based row index.
    /// </summary>
    private static void NotesPageBoundary(System.Xml.Linq.XElement cost)
    {
        cost.Elements(S + "colBreaks").Remove();
        System.Xml.Linq.XElement breaks = new(S + "colBreaks",
            new System.Xml.Linq.XAttribute("count", 1),
            new System.Xml.Linq.XAttribute("manualBreakCount", 1),
            new System.Xml.Linq.XElement(S + "brk",
                new System.Xml.Linq.XAttribute("id", 5),
                new System.Xml.Linq.XAttribute("min", 0),
                new System.Xml.Linq.XAttribute("max", 1048575),
                new System.Xml.Linq.XAttribute("man", 1)));
        // Worksheet children follow a fixed schema order, so the break goes before the first
        // element that must follow colBreaks, or at the end when none exists.
        System.Xml.Linq.XElement? next = cost.Elements().FirstOrDefault(e => new[] {
            "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF",
            "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst"
        }.Contains(e.Name.LocalName));
        if (next is null) cost.Add(breaks); else next.AddBeforeSelf(breaks);
        // Fit-to-page is turned off only when sheetPr and pageSetUpPr already exist; nothing is
        // created here.
        cost.Element(S + "sheetPr")?.Element(S + "pageSetUpPr")?.SetAttributeValue("fitToPage", 0);
    }
    /// <summary>
    /// This is true only for the built-in breakdown (RalviNoStandard authority, not the company
    /// template) with the built-in layout "option2".
    /// </summary>
    public static bool Selected(RenriRio.Core.Domain.ProjectState project)
    {
        // A project with no custom breakdown template selection is never selected.
        RenriRio.Core.Domain.CustomBreakdownTemplateSelection? selection = project.CustomBreakdownTemplate;
        return selection is not null && selection.Authority == RenriRio.Core.Domain.BreakdownPricingAuthority.RalviNoStandard && selection.BuiltInLayout == "option2";
    }
    /// <summary>
    /// Cost-sheet location and cached unit rate for each exported item, returned by Export.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, BreakdownRateTarget> targets = [];
    /// <summary>
    /// Analysis card layout for each item, written by WriteCard and read by WriteCost. An item's
    /// card must be written first or WriteCost's lookup throws.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, CardMap> cards = [];
    /// <summary>
    /// Row of the total line on each cost sheet, keyed by sheet name. WriteSummary reads both
    /// entries, so both disciplines must be written before it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> totalRows = [];
    /// <summary>
    /// For each factor key, the rate shared by every plan item, or null when the items differ or
    /// there are none. Factor uses it to link to the Cost Factors sheet.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, decimal?> global = [];
    /// <summary>
    /// Disciplines holding at least one base-scope item whose values could not be cached. Their
    /// cost-sheet and summary totals get no cached value.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<RenriRio.Core.Domain.MepDiscipline> incompleteBase = [];
    /// <summary>
    /// Maps an original cell format index to its wrapped-text clone, so WrapRow adds each clone
    /// only once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, uint> wrappedStyles = [];
    /// <summary>
    /// Parsed worksheet roots by exact sheet name, so repeated edits go to the same XML tree.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Xml.Linq.XElement> sheets = new(System.StringComparer.Ordinal);
    private string Summary => this.ar ? "ملخص التكلفة" : "Cost Summary";
    private string Factors => this.ar ? "معاملات التكلفة" : "Cost Factors";
    public static string CostSheetName(bool arabic, bool mechanical) => arabic
        ? mechanical ? "تكلفة الأعمال الميكانيكية" : "تكلفة الأعمال الكهربائية"
        : mechanical ? "Mechanical Cost" : "Electrical Cost";
    private string Cost(bool mechanical) => CostSheetName(this.ar, mechanical);
    private string Analysis(bool mechanical) => this.ar ? mechanical ? "تحليل البنود الميكانيكية" : "تحليل البنود الكهربائية" : mechanical ? "Mechanical Item Analysis" : "Electrical Item Analysis";
    /// <summary>
    /// Single throws when the workbook has no sheet, or more than one sheet, with this name.
    /// </summary>
    private System.Xml.Linq.XElement Sheet(string name) => this.sheets.TryGetValue(name, out System.Xml.Linq.XElement? sheet)
        ? sheet
        : this.sheets[name] = this.book.Xml(this.book.Sheets.Single(s => s.Name == name).XmlPath).Root!;
    /// <summary>
    /// Returns the row element numbered n, appending an empty row when none exists. An index stored
    /// as an annotation on sheetData avoids rescanning all rows on every call.
    /// </summary>
    private static System.Xml.Linq.XElement Row(System.Xml.Linq.XElement sheet, int n)
    {
        System.Xml.Linq.XElement data = sheet.Element(S + "sheetData")!;
        Dictionary<int, System.Xml.Linq.XElement>? index = data.Annotation<Dictionary<int, System.Xml.Linq.XElement>>();
        if (index is null)
        {
            index = [];
            data.AddAnnotation(index);
        }
        // A cached row counts only while it is still attached, because WriteDiscipline removes
        // rows when it rebuilds a sheet.
        if (index.TryGetValue(n, out System.Xml.Linq.XElement? cached) && cached.Parent == data) return cached;
        // Scans backwards from the last row and stops at the first row already indexed under its
        // own number, so only rows appended since the last call are visited.
        for (System.Xml.Linq.XElement? node = data.LastNode as System.Xml.Linq.XElement; node is not null; node = node.PreviousNode as System.Xml.Linq.XElement)
        {
            int rowNumber = QsWorkbookPackage.RowNumber(node);
            if (index.TryGetValue(rowNumber, out System.Xml.Linq.XElement? current) && current == node) break;
            index[rowNumber] = node;
        }
        if (index.TryGetValue(n, out cached) && cached.Parent == data) return cached;
        // New rows are appended at the end whatever their number; Finish later sorts the rows by
        // their r attribute.
        cached = new(S + "row", new System.Xml.Linq.XAttribute("r", n));
        data.Add(cached);
        index[n] = cached;
        return cached;
    }
    /// <summary>
    /// Text and Value split an address such as D12 into row 12 and column D, creating the row and
    /// cell when needed. Value can also attach a formula.
    /// </summary>
    private static void Text(System.Xml.Linq.XElement sheet, string address, string value) => QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(Row(sheet, QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)), value);
    private static void Value(System.Xml.Linq.XElement sheet, string address, decimal? value, string? formula = null) => QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(Row(sheet, QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)), value, formula);
    /// <summary>
    /// Builds a quoted cross-sheet reference, doubling apostrophes: sheet O'Neil with A1 gives
    /// 'O''Neil'!A1.
    /// </summary>
    private static string Ref(string sheet, string address) => "'" + sheet.Replace("'", "''") + "'!" + address;
    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator in formulas, so 0.15 never
    /// becomes 0,15.
    /// </summary>
    private static string Num(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// An empty address list yields the literal 0 so the enclosing formula stays valid.
    /// </summary>
    private static string Sum(System.Collections.Generic.IEnumerable<string> addresses) => addresses.Any() ? "SUM(" + string.Join(",", addresses) + ")" : "0";
    public System.Collections.Generic.IReadOnlyDictionary<System.Guid, BreakdownRateTarget> Export(string path, bool overwrite = true, string? pricingBasisPath = null)
    {
        // Order matters here. Factors fill the shared rate map used by every cost formula, and the
        // summary needs the total rows recorded by both discipline passes.
        this.WriteFactors();
        this.WriteDiscipline(true);
        this.WriteDiscipline(false);
        this.WriteSummary();
        foreach ((string Name, string Part) sheet in this.book.Sheets)
        {
            string rels = $"{System.IO.Path.GetDirectoryName(sheet.Part)!.Replace('\\', '/')}/_rels/{System.IO.Path.GetFileName(sheet.Part)}.rels";
            if (!this.book.HasPart(rels)) continue;
            // Only hyperlink relationships whose target mentions Pricing_Basis are repointed, to
            // the escaped file name of the pricing-basis workbook. Without an explicit path, that
            // name is derived from the output path and the language.
            foreach (System.Xml.Linq.XElement relationship in this.book.Xml(rels).Root!.Elements().Where(e => ((string?)e.Attribute("Type"))?.EndsWith("/hyperlink") == true
                && ((string?)e.Attribute("Target"))?.Contains("Pricing_Basis") == true))
                relationship.SetAttributeValue("Target", System.Uri.EscapeDataString(System.IO.Path.GetFileName(pricingBasisPath ?? Template2PricingBasisExporter.OutputPath(path, this.ar))));
        }
        Finish(this.book);
        // When any analysis has an electrical profile, the summary, electrical cost and electrical
        // analysis sheets are set to one page wide, with fitToHeight 0 so the page count in height
        // is not limited.
        if (this.plan.Analyses.Any(a => a.Template.ElectricalProfileId.Length > 0))
        {
            this.book.SelectSingleSheet();
            foreach (string name in new[] { this.Summary, this.Cost(false), this.Analysis(false) })
            {
                System.Xml.Linq.XElement sheet = this.Sheet(name);
                // sheetPr has to be the first child of a worksheet, hence AddFirst when it is
                // missing.
                System.Xml.Linq.XElement sheetPr = sheet.Element(S + "sheetPr") ?? new System.Xml.Linq.XElement(S + "sheetPr");
                if (sheetPr.Parent is null) sheet.AddFirst(sheetPr);
                System.Xml.Linq.XElement pageSetUpPr = sheetPr.Element(S + "pageSetUpPr") ?? new System.Xml.Linq.XElement(S + "pageSetUpPr");
                if (pageSetUpPr.Parent is null) sheetPr.Add(pageSetUpPr);
                pageSetUpPr.SetAttributeValue("fitToPage", 1);
                // A pageSetup element is required on each of these sheets; without one this line
                // throws.
                System.Xml.Linq.XElement setup = sheet.Element(S + "pageSetup")!;
                setup.SetAttributeValue("fitToWidth", 1);
                setup.SetAttributeValue("fitToHeight", 0);
            }
        }
        WorkbookProfileMetadata.Apply(this.book, this.plan.Project.OutputIdentity);
        this.book.Save(path, this.token, overwrite);
        return this.targets;
    }
    /// <summary>
    /// Writes one cell per factor on the Cost Factors sheet, rows 7 to 17 in getter order.
    /// </summary>
    private void WriteFactors()
    {
        System.Xml.Linq.XElement sheet = this.Sheet(this.Factors);
        (string Key, System.Func<RenriRio.Core.Domain.BoqItem, decimal> Get)[] getters =
        [
            ("vat", a => a.VatRate), ("transport", d => d.TransportationRate), ("waste", g => g.WastageRate),
            ("tools", h => h.ToolsRate), ("testing", j => j.TestingRate), ("site", k => k.HseQaQcBimRate),
            ("overhead", l => l.OverheadsRate), ("storage", m => m.StorageHandlingRate), ("plant", n => n.PlantEquipmentRate),
            ("risk", o => o.RiskContingencyRate), ("margin", q => q.TargetProfitMarginRate)
        ];
        for (int i = 0; i < getters.Length; i++)
        {
            // Collects the distinct rates across all items. If every item has VAT 0.15, B7 gets
            // 0.15 and the shared value is stored; rates of 0.15 and 0.05 store null and B7 gets
            // null.
            decimal[] values = [.. this.plan.Items.Select(p => getters[i].Get(p.Item)).Distinct()];
            this.global[getters[i].Key] = values.Length == 1 ? values[0] : null;
            Value(sheet, "B" + (i + 7), this.global[getters[i].Key]);
        }
    }
    /// <summary>
    /// Returns the formula text for a rate. It is a same-row cell reference when visible names a
    /// column, an absolute link to Cost Factors when the rate equals the shared value, and
    /// otherwise the number itself.
    /// </summary>
    private string Factor(string key, decimal value, int row, string? visible = null)
    {
        // Key order must match the getters in WriteFactors so that index + 7 gives the right row;
        // overhead, at index 6, links to $B$13.
        string[] keys = ["vat", "transport", "waste", "tools", "testing", "site", "overhead", "storage", "plant", "risk", "margin"];
        // For example, visible Y with row 12 yields Y12.
        if (visible is not null) return visible + row;
        // A null shared value never equals a rate, so items with differing rates fall back to
        // literals.
        return this.global[key] == value
            ? Ref(this.Factors, "$B$" + (Array.IndexOf(keys, key) + 7))
            : Num(value);
    }
    /// <summary>
    /// Rebuilds one discipline's cost sheet and analysis sheet or sheets from the template's own
    /// prototype rows, then sets totals, print areas and page breaks.
    /// </summary>
    private void WriteDiscipline(bool mech)
    {
        RenriRio.Core.Domain.MepDiscipline discipline = mech ? RenriRio.Core.Domain.MepDiscipline.Mechanical : RenriRio.Core.Domain.MepDiscipline.Electrical;
        System.Xml.Linq.XElement cost = this.Sheet(this.Cost(mech));
        System.Xml.Linq.XElement analysis = this.Sheet(this.Analysis(mech));
        // Prototypes are copied before any rows are removed. Cost row 8 is the model for item and
        // heading rows, row 59 for the total row, and analysis rows 1–33 for one card page.
        System.Xml.Linq.XElement costPrototype = new(Row(cost, 8));
        System.Xml.Linq.XElement totalPrototype = new(Row(cost, 59));
        System.Xml.Linq.XElement[] template = [.. analysis.Element(S + "sheetData")!.Elements(S + "row")
            .Where(r => (int)r.Attribute("r")! <= 33)
            .Select(r => new System.Xml.Linq.XElement(r))];
        System.Xml.Linq.XElement? templateMerges = analysis.Element(S + "mergeCells");
        // Only merges and hyperlinks ending within the first 33 rows belong to the card page and
        // are replayed on every page.
        string[] templateMerge = templateMerges is null ? [] : [.. templateMerges.Elements().Select(m => (string)m.Attribute("ref")!).Where(r =>
            QsWorkbookPackage.AddressRow(r.Split(':').Last()) <= 33)];
        System.Xml.Linq.XElement[] templateLinks = [.. analysis.Element(S + "hyperlinks")?.Elements().Where(l =>
            QsWorkbookPackage.AddressRow(((string)l.Attribute("ref")!).Split(':').Last()) <= 33)
            .Select(l => new System.Xml.Linq.XElement(l)) ?? []];
        // Clears the cost sheet from row 8 down, keeping the seven header rows, and empties the
        // analysis sheet entirely.
        cost.Element(S + "sheetData")!.Elements(S + "row").Where(r => (int)r.Attribute("r")! >= 8).Remove();
        cost.Element(S + "mergeCells")?.Elements().Where(m => QsWorkbookPackage.AddressRow(((string)m.Attribute("ref")!).Split(':')[0]) >= 8).Remove();
        analysis.Element(S + "sheetData")!.RemoveNodes();
        analysis.Element(S + "mergeCells")?.RemoveNodes();
        analysis.Element(S + "hyperlinks")?.RemoveNodes();
        analysis.Elements(S + "dataValidations").Remove();
        analysis.Elements(S + "conditionalFormatting").Remove();
        // Items are bound to the canonical breakdown for this discipline and grouped by family;
        // families without items are dropped.
        TenderFamilyGroup[] items = [.. BreakdownPackagePresentation.ExportFamilies(CanonicalBreakdownOrganization.Bind(this.plan.Project, discipline, this.plan.Items.Select(i => i.Item), false), this.plan.Project)
            .Where(f => f.Items.Count > 0)];
        string sheet = this.Analysis(mech);
        int sheetNumber = 1;
        int cap = 0;
        // Snapshot of the emptied analysis sheet, used as the base when cards overflow into
        // another sheet.
        System.Xml.Linq.XElement newSheet = new(analysis);
        // ToDictionary throws if two plan items share an id, and every bound item must be present
        // here or the lookup below throws.
        System.Collections.Generic.Dictionary<System.Guid, QsExportItem> exported = this.plan.Items.ToDictionary(i => i.Item.Id);

        // row is the next free cost-sheet row and cursor the next free analysis-sheet row.
        // itemRows collects the rows after which a cost page may break.
        int row = 8;
        int cursor = 1;
        List<int> pageBreaks = [];
        List<int> itemRows = [];
        // Appends a copy of the item prototype at the current row, with cell contents cleared but
        // styles kept, and advances the row.
        int NextRow()
        {
            if (row >= 1048576) throw new System.IO.InvalidDataException("The cost worksheet exceeds the spreadsheet row limit.");
            System.Xml.Linq.XElement copied = CopyRow(costPrototype, row);
            foreach (System.Xml.Linq.XElement c in copied.Elements(S + "c")) c.Elements().Remove();
            cost.Element(S + "sheetData")!.Add(copied);
            return row++;
        }
        // Writes a heading across as many rows as its text needs. Only rows followed by more
        // heading text become break points, so the last heading row stays on the same page as the
        // item after it.
        void WriteHeading(string title, bool technical = false)
        {
            int wrote;
            do
            {
                wrote = NextRow();
                title = this.FormatCostRow(cost, wrote, title, technical ? CostRowRole.Technical : CostRowRole.Heading);
                if (title.Length > 0) itemRows.Add(wrote);
            } while (title.Length > 0);
        }
        foreach (TenderFamilyGroup group in items)
        {
            this.token.ThrowIfCancellationRequested();
            WriteHeading(group.Title);
            // A family without contexts is treated as its own single context.
            foreach (TenderFamilyGroup context in group.Contexts.Count > 0 ? group.Contexts : [group])
            {
                // A manual presentation keeps its stored description; otherwise the description is
                // resolved from the context's items.
                string description = context.HasManualPresentation ? context.Description
                    : BreakdownGeneralDescriptionResolver.Resolve(context.Description, context.Items, this.ar);
                if (!string.IsNullOrWhiteSpace(description)) WriteHeading(description, true);
                foreach (RenriRio.Core.Domain.BoqItem visible in context.Items)
                {
                    QsExportItem export = exported[visible.Id];
                    // The item row is taken directly rather than through NextRow, and it is always
                    // a break point.
                    int r = row++;
                    itemRows.Add(r);
                    System.Xml.Linq.XElement copiedCost = CopyRow(costPrototype, r);
                    foreach (System.Xml.Linq.XElement copiedCell in copiedCost.Elements(S + "c")) copiedCell.Elements().Remove();
                    cost.Element(S + "sheetData")!.Add(copiedCost);
                    string[] details = [.. ItemAnalysisNavigation.Details(export, this.ar), .. export.Analysis is null ? [] : ElectricalLengthAnalysis.ExportNotes(export.Analysis.Template, this.ar)];
                    System.Collections.Generic.IReadOnlyList<AnalysisDriver> drivers = export.Analysis is null ? [] : new AnalysisQuantityDependencies(export.Analysis.Template).ActiveDrivers(export.Analysis.Instance.Overrides);
                    // Card pages needed, at 20 lines each for components, drivers and notes: 45
                    // lines give (45 + 19) / 20 = 3, and an item with none still gets 1.
                    int needed = System.Math.Max(1, ((export.Analysis?.Template.Components.Count ?? 0) + drivers.Count + details.Length + 19) / 20);
                    // Each analysis sheet holds at most 800 card pages. When the next card would
                    // pass that, the current sheet's print area is closed and a numbered clone is
                    // started. The first card on a sheet is accepted even if it alone needs more.
                    if (cap > 0 && cap + needed > 800)
                    {
                        this.PrintArea(sheet, "$A$1:$K$" + (cursor - 1), pageBreaks, null);
                        string clone = this.Analysis(mech) + " " + ++sheetNumber;
                        this.book.CloneSheet(this.Analysis(mech), clone, new System.Xml.Linq.XElement(newSheet));
                        sheet = clone;
                        cursor = 1;
                        pageBreaks.Clear();
                        cap = 0;
                    }
                    cap += needed;
                    // WriteCard must run before WriteCost, which reads this item's entry in cards.
                    this.WriteCard(export, mech, r, sheet, details, drivers, ref cursor, template, templateMerge, templateLinks, pageBreaks);
                    bool ready = this.WriteCost(export, mech, r);
                    // Overwrites column B with the styled, height-fitted variant text. Any
                    // overflow continues on extra rows, and each of them is a break point.
                    string overflow = this.FormatCostRow(cost, r, visible.TenderVariant, CostRowRole.Item);
                    while (overflow.Length > 0) { int extra = NextRow(); overflow = this.FormatCostRow(cost, extra, overflow, CostRowRole.Item); itemRows.Add(extra); }
                    // The target points at the unit rate in column D. The cached rate is given
                    // only when the row's values could be cached.
                    this.targets[visible.Id] = new(this.Cost(mech), r, "D" + r, visible.Discipline, ready ? visible.FinalUnitRate : null) { CachedRateIsBlank = !ready };
                }
            }
        }

        // One blank row separates the last item from the total.
        int total = row + 1;
        this.totalRows[this.Cost(mech)] = total;
        System.Xml.Linq.XElement totalCopy = CopyRow(totalPrototype, total);
        foreach (System.Xml.Linq.XElement copiedCell in totalCopy.Elements(S + "c")) copiedCell.Elements().Remove();
        cost.Element(S + "sheetData")!.Add(totalCopy);
        Text(cost, "A" + total, this.ar ? mech ? "إجمالي الأعمال الميكانيكية" : "إجمالي الأعمال الكهربائية" : mech ? "Total Mechanical Works" : "Total Electrical Works");
        Merge(cost, "A" + total + ":E" + total);
        // Base amount and status columns differ by discipline: AF and AJ for mechanical, AG and AK
        // for electrical.
        string baseRange = mech ? "AF" : "AG";
        string statusRange = mech ? "AJ" : "AK";
        // The status column uses these codes: 1 means base scope ready, 2 means base scope
        // incomplete, and 3 and 4 are the same for the other scope. The live total is blank if any
        // base-scope row shows 2. Otherwise it sums the rows with status 1 and the base-scope
        // working-rate rows with status 5. Other-scope rows (3 and 7) are left out.
        Value(cost, baseRange + total, this.incompleteBase.Contains(discipline) ? null : this.plan.Items.Where(i => i.Item.Discipline == discipline && i.Item.IsBaseTenderScope).Sum(i => i.Item.FinalAmount),
            itemRows.Count == 0 ? "0" : $"IF(COUNTIF({statusRange}8:{statusRange}{row - 1},2)>0,\"\",SUMIF({statusRange}8:{statusRange}{row - 1},1,{baseRange}8:{baseRange}{row - 1})+SUMIF({statusRange}8:{statusRange}{row - 1},5,{baseRange}8:{baseRange}{row - 1}))");
        // The print area runs to column AG or AH down to the total row, and rows 1–7 are repeated
        // as print titles.
        this.PrintArea(this.Cost(mech), $"$A$1:${(mech ? "AG" : "AH")}${total}",
            CostPageBreaks(cost, itemRows, total), "$1:$7");
        // The column break is added after PrintArea, so it is placed after the row breaks
        // PrintArea inserts.
        NotesPageBoundary(cost);

        // When no card was written, template header rows 1–8 and their merges are restored, with
        // formula cell contents removed, so the sheet is not left empty.
        if (cursor == 1)
        {
            foreach (System.Xml.Linq.XElement copied in template.Where(r => (int)r.Attribute("r")! <= 8))
            {
                System.Xml.Linq.XElement newRow = CopyRow(copied, (int)copied.Attribute("r")!);
                foreach (System.Xml.Linq.XElement formula in newRow.Elements(S + "c").Where(c => c.Element(S + "f") is not null)) formula.Elements().Remove();
                analysis.Element(S + "sheetData")!.Add(newRow);
            }
            foreach (string range in templateMerge.Where(m => QsWorkbookPackage.AddressRow(m.Split(':').Last()) <= 8))
                Merge(analysis, range);
        }
        // The print area covers at least the first eight rows.
        int lastSection = System.Math.Max(8, cursor - 1);
        this.PrintArea(sheet, "$A$1:$K$" + lastSection, pageBreaks, null);
    }
    /// <summary>
    /// Writes one item's analysis card as one or more 33-row pages starting at cursor, advancing
    /// cursor by 33 per page and adding a page break before each page after row 1.
    /// </summary>
    private void WriteCard(QsExportItem export, bool mech, int costRow, string analysisName,
        string[] lengthNotes, System.Collections.Generic.IReadOnlyList<AnalysisDriver> drivers,
        ref int cursor, System.Xml.Linq.XElement[] prototype, string[] merges, System.Xml.Linq.XElement[] links, System.Collections.Generic.List<int> pageBreaks)
    {
        System.Xml.Linq.XElement sheet = this.Sheet(analysisName);
        QsExportAnalysis? a = export.Analysis;
        int total = a?.Template.Components.Count ?? 0;
        int driverCount = drivers.Count;
        int noteCount = lengthNotes.Length;
        // Same page count as the caller's, so the 800-page budget matches what is written.
        int segments = System.Math.Max(1, (total + driverCount + noteCount + 19) / 20);
        int head = cursor;
        System.Collections.Generic.List<int> tops = [];
        Dictionary<ComponentCostBucket, System.Collections.Generic.List<string>> bucketCosts = System.Enum.GetValues<ComponentCostBucket>().ToDictionary(b => b, _ => new System.Collections.Generic.List<string>());
        System.Collections.Generic.List<string> allCosts = [];
        System.Collections.Generic.List<string> states = [];
        // Maps the analysis template's own cell names to addresses on this sheet, so quantity
        // formulas can be rewritten to point at them.
        Dictionary<string, string> cellMap = new(System.StringComparer.Ordinal);
        System.Collections.Generic.List<AnalysisComponentResult> componentsForMap = a?.Calculation.Components ?? [];
        Dictionary<string, AnalysisInputStatus> componentStatuses = a is null ? [] : AnalysisInputReview.Assess(a.Template, a.Instance.Overrides, a.Calculation, this.plan.Project.PricingCurrency)
            .ToDictionary(s => s.ComponentId);
        for (int i = 0; i < total; i++)
        {
            // Component i is on page i / 20, at line i % 20, eight rows below the page top. With
            // head 1, component 25 is on page 1, at row 1 + 33 + 8 + 5 = 47.
            int page = i / 20, offset = i % 20, line = head + page * 33 + 8 + offset;
            AnalysisComponent component = componentsForMap[i].Component;
            cellMap[component.QuantityCell] = "D" + line;
            cellMap[component.RateCell] = "E" + line;
            cellMap[component.CostCell] = "F" + line;
        }
        for (int i = 0; i < driverCount; i++)
        {
            // Drivers continue the numbering after the components, so they can share a page with
            // the last components.
            int globalIndex = total + i, line = head + globalIndex / 20 * 33 + 8 + globalIndex % 20;
            cellMap[drivers[i].Cell] = "D" + line;
        }
        AnalysisQuantityFormulas? formulas = a is null ? null : new(a.Template, cellMap);
        for (int page = 0; page < segments; page++)
        {
            this.token.ThrowIfCancellationRequested();
            int top = cursor;
            tops.Add(top);
            // The break row is the last row of the previous page.
            if (top > 1) pageBreaks.Add(top - 1);
            // A page occupies rows top to top + 32.
            if (top + 32 > 1048576) throw new System.IO.InvalidDataException("The analysis exceeds Excel's 1,048,576-row limit. No item was dropped.");
            foreach (System.Xml.Linq.XElement source in prototype)
            {
                // Prototype row r lands at top + r − 1. Cells holding formulas lose their
                // children, so no template formula or cached value is carried over.
                System.Xml.Linq.XElement copied = CopyRow(source, top + (int)source.Attribute("r")! - 1);
                foreach (System.Xml.Linq.XElement formulaCell in copied.Elements(S + "c").Where(c => c.Element(S + "f") is not null)) formulaCell.Elements().Remove();
                sheet.Element(S + "sheetData")!.Add(copied);
            }
            foreach (string range in merges) Merge(sheet, TranslateRange(range, top - 1));
            foreach (System.Xml.Linq.XElement copied in links)
            {
                System.Xml.Linq.XElement link = new(copied);
                link.SetAttributeValue("ref", TranslateRange((string)link.Attribute("ref")!, top - 1));
                sheet.Element(S + "hyperlinks")!.Add(link);
            }
            // A(top+2) shows the project name from the summary's B6. D(top+4) shows the analysis
            // title on the first page and the item number on later pages.
            Value(sheet, "A" + (top + 2), null, Ref(this.Summary, "B6"));
            Text(sheet, "B" + (top + 4), export.Item.ItemNumber);
            Text(sheet, "D" + (top + 4), page == 0 ? export.Item.ItemAnalysisTitle : export.Item.ItemNumber);
            // Only the first page defines the item's navigation anchor name, pointing at the
            // card's first cell.
            if (page == 0) this.book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames")!.Add(
                new System.Xml.Linq.XElement(S + "definedName", new System.Xml.Linq.XAttribute("name", ItemAnalysisNavigation.Anchor(export.Item.Id)), Ref(analysisName, "$A$" + top)));
            // Mirrors the item's unit from column C of its cost row, or stays blank when that cell
            // is blank.
            Value(sheet, "A" + (top + 5), null, $"IF({Ref(this.Cost(mech), "C" + costRow)}=\"\",\"\",{Ref(this.Cost(mech), "C" + costRow)})");
            List<string> costStatusTotals = [], costItemTotals = [];
            for (int i = 0; i < 20; i++)
            {
                int index = page * 20 + i, line = top + 8 + i;
                // Each of the 20 lines is cleared first, so unused lines on the last page keep no
                // template content.
                foreach (string blank in new[] { "A", "B", "C", "D", "E", "F", "G", "L" }) Value(sheet, blank + line, null);
                // Lines past the components show drivers first, then length notes; any lines left
                // over stay blank.
                if (index >= total)
                {
                    int driverIndex = index - total;
                    if (driverIndex < driverCount)
                    {
                        AnalysisDriver driver = drivers[driverIndex];
                        string label = driver.Label.Display(this.ar ? "ar" : "en");
                        Text(sheet, "B" + line, label); Text(sheet, "C" + line, driver.Unit);
                        ProjectAnalysisOverride overrides = a!.Instance.Overrides;
                        decimal? current = AnalysisQuantityFormulas.DriverValue(driver, overrides);
                        // A driver with a known value may carry the override's Excel formula; an
                        // unknown value gets neither a value nor a formula.
                        Value(sheet, "D" + line, current, current is { } value ? overrides.NumericInput("driver:" + driver.Cell, value)?.ExcelFormula : null);
                        this.WrapRow(sheet, line, "B", label, 44);
                    }
                    else if (driverIndex - driverCount < noteCount)
                    {
                        string note = lengthNotes[driverIndex - driverCount];
                        Text(sheet, "B" + line, note); this.WrapRow(sheet, line, "B", note, 44);
                    }
                    continue;
                }
                AnalysisComponentResult result = componentsForMap[index];
                AnalysisComponent c = result.Component;
                AnalysisInputStatus status = componentStatuses[c.Id];
                Text(sheet, "B" + line, c.Label.Display(this.ar ? "ar" : "en")); Text(sheet, "C" + line, c.Unit);
                this.WrapRow(sheet, line, "B", c.Label.Display(this.ar ? "ar" : "en"), 44);
                Value(sheet, "A" + line, index + 1);
                // The quantity uses the rewritten template formula, and its cached value is kept
                // only when the quantity is known.
                Value(sheet, "D" + line, status.QuantityKnown ? result.Quantity : null, formulas!.Quantity(result, a!.Instance.Overrides));
                Value(sheet, "E" + line, status.RateKnown ? result.UnitRate : null, status.RateKnown ? a.Instance.Overrides.NumericInput("rate:" + c.Id, result.UnitRate)?.ExcelFormula : null);
                bool complete = status.State == AnalysisInputState.Priced;
                // Column L holds 1 when the line is usable and 2 otherwise. A priced component
                // gets the constant 1; other lines re-check label, unit and non-negative numbers
                // in Excel.
                Value(sheet, "L" + line, status.QuantityKnown && status.RateKnown ? 1 : 2, complete ? "1" : $"IF(AND(B{line}<>\"\",C{line}<>\"\",ISNUMBER(D{line}),D{line}>=0,ISNUMBER(E{line}),E{line}>=0),1,2)");
                // For a complete component the formula is the plain product, and the cached value is
                // the computed cost.
                Value(sheet, "F" + line, status is { QuantityKnown: true, RateKnown: true } ? result.Cost : null, complete ? $"D{line}*E{line}" : $"IF(L{line}=1,D{line}*E{line},\"\")");
                Value(sheet, "G" + line, null, $"IF(L{line}=1,\"{(this.ar ? "مكتمل" : "Ready")}\",\"{(this.ar ? "مدخلات ناقصة" : "Incomplete inputs")}\")");
                bucketCosts[c.Bucket].Add("F" + line); allCosts.Add("F" + line); states.Add("L" + line);
                costStatusTotals.Add("F" + line); costItemTotals.Add("L" + line);
            }
            // Counts the components on this page: with 25 components, page 0 gets 20, page 1 gets
            // 5, and a page with only drivers gets 0.
            Value(sheet, "M" + (top + 4), System.Math.Min(20, System.Math.Max(0, total - page * 20)));
            // M(top+5) counts lines whose status is not 1. M(top+6) is 1 when that count is 0, but
            // it is overwritten below by the card-wide status.
            Value(sheet, "M" + (top + 5), null, costItemTotals.Count == 0 ? "0" : Sum(costItemTotals.Select(s => "IF(" + s + "=1,0,1)")));
            Value(sheet, "M" + (top + 6), null, costItemTotals.Count == 0 ? "0" : $"IF(M{top + 5}=0,1,0)");
            Value(sheet, "A" + (top + 29), null);
            Value(sheet, "A" + (top + 30), null);
            cursor += 33;
        }
        // Records where the card lives, so WriteCost can tie readiness to M(start+6) and bucket
        // costs to each page's totals.
        this.cards[export.Item.Id] = new(analysisName, head, tops, bucketCosts, allCosts, states);
        bool incomplete = a is not null && componentStatuses.Values.Any(s => !a.Template.Components.Any(c => c.Id == s.ComponentId)
            && (!s.QuantityKnown || !s.RateKnown));
        bool profileReady = (a?.Template.MechanicalProfileId.Length > 0 || a?.Template.ElectricalProfileId.Length > 0) && states.Count == 0 && !incomplete;
        string cardStatus = profileReady
            ? "1" : states.Count == 0 || incomplete ? "0" : $"IF(COUNTIF(L{head + 8}:L{cursor - 6},2)=0,1,0)";
        foreach (int top in tops)
        {
            Value(sheet, "M" + (top + 6), null, cardStatus);
            // Every page repeats the whole card's direct total by summing column F over the full
            // card range; with head 1 and two pages that range is F9:F61.
            Value(sheet, "K" + (top + 9), a?.Calculation.DirectTotal, $"IF(M{top + 6}=1,SUM(F{head + 8}:F{cursor - 6}),\"\")");
            // K(top+11), K(top+13), K(top+15) and K(top+17) mirror the cost row's dry cost, unit
            // rate, quantity and amount columns for this discipline.
            foreach ((int Subtotal, string Column) in new[] { (11, mech ? "V" : "W"), (13, "D"), (15, mech ? "AE" : "AF"), (17, mech ? "AF" : "AG") })
                Value(sheet, "K" + (top + Subtotal), null, $"IF({Ref(this.Cost(mech), Column + costRow)}=\"\",\"\",{Ref(this.Cost(mech), Column + costRow)})");
            foreach (ComponentCostBucket bucket in System.Enum.GetValues<ComponentCostBucket>())
            {
                // Bucket totals are per page, counting only this page's component lines top+8 to
                // top+27. Each bucket's total goes in column M at row top + 8 + the bucket's
                // numeric value.
                string bucketTotal = Sum(bucketCosts[bucket].Where(address => QsWorkbookPackage.AddressRow(address) >= top + 8 && QsWorkbookPackage.AddressRow(address) <= top + 27));
                Value(sheet, "M" + (top + 8 + (int)bucket), null, $"IF(M{top + 6}=1,{bucketTotal},\"\")");
            }
        }
    }
    /// <summary>
    /// Writes one item's cost row: descriptive cells, a status code, factor rates, and the pricing
    /// chain as formulas with cached values. It returns whether those values could be cached.
    /// </summary>
    private bool WriteCost(QsExportItem export, bool mech, int r)
    {
        RenriRio.Core.Domain.BoqItem i = export.Item;
        System.Xml.Linq.XElement sheet = this.Sheet(this.Cost(mech));
        CardMap map = this.cards[i.Id];
        QsExportAnalysis? a = export.Analysis;
        // Status, quantity and amount columns shift by one between disciplines.
        string status = mech ? "AJ" : "AK", code = mech ? "AE" : "AF", total = mech ? "AF" : "AG";
        Text(sheet, "A" + r, i.Section.Length > 0 ? i.Section : i.System);
        Text(sheet, "B" + r, i.TenderVariant);
        Text(sheet, "C" + r, i.Unit);
        Text(sheet, "E" + r, ItemAnalysisNavigation.Label(this.ar));
        ItemAnalysisNavigation.Add(sheet, r, i);
        WorkbookCellNotes.Add(this.book, this.Cost(mech), sheet, r, ItemAnalysisNavigation.ManualNotes(export));
        Text(sheet, (mech ? "G" : "H") + r, i.Supplier);
        // The quantity gets no cached value when its source is unresolved; its formula comes from
        // the item's numeric input, if one exists.
        Value(sheet, code + r, i.HasUnresolvedSourceQuantity ? null : i.Quantity, i.NumericInputExcelFormula("Quantity", i.Quantity));
        if (mech) Value(sheet, "AG" + r, i.SourceOccurrences.Count);
        else Text(sheet, "AH" + r, i.Id.ToString());
        // True when any rate or cost input is present; otherwise the status is fixed at the
        // incomplete code.
        bool cachedReady = i.HasEnteredRate || i.QsAppliedCosts is not null || i.EffectiveMaterialSupplyRate != 0 || i.EffectiveAccessories != 0 || i.EffectiveInstallationLabour != 0 || i.EffectivePlantAndEquipment != 0 || i.CivilWorks != 0 || i.Excavation != 0 || i.Backfilling != 0;
        // An analysis counts as approved only when applied costs exist and every assessed input is
        // priced, included or excluded. Applied costs without such an analysis make a working
        // rate.
        bool approvedAnalysis = i.QsAppliedCosts is not null && a is not null && AnalysisInputReview.Assess(a.Template, a.Instance.Overrides, a.Calculation, this.plan.Project.PricingCurrency)
            .All(c => c.State is AnalysisInputState.Priced or AnalysisInputState.Included or AnalysisInputState.Excluded);
        bool workingRate = i.QsAppliedCosts is not null && !approvedAnalysis;
        string readyFormula = $"AND(ISNUMBER({code}{r}),{code}{r}>=0,C{r}<>\"\"" + (approvedAnalysis ? "," + Ref(map.Sheet, "M" + (map.Start + 6)) + "=1" : string.Empty) + ")";
        // Status codes: 1 is base scope ready and 3 other scope ready; 5 and 7 are the same for
        // working rates; 2 and 4 are incomplete base and other scope.
        int readyCode = workingRate ? i.IsBaseTenderScope ? 5 : 7 : i.IsBaseTenderScope ? 1 : 3;
        int incompleteCode = i.IsBaseTenderScope ? 2 : 4;
        // The status formula re-checks quantity and unit in Excel and, for an approved analysis,
        // also the card status.
        Value(sheet, status + r, null, cachedReady ? $"IF({readyFormula},{readyCode},{incompleteCode})" : Num(incompleteCode));
        string outcome = workingRate ? this.ar ? "سعر محفوظ · التحليل يحتاج مراجعة" : "Saved rate · analysis review required"
            : this.ar ? "مكتمل" : "Ready";
        Value(sheet, (mech ? "AI" : "AJ") + r, null, $"IF({status}{r}={readyCode},\"{outcome}\",\"{(this.ar ? "مدخلات ناقصة" : "Incomplete inputs")}\")");
        // Caching needs more than cachedReady: a resolved non-negative quantity, a unit, and for
        // an approved analysis known quantity and rate on every input.
        bool cacheReady = cachedReady
            && !i.HasUnresolvedSourceQuantity && i.Quantity >= 0 && !string.IsNullOrWhiteSpace(i.Unit)
            && (!approvedAnalysis || a is not null && AnalysisInputReview.Assess(a.Template, a.Instance.Overrides, a.Calculation, this.plan.Project.PricingCurrency).All(s => s.QuantityKnown && s.RateKnown));
        // A single such base-scope item blanks the discipline's cached total on its cost sheet and
        // in the summary.
        if (!cacheReady && i.IsBaseTenderScope) this.incompleteBase.Add(i.Discipline);
        string material = mech ? "H" : "I", accessories = mech ? "I" : "J", vat = mech ? "J" : "K", direct = mech ? "K" : "L";
        string transport = mech ? "L" : "M", toolsPlant = mech ? "N" : "N", civil = mech ? "O" : "P", excavation = mech ? "P" : "Q";
        string backfill = mech ? "Q" : "R", labour = mech ? "R" : "S";
        string plant = "AB", waste = mech ? "M" : "AI";
        string testing = mech ? "AH" : "T", testingRate = mech ? "T" : "U", site = mech ? "U" : "V", dry = mech ? "V" : "W", riskOverhead = mech ? "W" : "X";
        // Factor columns follow key order. Electrical rows have no wastage rate column (null), so
        // their wastage factor is linked or written as a number instead.
        string?[] factorColumns = mech ? ["X", "Y", "Z", "AA", "AB", "AC", "AD"] : ["Y", "Z", null, "AA", "AC", "AD", "AE"];
        // Rates are zeroed where applied costs already cover them. Wastage is zeroed when owned.
        // Tools, testing and site are zeroed when installation factors are excluded. Testing is
        // also zeroed when an applied testing cost exists without a separate commercial risk.
        decimal[] rates = [i.VatRate, i.TransportationRate, i.QsAppliedCosts?.OwnsWastage == true ? 0 : i.WastageRate,
            i.QsAppliedCosts?.ExcludeInstallationFactors == true ? 0 : i.ToolsRate,
            i.QsAppliedCosts?.TestingCost.HasValue == true && !i.HasSeparateCommercialTcRisk ? 0 : i.QsAppliedCosts?.ExcludeInstallationFactors == true ? 0 : i.TestingRate,
            i.QsAppliedCosts?.ExcludeInstallationFactors == true ? 0 : i.HseQaQcBimRate, i.OverheadsRate];
        string[] keys = ["vat", "transport", "waste", "tools", "testing", "site", "overhead"];
        for (int f = 0; f < keys.Length; f++)
        {
            string? column = factorColumns[f];
            if (column is not null) Value(sheet, column + r, rates[f], this.Factor(keys[f], rates[f], r, null));
        }
        // With an approved analysis, a bucket becomes the sum of the card pages' bucket totals
        // plus the gap to the item's current value, so formula and cache agree. A current value of
        // 120 against a bucket of 100 gives SUM(...)+20, and 95 gives SUM(...)-5.
        string Bucket(ComponentCostBucket b, decimal current)
        {
            if (!approvedAnalysis || a is null || map.Costs[b].Count == 0) return Num(current);
            decimal delta = current - a.Calculation.Buckets.GetValueOrDefault(b);
            return Sum(map.Segments.Select(top => Ref(map.Sheet, "M" + (top + 8 + (int)b)))) + (delta == 0 ? string.Empty : delta > 0 ? "+" + Num(delta) : Num(delta));
        }
        // Each pricing cell is blank unless the status equals the ready code, and its cached value
        // is written only when the row is cache-ready.
        void Pricing(string col, decimal value, string formula) => Value(sheet, col + r, cacheReady ? value : null, $"IF({status}{r}={readyCode},{formula},\"\")");
        // Links a factor to this row's own rate cell when the discipline has one, and otherwise to
        // the shared value or a literal.
        string FactorOf(string key) => this.Factor(key, rates[System.Array.IndexOf(keys, key)], r, factorColumns[System.Array.IndexOf(keys, key)]);
        string WorkingMaterial = Bucket(ComponentCostBucket.Material, i.EffectiveMaterialSupplyRate), WorkingAccessories = Bucket(ComponentCostBucket.Accessories, i.EffectiveAccessories),
            WorkingInstallation = Bucket(ComponentCostBucket.InstallationLabour, i.EffectiveInstallationLabour), WorkingPlant = Bucket(ComponentCostBucket.Equipment, i.EffectivePlantAndEquipment),
            WorkingCivil = Bucket(ComponentCostBucket.CivilWorks, i.CivilWorks), WorkingExcavation = Bucket(ComponentCostBucket.Excavation, i.Excavation),
            WorkingBackfill = Bucket(ComponentCostBucket.Backfilling, i.Backfilling), WorkingTesting = Bucket(ComponentCostBucket.TestingCommissioning, i.QsAppliedCosts?.TestingCost ?? 0);
        // An entered numeric input formula takes precedence over the analysis bucket.
        Pricing(material, i.EffectiveMaterialSupplyRate, i.NumericInputExcelFormula("MaterialSupplyRate", i.EffectiveMaterialSupplyRate) ?? WorkingMaterial);
        Pricing(accessories, i.EffectiveAccessories, i.NumericInputExcelFormula("Accessories", i.EffectiveAccessories) ?? WorkingAccessories);
        // VAT applies to material plus accessories; those three together form the direct material
        // cost.
        Pricing(vat, i.VatCost, $"({material}{r}+{accessories}{r})*{FactorOf("vat")}");
        Pricing(direct, i.TotalMaterialCost, $"{material}{r}+{accessories}{r}+{vat}{r}");
        // With an approved transport cost, the transport bucket is used and only storage is
        // charged as a factor; otherwise both factors apply to the direct material cost.
        Pricing(transport, i.TransportationCost + i.Pricing.StorageHandlingCost, i.QsAppliedCosts?.TransportationCost is { } approvedTransport
            ? $"{Bucket(ComponentCostBucket.Transportation, approvedTransport)}+{direct}{r}*{this.Factor("storage", i.StorageHandlingRate, r)}"
            : $"{direct}{r}*({FactorOf("transport")}+{this.Factor("storage", i.StorageHandlingRate, r)})");
        Pricing(waste, i.Pricing.MaterialWastageCost, $"{direct}{r}*{FactorOf("waste")}");
        // Mechanical rows put tools, the plant factor and working plant in one column. Electrical
        // rows keep only tools here and put plant in column O, with its rate in AB.
        Pricing(toolsPlant, mech ? i.Pricing.ToolsAndEquipmentCost + i.Pricing.PlantEquipmentFactorCost + i.EffectivePlantAndEquipment
            : i.Pricing.ToolsAndEquipmentCost, $"{direct}{r}*{FactorOf("tools")}" + (mech ? $"+{direct}{r}*{this.Factor("plant", i.QsAppliedCosts?.ExcludeInstallationFactors == true || i.QsAppliedCosts?.OwnsPlantEquipment == true ? 0 : i.PlantEquipmentRate, r)}+{WorkingPlant}" : string.Empty));
        if (!mech)
        {
            Value(sheet, plant + r, i.QsAppliedCosts?.ExcludeInstallationFactors == true || i.QsAppliedCosts?.OwnsPlantEquipment == true ? 0 : i.PlantEquipmentRate, this.Factor("plant", i.QsAppliedCosts?.ExcludeInstallationFactors == true || i.QsAppliedCosts?.OwnsPlantEquipment == true ? 0 : i.PlantEquipmentRate, r));
            Pricing("O", i.EffectivePlantAndEquipment + i.Pricing.PlantEquipmentFactorCost, $"{WorkingPlant}+{direct}{r}*{plant}{r}");
        }
        Pricing(civil, i.CivilWorks, WorkingCivil);
        Pricing(excavation, i.Excavation, WorkingExcavation);
        Pricing(backfill, i.Backfilling, WorkingBackfill);
        Pricing(labour, i.EffectiveInstallationLabour, WorkingInstallation);
        // Subtotal before testing: direct material plus the following cost columns, L–R for
        // mechanical or M–S plus AI for electrical. Mechanical rows also show it in column S.
        string beforeTest = mech ? $"{direct}{r}+SUM(L{r}:R{r})" : $"{direct}{r}+SUM(M{r}:S{r})+AI{r}";
        if (mech) Pricing("S", i.TotalDirectCost, beforeTest);
        decimal approvedTesting = i.QsAppliedCosts?.TestingCost ?? 0;
        Pricing(testing, approvedTesting, WorkingTesting);
        Pricing(testingRate, i.Pricing.CommercialTestingContingencyCost, $"({beforeTest})*{FactorOf("testing")}");
        Pricing(site, i.HseQaQcBimCost, $"({beforeTest})*{FactorOf("site")}");
        // Dry cost adds testing contingency, site costs and applied testing to that subtotal.
        Pricing(dry, i.DryCost, $"({beforeTest})+{testingRate}{r}+{site}{r}+{testing}{r}");
        string risk = this.Factor("risk", i.RiskContingencyRate, r);
        // Risk applies to dry cost, and overhead to dry cost plus risk: dry 1000, risk 0.05 and
        // overhead 0.1 give 50 + 1050 × 0.1 = 155.
        Pricing(riskOverhead, i.Pricing.RiskContingencyCost + i.CorporateOverheadCost,
            $"{dry}{r}*{risk}+({dry}{r}+{dry}{r}*{risk})*{FactorOf("overhead")}");
        // An entered rate is kept as entered. Otherwise the unit rate is rounded up to a whole
        // number after the margin: (1000 + 155) / (1 − 0.15) = 1358.8 becomes 1359.
        Pricing("D", i.FinalUnitRate, i.HasEnteredRate
            ? i.NumericInputExcelFormula("EditableFinalUnitRate", i.FinalUnitRate) ?? Num(i.FinalUnitRate)
            : $"ROUNDUP(({dry}{r}+{riskOverhead}{r})/(1-{this.Factor("margin", i.TargetProfitMarginRate, r)}),0)");
        Pricing(total, i.FinalAmount, $"D{r}*{code}{r}");
        // Rows that cannot be cached get an empty-string formula cache in the rate and amount
        // cells, matching what their IF formulas show when not ready.
        if (!cacheReady)
        {
            System.Xml.Linq.XElement costRow = Row(sheet, r);
            QsWorkbookPackage.SetEmptyStringFormulaCache(QsWorkbookPackage.Cell(costRow, "D"));
            QsWorkbookPackage.SetEmptyStringFormulaCache(QsWorkbookPackage.Cell(costRow, total));
        }
        return cacheReady;
    }
    /// <summary>
    /// Fills the summary from both discipline totals, so it needs totalRows from both
    /// WriteDiscipline passes.
    /// </summary>
    private void WriteSummary()
    {
        System.Xml.Linq.XElement sheet = this.Sheet(this.Summary);
        Text(sheet, "B6", this.plan.Project.ProjectName); Text(sheet, "B7", this.plan.Project.PricingCurrency);
        // The pricing date is written as an OLE Automation date serial, the number Excel stores
        // for a date.
        Value(sheet, "F7", (decimal)this.plan.Project.QsProfile.PricingDate.ToDateTime(System.TimeOnly.MinValue).ToOADate());
        Value(sheet, "F10", this.incompleteBase.Contains(RenriRio.Core.Domain.MepDiscipline.Mechanical) ? null : this.plan.Items.Where(i => i.Item.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical && i.Item.IsBaseTenderScope).Sum(i => i.Item.FinalAmount), Ref(this.Cost(true), "AF" + this.totalRows[this.Cost(true)]));
        Value(sheet, "F11", this.incompleteBase.Contains(RenriRio.Core.Domain.MepDiscipline.Electrical) ? null : this.plan.Items.Where(i => i.Item.Discipline == RenriRio.Core.Domain.MepDiscipline.Electrical && i.Item.IsBaseTenderScope).Sum(i => i.Item.FinalAmount), Ref(this.Cost(false), "AG" + this.totalRows[this.Cost(false)]));
        // The grand total formula stays blank unless both discipline totals are numbers. Its cache
        // is blank when any discipline has an incomplete base item.
        Value(sheet, "F13", this.incompleteBase.Count > 0 ? null : (decimal?)this.plan.Items.Where(i => i.Item.IsBaseTenderScope).Sum(i => i.Item.FinalAmount), "IF(AND(ISNUMBER(F10),ISNUMBER(F11)),SUM(F10:F11),\"\")");
        string[] statuses = [Ref(this.Cost(true), "AJ8:AJ" + this.totalRows[this.Cost(true)]), Ref(this.Cost(false), "AK8:AK" + this.totalRows[this.Cost(false)])];
        // In both cost sheets, from row 8 to the total row, complete counts every ready code (1,
        // 3, 5, 7), incomplete counts only working-rate codes (5, 7), and active counts any
        // numeric status.
        string complete = string.Join("+", statuses.Select(s => $"COUNTIF({s},1)+COUNTIF({s},3)+COUNTIF({s},5)+COUNTIF({s},7)"));
        string incomplete = string.Join("+", statuses.Select(s => $"COUNTIF({s},5)+COUNTIF({s},7)"));
        string active = string.Join("+", statuses.Select(s => "COUNT(" + s + ")"));
        // Shows counts such as Priced / active items: 8 / 10, and nothing when no status is
        // numeric.
        Value(sheet, "A15", null, $"IF(({active})=0,\"\",\"{(this.ar ? "البنود المكتملة / النشطة: " : "Priced / active items: ")}\"&({complete})&\" / \"&({active}))");
        // Ready appears only when every active item is complete and none uses a working rate;
        // otherwise the review message appears.
        Value(sheet, "A16", null, $"IF(({active})=0,\"\",IF(AND(({complete})=({active}),({incomplete})=0),\"{(this.ar ? "مكتمل" : "Ready")}\",\"{(this.ar ? "راجع التحليلات المشار إليها؛ الأسعار المحفوظة محفوظة دون اعتماد تحليل جديد." : "Review flagged analyses; saved prices are retained without approving a new analysis.")}\"))");
    }
    /// <summary>
    /// Deep-copies a row and renumbers it and each of its cells to the target row, keeping each
    /// cell's column.
    /// </summary>
    private static System.Xml.Linq.XElement CopyRow(System.Xml.Linq.XElement source, int row) { var r = new System.Xml.Linq.XElement(source); r.SetAttributeValue("r", row); foreach (var c in r.Elements(S + "c")) c.SetAttributeValue("r", QsWorkbookPackage.Column((string)c.Attribute("r")!) + row); return r; }

    /// <summary>
    /// Turns on wrap text for one cell through a cached cloned format and grows the row to an
    /// estimated height for the text. Heights are never reduced.
    /// </summary>
    private void WrapRow(System.Xml.Linq.XElement sheet, int number, string column, string text, int width)
    {
        System.Xml.Linq.XElement row = Row(sheet, number);
        System.Xml.Linq.XElement cell = QsWorkbookPackage.Cell(row, column);
        System.Xml.Linq.XElement sheets = this.book.Xml("xl/styles.xml").Root!;
        System.Xml.Linq.XElement formats = sheets.Element(S + "cellXfs")!;
        uint current = (uint?)cell.Attribute("s") ?? 0;
        if (!this.wrappedStyles.TryGetValue(current, out uint style))
        {
            System.Xml.Linq.XElement style0 = new(formats.Elements().ElementAt((int)current));
            System.Xml.Linq.XElement? alignment = style0.Element(S + "alignment");
            if (alignment is null)
            {
                alignment = new(S + "alignment");
                System.Xml.Linq.XElement? protection = style0.Element(S + "protection");
                if (protection is null) style0.Add(alignment);
                else protection.AddBeforeSelf(alignment);
            }
            alignment.SetAttributeValue("wrapText", 1);
            style0.SetAttributeValue("applyAlignment", 1);
            style = (uint)formats.Elements().Count();
            formats.Add(style0);
            formats.SetAttributeValue("count", style + 1);
            this.wrappedStyles.Add(current, style);
        }
        cell.SetAttributeValue("s", style);
        // Estimates 15 points per wrapped line plus 6, at max(10, width − 5) characters per line.
        // Width 44 gives 39 characters, so 100 characters take 3 lines and 51 points.
        int lines = text.Replace("\r", "").Split('\n').Sum(line => System.Math.Max(1, (int)System.Math.Ceiling(line.Length / (double)System.Math.Max(10, width - 5)))) * 15 + 6;
        // Unlike cost rows, analysis text is not split, so anything taller than 409 points stops
        // the export.
        if (lines > 409) throw new System.IO.InvalidDataException("Description exceeds Excel row-height capacity; shorten or divide the source description before export.");
        row.SetAttributeValue("ht", System.Math.Max((double?)row.Attribute("ht") ?? 15, lines));
        row.SetAttributeValue("customHeight", 1);
    }
    // Approximate Excel's manual breaks with the printer's paper size, orientation,
    // margins and print scale. An item whose rows would cross a page boundary starts on the next page.
    private static System.Collections.Generic.IReadOnlyList<int> CostPageBreaks(System.Xml.Linq.XElement sheet, System.Collections.Generic.IReadOnlyList<int> items, int total)
    {
        System.Xml.Linq.XElement? setup = sheet.Element(S + "pageSetup");
        bool landscape = (string?)setup?.Attribute("orientation") == "landscape";
        // Paper codes 1, 5 and 8 map to their sizes in points; any other code, including the
        // default 9, uses 595 × 842.
        int paper = (int?)setup?.Attribute("paperSize") ?? 9;
        (double Width, double Height) paperSize = paper switch { 1 => (612, 792), 5 => (612, 1008), 8 => (842, 1191), _ => (595, 842) };
        System.Xml.Linq.XElement? margins = sheet.Element(S + "pageMargins");
        // Printable height uses the paper width when landscape and subtracts the top and bottom
        // margins, in inches times 72 (0.75 each by default). Default portrait gives 842 − 108 =
        // 734 points.
        double printable = (landscape ? paperSize.Width : paperSize.Height)
            - 72 * ((double?)margins?.Attribute("top") ?? .75) - 72 * ((double?)margins?.Attribute("bottom") ?? .75);
        double scale = (double?)setup?.Attribute("scale") ?? 100;
        // Capacity is in unscaled row points: at scale 50, a page holds 1468 points of rows.
        double capacity = printable * 100 / scale;
        System.Collections.Generic.Dictionary<int, double> rows = sheet.Element(S + "sheetData")!.Elements(S + "row")
            .ToDictionary(r => (int)r.Attribute("r")!, r => (double?)r.Attribute("ht") ?? 15);
        // Rows 1–7 repeat on every page, so each page starts with their height; a row without ht
        // counts as 15 points.
        double heading = System.Linq.Enumerable.Range(1, 7).Sum(n => rows.GetValueOrDefault(n, 15));
        double fixedHeading = heading;
        int start = 8;
        System.Collections.Generic.List<int> breaks = [];
        // Each entry ends a block that starts after the previous entry. The total row is the last
        // block, so it travels with the blank row before it.
        foreach (int addition in items.Concat([total]))
        {
            double height = System.Linq.Enumerable.Range(start, addition - start + 1).Sum(n => rows.GetValueOrDefault(n, 15));
            // Breaks only when the page already holds a block, so a block taller than a page is
            // still placed on an empty page. The break sits on the row before the block.
            if (heading > fixedHeading && heading + height > capacity) { breaks.Add(start - 1); heading = fixedHeading; }
            heading += height; start = addition + 1;
        }
        return breaks;
    }
    /// <summary>
    /// Shifts every row number in a range by delta, keeping columns and $ markers: A1:K3 with delta
    /// 33 becomes A34:K36.
    /// </summary>
    private static string TranslateRange(string range, int delta) => System.Text.RegularExpressions.Regex.Replace(range, @"(\$?[A-Z]+)(\$?)(\d+)", m => m.Groups[1].Value + m.Groups[2].Value + (int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) + delta).ToString());
    /// <summary>
    /// Adds one merged range, creating mergeCells right after sheetData when it is missing, and
    /// keeps the count attribute in step.
    /// </summary>
    private static void Merge(System.Xml.Linq.XElement sheet, string range)
    {
        System.Xml.Linq.XElement merges = sheet.Element(S + "mergeCells") ?? new(S + "mergeCells");
        if (merges.Parent is null) sheet.Element(S + "sheetData")!.AddAfterSelf(merges);
        merges.Add(new System.Xml.Linq.XElement(S + "mergeCell", new System.Xml.Linq.XAttribute("ref", range)));
        merges.SetAttributeValue("count", ((int?)merges.Attribute("count") ?? 0) + 1);
    }
    /// <summary>
    /// Replaces the sheet's Print_Area and Print_Titles defined names and its manual row breaks.
    /// The sheet's position in the workbook's sheet list is used as its localSheetId.
    /// </summary>
    private void PrintArea(string name, string area, System.Collections.Generic.IReadOnlyList<int> breaks, string? repeat)
    {
        System.Collections.Generic.IReadOnlyList<(string Name, string Part)> sheets = this.book.Sheets;
        int index = sheets.ToList().FindIndex(s => s.Name == name);
        System.Xml.Linq.XElement definitions = this.book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames")!;
        definitions.Elements().Where(n => (int?)n.Attribute("localSheetId") == index && ((string)n.Attribute("name")! == "_xlnm.Print_Area" || (string)n.Attribute("name")! == "_xlnm.Print_Titles")).Remove();
        definitions.Add(new System.Xml.Linq.XElement(S + "definedName", new System.Xml.Linq.XAttribute("name", "_xlnm.Print_Area"), new System.Xml.Linq.XAttribute("localSheetId", index), Ref(name, area)));
        if (repeat is not null) definitions.Add(new System.Xml.Linq.XElement(S + "definedName", new System.Xml.Linq.XAttribute("name", "_xlnm.Print_Titles"), new System.Xml.Linq.XAttribute("localSheetId", index), Ref(name, repeat)));
        System.Xml.Linq.XElement sheet = this.Sheet(name);
        sheet.Elements(S + "rowBreaks").Remove();
        if (breaks.Count > 0)
        {
            // Each break spans every column, up to 16383, the last zero-based column index.
            System.Xml.Linq.XElement rowBreaks = new(S + "rowBreaks", new System.Xml.Linq.XAttribute("count", breaks.Count), new System.Xml.Linq.XAttribute("manualBreakCount", breaks.Count),
                breaks.Select(b => new System.Xml.Linq.XElement(S + "brk", new System.Xml.Linq.XAttribute("id", b), new System.Xml.Linq.XAttribute("min", 0), new System.Xml.Linq.XAttribute("max", 16383), new System.Xml.Linq.XAttribute("man", 1))));
            // rowBreaks must come before colBreaks and the other listed elements in the worksheet
            // schema.
            System.Xml.Linq.XElement? next = sheet.Elements().FirstOrDefault(e => new[] { "colBreaks", "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst" }.Contains(e.Name.LocalName));
            if (next is null) sheet.Add(rowBreaks); else next.AddBeforeSelf(rowBreaks);
        }
    }
    /// <summary>
    /// Normalises a package before saving: root namespaces, font child order, protection,
    /// calculation settings, row and cell order, dimensions, unlocked formats and the calculation
    /// chain. PrepareRuntimeLayoutAsset uses it too.
    /// </summary>
    public static void Finish(QsWorkbookPackage book)
    {
        foreach (string part in new[] { "[Content_Types].xml", "_rels/.rels", "xl/_rels/workbook.xml.rels", "xl/externalLinks/_rels/externalLink1.xml.rels" }.Where(book.HasPart))
        {
            System.Xml.Linq.XElement root = book.Xml(part).Root!;
            // On these package parts, declarations of the root's own namespace are removed and it
            // is declared again as the default namespace.
            root.Attributes().Where(a => a.IsNamespaceDeclaration && a.Value == root.Name.NamespaceName).Remove();
            root.SetAttributeValue("xmlns", root.Name.NamespaceName);
        }
        // CT_Font is an ordered Excel sequence.
        string[] fontOrder = ["b", "i", "strike", "condense", "extend", "outline", "shadow", "u", "vertAlign", "sz", "color", "name", "family", "charset", "scheme"];
        foreach (System.Xml.Linq.XElement font in book.Xml("xl/styles.xml").Descendants(S + "font"))
            font.ReplaceNodes(font.Elements().OrderBy(e => System.Array.IndexOf(fontOrder, e.Name.LocalName)).ToArray());
        System.Xml.Linq.XElement workbook = book.Xml("xl/workbook.xml").Root!;
        // Workbook and sheet protection are removed here and below, and every cell format gets
        // locked = 0.
        workbook.Elements(S + "workbookProtection").Remove();
        // Ask Excel to recalculate on load rather than trusting cached formula values.
        System.Xml.Linq.XElement calcPr = workbook.Element(S + "calcPr") ?? new(S + "calcPr");
        if (calcPr.Parent is null) workbook.Add(calcPr);
        calcPr.SetAttributeValue("calcMode", "auto");
        calcPr.SetAttributeValue("fullCalcOnLoad", 1);
        calcPr.SetAttributeValue("forceFullCalc", 1);
        foreach ((string _, string part) in book.Sheets)
        {
            System.Xml.Linq.XElement sheet = book.Xml(part).Root!;
            sheet.Elements(S + "sheetProtection").Remove();
            // Any formula longer than 8192 characters stops the export; each sheet also opens in
            // page break preview.
            if (sheet.Descendants(S + "f").Any(f => f.Value.Length > 8192))
                throw new System.IO.InvalidDataException("An exported formula exceeds Excel's 8,192-character limit. No formula was truncated.");
            foreach (System.Xml.Linq.XElement view in sheet.Descendants(S + "sheetView"))
                view.SetAttributeValue("view", "pageBreakPreview");
            System.Xml.Linq.XElement data = sheet.Element(S + "sheetData")!;
            // CT_Row and CT_Cell are ordered Excel sequences.
            System.Xml.Linq.XElement[] rows = [.. data.Elements(S + "row").OrderBy(r => (int)r.Attribute("r")!)];
            // Rows that Row appended out of order are sorted here.
            data.ReplaceNodes(rows);
            foreach (System.Xml.Linq.XElement row in rows)
            {
                // Cells are sorted by numeric column index, so AA follows Z.
                System.Xml.Linq.XElement[] cells = [.. row.Elements(S + "c").OrderBy(c => ColumnIndex(QsWorkbookPackage.Column((string)c.Attribute("r")!)))];
                row.ReplaceNodes(cells);
            }
            string[] refs = [.. rows.SelectMany(r => r.Elements(S + "c")).Select(c => (string)c.Attribute("r")!)];
            int maxColumn = refs.Length == 0 ? 1 : refs.Max(a => ColumnIndex(QsWorkbookPackage.Column(a)));
            int maxRow = refs.Length == 0 ? 1 : refs.Max(QsWorkbookPackage.AddressRow);
            // The dimension covers A1 to the largest column and row used; an empty sheet gives
            // A1:A1.
            sheet.Element(S + "dimension")?.SetAttributeValue("ref", "A1:" + ColumnName(maxColumn) + maxRow);
        }
        foreach (System.Xml.Linq.XElement style in book.Xml("xl/styles.xml").Descendants(S + "xf"))
        {
            // Any existing protection element is replaced by one unlocked element at the end of
            // each format.
            style.SetAttributeValue("applyProtection", 1);
            style.Element(S + "protection")?.Remove();
            style.Add(new System.Xml.Linq.XElement(S + "protection", new System.Xml.Linq.XAttribute("locked", 0)));
        }
        // Remove the calculation chain; Excel rebuilds it.
        book.RemovePart("xl/calcChain.xml");
        // The relationship and the content type entry go along with the part, so no reference to
        // it remains.
        book.Xml("xl/_rels/workbook.xml.rels").Root!.Elements().Where(e => ((string?)e.Attribute("Type"))?.EndsWith("/calcChain") == true).Remove();
        book.Xml("[Content_Types].xml").Root!.Elements().Where(e => (string?)e.Attribute("PartName") == "/xl/calcChain.xml").Remove();
    }
    /// <summary>
    /// Converts column letters to a 1-based index: A = 1, Z = 26, AA = 27.
    /// </summary>
    private static int ColumnIndex(string col) { int n = 0; foreach (var ch in col) n = n * 26 + ch - 'A' + 1; return n; }
    /// <summary>
    /// Inverse of ColumnIndex in bijective base 26: 28 produces B, then A, giving AB.
    /// </summary>
    private static string ColumnName(int n) { var s = ""; for (; n > 0; n /= 26) { n--; s = (char)('A' + n % 26) + s; } return s; }
    /// <summary>
    /// On each analysis sheet, finds the column headed by one of the component-type labels and
    /// deletes it. Every later column, formula, merge, hyperlink and sheet-local defined name
    /// shifts one column left.
    /// </summary>
    public static void RemoveComponentTypeColumn(QsWorkbookPackage book)
    {
        foreach ((string Name, string Part) sheet in book.Sheets.Where(s => s.Name is
            "Mechanical Item Analysis" or "Electrical Item Analysis" or "تحليل البنود الميكانيكية" or "تحليل البنود الكهربائية"))
        {
            System.Xml.Linq.XElement root = book.Xml(sheet.Part).Root!;
            System.Xml.Linq.XElement[] headers = [.. root.Descendants(S + "c").Where(c => book.Text(c).Trim() is
                "Component type" or "نوع المكون" or "تصنيف المكون" or "تصنيف التكلفة")];
            if (headers.Length == 0) continue;
            int[] columns = [.. headers.Select(c => ColumnIndex(QsWorkbookPackage.Column((string)c.Attribute("r")!))).Distinct()];
            // Labels found in more than one column stop processing rather than picking one.
            if (columns.Length != 1) throw new System.IO.InvalidDataException("Ambiguous Component type column in " + sheet.Name);
            int removed = columns[0];
            foreach (System.Xml.Linq.XElement cell in root.Descendants(S + "c").ToArray())
            {
                string reference = (string)cell.Attribute("r")!;
                // Cells in the removed column are dropped; the other cells are renamed, and their
                // formulas rewritten, by Translate.
                if (ColumnIndex(QsWorkbookPackage.Column(reference)) == removed) { cell.Remove(); continue; }
                cell.SetAttributeValue("r", Translate(reference));
                foreach (System.Xml.Linq.XElement formula in cell.Elements(S + "f"))
                    formula.Value = Translate(formula.Value);
            }
            foreach (System.Xml.Linq.XElement column in root.Element(S + "cols")?.Elements().ToArray() ?? [])
            {
                // A cols entry covering only the removed column is deleted. Spans ending at or
                // after it shrink by one, and spans starting after it shift left.
                int min = (int)column.Attribute("min")!, max = (int)column.Attribute("max")!;
                if (min == removed && max == removed) column.Remove();
                else { if (min > removed) column.SetAttributeValue("min", min - 1); if (max >= removed) column.SetAttributeValue("max", max - 1); }
            }
            System.Xml.Linq.XElement? visibleHeader = root.Element(S + "cols")?.Elements().SingleOrDefault(c => (int)c.Attribute("min")! == removed - 1 && (int)c.Attribute("max")! == removed - 1);
            // The column just left of the removed one is widened to 44 when it has its own
            // single-column entry.
            if (visibleHeader is not null) visibleHeader.SetAttributeValue("width", 44);
            foreach (System.Xml.Linq.XElement merge in root.Element(S + "mergeCells")?.Elements().ToArray() ?? [])
            {
                string[] parts = ((string)merge.Attribute("ref")!).Split(':');
                int first = ColumnIndex(QsWorkbookPackage.Column(parts[0])), last = ColumnIndex(QsWorkbookPackage.Column(parts[^1]));
                // A merge lying wholly in the removed column is deleted, and one ending there is
                // cut back to the previous column. A merge shrunk to a single cell is removed.
                if (first == removed && last == removed) { merge.Remove(); continue; }
                string start = Translate(parts[0]);
                string end = last == removed ? ColumnName(last - 1) + QsWorkbookPackage.AddressRow(parts[^1]) : Translate(parts[^1]);
                if (start == end) merge.Remove(); else merge.SetAttributeValue("ref", start + ":" + end);
            }
            // The count attribute is reset to the number of remaining merges.
            root.Element(S + "mergeCells")?.SetAttributeValue("count", root.Element(S + "mergeCells")!.Elements().Count());
            root.Elements(S + "dataValidations").Remove(); root.Elements(S + "conditionalFormatting").Remove();
            foreach (System.Xml.Linq.XElement link in root.Descendants(S + "hyperlink"))
            {
                System.Xml.Linq.XAttribute? reference = link.Attribute("ref");
                if (reference is not null) reference.Value = Translate(reference.Value);
            }
            // Defined names scoped to this sheet get the same column shift.
            int index = book.Sheets.ToList().FindIndex(s => s.Name == sheet.Name);
            foreach (System.Xml.Linq.XElement name in book.Xml("xl/workbook.xml").Descendants(S + "definedName").Where(n => (int?)n.Attribute("localSheetId") == index))
                name.Value = Translate(name.Value);
            // Rewrites each reference of one to three letters and a row, keeping $ markers. With
            // column E removed, F10 becomes E10, $G$3 becomes $F$3 and D2 stays D2.
            string Translate(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"(\$?)([A-Z]{1,3})(\$?)(\d+)", m =>
            { int c = ColumnIndex(m.Groups[2].Value); return m.Groups[1].Value + ColumnName(c > removed ? c - 1 : c) + m.Groups[3].Value + m.Groups[4].Value; });
        }
    }
    /// <summary>
    /// Builds a layout asset from a source template. It removes the component type column, then
    /// passes every formula cell on the analysis sheets, and on the cost sheets from row 8, to
    /// SetNumber with no number. Finally it runs Finish and saves.
    /// </summary>
    public static void PrepareRuntimeLayoutAsset(string source, string destination)
    {
        QsWorkbookPackage book = QsWorkbookPackage.Open(source);
        RemoveComponentTypeColumn(book);
        foreach ((string Name, string Part) sheet in book.Sheets)
        {
            System.Xml.Linq.XElement root = book.Xml(sheet.Part).Root!;
            bool analysis = sheet.Name is "Mechanical Item Analysis" or "Electrical Item Analysis" or "تحليل البنود الميكانيكية" or "تحليل البنود الكهربائية";
            bool cost = sheet.Name is "Mechanical Cost" or "Electrical Cost" or "تكلفة الأعمال الميكانيكية" or "تكلفة الأعمال الكهربائية";
            foreach (System.Xml.Linq.XElement formula in root.Descendants(S + "c").Where(c => c.Element(S + "f") is not null
                && (analysis || (cost && QsWorkbookPackage.AddressRow((string)c.Attribute("r")!) >= 8))).ToArray())
                QsWorkbookPackage.SetNumber(formula, null);
        }
        Finish(book);
        book.Save(destination, System.Threading.CancellationToken.None, true);
    }
    /// <summary>
    /// Card location used by WriteCost: sheet name, first row, top row of each page, component cost
    /// cells per bucket, all cost cells and status cells.
    /// </summary>
    private sealed record CardMap(string Sheet, int Start, System.Collections.Generic.IReadOnlyList<int> Segments,
        System.Collections.Generic.Dictionary<ComponentCostBucket, System.Collections.Generic.List<string>> Costs,
        System.Collections.Generic.List<string> AllCosts, System.Collections.Generic.List<string> States);
    /// <summary>
    /// Row styling in FormatCostRow: Heading is bold white on a grey fill, Technical is bold and
    /// Item is not bold; all are centred and wrapped.
    /// </summary>
    private enum CostRowRole
    {
        Heading,
        Technical,
        Item
    }
}
