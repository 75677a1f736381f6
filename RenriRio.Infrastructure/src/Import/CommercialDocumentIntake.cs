/*
 * Describes files found during import, and sends template header text to a remote analyzer only
 * after reducing it to labels from an embedded list. Header rows are matched to known labels
 * without regard to case. Only the distinct matched labels are posted, inside a request scope
 * opened by the privacy policy. Each result is then copied back to every row that shares its
 * label.
 */
using RenriRio.Core.Abstractions;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenriRio.Infrastructure.Import;

public sealed record CommercialDiscoveredFile(string Archive,string RelativePath,string FileName,string SourceFile,string Extension,string Hash,string Error,double ExtractionSeconds=0,double HashSeconds=0){
 private static readonly string[] ExtensionsSupported=CommercialSourceIntake.Extensions;
 public bool ExplicitlySelected{get;init;}
 /// <summary>
 /// An extension that differs from a listed one only in letter case still counts as supported.
 /// </summary>
 public bool Supported=>ExtensionsSupported.Contains(Extension,StringComparer.OrdinalIgnoreCase);
}
public sealed record CommercialDiscoveryResult(IReadOnlyList<CommercialDiscoveredFile> Files,double ExtractionSeconds,double DiscoverySeconds);
public sealed class CompanyTemplateBooster{
 private static readonly Dictionary<string,string> Vocabulary=LoadVocabulary();
 private RemoteBoqSemanticAnalyzer transport;
 private RenriRio.Infrastructure.Persistence.ProjectPrivacyPolicy privacy;
 /// <summary>
 /// Each label maps to itself under a case-insensitive comparer, so a lookup returns the stored
 /// spelling whatever the input's casing; the resource must be a JSON string array.
 /// </summary>
 private static Dictionary<string,string> LoadVocabulary(){using var stream=typeof(CompanyTemplateBooster).Assembly.GetManifestResourceStream("MEPX.TemplateHeaderVocabulary")??throw new InvalidDataException("Missing template header vocabulary.");var labels=System.Text.Json.JsonSerializer.Deserialize<string[]>(stream);return labels!.ToDictionary(label=>label,label=>label,StringComparer.OrdinalIgnoreCase);}
 public CompanyTemplateBooster(RemoteBoqSemanticAnalyzer transport,RenriRio.Infrastructure.Persistence.ProjectPrivacyPolicy privacy){this.transport=transport;this.privacy=privacy;}
 internal System.Threading.CancellationTokenSource BeginOperation(System.Threading.CancellationToken caller)=>privacy.BeginTemplateRequest(caller);
 public async Task<IReadOnlyList<TemplateHeaderResult>> AnalyzeHeadersAsync(IReadOnlyList<TemplateHeaderInput> local,CancellationToken token){
  // Rows whose trimmed text is not a known label get null here and are never sent.
  if(local.Count>10)throw new ArgumentException("Template header batch exceeded its limit.");var canonicalByRow=local.Select(item=>Vocabulary.GetValueOrDefault(item.Text.Trim())).ToArray();
  // Duplicate rows collapse to one label, and ordinal sorting makes the ids the same for the same
  // label set.
  var labels=canonicalByRow.OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
  // Raw row text and source ids are left out of the request.
  var approved=labels.Select((label,i)=>new TemplateHeaderInput("h"+(i+1).ToString(System.Globalization.CultureInfo.InvariantCulture),label,"")).ToArray();
  // For rows " A", "a" and "Z" where only A is a label, one header h1 is posted, both A rows
  // receive its result with their own SourceId, and Z gets Unknown with 0.
  var roles=new Dictionary<string,TemplateHeaderResult>();
  if(approved.Length>0){
   // No request is made when nothing matched; the gate wraps the caller's token and is disposed at
   // the end of the block.
   using var gate=privacy.BeginTemplateRequest(token);var results=await transport.PostApprovedHeadersAsync(approved,privacy,gate.Token).ConfigureAwait(false);
   // Results pair with labels by position.
   for(int i=0;i<approved.Length;i++)roles.Add(approved[i].Text,results[i]);
  }return local.Select((item,i)=>{var canonical=canonicalByRow[i];return canonical!=null&&roles.TryGetValue(canonical,out var result)?result with{SourceId=item.SourceId}:new TemplateHeaderResult(item.SourceId,"Unknown",0);}).ToArray();
 }
}
