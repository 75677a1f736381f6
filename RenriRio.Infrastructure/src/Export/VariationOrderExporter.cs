/*
 * Writes variation orders to XLSX workbooks through SimpleXlsxWriter. ExportRegister builds one
 * sheet with a row per variation order, and ExportOrder builds four sheets for a single order.
 * Every sheet comes from NewSheet and gets two title rows from AddTitle before its content. Rows
 * are made with Row and then styled by the Add extension before they are added.
 */
using RenriRio.Core.Domain;
using System.Linq;

namespace RenriRio.Infrastructure.Export;

public static class VariationOrderExporter
{
    /// <summary>
    /// The register's money columns come from VariationOrderCalculator, run on each order by
    /// itself.
    /// </summary>
    public static void ExportRegister(ProjectState project, string path)
    {
        var sheet = NewSheet("Variation Register"); AddTitle(sheet, project.ProjectName + " — Variation Order Register", project.PricingCurrency, project.OutputIdentity);
        // The header goes in as the third row, right under the two title rows, which is where
        // NewSheet's freeze and filter row points.
        sheet.Rows.Add(Row("Reference", "Client Reference", "Title", "Discipline", "Work Stage", "Type", "Date", "Revision", "Current Value", "Submitted", "Approved", "Certified", "Outstanding", "Status"), 1);
        // Orders are sorted by date, and orders with the same date are sorted by reference, so the
        // row order is stable.
        foreach (var item in project.VariationOrders.OrderBy(item => item.Date).ThenBy(item => item.Reference))
        {
            // The calculator gets a one-element array here, so p holds totals for this order only,
            // not for the whole project.
            var p = VariationOrderCalculator.Calculate(new[] { item });
            sheet.Rows.Add(Row(item.Reference, item.ClientReference, item.Title, item.Discipline.ToString(), item.WorkStage.ToString(), item.Type.ToString(), item.Date.ToString("yyyy-MM-dd"), item.Revision, item.CurrentValue, p.Submitted, p.Approved, p.Certified, p.Outstanding, item.Status.ToString()), 7);
        }
        // Column widths are indexed from 1, and columns 6 to 14 (type through outstanding) all get
        // width 15.
        sheet.ColumnWidths[1] = 17; sheet.ColumnWidths[2] = 18; sheet.ColumnWidths[3] = 36; sheet.ColumnWidths[4] = 14; sheet.ColumnWidths[5] = 22; for (int i = 6; i <= 14; i++) sheet.ColumnWidths[i] = 15;
        SimpleXlsxWriter.Save(path, new[] { sheet }, project.OutputIdentity);
    }

    public static void ExportOrder(ProjectState project, VariationOrder variation, string path)
    {
        // The summary sheet's submitted, approved, certified and outstanding figures come from
        // calculating this one order by itself.
        var p = VariationOrderCalculator.Calculate(new[] { variation });
        var summary = NewSheet("Variation Order"); AddTitle(summary, variation.Reference + " — " + variation.Title, project.PricingCurrency, project.OutputIdentity);
        // Each label/value pair becomes a two-cell row. The money rows at the end use style 13 and
        // the text rows use style 7.
        summary.Rows.Add(Row("Project", project.ProjectName), 7); summary.Rows.Add(Row("Instruction / VO Ref", variation.Reference), 7); summary.Rows.Add(Row("Client Reference", variation.ClientReference), 7); summary.Rows.Add(Row("Instruction", variation.InstructionReference), 7); summary.Rows.Add(Row("Discipline", variation.Discipline.ToString()), 7); summary.Rows.Add(Row("Work Stage", variation.WorkStage.ToString()), 7); summary.Rows.Add(Row("Type", variation.Type.ToString()), 7); summary.Rows.Add(Row("Status", variation.Status.ToString()), 7); summary.Rows.Add(Row("Date", variation.Date.ToString("yyyy-MM-dd")), 7); summary.Rows.Add(Row("Revision", variation.Revision), 7); summary.Rows.Add(Row("Time Impact", variation.TimeImpact), 7); summary.Rows.Add(Row("Description", variation.Description), 7); summary.Rows.Add(Row("Current Value", variation.CurrentValue), 13); summary.Rows.Add(Row("Submitted", p.Submitted), 13); summary.Rows.Add(Row("Approved", p.Approved), 13); summary.Rows.Add(Row("Certified", p.Certified), 13); summary.Rows.Add(Row("Outstanding", p.Outstanding), 13);
        summary.ColumnWidths[1] = 25; summary.ColumnWidths[2] = 78;
        // The index column counts from 1 in the order variation.Items gives.
        var items = NewSheet("Items"); AddTitle(items, variation.Reference + " — Commercial Build-Up", project.PricingCurrency, project.OutputIdentity); items.Rows.Add(Row("#", "Original BOQ ID", "Original BOQ Ref", "Type", "Discipline", "Work Stage", "Original Description", "Replacement / Changed Description", "Unit", "Original Qty", "Changed Qty", "Original Rate", "New Rate", "Direct Cost", "Overhead %", "Profit %", "Signed Value", "Rate Justification", "Quote References", "Notes"), 1); int index = 1;
        // The quotation references list is joined into a single cell with "; " between entries.
        foreach (var item in variation.Items) items.Rows.Add(Row(index++, item.OriginalBoqItemId, item.OriginalBoqReference, item.Type.ToString(), item.Discipline.ToString(), item.WorkStage.ToString(), item.OriginalDescription, item.Description, item.Unit, item.OriginalQuantity, item.ChangedQuantity, item.OriginalRate, item.NewRate, item.DetailedDirectCost, item.OverheadImpact, item.ProfitImpact, item.SignedCommercialValue, item.RateBuildUpJustification, string.Join("; ", item.QuotationReferences), item.Notes), 7);
        // Columns 7, 8, 18 and 20 hold the two descriptions, the rate justification and the notes,
        // so they get width 38 and the rest get 15.
        for (int i = 1; i <= 20; i++) items.ColumnWidths[i] = i is 7 or 8 or 18 or 20 ? 38 : 15;
        // The first column holds only the file name, the full path goes in the third column, and
        // the document's Reference is shown under Notes.
        var support = NewSheet("Supporting Documents"); AddTitle(support, variation.Reference + " — Supporting Documents", project.PricingCurrency, project.OutputIdentity); support.Rows.Add(Row("File", "Category", "Path", "Added UTC", "Notes"), 1); foreach (var document in variation.SupportingDocuments) support.Rows.Add(Row(Path.GetFileName(document.FilePath), document.Category, document.FilePath, document.AddedAtUtc.ToString("u"), document.Reference), 7); support.ColumnWidths[1] = 28; support.ColumnWidths[2] = 18; support.ColumnWidths[3] = 70; support.ColumnWidths[4] = 22; support.ColumnWidths[5] = 42;
        // Entries are sorted oldest first. The Action column is always "Revision", and User is
        // always the project's output identity, not anything stored on the revision.
        var audit = NewSheet("Revision History"); AddTitle(audit, variation.Reference + " — Audit Trail", project.PricingCurrency, project.OutputIdentity); audit.Rows.Add(Row("UTC", "Revision", "Status", "Action", "User", "Notes"), 1); foreach (var revision in variation.RevisionHistory.OrderBy(item => item.CreatedAtUtc)) audit.Rows.Add(Row(revision.CreatedAtUtc.ToString("u"), revision.Revision, revision.Status.ToString(), "Revision", project.OutputIdentity.FullName, revision.Notes), 7); audit.ColumnWidths[1] = 22; audit.ColumnWidths[2] = 10; audit.ColumnWidths[3] = 14; audit.ColumnWidths[4] = 25; audit.ColumnWidths[5] = 22; audit.ColumnWidths[6] = 48;
        SimpleXlsxWriter.Save(path, new[] { summary, items, support, audit }, project.OutputIdentity);
    }
    /// <summary>
    /// Freezing and filtering at row 3 keeps the two title rows and the header row visible, and the
    /// filter sits on the header.
    /// </summary>
    private static XlsxSheet NewSheet(string name) => new(name, false) { FreezeRows = 3, AutoFilterRow = 3, ShowGridLines = false };
    /// <summary>
    /// The generated time uses local time from DateTime.Now, while the document and revision times
    /// use the "u" format.
    /// </summary>
    private static void AddTitle(XlsxSheet sheet, string title, string currency, EngineerIdentity identity) { sheet.Rows.Add(Row(title), 6); sheet.Rows.Add(Row($"MEP RalviNo · Currency: {currency} · Prepared by: {identity.FullName} · Company: {identity.CompanyName} · Generated: {DateTime.Now:yyyy-MM-dd HH:mm}"), 15); }
    /// <summary>
    /// Each value is wrapped in an unstyled XlsxCell, and the style is applied later by Add.
    /// </summary>
    private static IReadOnlyList<XlsxCell> Row(params object[] values) => values.Select(value => new XlsxCell(value)).ToArray();
    /// <summary>
    /// Because List.Add takes only one argument, any two-argument Rows.Add call resolves to this
    /// extension. It copies each cell with the given style through a with-expression and adds the
    /// new array.
    /// </summary>
    private static void Add(this List<IReadOnlyList<XlsxCell>> rows, IReadOnlyList<XlsxCell> row, int style) => rows.Add(row.Select(cell => cell with { Style = style }).ToArray());
}
