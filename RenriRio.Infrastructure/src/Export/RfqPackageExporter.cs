/*
 * Writes the full RFQ package for a project. For every batch marked for the full package, each
 * non-cancelled RFQ that the batch lists gets a workbook, a JSON manifest and hash-checked copies
 * of its attachments. When the RFQ has an email draft, a text preview is added, and sometimes a
 * prepared .eml file. RFQs that are ineligible or fail scope validation are skipped with a warning
 * instead of stopping the export. Every output goes through the local WriteOnce helper, which
 * either works through an optional PackageExportTransaction or refuses to overwrite existing
 * files.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Email;
using System.Security.Cryptography;
namespace RenriRio.Infrastructure.Export;
public sealed class RfqPackageExporter
{
    /// <summary>
    /// Plan entries are deduplicated by relative path without regard to case, and the first one is
    /// kept; any missing or changed source aborts the copy, and the method returns how many files
    /// were copied.
    /// </summary>
    internal static async Task<int> CopyArchivedAsync(ProjectState state, string root, List<string> warnings, CancellationToken token, PackageExportTransaction transaction)
    {
        int count=0; foreach(var entry in RfqExportOrganization.Plan(state).DistinctBy(p => p.RelativePath, StringComparer.OrdinalIgnoreCase)){token.ThrowIfCancellationRequested();
            if(!File.Exists(entry.Source)||ProjectRfqArchive.Hash(entry.Source)!=entry.Sha256) throw new IOException("RFQ archive or associated attachment is missing or changed: "+Path.GetFileName(entry.Source));
            // Entries needing scope review are still copied and only produce a warning.
            if(entry.Record.ExportScopeName=="RFQ - Scope review") warnings.Add("Archived RFQ requires scope metadata review: "+entry.Record.FileName);
            var destination=Path.Combine(root,entry.RelativePath); await transaction.CopyAsync(entry.Source,destination,token:token); count++;}return count;}
    /// <summary>
    /// Runs the synchronous Write on the thread pool without a transaction; its warning list is not
    /// returned to the caller.
    /// </summary>
    public Task<IReadOnlyList<string>> ExportAsync(ProjectState state,string rfqRoot,CancellationToken token = default)
        =>Task.Run<IReadOnlyList<string>>(() => Write(state,rfqRoot,new List<string>(),token),token);
    internal static IReadOnlyList<string> Write(ProjectState state,string root,List<string> warnings,CancellationToken token,PackageExportTransaction? transaction=null)
    {var output=new List<string>();var exporter=new QuotationTemplateExporter();
        void WriteOnce(string path,Action write){token.ThrowIfCancellationRequested();
            // A file the transaction already holds as valid is added to the output without being
            // written again.
            if(transaction?.Valid(path) is true){output.Add(path);return;}
            // Without a transaction an existing file raises an error, so exporting again into the
            // same root fails on the first collision.
            if(transaction is not null)transaction.Prepare(path);else if(File.Exists(path))throw new IOException("RFQ output already exists. Choose a new export version: "+path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);write();transaction?.Record(path);output.Add(path);}
        foreach(var batch in state.Procurement.Batches.Where(b=>b.ProjectId==state.ProjectId&&b.IncludeInFullPackage&&!b.IsCancelled))
        foreach(var rfq in state.Rfqs.Where(r=>r.BatchId==batch.Id&&batch.RfqIds.Contains(r.Id)&&r.Status!=RfqStatus.Cancelled))
        {token.ThrowIfCancellationRequested();
            try { SourcePartitionRegistry.EnsureRfqExportEligible(state, rfq); }
            catch (InvalidOperationException exception) { warnings.Add("RFQ " + rfq.Reference + " was excluded from this package: " + exception.Message); continue; }
            if(RfqScopeBuilder.Validate(rfq).Count>0){warnings.Add($"RFQ {rfq.Reference} requires scope review and was not issued.");continue;}
            // The layout is Discipline/Family/BatchReference, with a Vendors/VendorName subfolder
            // when the RFQ has a recipient.
            var dir=Path.Combine(root,rfq.Discipline.ToString(),Safe(rfq.ProcurementFamily),Safe(batch.Reference));
            if(rfq.Recipient is not null)dir=Path.Combine(dir,"Vendors",Safe(rfq.Recipient.VendorName));
            // A revision of 0 or below adds no suffix; revision 2 adds "-R02".
            var baseName=Safe(rfq.Reference)+(rfq.Revision<=0?"":"-R"+rfq.Revision.ToString("00"));
            var workbook=Path.Combine(dir,baseName+".xlsx");
            VendorRecord? vendor=rfq.Recipient is null?null:new VendorRecord{Id=rfq.Recipient.VendorId,SupplierName=rfq.Recipient.VendorName,Country=rfq.Recipient.Country,Contacts=new(){new VendorContact{Name=rfq.Recipient.ContactName,Email=rfq.Recipient.Email,Telephone=rfq.Recipient.Telephone,Mobile=rfq.Recipient.Mobile,IsPrimary=true}}};
            WriteOnce(workbook,()=>exporter.ExportRfq(rfq,vendor,workbook,false,state.OutputIdentity));
            var manifest=Path.Combine(dir,baseName+".json");
            WriteOnce(manifest,()=>File.WriteAllText(manifest,JsonSerializer.Serialize(new{batch=batch.Reference,market=batch.ProjectCountry,procurementMarket=batch.ProcurementMarket,project=rfq.Project,currency=rfq.Currency,senderName=state.OutputIdentity.FullName,senderCompany=state.OutputIdentity.CompanyName,reference=rfq.Reference,family=rfq.ProcurementFamily,recipient=rfq.Recipient,items=rfq.Items.Select(i=>new{i.Id,i.BoqItemIds,i.OriginalDescription,i.ExportDescription,i.Unit,i.Quantity,i.QuantityBreakdown}),status=rfq.Status.ToString()},new JsonSerializerOptions{WriteIndented=true})));
            var attached=new List<string>{workbook};
            // An attachment is kept if it is not deleted, belongs to no RFQ or to this one, and,
            // when it is tied to a draft, that draft refers to this RFQ through RfqId or RfqIds.
            foreach(var a in batch.Attachments.Where(a=>!a.IsDeleted&&((a.RfqId is null||a.RfqId==rfq.Id)&&(a.DraftId is null||batch.Emails.Any(e=>e.Id==a.DraftId&&(e.RfqId==rfq.Id||e.RfqIds.Contains(rfq.Id)))))))
            {token.ThrowIfCancellationRequested();if(!File.Exists(a.Path))throw new FileNotFoundException("RFQ attachment is missing.",a.Path);using(var stream=File.OpenRead(a.Path))if(Convert.ToHexString(SHA256.HashData(stream))!=a.Sha256)throw new IOException("RFQ attachment changed since selection: "+a.FileName);
                var copy=Path.Combine(dir,"Attachments",SafeFileName(a.FileName));
                // When a name repeats, a copy with identical content is skipped; otherwise the
                // code tries folders "Attachment 2", "Attachment 3" and so on until it finds a
                // path not yet in the output.
                if(output.Contains(copy,StringComparer.OrdinalIgnoreCase)){if(File.Exists(copy)&&ProjectRfqArchive.Hash(copy)==a.Sha256)continue;int suffix=2;while(output.Contains(copy,StringComparer.OrdinalIgnoreCase))copy=Path.Combine(dir,"Attachments","Attachment "+suffix++,SafeFileName(a.FileName));}
                WriteOnce(copy,()=>File.Copy(a.Path,copy));attached.Add(copy);}
            // Only the first non-deleted draft whose RfqId equals this RFQ is used, and drafts
            // that link only through RfqIds are ignored here.
            var draft=batch.Emails.FirstOrDefault(e=>e.RfqId==rfq.Id&&!e.IsDeleted);
            if(draft is not null){
                var preview=Path.Combine(dir,"Email preview.txt");WriteOnce(preview,()=>File.WriteAllText(preview,"To: "+draft.Recipient.Email+"\nSubject: "+draft.Subject+"\n\n"+draft.Body));
                // The .eml file is built only for a reviewed draft with current recipient evidence
                // and valid recipients; it carries the workbook and every copied attachment, and
                // the export blocks until it is created.
                if(draft.Reviewed&&draft.Recipient.Evidence.IsCurrent(DateTimeOffset.UtcNow)&&RfqMailDraftPolicy.ValidRecipients(draft.Recipient.Email)){var eml=Path.Combine(dir,"Prepared email.eml");WriteOnce(eml,()=>new RfqEmailDraftService().CreateDraftAsync(draft,attached,eml,RfqMailDraftPolicy.CompetingRecipients(draft,batch,state.Vendors),true,token).GetAwaiter().GetResult());}
            }
        }
        return output;
    }
    private static string Safe(string value)=>RfqExportOrganization.SafeSegment(value,"RFQ");
    /// <summary>
    /// Only the file name stem is sanitised; the extension is kept unchanged.
    /// </summary>
    private static string SafeFileName(string value)=>Safe(Path.GetFileNameWithoutExtension(value))+Path.GetExtension(value);
}
