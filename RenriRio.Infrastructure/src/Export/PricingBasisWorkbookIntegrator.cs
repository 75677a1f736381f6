/*
 * Builds a standalone "Pricing Basis" workbook next to a breakdown workbook by filling an embedded
 * approved template from the project's commercial settings and a country pack. Apply drives the
 * sequence: it resolves the country pack and picks the breakdown sheet to link. It then renames
 * the template's only sheet, fills the input cells in columns O and U and the package rows 11–14,
 * optionally localises the sheet to Arabic, and rewrites the cached display values. Localisation
 * must run before the cache refresh, because the refresh copies the already translated input cells
 * and reads the right-to-left flag to choose the sentence language. Finally it saves the file and
 * removes any same-named sheet left in the breakdown workbook.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

public static class PricingBasisWorkbookIntegrator
{
    /// <summary>
    /// Used both as the template's new sheet name and, with ".xlsx", as the output file name.
    /// </summary>
    public const string SheetName = "Pricing Basis";
    /// <summary>
    /// Lazy with default settings parses the embedded country profiles once, on first use, even
    /// when several threads call Apply.
    /// </summary>
    private static readonly Lazy<CountryPackCatalogue> Catalogue = new(LoadCatalogue);
    /// <summary>
    /// Overwrites English labels and generated values in place with Arabic text and switches every
    /// sheet view to right-to-left; input cells holding user text it does not recognise are left
    /// unchanged.
    /// </summary>
    private static void LocalizeApprovedBasis(QsWorkbookPackage book, string part)
    {
        foreach (var label in new Dictionary<string, string>
        {
            ["A1"] = "أسس تسعير العطاء", ["A4"] = "تاريخ التسعير", ["C4"] = "العملة الأساسية", ["E4"] = "سعر صرف الدولار", ["G4"] = "معالجة ضريبة القيمة المضافة", ["I4"] = "صلاحية عرض السعر", ["K4"] = "أساس الوقود / الديزل",
            ["A7"] = "الحزمة", ["C7"] = "مصدر التسعير", ["G7"] = "العملة", ["I7"] = "سعر الصرف\n(إلى العملة الأساسية)", ["K7"] = "المصاريف العامة\n(%)", ["L7"] = "الربح\n(%)", ["B13"] = "الأسس العامة", ["H13"] = "أسس الأعمال الميكانيكية", ["B18"] = "أسس الأعمال الكهربائية", ["H18"] = "الافتراضات والاستثناءات",
            ["B15"] = "تشمل الأسعار التوريد والتسليم إلى الموقع والتركيب؛ وتتبع بدلات النقل والمعدات المحلية أساس الوقود / الديزل الموضح أعلاه.", ["B16"] = "تُحوّل البنود بالعملات الأجنبية إلى العملة الأساسية بسعر الصرف المسجل أعلاه؛ ويستند الشحن إلى عروض الأسعار الحالية.",
            ["H14"] = "يتبع التسعير نوع المواد والمعدات وفئتها وتصنيفها والمتطلبات الفنية المختارة في تحليل الأسعار والمواصفات.", ["H15"] = "تشمل الأسعار الملحقات القياسية والحوامل ومتطلبات التركيب المنطبقة على كل بند.", ["H16"] = "تحليل الأسعار هو المرجع الرئيسي للكميات والمقاسات والتصنيفات ومعايير التسعير.",
            ["B19"] = "يتبع التسعير متطلبات المصنع والعلامة التجارية المختارة ومواصفات المواد والمعدات والمعايير الفنية المعتمدة.", ["B20"] = "تشمل الأسعار الملحقات القياسية والحوامل ومتطلبات التوصيل والتركيب حيثما ينطبق.", ["B21"] = "تحليل الأسعار هو المرجع الرئيسي للكميات والمقاسات والتصنيفات ومعايير التسعير.",
            ["H19"] = "يُستثنى النطاق غير المدرج في تحليل الأسعار ما لم يُنص على خلاف ذلك.", ["H20"] = "تعتمد ضريبة القيمة المضافة أو المبيعات على بلد المشروع. ويُستثنى تصاعد الأسعار ما لم يُنص عليه.", ["H21"] = "تُستثنى الجمارك ورسوم الاستيراد والجهات والتصاريح ومتطلبات الأطراف الأخرى الخاصة ما لم تُدرج صراحةً.",
            ["N3"] = "تاريخ التسعير", ["N4"] = "العملة الأساسية", ["N5"] = "سعر صرف الدولار", ["N6"] = "معالجة الضريبة", ["N7"] = "صلاحية عرض السعر", ["N8"] = "ورقة تحليل الأسعار المرتبطة", ["N10"] = "الحزمة", ["O10"] = "مصدر التسعير", ["P10"] = "العملة", ["Q10"] = "تجاوز سعر الصرف", ["R10"] = "المصاريف العامة", ["S10"] = "الربح", ["T3"] = "حزمة الدولة", ["T4"] = "أساس الوقود / الديزل", ["T5"] = "وحدة الوقود", ["T6"] = "مرجع الضريبة", ["T7"] = "تصاعد الأسعار", ["T8"] = "الجمارك / رسوم الاستيراد", ["G23"] = "صفحة 1 من 1"
        })
            QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(book.Row(part, QsWorkbookPackage.AddressRow(label.Key)),
                QsWorkbookPackage.Column(label.Key)), label.Value);

        // Rows 11–14 are the four package rows written by Populate; only the exact package names
        // and the two English fragments Populate adds to the source text are translated.
        foreach (var row in Enumerable.Range(11, 4))
        {
            var package = QsWorkbookPackage.Cell(book.Row(part, row), "N");
            var value = book.Text(package);
            QsWorkbookPackage.SetText(package, value switch { "Mechanical" => "ميكانيكا", "Electrical" => "كهرباء", "ELV" => "التيار الخفيف", "Infrastructure/Utilities" => "البنية التحتية / المرافق", _ => value });

            var source = QsWorkbookPackage.Cell(book.Row(part, row), "O");
            QsWorkbookPackage.SetText(source, book.Text(source)
                .Replace("Auto from ", "تلقائي من ", StringComparison.Ordinal)
                .Replace(" · Freight: ", " · الشحن: ", StringComparison.Ordinal));
        }
        // U6–U8 hold the tax reference, escalation and customs texts; only known country-pack
        // sentences are translated.
        foreach (var address in new[] { "U6", "U7", "U8" })
        {
            var value = book.Text(QsWorkbookPackage.Cell(book.Row(part, QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)));
            // The pattern arm strips the leading "VAT " and the trailing " standard", so "VAT 15%
            // standard" keeps "15%" after the Arabic prefix.
            var translated = value switch
            {
                "VAT not currently implemented" => "ضريبة القيمة المضافة غير مطبقة حالياً",
                "No federal VAT; state/local sales/use tax varies" => "لا توجد ضريبة قيمة مضافة اتحادية؛ وتختلف ضرائب المبيعات والاستخدام محلياً",
                "Project-country VAT/GST/Sales Tax" => "ضريبة القيمة المضافة / السلع والخدمات / المبيعات حسب بلد المشروع",
                "Project-specific / HS-code-specific; no hardcoded percentage." => "حسب المشروع / رمز النظام المنسق؛ دون نسبة ثابتة مسبقاً.",
                "Excluded unless specifically stated in tender/commercial conditions." => "مستثنى ما لم يُذكر صراحةً في شروط العطاء / الشروط التجارية.",
                "VAT 14% standard; current construction-contract rules apply" => "ضريبة القيمة المضافة الأساسية 14%؛ وتطبق القواعد الحالية لعقود الإنشاءات",
                var v when v.StartsWith("VAT ", StringComparison.Ordinal) && v.EndsWith("% standard", StringComparison.Ordinal) => "ضريبة القيمة المضافة الأساسية " + v[4..^9],
                _ => value
            };
            QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(book.Row(part, QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)), translated);
        }

        // Makes the preserved approved formulas mechanically self-labelling. The source-sheet name
        // is substituted directly into the Arabic sentence, without inserting any ASCII words.
        QsWorkbookPackage.Cell(book.Row(part, 14), "B").Element(QsWorkbookPackage.S + "f").Value =
            "IF($O$8=\"\",\"تستند الأسعار إلى ورقة تحليل الأسعار التفصيلية وأحدث عروض الأسعار المتاحة.\",\"تستند الأسعار إلى \"&$O$8&\" وأحدث عروض الأسعار المتاحة.\")";
        // RefreshApprovedCaches later reads this attribute on the first view to decide whether the
        // B14 cache is written in Arabic.
        foreach (var view in book.Xml(part).Descendants(QsWorkbookPackage.S + "sheetView"))
            view.SetAttributeValue("rightToLeft", 1);
    }

    /// <summary>
    /// Writes stored values into the display cells so viewers that do not recalculate show the same
    /// results as the template formulas, then asks Excel to recalculate fully on load.
    /// </summary>
    private static void RefreshApprovedCaches(QsWorkbookPackage book, string part)
    {
        var s = QsWorkbookPackage.S;
        XElement CellAt(string a) => QsWorkbookPackage.Cell(book.Row(part, QsWorkbookPackage.AddressRow(a)), QsWorkbookPackage.Column(a));
        string C(string a) => book.Text(CellAt(a));
        // Clears any previous value, inline string and type before writing; text is stored with
        // t="str", and numbers are stored without a type so they are read as numeric.
        void V(string a, string value, bool number = false)
        {
            var cell = CellAt(a);
            cell.Elements(s + "v").Remove(); cell.Elements(s + "is").Remove(); cell.Attribute("t")?.Remove();
            if (!number) cell.SetAttributeValue("t", "str"); cell.Add(new XElement(s + "v", value));
        }
        // Header display cells in row 5 mirror inputs O3–O7; a blank input shows an em dash,
        // except the date cell A5, which stays empty.
        foreach (var pair in new[] { ("A5", "O3"), ("C5", "O4"), ("E5", "O5"), ("G5", "O6"), ("I5", "O7") })
        {
            var value = C(pair.Item2);
            // A5 is numeric whenever present because O3 holds a date serial, and E5 only when the
            // USD rate parses with invariant culture.
            V(pair.Item1, value.Length == 0 ? pair.Item1 == "A5" ? "" : "—" : value, pair.Item1 == "A5" && value.Length > 0 || pair.Item1 == "E5" && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _));
        }
        // Fuel basis and unit are joined with a space, for example "2.5" and "per litre" give "2.5
        // per litre"; a blank basis shows a dash even if a unit exists.
        V("K5", C("U4").Length == 0 ? "—" : C("U4") + (C("U5").Length == 0 ? "" : " " + C("U5")));
        // Display rows 8–11 mirror package input rows 11–14, three rows lower.
        for (var row = 8; row <= 11; row++)
        {
            var source = row + 3;
            foreach (var pair in new[] { ("A", "N"), ("C", "O"), ("G", "P"), ("K", "R"), ("L", "S") })
                V(pair.Item1 + row, C(pair.Item2 + source), pair.Item1 is "K" or "L" && C(pair.Item2 + source).Length > 0);
            var currency = C("P" + source);
            var rate = currency.Length == 0 ? "" : currency == C("O4") ? "1" :
                currency == "USD" ? C("O5") : C("Q" + source);
            V("I" + row, rate, rate.Length > 0);
        }
        var arabic = (string?)Enumerable.First(book.Xml(part).Descendants(s + "sheetView")).Attribute("rightToLeft") == "1";
        V("B14", arabic ? "تستند الأسعار إلى " + C("O8") + " وأحدث عروض الأسعار المتاحة." : "Prices are based on " + C("O8") + " and latest available quotations.");
        // Without calcPr nothing is changed, and Excel's own calculation settings apply.
        if (book.Xml("xl/workbook.xml").Root!.Element(s + "calcPr") is { } calc)
        {
            calc.SetAttributeValue("calcMode", "auto");
            calc.SetAttributeValue("fullCalcOnLoad", 1);
        }
    }

    /// <summary>
    /// The basis file always sits in the breakdown workbook's directory under the fixed sheet name.
    /// </summary>
    public static string OutputPath(string workbookPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(workbookPath))!, SheetName + ".xlsx");

    /// <summary>
    /// Rejects a breakdown workbook whose full path, compared case-insensitively, equals the
    /// destination, then passes the destination and the workbook's file name to
    /// PricingBasisExternalReferences.VerifyOwner.
    /// </summary>
    public static void ValidateDestination(string workbookPath, string? basisPath = null)
    {
        var expected = basisPath ?? OutputPath(workbookPath);
        if (string.Equals(Path.GetFullPath(workbookPath), expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The Breakdown workbook cannot itself be named Pricing Basis.xlsx.");
        PricingBasisExternalReferences.VerifyOwner(expected, Path.GetFileName(workbookPath));
    }

    /// <summary>
    /// The output is written to basisPath when given; overwrite controls only that save, since the
    /// breakdown workbook is always overwritten when its old sheet is removed.
    /// </summary>
    public static PricingBasisResult Apply(string workbookPath, ProjectState project,
        MepDiscipline? discipline = null, WorkStage? stage = null, CancellationToken token = default,
        string? basisPath = null, bool overwrite = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workbookPath);
        ArgumentNullException.ThrowIfNull(project);
        var selection = Catalogue.Value.Resolve(project.QsProfile.Country, project.QsProfile.Language);
        var existingNames = QsWorkbookPackage.ReadSheetNames(workbookPath);
        var approved = QsWorkbookPackage.Resource("ApprovedPricingBasis.xlsx");
        // The template's sheet name is captured before the rename below so the reference
        // conversion can map it to SheetName; Single throws unless the template has exactly one
        // sheet.
        var targetSource = approved.Sheets.Single().Item1;
        var destination = basisPath ?? OutputPath(workbookPath);
        ValidateDestination(workbookPath, destination);
        // Prefers a "Breakdown" sheet whose name starts with the requested discipline, then any
        // sheet other than the basis itself, and otherwise an empty name.
        var linkedSheet = existingNames.FirstOrDefault(name =>
            name.Contains("Breakdown", StringComparison.OrdinalIgnoreCase) &&
            (discipline is null || name.StartsWith(discipline.ToString()!, StringComparison.OrdinalIgnoreCase)) && name != SheetName) ??
            existingNames.FirstOrDefault(name => name != SheetName) ?? "";
        var sourcePart = approved.Sheets.Single().Item2;
        approved.Xml("xl/workbook.xml").Descendants(QsWorkbookPackage.S + "sheet").Single().SetAttributeValue("name", SheetName);
        PricingBasisExternalReferences.Convert(approved, targetSource, SheetName, existingNames,
            Path.GetFileName(workbookPath));
        // Populate writes English values; Arabic localisation must follow it so its replacements
        // find that English text.
        Populate(approved, sourcePart, project, selection, discipline, stage, linkedSheet);
        if (selection.Language == "ar")
            LocalizeApprovedBasis(approved, sourcePart);
        RefreshApprovedCaches(approved, sourcePart);
        WorkbookProfileMetadata.Apply(approved, project.OutputIdentity);
        approved.Save(destination, token, overwrite);
        // Runs only after the separate basis file has been saved.
        if (existingNames.Contains(SheetName))
        {
            var workbook = QsWorkbookPackage.Open(workbookPath);
            workbook.RemoveSheet(SheetName);
            workbook.Save(workbookPath, token, overwrite: true);
        }
        return new(selection.CountryCode, selection.Language, selection.DefaultCurrency, SheetName, "ApprovedPricingBasis.xlsx");
    }

    /// <summary>
    /// Fills the template's input cells; the display cells are derived later by
    /// RefreshApprovedCaches.
    /// </summary>
    private static void Populate(QsWorkbookPackage book, string sheetPart, ProjectState project,
        CountryPackSelection selection, MepDiscipline? discipline, WorkStage? stage, string linkedSheet)
    {
        var basis = project.QsProfile;
        var c = basis.CommercialBasis ?? new();
        // An explicit project currency is trimmed and upper-cased; a blank one falls back to the
        // country pack default.
        var currency = string.IsNullOrWhiteSpace(project.PricingCurrency)
            ? selection.DefaultCurrency : project.PricingCurrency.Trim().ToUpperInvariant();
        var day = basis.PricingDate == default ? DateOnly.FromDateTime(DateTime.Today) : basis.PricingDate;
        void Text(string address, string value) => QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(book.Row(sheetPart,
            QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)), value);
        void Number(string address, decimal? value) => QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(book.Row(sheetPart,
            QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)), value);
        // Stores the date as an Excel serial day count from the 1899-12-30 epoch; an unset pricing
        // date uses today.
        Number("O3", (decimal)(day.ToDateTime(TimeOnly.MinValue) - new DateTime(1899, 12, 30)).TotalDays);
        Text("O4", currency);
        if (c.UsdExchangeRate is { } rate) Number("O5", rate); else Number("O5", null);
        Text("O6", string.IsNullOrWhiteSpace(c.TaxTreatment) ? selection.DefaultTaxTreatment : LocalizeTax(c.TaxTreatment, selection.Language));
        Text("O7", c.QuotationValidity?.Trim() ?? "");
        // Without a discipline, O8 lists the discipline breakdowns present among all mechanical
        // and electrical items, before any scope filtering, for example "Mechanical works
        // breakdown / Electrical works breakdown".
        Text("O8", discipline is null
            ? string.Join(" / ", new[] { "Mechanical", "Electrical" }.Where(d => project.MechanicalItems.Concat(project.ElectricalItems).Any(i => i.Discipline.ToString() == d)).Select(d => d + " works breakdown"))
            : linkedSheet);
        Text("U3", selection.DisplayName);
        Text("U4", c.FuelBasis?.Trim() ?? "");
        Text("U5", string.IsNullOrWhiteSpace(c.FuelUnit) ? selection.FuelUnit : c.FuelUnit.Trim());
        Text("U6", selection.TaxReference);
        Text("U7", string.IsNullOrWhiteSpace(c.EscalationBasis) ? selection.EscalationDefault : c.EscalationBasis.Trim());
        Text("U8", string.IsNullOrWhiteSpace(c.CustomsBasis) ? selection.CustomsPolicy : c.CustomsBasis.Trim());

        // Only base-tender items from included scope packages are priced, narrowed further by the
        // optional discipline and stage.
        var items = project.MechanicalItems.Concat(project.ElectricalItems)
            .Where(i => i.IsBaseTenderScope && i.ScopePackageIncludedInExport)
            .Where(i => discipline is null || i.Discipline == discipline)
            .Where(i => stage is null || i.WorkStage == stage).ToArray();
        // Classification overlaps: Mechanical excludes only infrastructure, and the ELV and
        // Infrastructure packages take items of any discipline, so an item described as "EXTERNAL
        // CCTV" counts in both ELV and Infrastructure/Utilities.
        var packages = new[]
        {
            Package("Mechanical", items.Where(i => i.Discipline == MepDiscipline.Mechanical && !IsInfrastructure(i))),
            Package("Electrical", items.Where(i => i.Discipline == MepDiscipline.Electrical && !IsElv(i) && !IsInfrastructure(i))),
            Package("ELV", items.Where(IsElv)),
            Package("Infrastructure/Utilities", items.Where(IsInfrastructure))
        };
        for (var i = 0; i < packages.Length; i++)
        {
            var row = 11 + i;
            var package = packages[i];
            // An empty package clears its whole input row, so RefreshApprovedCaches shows blanks
            // and no exchange rate for it.
            if (package.Count == 0)
            {
                foreach (var column in new[] { "N", "O", "P", "Q", "R", "S" }) Number(column + row, null);
                continue;
            }
            Text("N" + row, package.Name);
            // Repeats the package's classification to list the distinct disciplines feeding it; an
            // ELV package with mechanical and electrical items yields both breakdown names.
            var source = string.Join(" / ", items
                .Where(item => package.Name switch
                {
                    "Mechanical" => item.Discipline == MepDiscipline.Mechanical && !IsInfrastructure(item),
                    "Electrical" => item.Discipline == MepDiscipline.Electrical && !IsElv(item) && !IsInfrastructure(item),
                    "ELV" => IsElv(item), _ => IsInfrastructure(item)
                })
                .Select(item => item.Discipline + " works breakdown").Distinct());
            var workbookSource = "Auto from " + (discipline is null ? source : linkedSheet);
            if (!string.IsNullOrWhiteSpace(c.FreightBasis)) workbookSource += " · Freight: " + c.FreightBasis.Trim();
            Text("O" + row, workbookSource);
            Text("P" + row, currency);
            // The override is always cleared, so a non-base, non-USD currency shows no rate until
            // someone enters one.
            Number("Q" + row, null);
            Number("R" + row, package.Overhead);
            Number("S" + row, package.Profit);
        }
    }

    private sealed record PackageBasis(string Name, int Count, decimal? Overhead, decimal? Profit);
    /// <summary>
    /// Averages each rate over the package's distinct item ids, so an item appearing twice counts
    /// once; an empty package gets null rates.
    /// </summary>
    private static PackageBasis Package(string name, IEnumerable<BoqItem> source)
    {
        var items = source.DistinctBy(i => i.Id).ToArray();
        return new(name, items.Length, items.Length == 0 ? null : items.Average(i => i.OverheadsRate),
            items.Length == 0 ? null : items.Average(i => i.TargetProfitMarginRate));
    }
    /// <summary>
    /// Matches keywords as plain substrings of the upper-cased system, section and description, so
    /// any text containing "DATA" qualifies.
    /// </summary>
    private static bool IsElv(BoqItem item)
    {
        var text = (item.System + " " + item.Section + " " + item.TenderDescription).ToUpperInvariant();
        return text.Contains("ELV") || text.Contains("FIRE ALARM") || text.Contains("DATA") || text.Contains("CCTV") || text.Contains("SECURITY");
    }
    /// <summary>
    /// Prefix stems such as "INFRASTRUCT" and "UTILIT" catch the noun and adjective forms alike.
    /// </summary>
    private static bool IsInfrastructure(BoqItem item)
    {
        var text = (item.System + " " + item.Section + " " + item.TenderDescription).ToUpperInvariant();
        return text.Contains("INFRASTRUCT") || text.Contains("UTILIT") || text.Contains("EXTERNAL") || text.Contains("SITE WORK");
    }
    /// <summary>
    /// For Arabic, four keywords are matched case-insensitively after trimming; any other value,
    /// and every value in other languages, is returned trimmed.
    /// </summary>
    private static string LocalizeTax(string value, string language) =>
        language.Equals("ar", StringComparison.OrdinalIgnoreCase) ? value.Trim().ToUpperInvariant() switch
        {
            "INCLUDED" => "شامل", "EXCLUDED" => "غير شامل", "NOT APPLICABLE" => "غير مطبق", "PROJECT SPECIFIC" => "حسب المشروع",
            _ => value.Trim()
        } : value.Trim();
    private static CountryPackCatalogue LoadCatalogue()
    {
        var assembly = typeof(PricingBasisWorkbookIntegrator).Assembly;
        // Single throws unless exactly one embedded resource ends with the country-profiles
        // suffix.
        var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(".Templates.PricingBasis.country_profiles.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var document = JsonDocument.Parse(stream);
        return CountryPackCatalogue.Parse(document.RootElement);
    }
}
