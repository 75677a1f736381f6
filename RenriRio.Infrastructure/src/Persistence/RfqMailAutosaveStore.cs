/*
 * Keeps crash-recovery copies of RFQ mail drafts as JSON files in a per-project folder and
 * restores them onto live drafts. SaveAsync checks the draft JSON, then, under a one-slot lock,
 * writes an optional batch context file and a mail file named by draft id, each through
 * AtomicWrite. LoadAsync and LoadContextAsync read these files back without the lock. Apply copies
 * a loaded draft onto a target only if the saved copy is newer.
 */
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
namespace RenriRio.Infrastructure.Persistence;
public sealed class RfqMailAutosaveStore {
 string _root;
 readonly SemaphoreSlim _writer;
 public RfqMailAutosaveStore(string root) { _root=root; _writer=new(1,1); }
 /// <summary>
 /// The "N" format gives 32 hex digits without hyphens, so each project gets its own folder name.
 /// </summary>
 string Folder(Guid project)=>Path.Combine(_root,"RfqMailAutosave",project.ToString("N"));
 public async Task SaveAsync(Guid project, Guid batch, string draftJson, string? contextJson=null) {
  // Parsing runs before the lock, so bad input fails without making other writers wait; a JSON
  // null becomes InvalidDataException.
  var draft=JsonSerializer.Deserialize<RfqEmailDraft>(draftJson) ?? throw new InvalidDataException("Missing mail draft.");
  await _writer.WaitAsync().ConfigureAwait(false);
  try{
   var folder=Folder(project); Directory.CreateDirectory(folder);
   // Context files are named by batch, so drafts in one batch share one file, while mail files are
   // named by draft id, so saving a draft again replaces its earlier copy.
   if(contextJson is not null)
     await AtomicWrite(Path.Combine(folder,batch.ToString("N")+".context.json"),contextJson).ConfigureAwait(false);
   var payload=JsonSerializer.Serialize(new MailRecovery(project,batch,draft));
   await AtomicWrite(Path.Combine(folder,draft.Id.ToString("N")+".mail.json"),payload).ConfigureAwait(false);
  } finally { _writer.Release(); }
 }
 public async Task<IReadOnlyList<MailRecovery>> LoadAsync(Guid project) {
  var folder=Folder(project); if(!Directory.Exists(folder)) return Array.Empty<MailRecovery>();
  var result=new List<MailRecovery>();
  foreach(var file in Directory.EnumerateFiles(folder,"*.mail.json")) {
   var loaded=JsonSerializer.Deserialize<MailRecovery>(await File.ReadAllTextAsync(file).ConfigureAwait(false));
   // A file whose stored ProjectId differs from the requested project is skipped.
   if(loaded is not null && loaded.ProjectId==project) result.Add(loaded);
  }
  return result;
 }
 public async Task<MailContext?> LoadContextAsync(Guid project, Guid batch) {
  string path=Path.Combine(Folder(project),batch.ToString("N")+".context.json");
  return File.Exists(path)
   ? JsonSerializer.Deserialize<MailContext>(await File.ReadAllTextAsync(path).ConfigureAwait(false))
   : null;
 }
 public static void Apply(RfqEmailDraft target, RfqEmailDraft saved) {
  // The saved copy must be strictly newer, so equal EditedAtUtc values leave the target unchanged,
  // as does a deleted target.
  if(target.IsDeleted || saved.EditedAtUtc<=target.EditedAtUtc) return;
  target.Subject=saved.Subject; target.Body=saved.Body; target.BodyHtml=saved.BodyHtml;
  target.RecipientMode=saved.RecipientMode; target.Cc=saved.Cc; target.Bcc=saved.Bcc;
  target.Language=saved.Language; target.Recipient.Email=saved.Recipient.Email;
  target.Recipient.Evidence=saved.Recipient.Evidence;
  target.EngineerApprovedUnverifiedEmail=saved.EngineerApprovedUnverifiedEmail;
  // Restored content counts as a manual edit and needs review again.
  target.ManuallyEdited=true; target.Reviewed=false; target.EditedAtUtc=saved.EditedAtUtc;
  target.GeneratedContentConflict=saved.GeneratedContentConflict;
  target.PendingGeneratedSectionHtml=saved.PendingGeneratedSectionHtml;
  target.GeneratedSectionHtml=saved.GeneratedSectionHtml;
  target.GeneratedSectionText=saved.GeneratedSectionText;
  target.GeneratedSubjectBaseline=saved.GeneratedSubjectBaseline;
  target.GeneratedPresentationVersion=saved.GeneratedPresentationVersion;
 }
 static async Task AtomicWrite(string path,string content) {
  string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try { await File.WriteAllTextAsync(temporary,content).ConfigureAwait(false); File.Move(temporary,path,true); }
  finally { if(File.Exists(temporary)) File.Delete(temporary); }
 }
 public sealed record MailRecovery(Guid ProjectId,Guid BatchId,RfqEmailDraft Draft);
 public sealed record MailContext(RfqBatch Batch,IReadOnlyList<RfqRecord> Records);
}
