/*
 * Stamps identity and provenance onto an exported workbook package and checks it against its
 * source, editing XML parts in place inside a ZipArchive through the shared Load and Replace
 * helpers. Source provenance goes into the custom item map, and the cached external-link data and
 * descriptive properties are cleared. Engineer and company names fill placeholder or labelled
 * cells and the document properties. Two checks compare a source file with an output file, by
 * content hash or by XML equality of print-related sheet elements. The last helpers classify the
 * cells of a company pricing template, using percentage styles and formula references, into a plan
 * of manual inputs, per-item cells and relocation columns.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Writes the source workbook, sheet, row, code, description and size onto the map element of
    /// each priced base-tender item, matched by id.
    /// </summary>
    private static void WriteSourceProvenance(ZipArchive zip, DynamicAnalysisBatch batch)
    {
        var map = Load(zip, "customXml/mepxItemMap.xml");
        foreach (var item in batch.Items.Where(i => i.Source.IsBaseTenderScope && i.Resolved.IsPriced))
        {
            // SingleOrDefault throws if two map elements share the item's id; an item with no
            // element is skipped below.
            var element = map.Root!.Elements(Mepx + "item").SingleOrDefault(e => (string?)e.Attribute("id") == item.Source.Id.ToString());
            if (element is null) continue;
            element.SetAttributeValue("sourceWorkbook", item.Source.SourceFile);
            element.SetAttributeValue("sourceSheet", item.Source.SourceSheet);
            element.SetAttributeValue("sourceRow", item.Source.SourceRow);
            element.SetAttributeValue("itemCode", item.Source.ItemNumber);
            element.SetAttributeValue("description", item.Source.Description);
            element.SetAttributeValue("size", item.Source.SizeOrCapacity);
            // The occurrence list is stored as JSON text in a child element rather than an
            // attribute.
            element.Add(new XElement(Mepx + "sourceOccurrences", JsonSerializer.Serialize(item.Source.SourceOccurrences)));
        }
        Replace(zip, "customXml/mepxItemMap.xml", map);
    }

    /// <summary>
    /// Returns true only if styles.xml, every .bin entry and every file under xl/media/ in the
    /// source is present in the output with the same SHA-256 hash; an entry missing from the output
    /// fails. Extra output entries are not examined, and a source with none of these entries
    /// passes.
    /// </summary>
    private static bool PreservedBinaryAndStyles(string source, string output)
    {
        using var sourceArchive = ZipFile.OpenRead(source);
        using var outputArchive = ZipFile.OpenRead(output);
        foreach (var entry in sourceArchive.Entries.Where(e => e.FullName == "xl/styles.xml" || e.FullName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) || e.FullName.StartsWith("xl/media/", StringComparison.Ordinal)))
        {
            using var sourceStream = entry.Open();
            using var outputStream = outputArchive.GetEntry(entry.FullName)?.Open();
            if (outputStream is null || !SHA256.HashData(sourceStream).SequenceEqual(SHA256.HashData(outputStream)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares only the first pageSetup, pageMargins, headerFooter, cols and sheetViews element of
    /// each source worksheet part with the output's, returning false at the first difference; an
    /// element absent from both sides counts as equal.
    /// </summary>
    private static bool PreservedPageSetup(string source, string output)
    {
        using var sourceArchive = ZipFile.OpenRead(source);
        using var outputArchive = ZipFile.OpenRead(output);
        foreach (var entry in sourceArchive.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal)))
        {
            var before = Load(sourceArchive, entry.FullName);
            var after = Load(outputArchive, entry.FullName);
            foreach (var element in new[]{"pageSetup","pageMargins","headerFooter","cols","sheetViews"})
                if(!XNode.DeepEquals(before.Root!.Element(Main+element), after.Root!.Element(Main+element)))
                    return false;
        }
        return true;
    }

    /// <summary>
    /// Empties the cached cell data in every external link part, then blanks title, subject,
    /// description and keywords in the core properties, matched by local name in any namespace.
    /// </summary>
    private static void SanitizeAncillaryCaches(ZipArchive zip)
    {
        // Names are copied to an array first so that zip.Entries is not being enumerated while
        // Replace rewrites entries.
        foreach (var name in zip.Entries.Where(e => e.FullName.StartsWith("xl/externalLinks/externalLink", StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal)).Select(e=>e.FullName).ToArray())
        {
            var xml = Load(zip, name);
            foreach (var data in xml.Descendants(Main + "sheetData")) data.RemoveNodes();
            Replace(zip, name, xml);
        }
        if (zip.GetEntry("docProps/core.xml") is not null)
        {
            var core = Load(zip, "docProps/core.xml");
            foreach (var property in core.Root!.Elements().Where(e => e.Name.LocalName is "title" or "subject" or "description" or "keywords")) property.Value = "";
            Replace(zip, "docProps/core.xml", core);
        }
    }

    /// <summary>
    /// Does nothing unless the identity is complete. Sheets are reached through the workbook's
    /// sheet list and relationship ids, so only worksheets the workbook references are edited, and
    /// a sheet part is written back only when one of its cells changed.
    /// </summary>
    private static void ApplyEngineerIdentity(ZipArchive zip, XDocument workbook, EngineerIdentity identity)
    {
        if (!identity.IsComplete) return;
        var rels = Load(zip, "xl/_rels/workbook.xml.rels");
        // Maps each worksheet relationship id to its normalized part path; ToDictionary throws on
        // a repeated Id.
        var targets = rels.Root!.Elements(Package + "Relationship").Where(node=>(string?)node.Attribute("Type")==WorksheetRelationship).ToDictionary(node=>(string?)node.Attribute("Id")!, node=>NormalizeWorksheetTarget((string?)node.Attribute("Target")!), StringComparer.Ordinal);
        // Shared strings are flattened to plain text, joining rich-text runs and leaving out
        // phonetic (rPh) runs, so a cell's index maps straight to its text; a package without the
        // part gives an empty list.
        var sharedStrings = zip.GetEntry("xl/sharedStrings.xml") is null ? [] : Load(zip, "xl/sharedStrings.xml").Descendants(Main+"si").Select(element=>string.Concat(element.Descendants(Main+"t").Where(text=>text.Parent?.Name!=Main+"rPh").Select(text=>text.Value))).ToArray();
        foreach (var sheet in workbook.Descendants(Main+"sheet"))
        {
            var rid = (string?)sheet.Attribute(Office+"id"); if(rid is null || !targets.TryGetValue(rid, out var sheetPath)) continue;
            var xml = Load(zip, sheetPath); var data = xml.Root?.Element(Main+"sheetData"); if(data is null) continue;
            bool changed=false;
            // The cells are copied to an array because SetText may add cells or rows to sheetData
            // while the loop runs.
            foreach (var cell in data.Descendants(Main+"c").ToArray())
            {
                // Numeric and formula cells have no text runs and give an empty string, so they
                // are skipped.
                var original=IdentityCellText(cell,sharedStrings); if(original.Length==0) continue;
                // Placeholders are matched case-insensitively and several can occur in one cell,
                // so "{{EngineerName}} / [Company Name]" becomes "<full name> / <company name>".
                var updated=original.Replace("{{EngineerName}}",identity.FullName,StringComparison.OrdinalIgnoreCase).Replace("{{CompanyName}}",identity.CompanyName,StringComparison.OrdinalIgnoreCase).Replace("[Engineer Name]",identity.FullName,StringComparison.OrdinalIgnoreCase).Replace("[Company Name]",identity.CompanyName,StringComparison.OrdinalIgnoreCase);
                // One exact generated-by footer, in any letter case, is rewritten whole as a
                // prepared-by line naming both the engineer and the company.
                if(original.Equals("Generated by: MEP RalviNo",StringComparison.OrdinalIgnoreCase)) updated="Prepared by: "+identity.FullName+" · Company: "+identity.CompanyName;
                // A changed cell is rewritten as an inline string, so it no longer points at a
                // shared string other cells may use; label matching is then skipped for it.
                if(!updated.Equals(original,StringComparison.Ordinal)) { SetIdentityCell(cell,updated); changed=true; continue; }
                // Trailing ASCII or full-width colons and spaces are stripped, so "Company Name :"
                // matches "Company Name".
                var label=original.Trim().TrimEnd(':','：').Trim();
                // English labels compare case-insensitively and the Arabic ones exactly; any other
                // text gives an empty value and the cell is left alone.
                var value=(label.Equals("Company",StringComparison.OrdinalIgnoreCase)||label.Equals("Company Name",StringComparison.OrdinalIgnoreCase)||label=="الشركة"||label=="اسم الشركة")?identity.CompanyName:(label.Equals("Engineer",StringComparison.OrdinalIgnoreCase)||label.Equals("Engineer Name",StringComparison.OrdinalIgnoreCase)||label.Equals("Prepared by",StringComparison.OrdinalIgnoreCase)||label=="المهندس"||label=="إعداد")?identity.FullName:string.Empty;
                // The label cell keeps its text and the value goes to its right: a label in B7, or
                // $B$7 since dollar signs are dropped, puts the name into C7.
                if(value.Length==0) continue; var address=(string?)cell.Attribute("r"); if(address is null) continue; var (column,row)=QsFormula.ParseAddress(address.Replace("$",string.Empty,StringComparison.Ordinal));
                SetText(data,row,column+1,value); changed=true;
            }
            if(changed) Replace(zip,sheetPath,xml);
        }
        // Creator and lastModifiedBy are set only where those elements already exist, but the core
        // part is rewritten either way.
        if(zip.GetEntry("docProps/core.xml") is not null)
        {
            var core=Load(zip,"docProps/core.xml"); XNamespace dc="http://purl.org/dc/elements/1.1/"; XNamespace cp="http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
            core.Root?.Element(dc+"creator")?.SetValue(identity.FullName); core.Root?.Element(cp+"lastModifiedBy")?.SetValue(identity.FullName); Replace(zip,"docProps/core.xml",core);
        }
        if(zip.GetEntry("docProps/app.xml") is not null)
        {
            // Unlike the core properties, a missing Company element in the extended properties is
            // created.
            var app=Load(zip,"docProps/app.xml"); XNamespace ep="http://schemas.openxmlformats.org/officeDocument/2006/extended-properties"; var company=(XElement?)app.Root?.Element(ep+"Company");
            if(company is null) app.Root?.Add(new XElement(ep+"Company",identity.CompanyName)); else company.SetValue(identity.CompanyName); Replace(zip,"docProps/app.xml",app);
        }
    }

    /// <summary>
    /// A shared-string cell with an index in range returns that entry. Otherwise the cell's own
    /// text runs, without phonetic runs, are joined, which gives an empty string for a
    /// shared-string cell with a bad index.
    /// </summary>
    private static string IdentityCellText(XElement cell,IReadOnlyList<string> shared)
    {
        if((string?)cell.Attribute("t")=="s"&&int.TryParse(cell.Element(Main+"v")?.Value,out var i)&&i>=0&&i<shared.Count) return shared[i];
        return string.Concat(cell.Descendants(Main+"t").Where(node=>node.Parent?.Name!=Main+"rPh").Select(node=>node.Value));
    }

    /// <summary>
    /// Removes all of the cell's children, including any value or formula, and keeps its attributes
    /// such as the style index; xml:space="preserve" keeps leading and trailing spaces.
    /// </summary>
    private static void SetIdentityCell(XElement cell,string value) { cell.RemoveNodes(); cell.SetAttributeValue("t","inlineStr"); cell.Add(new XElement(Main+"is",new XElement(Main+"t",new XAttribute(XNamespace.Xml+"space","preserve"),value))); }

    /// <summary>
    /// Returns the cellXfs indices, the values a cell's s attribute holds, whose number format is a
    /// percentage: custom formats whose code contains '%', plus built-in ids 9 and 10. An xf
    /// without numFmtId is read as 0 and excluded; for example, if xf index 2 has numFmtId="10",
    /// then cells with s="2" count.
    /// </summary>
    private static HashSet<int> CompanyPercentageStyles(ZipArchive zip)
    {
        if(zip.GetEntry("xl/styles.xml") is null) return [];
        var styles=Load(zip,"xl/styles.xml");
        var percent=styles.Descendants(Main+"numFmt").Where(format=>((string?)format.Attribute("formatCode"))?.Contains('%')==true).Select(format=>(int?)format.Attribute("numFmtId")??-1).Append(9).Append(10).ToHashSet();
        var cellXfs=styles.Root?.Element(Main+"cellXfs"); return cellXfs is null?[]:cellXfs.Elements(Main+"xf").Select((format,index)=>(format,index)).Where(pair=>percent.Contains((int?)pair.format.Attribute("numFmtId")??0)).Select(pair=>pair.index).ToHashSet();
    }

    /// <summary>
    /// Splits the numeric constants of a company item block into manual pricing cells to reset,
    /// per-item cells, and cells to copy into new columns, throwing InvalidDataException whenever a
    /// cell's role is ambiguous.
    /// </summary>
    private static ManualPricingResetPlan BuildManualPricingResetPlan(XElement[] rows,CompanyItemLayout layout,string[] shared,HashSet<int> percentageStyles)
    {
        // Rows without r are keyed 0; a repeated row number or cell address makes ToDictionary
        // throw.
        var byRow = rows.ToDictionary(row => (int?)row.Attribute("r")??0);
        var cells = rows.SelectMany(row => row.Elements(Main+"c")).ToDictionary(cell => (string?)cell.Attribute("r")!, StringComparer.OrdinalIgnoreCase);
        var manual = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var copyColumns=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        // New columns start one past the rightmost stored cell, or past the block's last column if
        // there are no cells; cells reaching column 12 give 13.
        var styleBearingColumns=new Dictionary<int,string>(); int nextFreeColumn=cells.Keys.Select(address=>QsFormula.ParseAddress(address).Column).DefaultIfEmpty(layout.Block.LastColumn).Max()+1;
        var perItem = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Commercial inputs and quantities are kept as entered and are removed from the manual set
        // at the end.
        var directInputs=layout.CommercialInputs.Select(point=>Address(point.Row,point.Column,false,false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var p in new[]{layout.Description,layout.Unit,layout.Quantity,layout.Size,layout.ItemCode,layout.Section}.OfType<CompanyCell>()) perItem.Add(Address(p.Row,p.Column,false,false));
        // Direct cost, final rate and cost inputs must lie inside the block, which is the region
        // cloned per item.
        foreach(var cell in new[]{layout.DirectCost,layout.FinalRate}.OfType<CompanyCell>().Concat(layout.CostInputs.Values))
        { if(!layout.Block.Contains(cell.Row,cell.Column)) throw new InvalidDataException("Item pricing input is outside its cloneable block. Review the company layout: "+layout.SheetName); manual.Add(Address(cell.Row,cell.Column,false,false)); }
        // In horizontal layouts the cost columns on the description row are pricing cells as well.
        if(layout.Horizontal) foreach(var column in layout.CostColumns.Values){manual.Add(Address(layout.Description.Row,column,false,false));}
        // Each component row adds its rate and amount as manual cells and its quantity as a kept
        // per-item input.
        foreach(var component in layout.Components) for(int row=component.Range.FirstRow; row<=component.Range.LastRow; row++) { manual.Add(Address(row,component.RateColumn,false,false)); manual.Add(Address(row,component.AmountColumn,false,false)); perItem.Add(Address(row,component.QuantityColumn,false,false)); directInputs.Add(Address(row,component.QuantityColumn,false,false)); }
        if(layout.Quantity is not null) directInputs.Add(Address(layout.Quantity.Row,layout.Quantity.Column,false,false));
        var dependents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The search starts from every stored cell in the block, plus the whole description row in
        // horizontal layouts.
        var pending = new Queue<string>(cells.Where(pair=>layout.Block.Contains(QsFormula.ParseAddress(pair.Key).Row,QsFormula.ParseAddress(pair.Key).Column)||(layout.Horizontal&&QsFormula.ParseAddress(pair.Key).Row==layout.Description.Row)).Select(pair=>pair.Key));
        var visited=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Breadth-first walk over formulas; visited stops cycles, and cells without a stored
        // formula end a chain.
        while(pending.TryDequeue(out var currentAddress))
        {
            if(!visited.Add(currentAddress)||!cells.TryGetValue(currentAddress,out var currentCell)||currentCell.Element(Main+"f") is not {} currentFormulaNode) continue;
            var address=QsFormula.ParseAddress(currentAddress);
            // Formulas go through ResolvePrototypeFormula for this cell's row and column, and
            // references containing '!' point to other sheets and are ignored.
            foreach(var reference in FormulaReferences(ResolvePrototypeFormula(rows,currentCell,currentFormulaNode,address.Row,address.Column)).Where(reference=>reference.First!.Contains('!')==false))
            {
                var start=QsFormula.ParseAddress(reference.First!.Replace("$","",StringComparison.Ordinal));
                var end=QsFormula.ParseAddress((reference.Last??reference.First).Replace("$","",StringComparison.Ordinal));
                // Ranges over 10,000 cells are rejected, with the product taken as long against
                // overflow; A1:Z500 covers 26 × 500 = 13,000 cells and throws.
                if((long)(Math.Abs(start.Column-end.Column)+1)*(Math.Abs(start.Row-end.Row)+1)>10000) throw new InvalidDataException("Company pricing dependency range needs review.");
                for(int row=Math.Min(start.Row,end.Row); row<=Math.Max(start.Row,end.Row); row++) for(int column=Math.Min(start.Column,end.Column); column<=Math.Max(start.Column,end.Column); column++)
                {
                    // A referenced cell counts only inside the block or, for horizontal layouts,
                    // on the description row or in a dynamic region; new ones are queued so their
                    // own formulas are followed.
                    if(!layout.Block.Contains(row,column)&&!(layout.Horizontal&&(row==layout.Description.Row||layout.DynamicRegions.Any(region=>row>= region.FirstRow&&row<=region.LastRow)))) continue;
                    var next=Address(row,column,false,false); if(dependents.Add(next))pending.Enqueue(next);
                }
            }
        }
        // Looks only at constant numeric cells in the block, on a horizontal description row, or
        // read by block formulas; kept inputs and per-item fields are skipped.
        foreach (var pair in cells)
        {
            var address = QsFormula.ParseAddress(pair.Key);
            bool insideBlock = layout.Block.Contains(address.Row,address.Column);
            if(!(insideBlock||(layout.Horizontal&&address.Row==layout.Description.Row)||dependents.Contains(pair.Key))) continue;
            if (pair.Value.Element(Main + "f") is not null) continue;
            if (!decimal.TryParse(CellText(pair.Value, shared), NumberStyles.Any, CultureInfo.InvariantCulture, out _)) continue;
            if (directInputs.Contains(pair.Key)||perItem.Contains(pair.Key)) continue;
            // A configuration-named column or a percentage style marks a setting kept as a direct
            // input; if the cell was already a manual pricing cell, the roles conflict and export
            // stops.
            if(ConfigurationInputRole.IsMatch(layout.FormulaColumnName(address.Column))||(int.TryParse((string?)pair.Value.Attribute("s"),out var styleIndex)&& percentageStyles.Contains(styleIndex)))
            { if(manual.Contains(pair.Key))throw new InvalidDataException("Conflicting pricing/configuration roles require company template review: "+layout.SheetName+"!"+pair.Key); directInputs.Add(pair.Key); continue; }
            // A cell that is neither manual nor in a pricing-named column is ignored unless it
            // holds a nonzero value that block formulas read, which stops export; zeros pass.
            if(!(manual.Contains(pair.Key)||PricingInputRole.IsMatch(layout.FormulaColumnName(address.Column)))) { if(decimal.TryParse(CellText(pair.Value,shared),NumberStyles.Any,CultureInfo.InvariantCulture,out var contributedValue)&&contributedValue!=0&&dependents.Contains(pair.Key))throw new InvalidDataException("Unclassified manual input contributes to company pricing. Review its role before export: "+layout.SheetName+"!"+pair.Key);continue; }
            // Pricing constants inside the block are reset in place, horizontal layouts give each
            // outside one a fresh column with its style, and vertical layouts reject them.
            if (insideBlock||(layout.Horizontal&&address.Row==layout.Description.Row)) manual.Add(pair.Key);
            else if (layout.Horizontal)
            {
                // 16384 is the last worksheet column (XFD).
                if(nextFreeColumn>16384) throw new InvalidDataException("No safe column remains for independent company pricing inputs.");
                copyColumns[pair.Key]=nextFreeColumn; if(pair.Value.Attribute("s") is {} style) styleBearingColumns.Add(nextFreeColumn,(string)style); nextFreeColumn++;
            }
            else throw new InvalidDataException("Manual pricing dependency outside the company item block needs review: "+layout.SheetName+"!"+pair.Key);
        }
        // Direct inputs take precedence over manual roles, and every remaining manual cell also
        // counts as per-item.
        manual.ExceptWith(directInputs); perItem.UnionWith(manual); return new ManualPricingResetPlan(manual,perItem,copyColumns,styleBearingColumns);
    }
}
