# Writes the master workbooks the exporters copy and fill: for QuotationTemplateExporter "RFQ Template.xlsx"
# (sheets RFQ and Quantity Breakdown) and "Vendors List Template.xlsx" (sheet Vendor List); for
# QuantitySurveyTemplateExporter "QS_Template_EN.xlsx" / "QS_Template_AR.xlsx" (summary sheet, source-trace sheet);
# for PricingBasisWorkbookIntegrator "ApprovedPricingBasis.xlsx" (one sheet: printed basis A1:L23, inputs N3:U14);
# for QsAnalysisLibraryReader "../IndustrialQs/Templates/IndustrialQs.AnalysisLibrary.xlsx" (one analysis block per Item Analysis sheet).
# for Template2WorkbookExporter "MEP_Breakdown_EN.xlsx" / "MEP_Breakdown_AR.xlsx"; for QsSelectiveWorkbookExporter and QsWorkbookLayout
# "../IndustrialQs/Templates/IndustrialQs.en/.ar/.Blocks.xlsx", "DynamicAnalysisReference.xlsx" and "UniversalCostSummaryReference.xlsx".
# Run from this folder: python3 make_templates.py
import zipfile
from xml.sax.saxutils import escape

MAIN = "http://schemas.openxmlformats.org/spreadsheetml/2006/main"
REL = "http://schemas.openxmlformats.org/officeDocument/2006/relationships"
PKG = "http://schemas.openxmlformats.org/package/2006/relationships"

# style ids: 0 plain, 1 bold title, 2 bold label, 3 bordered wrapped cell, 4 bordered bold header on grey, 5 bordered date
STYLES = f"""<?xml version="1.0" encoding="UTF-8" standalone="yes"?>
<styleSheet xmlns="{MAIN}">
<numFmts count="1"><numFmt numFmtId="164" formatCode="dd-mmm-yyyy"/></numFmts>
<fonts count="3"><font><sz val="10"/><name val="Arial"/></font><font><b/><sz val="14"/><name val="Arial"/></font><font><b/><sz val="10"/><name val="Arial"/></font></fonts>
<fills count="3"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill><fill><patternFill patternType="solid"><fgColor rgb="FFD9D9D9"/><bgColor indexed="64"/></patternFill></fill></fills>
<borders count="2"><border><left/><right/><top/><bottom/><diagonal/></border><border><left style="thin"/><right style="thin"/><top style="thin"/><bottom style="thin"/><diagonal/></border></borders>
<cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs>
<cellXfs count="6">
<xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/>
<xf numFmtId="0" fontId="1" fillId="0" borderId="0" xfId="0" applyFont="1"/>
<xf numFmtId="0" fontId="2" fillId="0" borderId="0" xfId="0" applyFont="1"/>
<xf numFmtId="0" fontId="0" fillId="0" borderId="1" xfId="0" applyBorder="1" applyAlignment="1"><alignment vertical="top" wrapText="1"/></xf>
<xf numFmtId="0" fontId="2" fillId="2" borderId="1" xfId="0" applyFont="1" applyFill="1" applyBorder="1" applyAlignment="1"><alignment horizontal="center" vertical="center" wrapText="1"/></xf>
<xf numFmtId="164" fontId="0" fillId="0" borderId="1" xfId="0" applyNumberFormat="1" applyBorder="1"/>
</cellXfs>
<cellStyles count="1"><cellStyle name="Normal" xfId="0" builtinId="0"/></cellStyles>
</styleSheet>"""


def sheet(rows, widths, merges, last, setup="", sheet_pr="", rtl=False):
    """rows: {row: {column: (text, number, "=FORMULA" or None, style)}}"""
    out = [f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n<worksheet xmlns="{MAIN}" xmlns:r="{REL}">', sheet_pr,
           f'<dimension ref="A1:{last}"/>', '<sheetViews><sheetView workbookViewId="0"' + (' rightToLeft="1"' if rtl else '') + '/></sheetViews>', '<cols>']
    out += [f'<col min="{i}" max="{i}" width="{w}" customWidth="1"/>' for i, w in enumerate(widths, 1)]
    out.append("</cols><sheetData>")
    for r in sorted(rows):
        out.append(f'<row r="{r}">')
        for col in sorted(rows[r], key=lambda c: (len(c), c)):
            text, style = rows[r][col]
            value = (f"><v>{text}</v></c>" if isinstance(text, (int, float)) else "/>" if not text else
                     f'><f>{escape(text[1:])}</f></c>' if text.startswith("=") else
                     f' t="inlineStr"><is><t xml:space="preserve">{escape(text)}</t></is></c>')
            out.append(f'<c r="{col}{r}" s="{style}"{value}')
        out.append("</row>")
    out.append("</sheetData>")
    if merges:
        out.append(f'<mergeCells count="{len(merges)}">' + "".join(f'<mergeCell ref="{m}"/>' for m in merges) + "</mergeCells>")
    out.append('<pageMargins left="0.5" right="0.5" top="0.6" bottom="0.6" header="0.3" footer="0.3"/>')
    out.append(setup or '<pageSetup paperSize="9" orientation="portrait"/>')
    out.append("</worksheet>")
    return "".join(out)


def cells(columns, style, texts=None):
    texts = texts or {}
    return {c: (texts.get(c), style) for c in columns}


class Package(zipfile.ZipFile):
    def writestr(self, name, data):  # fixed entry dates keep the committed files byte-stable
        super().writestr(zipfile.ZipInfo(name, (2026, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)


def workbook(path, sheets, defined="", styles=STYLES):
    names = [n for n, _ in sheets]
    with Package(path, "w") as z:
        z.writestr("[Content_Types].xml", '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
                   '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
                   '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
                   '<Default Extension="xml" ContentType="application/xml"/>'
                   '<Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/>'
                   '<Override PartName="/xl/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"/>'
                   + "".join(f'<Override PartName="/xl/worksheets/sheet{i}.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/>'
                             for i in range(1, len(sheets) + 1)) + "</Types>")
        z.writestr("_rels/.rels", f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n<Relationships xmlns="{PKG}">'
                   f'<Relationship Id="rId1" Type="{REL}/officeDocument" Target="xl/workbook.xml"/></Relationships>')
        z.writestr("xl/workbook.xml", f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n<workbook xmlns="{MAIN}" xmlns:r="{REL}"><sheets>'
                   + "".join(f'<sheet name="{escape(n)}" sheetId="{i}" r:id="rId{i}"/>' for i, n in enumerate(names, 1))
                   + '</sheets>' + defined + '<calcPr calcId="191029"/></workbook>')
        z.writestr("xl/_rels/workbook.xml.rels", f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n<Relationships xmlns="{PKG}">'
                   + "".join(f'<Relationship Id="rId{i}" Type="{REL}/worksheet" Target="worksheets/sheet{i}.xml"/>' for i in range(1, len(sheets) + 1))
                   + f'<Relationship Id="rId{len(sheets) + 1}" Type="{REL}/styles" Target="styles.xml"/></Relationships>')
        z.writestr("xl/styles.xml", styles)
        for i, (_, xml) in enumerate(sheets, 1):
            z.writestr(f"xl/worksheets/sheet{i}.xml", xml)


# RFQ: header block rows 5-10, item table header row 13, general-description row 14 (items are inserted from row 15),
# totals rows 17-20, terms rows 22-26, signature row 31.
rfq = {1: {"A": ("REQUEST FOR QUOTATION", 1)}, 3: {"A": (None, 2)}}
for r, (left, right) in zip(range(5, 11), [("Company", "Supplier"), ("Project", "Attention"), ("Package", "Telephone"),
                                            ("RFQ Reference", "Email"), ("Date", "Currency"), ("Closing Date", "Quotation Validity")]):
    rfq[r] = {"A": (left, 2), "B": (None, 0), "E": (right, 2), "F": (None, 0)}
rfq[13] = cells("ABCDEFGHI", 4, dict(zip("ABCDEFGHI", ["No.", "Description", "Unit", "Quantity", "Variant / Brand / Model",
                                                       "Unit Rate", "Total Price", "Delivery Period", "Remarks"])))
rfq[14] = cells("ABCDEFGHI", 3)
for r, label in zip(range(17, 21), ["Subtotal", "VAT %", "VAT Amount", "Grand Total"]):
    rfq[r] = {"G": (label, 2), "H": (None, 0), "I": (None, 3)}
rfq[22] = {"A": ("Terms and Conditions", 2)}
for r, text in zip(range(23, 27), ["1. Quote for the quantities and descriptions above; state any deviation from the specification.",
                                   "2. State the delivery period, payment terms and country of origin.",
                                   "3. Attach technical datasheets for the offered items.",
                                   "4. State the validity period of the quotation."]):
    rfq[r] = {"A": (text, 0)}
rfq[31] = {"A": ("Prepared By:", 2)}
rfq_sheet = sheet(rfq, [6, 50, 8, 10, 22, 14, 16, 14, 24], ["A1:I1", "A3:I3", "B14:I14"] + [f"A{r}:I{r}" for r in range(23, 27)], "I31")

qty = {1: {"A": ("QUANTITY BREAKDOWN", 1)}, 3: {"A": (None, 2)},
       5: cells("ABCDEF", 4, dict(zip("ABCDEF", ["No.", "Location", "BOQ Item", "Unit", "Quantity", "Description / Remarks"])))}
for r in range(6, 18):
    qty[r] = cells("ABCDEF", 3)
qty[19] = {"D": ("Total", 2), "E": (None, 3), "F": (None, 0)}
qty[22] = {"A": (None, 0)}
qty_sheet = sheet(qty, [6, 28, 12, 8, 12, 60], ["A1:F1", "A3:F3"], "F22",
                  '<pageSetup paperSize="9" orientation="landscape" fitToWidth="1" fitToHeight="0"/>',
                  '<sheetPr><pageSetUpPr fitToPage="1"/></sheetPr>')
workbook("RFQ Template.xlsx", [("RFQ", rfq_sheet), ("Quantity Breakdown", qty_sheet)])

# Vendor List: row 4 category title, row 5 column headers, rows 6-10 vendor rows, row 11 spacer.
vendors = {1: {"A": ("List of Manufacturers / Vendors", 1)}, 2: {"A": (None, 2)},
           4: cells("ABCD", 2, {"A": "CATEGORY"}),
           5: cells("ABCD", 4, dict(zip("ABCD", ["No.", "Item Category", "Recommended Manufacturers / Vendors", "Remarks"])))}
for r in range(6, 11):
    vendors[r] = cells("ABCD", 3)
vendors[11] = cells("ABCD", 0)
workbook("Vendors List Template.xlsx", [("Vendor List", sheet(vendors, [6, 30, 45, 45], ["A1:D1", "A2:D2", "A4:D4"], "D11"))])

# Quantity Survey: project/package/country cells B4, F4, F5; header row 9; 30 item rows 10-39; item count G41.
# Second sheet: header row 1, style row 2 for the source-trace rows.
for suffix, rtl, words in [("EN", False, ["Quantity Survey", "Sources", "QUANTITY SURVEY", "Project", "Package", "Country", "Number of items",
                                          ["Item Code", "Description", "Unit", "Package", "Quantity", "Source Trace", "Remarks"],
                                          ["Item Id", "Package Id", "Package", "Folder", "Source File", "Sheet", "Row", "Item No.", "Original Description", "Quantity", "Unit"]]),
                           ("AR", True, ["حصر الكميات", "المصادر", "حصر الكميات", "المشروع", "الأعمال", "الدولة", "عدد البنود",
                                         ["كود البند", "التوصيف", "الوحدة", "الأعمال", "الكمية", "مصدر البند", "ملاحظات"],
                                         ["معرف البند", "معرف الحزمة", "الحزمة", "المجلد", "ملف المصدر", "الورقة", "الصف", "رقم البند", "التوصيف الأصلي", "الكمية", "الوحدة"]])]:
    qs = {1: {"A": (words[2], 1)}, 4: {"A": (words[3], 2), "B": (None, 0), "E": (words[4], 2), "F": (None, 0)},
          5: {"E": (words[5], 2), "F": (None, 0)}, 9: cells("ABCDEFG", 4, dict(zip("ABCDEFG", words[7])))}
    for r in range(10, 40):
        qs[r] = cells("ABCDEFG", 3)
    qs[41] = {"A": (words[6], 2), "G": ("=COUNTA(B10:B39)", 3)}
    trace = {1: cells("ABCDEFGHIJK", 4, dict(zip("ABCDEFGHIJK", words[8]))), 2: cells("ABCDEFGHIJK", 3)}
    workbook(f"QS_Template_{suffix}.xlsx", [
        (words[0], sheet(qs, [14, 60, 8, 18, 12, 16, 24], ["A1:G1", "A41:E41"], "G41", '<pageSetup paperSize="9" orientation="portrait" fitToHeight="0"/>', rtl=rtl)),
        (words[1], sheet(trace, [34, 20, 18, 30, 30, 16, 8, 10, 60, 12, 8], [], "K2", '<pageSetup paperSize="9" orientation="landscape"/>', rtl=rtl))])

# Pricing Basis: the printed block A1:L23 shows the inputs N3:U14 through formulas; the integrator fills the inputs,
# rewrites the cached values of A5:K5, A8:L11 and B14, and translates the labels for Arabic.
basis = {1: {"A": ("TENDER PRICING BASIS", 1)}, 4: {}, 5: {}, 7: {}}
for col, label, formula in [("A", "Pricing Date", '=IF(O3="","",O3)'), ("C", "Base Currency", '=IF(O4="","—",O4)'),
                            ("E", "USD Exchange Rate", '=IF(O5="","—",O5)'), ("G", "VAT Treatment", '=IF(O6="","—",O6)'),
                            ("I", "Quotation Validity", '=IF(O7="","—",O7)'), ("K", "Fuel / Diesel Basis", '=IF(U4="","—",U4&IF(U5="",""," "&U5))')]:
    basis[4][col] = (label, 4)
    basis[5][col] = (formula, 5 if col == "A" else 3)
for col, label in zip("ACGIKL", ["Package", "Pricing Source", "Currency", "Exchange Rate\n(to base currency)", "Overheads\n(%)", "Profit\n(%)"]):
    basis[7][col] = (label, 4)
for r in range(8, 12):
    i = r + 3
    basis[r] = {"A": (f'=IF(N{i}="","",N{i})', 3), "C": (f'=IF(O{i}="","",O{i})', 3), "G": (f'=IF(P{i}="","",P{i})', 3),
                "I": (f'=IF(P{i}="","",IF(P{i}=$O$4,1,IF(P{i}="USD",$O$5,Q{i})))', 3),
                "K": (f'=IF(R{i}="","",R{i})', 3), "L": (f'=IF(S{i}="","",S{i})', 3)}
general = [("B", 13, "General Basis", 2), ("H", 13, "Mechanical Basis", 2), ("B", 18, "Electrical Basis", 2), ("H", 18, "Assumptions and Exclusions", 2),
           ("B", 14, '=IF($O$8="","Prices are based on the detailed price analysis sheet and latest available quotations.","Prices are based on "&$O$8&" and latest available quotations.")', 0),
           ("B", 15, "Prices include supply, delivery to site and installation; transport and local plant allowances follow the fuel / diesel basis stated above.", 0),
           ("B", 16, "Foreign-currency items are converted to the base currency at the exchange rate recorded above; freight is based on current quotations.", 0),
           ("H", 14, "Pricing follows the material and equipment type, class, rating and technical requirements selected in the price analysis and specifications.", 0),
           ("H", 15, "Prices include the standard accessories, supports and installation requirements applicable to each item.", 0),
           ("H", 16, "The price analysis is the primary reference for quantities, sizes, ratings and pricing criteria.", 0),
           ("B", 19, "Pricing follows the selected manufacturer and brand requirements, material and equipment specifications and approved technical standards.", 0),
           ("B", 20, "Prices include standard accessories, supports, connection and installation requirements where applicable.", 0),
           ("B", 21, "The price analysis is the primary reference for quantities, sizes, ratings and pricing criteria.", 0),
           ("H", 19, "Scope not included in the price analysis is excluded unless stated otherwise.", 0),
           ("H", 20, "VAT or sales tax depends on the project country. Price escalation is excluded unless stated.", 0),
           ("H", 21, "Customs, import duties, authority fees, permits and special third-party requirements are excluded unless explicitly included.", 0),
           ("G", 23, "Page 1 of 1", 0)]
for col, r, text, style in general:
    basis.setdefault(r, {})[col] = (text, style)
for r, (left, right) in zip(range(3, 9), [("Pricing Date", "Country Pack"), ("Base Currency", "Fuel / Diesel Basis"), ("USD Exchange Rate", "Fuel Unit"),
                                          ("Tax Treatment", "Tax Reference"), ("Quotation Validity", "Escalation"), ("Linked Price Analysis Sheet", "Customs / Import Duties")]):
    basis.setdefault(r, {}).update({"N": (left, 2), "O": (None, 5 if r == 3 else 3), "T": (right, 2), "U": (None, 3)})
basis.setdefault(10, {}).update(cells("NOPQRS", 4, dict(zip("NOPQRS", ["Package", "Pricing Source", "Currency", "Exchange Rate Override", "Overheads", "Profit"]))))
for r in range(11, 15):
    basis.setdefault(r, {}).update(cells("NOPQRS", 3))
merges = ["A1:L1"] + [f"{a}{r}:{b}{r}" for r in (4, 5) for a, b in ("AB", "CD", "EF", "GH", "IJ", "KL")]
merges += [f"{a}{r}:{b}{r}" for r in range(7, 12) for a, b in ("AB", "CF", "GH", "IJ")]
merges += [f"{a}{r}:{b}{r}" for r in (13, 14, 15, 16, 18, 19, 20, 21) for a, b in (("B", "F"), ("H", "L"))]
workbook("ApprovedPricingBasis.xlsx", [("Pricing Basis", sheet(basis, [12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 3, 26, 30, 10, 14, 12, 12, 22, 40],
                                                               merges, "U23", '<pageSetup paperSize="9" orientation="landscape" fitToHeight="0"/>'))],
         """<definedNames><definedName name="_xlnm.Print_Area" localSheetId="0">'Pricing Basis'!$A$1:$L$23</definedName></definedNames>""")

# Analysis library: a block is a header "ID | section | item name | BOQ UNIT: u", a description row, a column-header row,
# component rows (B type, C component, D unit, E quantity, F rate, G cost, H driver input) and a DIRECT ANALYSIS TOTAL
# row. A driver is a number in H whose format carries its name (and unit); 0 means "enter the project value".
DRIVERS = {"fittings": (6,), "spacing": (7,), "route": (8,)}
library_styles = STYLES.replace('<numFmts count="1"><numFmt numFmtId="164" formatCode="dd-mmm-yyyy"/></numFmts>',
                                '<numFmts count="4"><numFmt numFmtId="164" formatCode="dd-mmm-yyyy"/>'
                                '<numFmt numFmtId="165" formatCode="&quot;Fittings Factor: &quot;0.00"/>'
                                '<numFmt numFmtId="166" formatCode="&quot;Support Spacing: &quot;0.00&quot; m&quot;"/>'
                                '<numFmt numFmtId="167" formatCode="&quot;Average Route Length: &quot;0.0&quot; m&quot;"/></numFmts>')
library_styles = library_styles.replace('<cellXfs count="6">', '<cellXfs count="9">').replace('</cellXfs>', "".join(
    f'<xf numFmtId="{f}" fontId="0" fillId="0" borderId="1" xfId="0" applyNumberFormat="1" applyBorder="1"/>' for f in (165, 166, 167)) + '</cellXfs>')


def analysis_sheet(title, header, description, components, note):
    rows = {1: {"A": (title, 1)}, 5: {"A": (header, 2)}, 6: {"A": (description, 0)},
            7: cells("ABCDEFGH", 4, dict(zip("ABCDEFGH", ["No.", "Component Type", "Analysis Component", "UOM", "Qty / Factor", "Unit Rate",
                                                          "Component Cost", "Driver Inputs / Add-ons"])))}
    r = 8
    for n, (kind, name, unit, quantity, driver) in enumerate(components, 1):
        rows[r] = {"A": (n, 3), "B": (kind, 3), "C": (name, 3), "D": (unit, 3), "E": (quantity.replace("#", str(r)) if isinstance(quantity, str) else quantity, 3), "F": (None, 3),
                   "G": (f"=E{r}*F{r}", 3), "H": (None, 3)}
        if driver:
            rows[r]["H"] = (0, DRIVERS[driver][0])
        r += 1
    rows[r] = {"A": ("DIRECT ANALYSIS TOTAL", 2), "G": (f"=SUM(G8:G{r - 1})", 3), "H": (note, 0)}
    return sheet(rows, [6, 24, 44, 8, 12, 12, 14, 30], ["A1:H1", "A5:H5", "A6:H6"], f"H{r}")


workbook("../IndustrialQs/Templates/IndustrialQs.AnalysisLibrary.xlsx", [
    ("Mechanical Item Analysis", analysis_sheet("MECHANICAL ITEM ANALYSIS", "M-PLB-001 | Plumbing | PPR PN16 Cold Water Pipe | BOQ UNIT: m",
        "Supply and install PPR PN16 cold water pipe, including fittings, supports, pressure test and flushing.",
        [("Material", "PPR PN16 Cold Water Pipe", "m", 1, None),
         ("Accessory", "Fittings / joints / transition allowance", "m", "=H#", "fittings"),
         ("Accessory", "Supports / hangers / clamps", "no.", "=IF(H#=0,0,1/H#)", "spacing"),
         ("Installation/Labour", "Installation labour", "m", 1, None),
         ("Testing & Commissioning", "Pressure test / flushing", "m", 1, None)],
        "Enter the fittings factor and support spacing from the project specification.")),
    ("Electrical Item Analysis", analysis_sheet("ELECTRICAL ITEM ANALYSIS", "E-LVC-001 | Power | LV Cu XLPE/PVC Cable | BOQ UNIT: m",
        "Supply and install LV copper XLPE/PVC insulated cable on tray or in conduit, including glands, lugs, terminations and testing.",
        [("Material", "LV Cu XLPE/PVC Cable", "m", 1, None),
         ("Accessory", "Cable cleats / ties / supports allowance", "m", 1, None),
         ("Accessory", "Cable glands / lugs / termination allowance", "no.", "=IF(H#=0,0,2/H#)", "route"),
         ("Installation/Labour", "Cable pulling / dressing labour", "m", 1, None),
         ("Testing & Commissioning", "IR / continuity / phase test", "m", 1, None)],
        "Enter the average route length: each run has two terminations."))], styles=library_styles)

# MEP Breakdown (Template2WorkbookExporter): Cost Summary (B6 project, B7 currency, F7 pricing date, F10/F11/F13 totals,
# A15/A16 status), Cost Factors (rates B7:B17 in the exporter's key order), a cost sheet per discipline (header rows 1-7,
# row 8 item-row prototype, row 59 total-row prototype) and an item analysis sheet per discipline (rows 1-33 are one card:
# A3 project, B5 item number, D5 title, A6 unit, header row 8, 20 component lines 9-28, K10-K18 totals, helper cells in M).
breakdown_styles = STYLES.replace('<cellXfs count="6">', '<cellXfs count="7">').replace(
    '</cellXfs>', '<xf numFmtId="10" fontId="0" fillId="0" borderId="1" xfId="0" applyNumberFormat="1" applyBorder="1"/></cellXfs>')


def column(n):
    name = ""
    while n:
        n, r = divmod(n - 1, 26)
        name = chr(65 + r) + name
    return name


for suffix, rtl, w in [("EN", False, dict(
        sheets=["Cost Summary", "Cost Factors", "Mechanical Cost", "Mechanical Item Analysis", "Electrical Cost", "Electrical Item Analysis"],
        summary=["COST SUMMARY", "Project", "Currency", "Pricing Date", "Mechanical Works", "Electrical Works", "Total"],
        factors=["COST FACTORS", "Factor", "Rate", "VAT", "Transportation", "Wastage", "Tools", "Testing", "HSE / QA / QC / BIM", "Overheads",
                 "Storage and Handling", "Plant and Equipment", "Risk and Contingency", "Target Profit Margin"],
        cost=["MECHANICAL COST", "ELECTRICAL COST", "Section", "Description", "Unit", "Unit Rate", "Item Analysis", "Supplier", "Quantity", "Total Amount", "Status"],
        analysis=["MECHANICAL ITEM ANALYSIS", "ELECTRICAL ITEM ANALYSIS", "Project", "Item", "Title", "Unit",
                  ["No.", "Analysis Component", "Unit", "Qty / Factor", "Unit Rate", "Component Cost", "Status"],
                  ["Direct Analysis Total", "Dry Cost", "Final Unit Rate", "Quantity", "Total Amount"]])),
                       ("AR", True, dict(
        sheets=["ملخص التكلفة", "معاملات التكلفة", "تكلفة الأعمال الميكانيكية", "تحليل البنود الميكانيكية", "تكلفة الأعمال الكهربائية", "تحليل البنود الكهربائية"],
        summary=["ملخص التكلفة", "المشروع", "العملة", "تاريخ التسعير", "الأعمال الميكانيكية", "الأعمال الكهربائية", "الإجمالي"],
        factors=["معاملات التكلفة", "المعامل", "النسبة", "ضريبة القيمة المضافة", "النقل", "الهالك", "العدد والأدوات", "الاختبار", "السلامة / الجودة / BIM", "المصاريف العامة",
                 "التخزين والمناولة", "المعدات", "المخاطر والطوارئ", "هامش الربح المستهدف"],
        cost=["تكلفة الأعمال الميكانيكية", "تكلفة الأعمال الكهربائية", "القسم", "التوصيف", "الوحدة", "سعر الوحدة", "تحليل البند", "المورد", "الكمية", "المبلغ الإجمالي", "الحالة"],
        analysis=["تحليل البنود الميكانيكية", "تحليل البنود الكهربائية", "المشروع", "البند", "العنوان", "الوحدة",
                  ["م", "مكون التحليل", "الوحدة", "الكمية / المعامل", "سعر الوحدة", "تكلفة المكون", "الحالة"],
                  ["إجمالي التحليل المباشر", "التكلفة الجافة", "سعر الوحدة النهائي", "الكمية", "المبلغ الإجمالي"]]))]:
    s = w["summary"]
    summary = {1: {"A": (s[0], 1)}, 6: {"A": (s[1], 2), "B": (None, 0)}, 7: {"A": (s[2], 2), "B": (None, 0), "E": (s[3], 2), "F": (None, 5)},
               10: {"A": (s[4], 2), "F": (None, 3)}, 11: {"A": (s[5], 2), "F": (None, 3)}, 13: {"A": (s[6], 2), "F": (None, 3)},
               15: {"A": (None, 0)}, 16: {"A": (None, 0)}}
    f = w["factors"]
    factors = {1: {"A": (f[0], 1)}, 6: cells("AB", 4, {"A": f[1], "B": f[2]})}
    for r, label in enumerate(f[3:], 7):
        factors[r] = {"A": (label, 3), "B": (None, 6)}
    sheets = [(w["sheets"][0], sheet(summary, [30, 40, 4, 4, 18, 18], ["A1:F1"], "F16", rtl=rtl)),
              (w["sheets"][1], sheet(factors, [30, 12], ["A1:B1"], "B17", rtl=rtl))]
    c, a = w["cost"], w["analysis"]
    for mech in (True, False):
        last = 36 if mech else 37  # AJ / AK: the status column
        labels = {"A": c[2], "B": c[3], "C": c[4], "D": c[5], "E": c[6], ("G" if mech else "H"): c[7],
                  ("AE" if mech else "AF"): c[8], ("AF" if mech else "AG"): c[9], ("AJ" if mech else "AK"): c[10]}
        names = [column(i) for i in range(1, last + 1)]
        costs = {1: {"A": (c[0 if mech else 1], 1)}, 7: {n: (labels.get(n), 4) for n in names},
                 8: {n: (None, 3) for n in names}, 59: {n: (None, 2) for n in names}}
        sheets.append((w["sheets"][2 if mech else 4], sheet(costs, [24, 44, 8, 14, 16] + [14] * (last - 5), ["A1:E1"], f"{column(last)}59",
                                                             '<pageSetup paperSize="9" orientation="landscape" fitToHeight="0"/>', rtl=rtl)))
        card = {1: {"A": (a[0 if mech else 1], 1)}, 3: {"A": (a[2], 0)}, 5: {"A": (a[3], 2), "B": (None, 0), "C": (a[4], 2), "D": (None, 0)},
                6: {"A": (a[5], 2)}, 8: cells("ABCDEFG", 4, dict(zip("ABCDEFG", a[6])))}
        for r in range(9, 29):
            card[r] = cells("ABCDEFG", 3)
        for r, label in zip(range(10, 20, 2), a[7]):
            card[r].update({"J": (label, 2), "K": (None, 3)})
        card[33] = {"A": (None, 0)}
        sheets.append((w["sheets"][3 if mech else 5], sheet(card, [6, 44, 8, 12, 12, 14, 18, 4, 4, 22, 14, 4, 8], ["A1:G1"], "M33", rtl=rtl)))
    workbook(f"MEP_Breakdown_{suffix}.xlsx", sheets, "<definedNames>" + "".join(
        f"""<definedName name="_xlnm.Print_Area" localSheetId="{i}">'{n}'!$A$1:${e}</definedName>"""
        for i, (n, e) in enumerate(zip(w["sheets"], ["F$16", "B$17", "AG$59", "K$33", "AH$59", "K$33"]))) + "</definedNames>", breakdown_styles)

# Dynamic analysis style reference (DynamicAnalysisStyleReference, QsWorkbookLayout): per analysis sheet, heading rows 1-5,
# then one sample block: family row 6, scope row 7, column-header row 8, component row 9 (H holds the driver input) and
# a TOTAL row 10. Column B (component type) is hidden and the sheet prints fitted to one page wide, as the readers expect.
analysis_reference = []
for title in ["Mechanical Item Analysis", "Electrical Item Analysis"]:
    rows = {1: {"A": (title.upper(), 1)}, 2: {"A": (None, 0)}, 3: cells("ACEG", 2), 4: cells("ACEG", 2), 5: {"A": (None, 0)}, 6: cells("ABCDEFGH", 2), 7: cells("ABCDEFGH", 0),
            8: cells("ABCDEFGH", 4, dict(zip("ABCDEFGH", ["No.", "Component Type", "Analysis Component", "UOM", "Qty / Factor", "Unit Rate",
                                                          "Component Cost", "Driver Inputs / Add-ons"]))),
            9: cells("ABCDEFGH", 3), 10: {"A": ("DIRECT ANALYSIS TOTAL", 2), "G": (None, 3)}}
    xml = sheet(rows, [6, 24, 44, 8, 12, 12, 14, 30], ["A1:H1", "A6:H6", "A7:H7", "A10:F10"], "H10",
                '<pageSetup paperSize="9" orientation="portrait" fitToWidth="1" fitToHeight="0"/>', '<sheetPr><pageSetUpPr fitToPage="1"/></sheetPr>')
    analysis_reference.append((title, xml.replace('<col min="2" max="2" width="24" customWidth="1"/>', '<col min="2" max="2" width="24" customWidth="1" hidden="1"/>')))
workbook("DynamicAnalysisReference.xlsx", analysis_reference, "<definedNames>" + "".join(
    f"""<definedName name="_xlnm.Print_Area" localSheetId="{i}">'{n}'!$A$1:$H$10</definedName>""" for i, (n, _) in enumerate(analysis_reference)) + "</definedNames>")

# Industrial QS (QsSelectiveWorkbookExporter, QsWorkbookLayout, QsTemplateBlocks): six sheets in the order
# QsTemplatePreparation checks. IndustrialQs.en/.ar hold the heading rows 1-5 (Cost Factors %: rows 1-8, the first
# seven factors, rates left empty); the exporter translates the English text for Arabic, so both carry English labels.
# IndustrialQs.Blocks adds the prototype rows the exporter copies: breakdown bands 7, 9, 10 (description merged B:E)
# and item row 11, and Cost Factors % row 8.
industrial_names = ["Summary", "Mechanical works breakdown", "Electrical works breakdown", "Cost Factors %", "Mechanical Item Analysis", "Electrical Item Analysis"]
industrial_last = ["B5", "AH5", "AI5", "B8", "H5", "H5"]
factor_labels = ["VAT", "Transportation", "Material Wastage", "General Tools & Small Plant", "T&C Contingency", "HSE, QA/QC & BIM", "Overheads"]


def industrial(path, rtl, blocks):
    sheets = [("Summary", sheet({1: {"A": ("MEP Cost Summary", 1)}, 3: {"A": ("Package Cost Overview", 2), "B": ("Estimated Amount EGP", 2)}},
                                [40, 22], ["A1:B1"], "B5", rtl=rtl))]
    for mech in (True, False):
        last = 34 if mech else 35  # AH / AI
        names = [column(i) for i in range(1, last + 1)]
        rows = {1: {"A": ("MECHANICAL COST BREAKDOWN" if mech else "ELECTRICAL COST BREAKDOWN", 1)}, 3: {"A": ("PROJECT :", 2)}, 4: {"A": ("Company :", 2)},
                5: {n: (None, 4) for n in names}}
        rows[5].update({"A": ("No.", 4), "B": ("Description", 4), "C": ("Unit", 4), ("H" if mech else "I"): ("PO Number", 4)})
        merges = ["A1:" + names[-1] + "1"]
        if blocks:
            rows.update({7: {n: (None, 2) for n in names}, 9: {n: (None, 2) for n in names}, 10: {n: (None, 3) for n in names}, 11: {n: (None, 3) for n in names}})
            merges.append("B10:E10")
        sheets.append((industrial_names[1 if mech else 2], sheet(rows, [8, 44, 8, 14] + [12] * (last - 4), merges, f"{names[-1]}{11 if blocks else 5}",
                                                                  '<pageSetup paperSize="9" orientation="landscape" fitToHeight="0"/>', rtl=rtl)))
    factors = {1: {"A": ("Cost Factors %", 1)}}
    for r, label in enumerate(factor_labels, 2):
        factors[r] = {"A": (label, 3), "B": (None, 6)}
    sheets.append(("Cost Factors %", sheet(factors, [34, 12], ["A1:B1"], "B8", rtl=rtl)))
    for title in industrial_names[4:]:
        sheets.append((title, sheet({1: {"A": (title.upper(), 1)}}, [6, 24, 44, 8, 12, 12, 14, 30], ["A1:H1"], "H5", rtl=rtl)))
    workbook(path, sheets, "<definedNames>" + "".join(
        f"""<definedName name="_xlnm.Print_Area" localSheetId="{i}">'{n}'!$A$1:${e[:-1]}${e[-1]}</definedName>"""
        for i, (n, e) in enumerate(zip(industrial_names, industrial_last))) + "</definedNames>", breakdown_styles)


industrial("../IndustrialQs/Templates/IndustrialQs.en.xlsx", False, False)
industrial("../IndustrialQs/Templates/IndustrialQs.ar.xlsx", True, False)
industrial("../IndustrialQs/Templates/IndustrialQs.Blocks.xlsx", False, True)

# Cost summary reference (QsSelectiveWorkbookExporter's Summary): one sheet per export variant ("Full MEP", "Mechanical",
# "Electrical") with header rows 1-9 kept with their text (C5 project, G5 currency, C6 company, C7 pricing date, G9 amount
# heading), and the prototype rows it copies: 10 discipline heading, 11 group line, 16 discipline total, 17 and 25
# spacers, 26 grand total. Columns A and H are margins.
summary_reference = []
for variant in ["Full MEP", "Mechanical", "Electrical"]:
    rows = {1: {"A": ("COST SUMMARY", 1)}, 2: {"A": (None, 0)}, 3: {"A": (None, 0)}, 4: {"A": (None, 0)},
            5: {"B": ("Project", 2), "C": (None, 0), "F": ("Currency", 2), "G": (None, 0)}, 6: {"B": ("Company", 2), "C": (None, 0)},
            7: {"B": ("Pricing Date", 2), "C": (None, 0)}, 8: {"A": (None, 0)},
            9: cells("BCDEFG", 4, {"B": "No.", "C": "Description", "G": "AMOUNT"}),
            10: cells("BCDEFG", 2), 11: cells("BCDEFG", 3), 16: cells("BCDEFG", 2), 17: {"A": (None, 0)}, 25: {"A": (None, 0)}, 26: cells("BCDEFG", 2)}
    summary_reference.append((variant, sheet(rows, [2, 8, 40, 12, 12, 12, 20, 2], ["A1:H1", "C5:E5", "C6:G6", "C7:G7", "C9:F9", "C10:F10", "C11:F11", "C16:F16", "C26:F26"],
                                             "H26", '<pageSetup paperSize="9" orientation="portrait" fitToHeight="0"/>')))
workbook("UniversalCostSummaryReference.xlsx", summary_reference)
