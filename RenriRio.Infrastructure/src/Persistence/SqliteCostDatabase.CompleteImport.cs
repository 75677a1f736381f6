/*
 * Writes the header row of one cost import inside the caller's transaction and returns the new row
 * id. The preview's source type picks one of five INSERT statements. Every parameter that any of
 * these statements can use is bound, and each value comes from the request, its metadata (through
 * Meta) or the first preview row. Date values pass through DbDate, and text dates are parsed by
 * CostTechnicalNormalizer first.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;

public sealed partial class SqliteCostDatabase : ICostDatabase
{
    public static async Task<string> WriteCompleteImportAsync(SqliteConnection connection, DbTransaction transaction, CostImportRequest request, CancellationToken token)
    {
        // The "N" format gives 32 hex digits with no hyphens, and that value is both the row key
        // and the return value.
        var id = Guid.NewGuid().ToString("N");
        // The cast needs a SqliteTransaction, so any other DbTransaction throws
        // InvalidCastException. Commit and rollback stay with the caller.
        var cmd = connection.CreateCommand(); cmd.Transaction = (SqliteTransaction)transaction;
        // Any source type without its own case goes to cost_source_documents. For a tender study
        // the version is the project's current maximum plus one, so the first study of a project
        // gets 1 and the next gets 2.
        var sql = request.Preview.SourceType switch
        {
            CostSourceType.BoqSchedule => "INSERT INTO cost_projects(id,name,client,main_contractor,consultant,location,country,city,project_type,project_status,tender_date,award_date,cost_date,currency,disciplines,source_file,notes,imported_at) VALUES($id,$name,$client,$contractor,$consultant,$location,$country,$city,$projectType,$projectStatus,$tenderDate,$awardDate,$date,$currency,$disciplines,$file,$notes,$now);",
            CostSourceType.MaterialPriceList => "INSERT INTO material_price_lists(id,supplier,manufacturer,brand,name,reference_number,revision,issue_date,valid_from,valid_until,currency,country,contact,source_file,notes,imported_at) VALUES($id,$supplier,$manufacturer,$brand,$name,$reference,$revision,$date,$validFrom,$validUntil,$currency,$country,$contact,$file,$notes,$now);",
            CostSourceType.TenderingStudy => "INSERT INTO tender_studies(id,project_name,study_date,study_date_source,source_workbook,workbook_hash,currency,disciplines,imported_at,version,notes) VALUES($id,$project,$date,$dateSource,$file,$workbookHash,$currency,$disciplines,$now,(SELECT COALESCE(MAX(version),0)+1 FROM tender_studies WHERE project_name=$project),$notes);",
            CostSourceType.PaymentReceipt => "INSERT INTO payment_orders(id,number,project,supplier,date,currency,reference,related_contract_po,source_file,total_value,notes,imported_at) VALUES($id,$name,$project,$supplier,$date,$currency,$reference,$relatedPo,$file,$total,$notes,$now);",
            _ => "INSERT INTO cost_source_documents(id,name,source_type,source_file,source_hash,parser_version,imported_at) VALUES($id,$name,$sourceType,$file,$sourceHash,$parser,$now);"
        };
        cmd.CommandText = sql;
        // Parameters are added whatever statement was chosen, so each of the five SQL texts finds
        // every name it refers to.
        Add(cmd, "$sourceType", (int)request.Preview.SourceType);
        // The hash comes from the "__WorkbookHash" value of the first preview row. It is empty
        // when there are no rows or that key is absent.
        Add(cmd, "$sourceHash", request.Preview.Rows.FirstOrDefault()?.Values.GetValueOrDefault("__WorkbookHash", "") ?? "");
        // This constant parser tag is stored only by the generic cost_source_documents insert.
        Add(cmd, "$parser", "commercial-2026.09-v1");
        Add(cmd, "$id", id); Add(cmd, "$name", request.DocumentName); Add(cmd, "$project", request.Project); Add(cmd, "$supplier", request.Supplier);
        Add(cmd, "$manufacturer", request.Manufacturer); Add(cmd, "$brand", request.Brand); Add(cmd, "$location", request.Location);
        // The currency is normalised before storage, and the document date fills $date in every
        // statement that uses it.
        Add(cmd, "$currency", CostTechnicalNormalizer.NormalizeCurrency(request.Currency)); Add(cmd, "$date", DbDate(request.DocumentDate));
        Add(cmd, "$file", request.Preview.SourceFile); Add(cmd, "$notes", request.Notes); Add(cmd, "$now", DbDate(DateTimeOffset.UtcNow));
        Add(cmd, "$client", Meta(request, "Client")); Add(cmd, "$contractor", Meta(request, "MainContractor"));
        Add(cmd, "$consultant", Meta(request, "Consultant")); Add(cmd, "$country", Meta(request, "Country")); Add(cmd, "$city", Meta(request, "City"));
        Add(cmd, "$projectType", Meta(request, "ProjectType")); Add(cmd, "$projectStatus", Meta(request, "ProjectStatus"));
        Add(cmd, "$tenderDate", DbDate(CostTechnicalNormalizer.ParseDate(Meta(request, "TenderDate")))); Add(cmd, "$awardDate", DbDate(CostTechnicalNormalizer.ParseDate(Meta(request, "AwardDate"))));
        Add(cmd, "$disciplines", Meta(request, "Disciplines"));
        // A non-empty ReferenceNumber takes priority, and Reference is the fallback when it is
        // empty.
        Add(cmd, "$reference", Meta(request, "ReferenceNumber").Length > 0 ? Meta(request, "ReferenceNumber") : Meta(request, "Reference")); Add(cmd, "$revision", Meta(request, "Revision"));
        Add(cmd, "$validFrom", DbDate(CostTechnicalNormalizer.ParseDate(Meta(request, "ValidFrom")))); Add(cmd, "$validUntil", DbDate(CostTechnicalNormalizer.ParseDate(Meta(request, "ValidUntil")))); Add(cmd, "$contact", Meta(request, "Contact"));
        // The text TotalValue is parsed to a decimal before binding, and only payment_orders
        // stores it.
        Add(cmd, "$relatedPo", Meta(request, "RelatedContractOrPo")); Add(cmd, "$total", CostTechnicalNormalizer.ParseDecimal(Meta(request, "TotalValue")));
        // First chooses between the StudyDateSource metadata and the literal "Workbook Last
        // Modified" fallback.
        Add(cmd, "$dateSource", First(Meta(request, "StudyDateSource"), "Workbook Last Modified")); Add(cmd, "$workbookHash", Meta(request, "WorkbookHash"));
        // If the insert fails, the exception propagates and no id is returned.
        await cmd.ExecuteNonQueryAsync(token); return id;
    }
}
