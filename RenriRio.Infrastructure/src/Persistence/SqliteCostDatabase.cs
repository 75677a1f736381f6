/*
 * Commits reviewed cost-import previews to SQLite, changes evidence status and applies engineer
 * corrections. ImportAsync rejects disallowed source and document combinations, sends previews
 * that carry requirements to the technical import, and otherwise writes a parent record, column
 * mappings, per-row evidence and a batch record inside one transaction. Each row is parsed,
 * matched against the knowledge base and given Accepted or NeedsReview status before insertion
 * under a duplicate key. SetStatusAsync revalidates a row before it may become Verified.
 * CorrectEvidenceAsync merges a correction over stored values, revalidates it, and then updates,
 * audits and reindexes inside a transaction.
 */
using System.Data.Common; using System.Globalization; using System.IO.Compression; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Abstractions; using RenriRio.Core.Classification; using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Persistence;
public sealed partial class SqliteCostDatabase : ICostDatabase
{
    /// <summary>
    /// Returns counts of imported, duplicate and needs-review rows, up to 200 distinct warnings,
    /// and the stored ids of imported rows.
    /// </summary>
    public async Task<CostImportResult> ImportAsync(CostImportRequest request, CancellationToken cancellationToken = default)
    {
        // Checked before any connection is opened, so an unapproved price list leaves no trace in
        // the database, not even a failed batch.
        if (request.Preview.SourceType == CostSourceType.MaterialPriceList && !request.EngineerApproved) throw new InvalidDataException("A Material Price List cannot be committed until the engineer explicitly approves the reviewed preview.");
        // ParseDocumentType receives the "CommercialDocumentType" metadata value and, as its
        // second argument, the profile's detected type, or Unknown when the preview has no
        // profile.
        var documentType = ParseDocumentType(Meta(request, "CommercialDocumentType"), request.Preview.DocumentProfile?.DocumentType ?? CommercialDocumentType.Unknown);
        // Only these five document types may be committed as a Material Price List; Unknown or any
        // other type throws here.
        if (request.Preview.SourceType == CostSourceType.MaterialPriceList && documentType is not (CommercialDocumentType.PriceList or CommercialDocumentType.ManufacturerPriceList or CommercialDocumentType.SupplierPriceList or CommercialDocumentType.PurchaseOrder or CommercialDocumentType.SupplierQuotation)) throw new InvalidDataException($"{documentType} cannot be committed as a Price List. Reclassify it explicitly in the review screen first.");
        // Runs before the technical-document check, so a technical tender that carries
        // requirements is imported as requirements rather than rejected on the next line.
        if (request.Preview.Requirements is { Count: > 0 }) return await ImportTechnicalRequirementsAsync(request, cancellationToken);
        if (request.Preview.SourceType is CostSourceType.TechnicalTender or CostSourceType.TechnicalSubmittal) throw new InvalidDataException("Technical documents cannot be saved as cost evidence. Review their technical requirements.");
        // The batch id is created before the transaction so the failure path records a FAILED
        // batch under the same id.
        var importedIds = new List<string>(); string batchId = Guid.NewGuid().ToString("N"); int imported = 0, duplicates = 0, needsReview = 0; var warnings = new List<string>(request.Preview.Warnings);
        // The parent, mappings, rows, source registration and batch record all share this one
        // transaction and are committed or rolled back together.
        await using var connection = await OpenAsync(cancellationToken); await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // Inserted first because every item references parentId; the parent is deleted again
            // below if no row ends up imported.
            string parentId = await InsertParentAsync(connection, transaction, request, cancellationToken);
            // Mappings with an empty source column are dropped. Field names match
            // case-insensitively, so two mappings for the same field make ToDictionary throw,
            // which rolls back the import.
            var map = request.Mappings.Where(x => x.SourceColumn.Length > 0).ToDictionary(x => x.Field, x => x.SourceColumn, StringComparer.OrdinalIgnoreCase);
            // Column names are sorted before hashing, so the same set of columns in another order
            // gives the same template: ["Rate","Description"] hashes as "Description|Rate". The
            // sort ignores case, but the joined text keeps it.
            string template = Hash(string.Join("|", request.Preview.Columns.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            await SaveMappingsAsync(connection, transaction, request.Preview.SourceType, template, request.Mappings, cancellationToken);
            foreach (var row in request.Preview.Rows)
            {
                // Cancelling between rows throws inside the try block, so already inserted rows
                // are rolled back.
                cancellationToken.ThrowIfCancellationRequested();
                // Read from request metadata, so the flag has the same value for every row; only
                // the exact string "1" turns it on.
                bool trusted = Meta(request, "ReadingResultsWorkflow") == "1";
                var readingValidation = trusted ? ValidateReadingRequest(row, request.Preview.SourceType) : null;
                // In the reading-results workflow one unresolved or rejected row aborts the whole
                // import rather than being skipped.
                if (readingValidation is not null && readingValidation.Status is not CostReadingStatus.AutoAccepted and not CostReadingStatus.ManuallyVerified) throw new InvalidDataException("Unresolved/rejected reading results cannot be committed: " + string.Join("; ", readingValidation.Issues));
                string description = Value(row, map, "Description"); decimal? rate = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "Rate"));
                // Invalid rows are counted as needs-review and warned about but never stored, so
                // needsReview can exceed imported.
                if (description.Length == 0 || !rate.HasValue) { warnings.Add($"Row {row.SourceRow}: description or rate is missing/invalid."); needsReview++; continue; }
                // The row's currency is passed ahead of the request-level currency.
                string originalUnit = Value(row, map, "Unit"), originalCurrency = First(Value(row, map, "Currency"), request.Currency);
                var tech = CostTechnicalNormalizer.Parse(description, Value(row, map, "Material"), Value(row, map, "Size"), Value(row, map, "Capacity"), Value(row, map, "Rating"), Value(row, map, "Voltage"), Value(row, map, "Power"), originalUnit, originalCurrency);
                MepDiscipline discipline = ParseDiscipline(Value(row, map, "Discipline"));
                var match = _knowledgeMatcher.Match(new BoqItem { Discipline = discipline, Description = description, Material = tech.Material, SizeOrCapacity = First(tech.Size, tech.Capacity), Unit = tech.Unit });
                // With no definite match the first candidate is linked, but the match's own
                // confidence is kept, so an Ambiguous or Low match still yields NeedsReview below.
                KnowledgeItem? item = match.Item ?? match.Candidates.FirstOrDefault()?.Item;
                var confidence = match.Confidence;
                // The request's document date is formatted with the round-trip "O" pattern so that
                // the same ParseDate call can read it as the row's date.
                DateTimeOffset? date = CostTechnicalNormalizer.ParseDate(First(Value(row, map, "Date"), request.DocumentDate?.ToString("O") ?? string.Empty));
                string currency = tech.Currency; string aiStatus = Raw(row, "__ExtractionStatus");
                // Accepted requires all five conditions: a linked item, a confidence other than
                // None, Ambiguous or Low, a non-empty normalized currency, a parsed date, and an
                // extraction status other than "Low" in any case. A confidently matched row with
                // no row date and no request DocumentDate becomes NeedsReview.
                var status = item is not null && confidence is not (KnowledgeMatchConfidence.None or KnowledgeMatchConfidence.Ambiguous or KnowledgeMatchConfidence.Low) && currency.Length != 0 && date is not null && !aiStatus.Equals(DocumentExtractionConfidence.Low.ToString(), StringComparison.OrdinalIgnoreCase) ? CostDataStatus.Accepted : CostDataStatus.NeedsReview;
                // Without extractor markers, the location defaults to sheet and row, for example
                // "Sheet1:12", and the workbook hash defaults to the file's full path.
                string cacheId = Guid.NewGuid().ToString("N"); string evidenceId = Guid.NewGuid().ToString("N"); string sourceLocation = First(Raw(row, "__SourceLocation"), $"{request.Preview.SheetName}:{row.SourceRow}"); string workbookHash = First(Raw(row, "__WorkbookHash"), Path.GetFullPath(request.Preview.SourceFile));
                // Schedule-of-rates keys include the project, sheet, row and rate cell, so the
                // same workbook imported for another project is not a duplicate. Other keys use
                // the location, plus the reading revision in the trusted workflow, so a new
                // revision of the same cell gets a new key.
                string duplicateKey = request.Preview.SourceType == CostSourceType.ContractScheduleOfRates ? Hash($"{request.Preview.SourceType}|{workbookHash}|{request.Project}|{Raw(row, "__SourceSheet")}|{row.SourceRow}|{Raw(row, "__RateCell")}") : Hash($"{request.Preview.SourceType}|{workbookHash}|{sourceLocation}" + (trusted && Raw(row, "__ReadingRevision").Length > 0 ? "|reading-revision:" + Raw(row, "__ReadingRevision") : ""));
                string normalizedUnit = tech.Unit;
                // Intelligence already attached to the row is used as is; otherwise the item is
                // analysed using the document profile's VAT status, or NotStated when there is no
                // profile.
                var commercial = row.Intelligence ?? CommercialPriceIntelligenceEngine.AnalyzeItem(description, Value(row, map, "ProductFamily"), Value(row, map, "System"), Raw(row, "__RawSourceText"), request.Preview.DocumentProfile?.VatStatus ?? CostVatStatus.NotStated, request.Preview.DocumentProfile?.VatPercentage);
                // Request-level VatStatus and VatPercentage metadata, when they parse, override
                // the analysed values for every row; the enum parse ignores case.
                var rowVat = Enum.TryParse<CostVatStatus>(Meta(request, "VatStatus"), true, out var parsedVat) ? parsedVat : commercial.VatStatus; var rowVatPercent = CostTechnicalNormalizer.ParseDecimal(Meta(request, "VatPercentage")) ?? commercial.VatPercentage;
                // The canonical family and the knowledge item both take the linked item's id. The
                // commercial copy passes mapped Pn, Sdr, TechnicalClass and Schedule columns ahead
                // of the analysed values.
                var item2 = new CostSourceItem { Id = cacheId, SourceType = request.Preview.SourceType, ParentId = parentId, OriginalDescription = description, NormalizedDescription = tech.NormalizedDescription, CanonicalFamilyId = item?.Id ?? string.Empty, KnowledgeItemId = item?.Id ?? string.Empty, Discipline = discipline, System = item?.System ?? Value(row, map, "System"), Material = tech.Material, Size = tech.Size, Capacity = tech.Capacity, Rating = tech.Rating, Voltage = tech.Voltage, Power = tech.Power, Brand = First(Value(row, map, "Brand"), request.Brand), Model = Value(row, map, "Model"), ProductCode = Value(row, map, "ProductCode"), OriginalUnit = originalUnit, NormalizedUnit = normalizedUnit, Quantity = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "Quantity")), OriginalRate = rate.Value, NetRate = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "NetRate")), Amount = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "Amount")), OriginalCurrency = originalCurrency, Currency = currency, PriceDate = date, Supplier = First(Value(row, map, "Supplier"), request.Supplier), Project = First(Value(row, map, "Project"), request.Project), Location = request.Location, Specification = Value(row, map, "Specification"), SourceFile = request.Preview.SourceFile, SourceLocation = sourceLocation, MatchConfidence = confidence, Status = status, Notes = First(Value(row, map, "Notes"), request.Notes), MaterialComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "MaterialComponent")), LaborComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "LaborComponent")), EquipmentComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "EquipmentComponent")), SubcontractComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "SubcontractComponent")), TestingComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "TestingComponent")), OtherComponent = CostTechnicalNormalizer.ParseDecimal(Value(row, map, "OtherComponent")), Commercial = commercial with { VatStatus = rowVat, VatPercentage = rowVatPercent, Pn = First(Value(row, map, "Pn"), commercial.Pn), Sdr = First(Value(row, map, "Sdr"), commercial.Sdr), TechnicalClass = First(Value(row, map, "TechnicalClass"), commercial.TechnicalClass), Schedule = First(Value(row, map, "Schedule"), commercial.Schedule) } };
                // A parsable __ExtractionConfidence value takes the place of the analysed
                // confidence in this check.
                var commercialCheck = CommercialPriceIntelligenceEngine.ValidateCommercialRow(item2.OriginalDescription, originalUnit, currency, item2.Quantity, rate, item2.Amount, rowVatPercent, CostTechnicalNormalizer.ParseDecimal(Raw(row, "__ExtractionConfidence")) ?? commercial.Confidence, Raw(row, "__RawSourceText"));
                // A failed check downgrades even an Accepted row and appends its issues to any
                // existing ones.
                if (commercialCheck.RequiresReview) { item2.Status = CostDataStatus.NeedsReview; item2.Commercial = item2.Commercial with { Confidence = commercialCheck.Confidence, ReviewIssues = item2.Commercial.ReviewIssues.Concat(commercialCheck.Issues).ToArray() }; }
                // Applied after the commercial check, so in the reading workflow a row is Accepted
                // even if that check flagged it. Its review issues are replaced by the reading
                // issues, and its confidence becomes the Rate field's confidence or 0.9.
                if (readingValidation is not null) { item2.Status = CostDataStatus.Accepted; item2.Commercial = item2.Commercial with { ReviewIssues = readingValidation.Issues, Confidence = (readingValidation.Fields.TryGetValue("Rate", out var rateConfidence) ? rateConfidence : 0.9m) }; }
                // Skipped rows count as neither imported, duplicate nor needs-review; the repeated
                // warning is collapsed by Distinct at the end.
                if (item2.Status == CostDataStatus.NeedsReview && Meta(request, "SkipUncertain") == "true") { warnings.Add("Uncertain records were skipped by the selected intake option. Original sources are retained."); continue; }
                // Null means the duplicate key already exists. The row is counted as a duplicate
                // and none of its profile, metadata or reading details are written. A reactivated
                // soft-deleted row keeps the ones it has and counts as imported.
                var storedId = await InsertItemAsync(connection, transaction, item2, evidenceId, duplicateKey, JsonSerializer.Serialize(row.Values, _json), cancellationToken);
                if (storedId is null) { duplicates++; continue; }
                // Profile, metadata and reading details are written in this order, and only for a
                // freshly inserted row.
                if (storedId == evidenceId) { await InsertCommercialProfileAsync(connection, transaction, evidenceId, item2.Commercial, request, row, cancellationToken);
                await InsertEvidenceMetadataAsync(connection, transaction, evidenceId, row, cancellationToken);
                await InsertReadingDetailsAsync(connection, transaction, evidenceId, row, cancellationToken); }
                // Stored NeedsReview rows add to the same counter as the invalid rows skipped
                // earlier.
                if (item2.Status == CostDataStatus.NeedsReview) needsReview++;
                importedIds.Add(storedId); imported++;
            }
            // The table is chosen by source type, with every other type going to
            // cost_source_documents, so an import that stored nothing leaves no empty parent
            // behind.
            if (imported == 0) { await using var cmd = connection.CreateCommand(); cmd.Transaction = transaction; cmd.CommandText = request.Preview.SourceType switch { CostSourceType.ProjectActualCost or CostSourceType.PreviousProject => "DELETE FROM cost_projects WHERE id=$id;", CostSourceType.MaterialPriceList => "DELETE FROM material_price_lists WHERE id=$id;", CostSourceType.ContractScheduleOfRates or CostSourceType.TenderStudy => "DELETE FROM tender_studies WHERE id=$id;", CostSourceType.PaymentCertificateMeasurement or CostSourceType.PaymentOrder => "DELETE FROM payment_orders WHERE id=$id;", _ => "DELETE FROM cost_source_documents WHERE id=$id;" }; Add(cmd, "$id", parentId); await cmd.ExecuteNonQueryAsync(cancellationToken); }
            // The source is registered even when every row was a duplicate or skipped.
            await RegisterSourceAsync(connection, transaction, request, cancellationToken);
            // The batch records the preview's full row count, so rows that were skipped show up
            // only as the gap between that count and the imported, duplicate and needs-review
            // counts.
            await InsertBatchAsync(connection, transaction, new CostImportBatch(batchId, request.Preview.SourceType, request.Preview.SourceFile, DateTimeOffset.UtcNow, request.Preview.Rows.Count, imported, duplicates, needsReview, "COMPLETED", string.Empty), cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Warnings are deduplicated and capped at 200 so the result stays small for large
            // files.
            return new CostImportResult(batchId, imported, duplicates, needsReview, warnings.Distinct().Take(200).ToArray(), importedIds);
        }
        catch (Exception ex) { await transaction.RollbackAsync(); await RecordFailedBatchAsync(new CostImportBatch(batchId, request.Preview.SourceType, request.Preview.SourceFile, DateTimeOffset.UtcNow, request.Preview.Rows.Count, 0, 0, 0, "FAILED", ex.Message)); throw; }
    }
    public async Task<bool> SetStatusAsync(string evidenceId, CostDataStatus status, CancellationToken cancellationToken = default)
    {
        // A row flagged for low confidence or a quantity × rate issue cannot be verified until it is corrected against its source.
        await using var connection = await OpenAsync(cancellationToken);
        // Verified is revalidated from the stored description, unit, currency and rate only, with
        // confidence fixed at 1. The stored review issues are searched, case-sensitively, for the
        // "Low-confidence" and "Quantity ×" markers, and an empty string stands in when no profile
        // row exists. A missing evidence id returns false before anything is written.
        if (status == CostDataStatus.Verified) { await using var check = connection.CreateCommand(); check.CommandText = "SELECT e.original_description,e.unit,e.currency,e.rate,COALESCE(c.review_issues,'') FROM cost_evidence e LEFT JOIN cost_commercial_profiles c ON c.evidence_id=e.evidence_id WHERE e.evidence_id=$id;"; Add(check, "$id", evidenceId); await using var row = await check.ExecuteReaderAsync(cancellationToken); if (!await row.ReadAsync(cancellationToken)) return false; var reval = CommercialPriceIntelligenceEngine.ValidateCommercialRow(row.GetString(0), row.GetString(1), row.GetString(2), null, row.GetDecimal(3), null, null, 1m); if (reval.RequiresReview || row.GetString(4).Contains("Low-confidence", StringComparison.Ordinal) || row.GetString(4).Contains("Quantity ×", StringComparison.Ordinal)) throw new ArgumentException("This record requires an engineer correction against the original source before it can be verified. " + string.Join(" ", reval.Issues)); }
        // One command carries all three statements: the evidence status, the linked source item
        // found through source_record_id, and an audit row.
        await using var cmd = connection.CreateCommand(); cmd.CommandText = "UPDATE cost_evidence SET status=$status WHERE evidence_id=$id; UPDATE cost_source_items SET status=$status WHERE id=(SELECT source_record_id FROM cost_evidence WHERE evidence_id=$id); INSERT INTO cost_audit_records(id,evidence_id,action,actor,occurred_at,details_json) VALUES($audit,$id,'STATUS_CHANGED',$actor,$now,$details);";
        // Status is stored as its integer value, and the actor is the operating-system user name.
        cmd.Parameters.AddWithValue("$status", (int)status); cmd.Parameters.AddWithValue("$id", evidenceId); cmd.Parameters.AddWithValue("$audit", Guid.NewGuid().ToString("N")); cmd.Parameters.AddWithValue("$actor", Environment.UserName); cmd.Parameters.AddWithValue("$now", DbDate(DateTimeOffset.UtcNow)); cmd.Parameters.AddWithValue("$details", JsonSerializer.Serialize(new { status }, _json));
        int updated = await cmd.ExecuteNonQueryAsync(cancellationToken); return updated > 0;
    }
    public async Task<bool> CorrectEvidenceAsync(CostEvidenceCorrection correction, CancellationToken cancellationToken = default)
    {
        // Checked before a connection is opened.
        if (string.IsNullOrWhiteSpace(correction.Reason)) throw new ArgumentException("A correction reason is required.");
        await using var connection = await OpenAsync(cancellationToken); await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await using var read = connection.CreateCommand(); read.Transaction = transaction;
            read.CommandText = "SELECT original_description,rate,supplier,product_code,unit,currency,size,status FROM cost_evidence WHERE evidence_id=$id;";
            // Returning here leaves the transaction uncommitted, and the finally block disposes
            // it.
            Add(read, "$id", correction.EvidenceId); await using var reader = await read.ExecuteReaderAsync(cancellationToken); if (!await reader.ReadAsync(cancellationToken)) return false;
            // Snapshot of the stored values, keyed by column name, kept for the audit record's
            // Before section.
            var before = Enumerable.Range(0, reader.FieldCount).ToDictionary(i => reader.GetName(i), i => reader.GetValue(i));
            // Null correction fields keep their stored values. The reader is closed explicitly
            // before the update commands run on the same connection.
            string description = correction.Description ?? reader.GetString(0); decimal rate = correction.Rate ?? reader.GetDecimal(1); string supplier = correction.Supplier ?? reader.GetString(2); string productCode = correction.ProductCode ?? reader.GetString(3); await reader.DisposeAsync();
            // Validation uses the correction's own unit, currency, quantity, line amount and VAT,
            // not the stored ones, with confidence fixed at 1.
            var revalidation = CommercialPriceIntelligenceEngine.ValidateCommercialRow(description, correction.Unit, correction.Currency, correction.Quantity, rate, correction.LineAmount, correction.VatPercentage, 1m);
            // Throwing here happens before any write, and disposing the uncommitted transaction
            // discards it.
            if (revalidation.RequiresReview) throw new ArgumentException(string.Join(" ", revalidation.Issues));
            await using var update = connection.CreateCommand(); update.Transaction = transaction;
            // The normalized description is overwritten with the corrected text, and the row goes
            // straight to Verified without passing through SetStatusAsync.
            update.CommandText = @"UPDATE cost_evidence SET original_description=$description,normalized_description=$description,rate=$rate,supplier=$supplier,product_code=$productCode,canonical_family_id=$family,knowledge_item_id=$family,material=$material,size=$size,capacity=$capacity,
  rating=$rating,voltage=$voltage,power=$power,brand=$brand,model=$model,unit=$unit,currency=$currency,price_date=$date,status=$verified
WHERE evidence_id=$id;";
            // Unit, currency and size pass through the normalizer; the other text fields are only
            // trimmed.
            Add(update, "$description", description); Add(update, "$rate", rate); Add(update, "$supplier", supplier); Add(update, "$productCode", productCode); Add(update, "$family", correction.CanonicalFamilyId.Trim()); Add(update, "$material", correction.Material.Trim()); Add(update, "$size", CostTechnicalNormalizer.NormalizeSize(correction.Size)); Add(update, "$capacity", correction.Capacity.Trim()); Add(update, "$rating", correction.Rating.Trim()); Add(update, "$voltage", correction.Voltage.Trim()); Add(update, "$power", correction.Power.Trim()); Add(update, "$brand", correction.Brand.Trim()); Add(update, "$model", correction.Model.Trim()); Add(update, "$unit", CostTechnicalNormalizer.NormalizeUnit(correction.Unit)); Add(update, "$currency", CostTechnicalNormalizer.NormalizeCurrency(correction.Currency)); Add(update, "$date", DbDate(correction.PriceDate)); Add(update, "$verified", (int)CostDataStatus.Verified); Add(update, "$id", correction.EvidenceId);
            int updated = await update.ExecuteNonQueryAsync(cancellationToken);
            if (updated > 0)
            {
                await using var audit = connection.CreateCommand(); audit.Transaction = transaction;
                audit.CommandText = "INSERT INTO cost_audit_records(id,evidence_id,action,actor,occurred_at,details_json) VALUES($audit,$id,'CORRECTED',$actor,$now,$details);";
                // The audit details hold the stored snapshot and the whole correction object, so
                // every corrected field can be traced.
                Add(audit, "$audit", Guid.NewGuid().ToString("N")); Add(audit, "$id", correction.EvidenceId); Add(audit, "$actor", correction.CorrectedBy); Add(audit, "$now", DbDate(DateTimeOffset.UtcNow)); Add(audit, "$details", JsonSerializer.Serialize(new { Before = before, After = correction }, _json)); await audit.ExecuteNonQueryAsync(cancellationToken);
                await using var profile = connection.CreateCommand(); profile.Transaction = transaction;
                // Review issues are cleared so the correction no longer carries the markers that
                // block verification. COALESCE keeps the stored VAT when the correction gives
                // none.
                profile.CommandText = "UPDATE cost_commercial_profiles SET main_size=$size,canonical_english_description=$description,vat_percentage=COALESCE($vat,vat_percentage),review_issues='' WHERE evidence_id=$id;";
                Add(profile, "$size", CostTechnicalNormalizer.NormalizeSize(correction.Size)); Add(profile, "$description", description); Add(profile, "$vat", correction.VatPercentage);
                Add(profile, "$id", correction.EvidenceId); await profile.ExecuteNonQueryAsync(cancellationToken);
                // Reindexing runs inside the same transaction, so the index and the corrected row
                // are committed together.
                await ReindexEvidenceByIdAsync(connection, transaction, correction.EvidenceId, cancellationToken);
            }
            // Commits even when no row matched and nothing was written, and the caller gets false
            // in that case.
            await transaction.CommitAsync(cancellationToken); return updated > 0;
        }
        finally { await transaction.DisposeAsync(); }
    }
}
