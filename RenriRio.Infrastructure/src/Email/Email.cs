/*
 * Models mailbox messages and delta pages, and links supplier mail to tracked RFQ mails. Original
 * finds the entry for a sent copy by its correlation header, or, for legacy entries, by subject,
 * recipient set and a 120-second send window. Match links a reply through the message ids in
 * In-Reply-To and References, and uses the conversation id only when the reply has no references.
 * Both return null unless exactly one candidate remains.
 */
using System.Security.Cryptography;

namespace RenriRio.Infrastructure.Email;
public sealed record MailEnvelope(string Id,string MessageId,string Conversation,string Sender,string Preview,string WebLink,DateTimeOffset Received,Dictionary<string,string> Headers,string Subject="",IReadOnlyList<string>? Recipients=null);
public sealed record MailDelta(IReadOnlyList<MailEnvelope> Messages,string Cursor,bool More);
/// <summary>
/// Only absolute https links on port 443, with no user info and one of the four listed hosts, pass.
/// </summary>
public static class OutlookMessageLink{public static bool Trusted(string value)=>Uri.TryCreate(value,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.Port==443&&string.IsNullOrEmpty(u.UserInfo)&&u.Host is "outlook.office.com" or "outlook.office365.com" or "outlook.live.com" or "outlook.cloud.microsoft";}
/// <summary>
/// RetryAfter is two minutes when no delay is given.
/// </summary>
public sealed class MailSyncBusyException(TimeSpan? retry):IOException("The supplier mailbox is syncing. Try again shortly."){public TimeSpan RetryAfter{get;}=retry??TimeSpan.FromMinutes(2);}
public sealed class MailCursorExpiredException():IOException();
public sealed record TrackedRfqMail(Guid ProjectId,Guid RfqId,string Reference,string Correlation,string Recipient,DateTimeOffset Sent,string MessageId="",string Conversation="",string Subject="",string SentWebLink="");
public static class SupplierReplyMatcher
{
 public static TrackedRfqMail? Original(MailEnvelope message,IEnumerable<TrackedRfqMail> sent)
 {var correlation=Header(message,"x-mepx-correlation");if(correlation.Length>0){var exact=sent.Where(s=>s.Correlation==correlation).Take(2).ToArray();return exact.Length==1?exact[0]:null;}
  var recipients=(message.Recipients??[]).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Recipient lists split on semicolons and commas must equal the message's recipients, ignoring
  // case and duplicates.
  var legacy=sent.Where(s=>s.Correlation.StartsWith("legacy:",StringComparison.Ordinal)&&s.Subject.Length>0&&s.Subject==message.Subject&&Math.Abs((s.Sent-message.Received).TotalSeconds)<=120&&recipients.SetEquals(s.Recipient.Split(new[]{';',','}).Select(a=>a.Trim()).Where(a=>a.Length>0))).ToArray();
  return legacy.Length==1?legacy[0]:null;
 }
 public static TrackedRfqMail? Match(MailEnvelope reply,IEnumerable<TrackedRfqMail> sent)
 {
  if(string.IsNullOrWhiteSpace(reply.MessageId))return null;
  var references=(Header(reply,"In-Reply-To")+" "+Header(reply,"References")).Split(null as char[],StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
  // A reply with a correlation header but no references is rejected, not matched by conversation.
  if(Header(reply,"x-mepx-correlation").Length>0 && references.Count==0)return null;
  // Candidates must list the sender as a recipient, be sent no later than the reply arrived, and
  // differ from the reply's own id.
  var received=sent.Where(item=>item.MessageId.Length>0&&item.MessageId!=reply.MessageId&&item.Recipient.Split(new[]{';',','}).Any(address=>address.Trim().Equals(reply.Sender,StringComparison.OrdinalIgnoreCase))&&reply.Received>=item.Sent).ToArray();
  var exact=received.Where(item=>item.MessageId.Length>0&&references.Contains(item.MessageId)).ToArray();
  // Mails for the same project and RFQ collapse to one, so an RFQ sent twice still gives one
  // match.
  var matches=(exact.Length>0?exact:references.Count>0?Enumerable.Empty<TrackedRfqMail>():received.Where(item=>item.Conversation.Length>0&&item.Conversation==reply.Conversation)).DistinctBy(item=>(item.ProjectId,item.RfqId)).ToArray();
  return matches.Length==1?matches[0]:null;
 }
 static string Header(MailEnvelope mail,string name)=>mail.Headers.FirstOrDefault(p=>p.Key.Equals(name,StringComparison.OrdinalIgnoreCase)).Value??"";
 /// <summary>
 /// Removes control characters and the bidirectional embedding and override marks, then keeps at
 /// most 220 characters.
 /// </summary>
 public static string Preview(string value)=>new(value.Where(c=>!char.IsControl(c)&&c is not '\u202A' and not '\u202B' and not '\u202C' and not '\u202D' and not '\u202E').Take(220).ToArray());
}
