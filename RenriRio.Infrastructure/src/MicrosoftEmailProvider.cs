/*
 * Sends email through Microsoft Graph as a signed-in Microsoft account, and reads inbox and
 * sent-items delta pages so replies can be tracked. Each public operation reloads configuration
 * from the store and reuses one MSAL public client. That client keeps its token cache in a file
 * encrypted with DPAPI for the current Windows user. Cache and account work runs under a semaphore
 * shared by every instance that points at the same cache file. A connection (ConnectAsync) must
 * exist before sending. Reply reading also needs Mail.Read consent from EnableReplyReadingAsync,
 * after which ReadMailDeltaAsync is called repeatedly with the cursor it last returned.
 */
using System.Net.Http.Headers; using System.Text.Json; using Microsoft.Identity.Client; using RenriRio.Core.Procurement; namespace RenriRio.Infrastructure.Email;
public sealed class MicrosoftEmailProvider:IEmailProvider,IDisposable,IMicrosoftReplyMailbox {
 /// <summary>
 /// _gate is shared per cache file. _application and _configuration remember the last MSAL client
 /// and the configuration it was built from. AdminConsentRequiredMessage is what ConnectAsync
 /// throws when sign-in fails with an admin-consent error.
 /// </summary>
 public const string AdminConsentRequiredMessage="Your Microsoft 365 organization requires administrator approval to send email from MEP RalviNo. Ask your Microsoft 365 administrator to approve the app, then reconnect."; readonly MicrosoftEmailConfigurationStore _store; readonly HttpClient _httpClient; readonly SemaphoreSlim _gate;readonly static string[] Scopes=["Mail.Send"]; IPublicClientApplication? _application; MicrosoftEmailConfiguration _configuration; bool _disposed;
 /// <summary>
 /// This entropy must be identical when the cache is protected and unprotected; with a different
 /// value, ProtectedData.Unprotect throws on any existing cache file.
 /// </summary>
 static readonly byte[] CacheEntropy=System.Text.Encoding.UTF8.GetBytes("MEP RalviNo Microsoft email token cache v1");
 /// <summary>
 /// Keyed by full cache path, case-insensitively, so providers built for the same root serialize on
 /// one semaphore even when paths differ in relative form or case; entries are never removed.
 /// </summary>
 static readonly System.Collections.Concurrent.ConcurrentDictionary<string,SemaphoreSlim> AccountGates=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// GetFullPath normalizes the cache path before it is used as the gate key; the default client
 /// allows three minutes per request, which matters for large attachment uploads.
 /// </summary>
 public MicrosoftEmailProvider(string applicationRoot,HttpClient? httpClient=null) { _store=new MicrosoftEmailConfigurationStore(applicationRoot); _gate=AccountGates.GetOrAdd(Path.GetFullPath(_store.TokenCachePath),_=>new SemaphoreSlim(1,1)); _httpClient=httpClient ?? new HttpClient{Timeout=TimeSpan.FromMinutes(3)}; }
 public EmailProviderKind Kind=>EmailProviderKind.Microsoft; public string ConfigurationPath=>_store.ConfigurationPath;
 /// <summary>
 /// Reports connection status without any UI, checking in order: not configured, no matching cached
 /// account (Disconnected, echoing the saved snapshot), silent token failure (NeedsReconnect),
 /// otherwise Connected.
 /// </summary>
 public async Task<EmailAccountConnection> GetConnectionAsync(CancellationToken cancellationToken=default) {
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try { var configuration=_store.LoadConfiguration(); if(!configuration.IsConfigured) return new(Kind,EmailConnectionStatus.NotConfigured,"","","",false,null,configuration.BlockingReason);
   // When a snapshot is saved, only the cached account with that HomeAccountId counts; another
   // cached account does not stand in for it.
   var application=Application(configuration); var accounts=await application.GetAccountsAsync().ConfigureAwait(false); var saved=_store.LoadAccount(); var account=SelectedAccount(accounts,saved);
   if(account is null) return new(Kind,EmailConnectionStatus.Disconnected,saved?.HomeAccountId??"",saved?.EmailAddress??"",saved?.DisplayName??"",saved?.IsDefaultSender??false,saved?.ConnectedAtUtc);
   // A silent acquisition may refresh tokens, which writes the encrypted cache through the
   // after-access hook.
   try { await application.AcquireTokenSilent(Scopes,account).ExecuteAsync(cancellationToken).ConfigureAwait(false); } catch(MsalUiRequiredException) { return new(Kind,EmailConnectionStatus.NeedsReconnect,account.HomeAccountId.Identifier,account.Username??saved?.EmailAddress??"",saved?.DisplayName??"",saved?.IsDefaultSender??false,saved?.ConnectedAtUtc,"The Microsoft account needs to be reconnected before sending."); }
   // Without a snapshot the display name falls back to the email, the account is treated as
   // default sender and the connection time is the current time, none of which is persisted here.
   var email=account.Username??saved?.EmailAddress??""; return new(Kind,EmailConnectionStatus.Connected,account.HomeAccountId.Identifier,email,saved?.DisplayName??email,saved?.IsDefaultSender??true,saved?.ConnectedAtUtc??DateTimeOffset.UtcNow);
  } finally { _gate.Release(); }
 }
 /// <summary>
 /// Interactive Mail.Send sign-in in the system browser with an account picker; on success the
 /// saved snapshot is replaced and marked as default sender, while other accounts already in the
 /// MSAL cache stay there.
 /// </summary>
 public async Task<EmailAccountConnection> ConnectAsync(CancellationToken cancellationToken=default) {
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { var cfg=_store.LoadConfiguration(); if(!cfg.IsConfigured) throw new InvalidOperationException(cfg.BlockingReason+Environment.NewLine+"Expected configuration path: "+_store.ConfigurationPath);
   AuthenticationResult result;
   // The when filter lets every other MsalServiceException propagate unchanged.
   try { result=await Application(cfg).AcquireTokenInteractive(Scopes).WithUseEmbeddedWebView(false).WithPrompt(Prompt.SelectAccount).ExecuteAsync(cancellationToken).ConfigureAwait(false); } catch(MsalServiceException error) when(IsAdminConsentRequired(error)) { throw new InvalidOperationException(AdminConsentRequiredMessage,error); }
   // A null account or empty username throws here, before any snapshot is saved, so a failed
   // connect leaves the previous snapshot in place.
   var email=result.Account?.Username??""; if(string.IsNullOrWhiteSpace(email)) throw new InvalidOperationException("Microsoft authentication succeeded, but the sender email address was not returned.");
   var snapshot=new MicrosoftAccountSnapshot(result.Account.HomeAccountId.Identifier,email,email,DateTimeOffset.UtcNow,true); _store.SaveAccount(snapshot); return new(Kind,EmailConnectionStatus.Connected,snapshot.HomeAccountId,snapshot.EmailAddress,snapshot.DisplayName,true,snapshot.ConnectedAtUtc);
  } finally { _gate.Release(); } }
 /// <summary>
 /// Word boundaries stop longer codes from matching, e.g. "AADSTS900941:" matches the second
 /// alternative after backtracking, but "AADSTS9009410" matches neither.
 /// </summary>
 static bool IsAdminConsentRequired(MsalServiceException error) => System.Text.RegularExpressions.Regex.IsMatch(error.Message, @"\bAADSTS(?:90094|900941)\b");
 /// <summary>
 /// Cached MSAL accounts are removed only when configuration is valid, but the snapshot and cache
 /// file are cleared either way, so disconnect works even after configuration breaks.
 /// </summary>
 public async Task DisconnectAsync(CancellationToken cancellationToken=default) {
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { var cfg=_store.LoadConfiguration(); if(cfg.IsConfigured){ var app=Application(cfg); foreach(var account in await app.GetAccountsAsync().ConfigureAwait(false)) await app.RemoveAsync(account).ConfigureAwait(false); }
   // Removing accounts may rewrite the cache file through the after-access hook, so the file is
   // deleted afterwards.
   _store.RemoveAccount(); if(File.Exists(_store.TokenCachePath)) File.Delete(_store.TokenCachePath);
  } finally { _gate.Release(); } }
 /// <summary>
 /// All request validation runs before the gate is taken, so malformed requests fail at once
 /// without waiting behind another mailbox operation.
 /// </summary>
 public async Task<EmailSendResult> SendAsync(EmailSendRequest request,CancellationToken cancellationToken=default) {
  ArgumentNullException.ThrowIfNull(request); var attempted=DateTimeOffset.UtcNow; if(!request.EngineerConfirmed) throw new InvalidOperationException("Explicit engineer confirmation is required before sending email.");
  // CC and BCC are deduplicated case-insensitively within each list but not against To; a null
  // list counts as empty.
  if(!RfqMailDraftPolicy.ValidRecipients(request.Recipient)) throw new InvalidOperationException("Valid recipient email addresses are required."); var to=RfqMailDraftPolicy.Addresses(request.Recipient); var cc=(request.Cc??[]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); var bcc=(request.Bcc??[]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if((cc.Concat(bcc)).Any(a=>!IsEmail(a))) throw new InvalidOperationException("Invalid CC or BCC address."); if(string.IsNullOrWhiteSpace(request.Subject)||string.IsNullOrWhiteSpace(request.Body)) throw new InvalidOperationException("Email subject and body are required.");
  // Existence is checked early, but files are read only after the token is obtained, so the size
  // limit is enforced at read time.
  foreach(var path in request.Attachments) if(!File.Exists(path)) throw new FileNotFoundException("RFQ attachment is no longer available.",path);
  // An empty ExpectedAccountId skips the check; otherwise the draft must have been reviewed
  // against the same account that will send. A missing account surfaces as
  // MsalUiRequiredException, not InvalidOperationException.
  await _gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { var cfg=_store.LoadConfiguration(); if(!cfg.IsConfigured) throw new InvalidOperationException(cfg.BlockingReason); var app=Application(cfg); var account=SelectedAccount(await app.GetAccountsAsync().ConfigureAwait(false),_store.LoadAccount()) ?? throw new MsalUiRequiredException("mepx_no_account","Connect a Microsoft account before sending."); if(request.ExpectedAccountId.Length>0 && request.ExpectedAccountId!=account.HomeAccountId.Identifier) throw new InvalidOperationException("The sending account changed. Review the draft again.");
   AuthenticationResult authentication; try{authentication=await app.AcquireTokenSilent(Scopes,account).ExecuteAsync(cancellationToken).ConfigureAwait(false);}catch(MsalUiRequiredException){throw new InvalidOperationException("The Microsoft account needs to be reconnected before sending.");}
   // The limit is 3*1024*1024 = 3,145,728 raw bytes, so a 3,145,729-byte file is rejected; Base64
   // then grows accepted files by about a third in the JSON. An HTML body is cleaned with the
   // plain body also supplied; otherwise plain text is sent. The correlation id travels inside the
   // message as a custom header.
   var attachments=new List<object>(); foreach(var path in request.Attachments){var bytes=await File.ReadAllBytesAsync(path,cancellationToken).ConfigureAwait(false); if(bytes.Length>3*1024*1024) throw new InvalidOperationException($"Attachment '{Path.GetFileName(path)}' exceeds the 3 MB direct-send safety limit. Reduce or split the file before sending."); attachments.Add(new Dictionary<string,object>{["@odata.type"]="#microsoft.graph.fileAttachment",["name"]=Path.GetFileName(path),["contentType"]=ContentType(path),["contentBytes"]=Convert.ToBase64String(bytes)});} var message=new{subject=request.Subject,internetMessageHeaders=new[]{new{name="x-mepx-correlation",value=request.CorrelationId}},body=new{contentType=request.BodyHtml.Length>0?"HTML":"Text",content=request.BodyHtml.Length>0?RfqSafeHtml.Clean(request.BodyHtml,request.Body,"en"):request.Body},toRecipients=to.Select(a=>new{emailAddress=new{address=a}}).ToArray(),ccRecipients=cc.Select(a=>new{emailAddress=new{address=a}}).ToArray(),bccRecipients=bcc.Select(a=>new{emailAddress=new{address=a}}).ToArray(),attachments};
   // saveToSentItems keeps a copy in sent items, where ReadMailDeltaAsync can later see the
   // correlation header among the selected internetMessageHeaders.
   using var http=new HttpRequestMessage(HttpMethod.Post,"https://graph.microsoft.com/v1.0/me/sendMail");http.Headers.Authorization=new AuthenticationHeaderValue("Bearer",authentication.AccessToken);http.Headers.TryAddWithoutValidation("client-request-id",request.CorrelationId);http.Content=new StringContent(JsonSerializer.Serialize(new{message,saveToSentItems=true}),System.Text.Encoding.UTF8,"application/json");
   // ResponseHeadersRead returns as soon as headers arrive; the body is read only on failure, and
   // a missing request-id header gives "".
   using var response=await _httpClient.SendAsync(http,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false); var operation=Header(response,"request-id");
   // The last argument marks failures retryable only for status 500 and above, e.g. 503 is
   // retryable while 429 and 403 are not.
   if(!response.IsSuccessStatusCode){var body=await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);return new(false,"Microsoft Graph",authentication.Account.Username??"",request.Recipient,operation,attempted,SafeGraphFailure(response.StatusCode,body),(int)response.StatusCode>=500);} return new(true,"Microsoft Graph",authentication.Account.Username??"",request.Recipient,operation,attempted);
  } finally { _gate.Release(); } }
 /// <summary>
 /// Identifiers are compared ordinally; a saved account that is no longer in the cache yields null
 /// even when other accounts are cached.
 /// </summary>
 static IAccount? SelectedAccount(IEnumerable<IAccount> accounts,MicrosoftAccountSnapshot? saved)=>saved is null?accounts.FirstOrDefault():accounts.FirstOrDefault(account=>account.HomeAccountId.Identifier==saved.HomeAccountId);
 /// <summary>
 /// Every call runs under _gate, so these fields need no other locking. A configuration that is not
 /// == to the last one gets a new client with authority validation. That client reads the encrypted
 /// cache file on its first access.
 /// </summary>
 IPublicClientApplication Application(MicrosoftEmailConfiguration configuration) { if(_application is not null&&_configuration==configuration) return _application; _configuration=configuration; _application=PublicClientApplicationBuilder.Create(configuration.ClientId).WithAuthority(configuration.Authority,true).WithRedirectUri(configuration.RedirectUri).Build(); ConfigureEncryptedCache(_application.UserTokenCache); return _application; }
 /// <summary>
 /// Before each MSAL access the file, when it exists, replaces in-memory state entirely, so the
 /// file is the single source of truth across instances; the decrypted bytes are zeroed afterwards.
 /// A missing file leaves memory untouched.
 /// </summary>
 void ConfigureEncryptedCache(ITokenCache cache) { cache.SetBeforeAccess(args=>{if(!File.Exists(_store.TokenCachePath))return;var protectedBytes=File.ReadAllBytes(_store.TokenCachePath);var bytes=System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes,CacheEntropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);args.TokenCache.DeserializeMsalV3(bytes,shouldClearExistingCache:true);System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);});
  // Only changed state is written. Writing to a .tmp file and moving it over the original with
  // overwrite keeps the cache file from being left half-written.
  cache.SetAfterAccess(args=>{if(!args.HasStateChanged)return;var bytes=args.TokenCache.SerializeMsalV3();var protectedBytes=System.Security.Cryptography.ProtectedData.Protect(bytes,CacheEntropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);Directory.CreateDirectory(Path.GetDirectoryName(_store.TokenCachePath)!);var temp=_store.TokenCachePath+".tmp";File.WriteAllBytes(temp,protectedBytes);File.Move(temp,_store.TokenCachePath,true);}); }
 static string Header(HttpResponseMessage response,string name)=>response.Headers.TryGetValues(name,out var values)?values.FirstOrDefault()??"":"";
 static bool IsEmail(string value)=>value.Length is > 4 and < 255 && value.Contains('@') && !value.Any(char.IsWhiteSpace);
 /// <summary>
 /// Extensions are lowercased first, so "Quote.PDF" maps to application/pdf; unknown extensions
 /// fall back to application/octet-stream.
 /// </summary>
 static string ContentType(string path)=>Path.GetExtension(path).ToLowerInvariant() switch{".xlsx"=>"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",".xlsm"=>"application/vnd.ms-excel.sheet.macroEnabled.12",".pdf"=>"application/pdf",".docx"=>"application/vnd.openxmlformats-officedocument.wordprocessingml.document",_=>"application/octet-stream"};
 /// <summary>
 /// Any parse failure or missing error.message property yields the status-only text, e.g.
 /// "Microsoft Graph returned 403 (Forbidden)."
 /// </summary>
 static string SafeGraphFailure(System.Net.HttpStatusCode status,string responseBody){
  // Keep Microsoft Graph's diagnostic detail for the engineer/administrator while
  // never returning the bearer token, drafted workbook or complete mailbox folder.
  try{ using var document=JsonDocument.Parse(responseBody); string? message=document.RootElement.GetProperty("error").GetProperty("message").GetString(); return $"Microsoft Graph returned {(int)status} ({status}): {message}"; }
  catch(Exception){ return $"Microsoft Graph returned {(int)status} ({status})."; }
 }
 /// <summary>
 /// Repeated calls do nothing; the HttpClient is disposed even when the caller supplied it, and the
 /// shared gate stays in the static map for other instances.
 /// </summary>
 public void Dispose(){ if(_disposed)return;_disposed=true;_httpClient.Dispose();}

 // Delegated reply consent is explicitly requested by the engineer.
 // It is required only to read replies already sent by the same MEPX sending account; direct
 // email sending continues to use the separately consented Mail.Send scope.
 static readonly string[] ReplyScopes=["Mail.Read"];
 /// <summary>
 /// Requests Mail.Read interactively for the already selected account, then requires the grant to
 /// include that scope and to belong to the same account.
 /// </summary>
 public async Task EnableReplyReadingAsync(CancellationToken token=default){
  await _gate.WaitAsync(token).ConfigureAwait(false); try{
   var cfg=_store.LoadConfiguration(); if(!cfg.IsConfigured) throw new InvalidOperationException(cfg.BlockingReason);
   var app=Application(cfg); var accounts=await app.GetAccountsAsync().ConfigureAwait(false); var account=SelectedAccount(accounts,_store.LoadAccount()) ?? throw new InvalidOperationException("Connect your Microsoft sending account first.");
   var grant=await app.AcquireTokenInteractive(ReplyScopes).WithAccount(account).WithUseEmbeddedWebView(false).ExecuteAsync(token).ConfigureAwait(false);
   // The scope check runs first, so a grant without Mail.Read reports MsalUiRequiredException
   // before any account mismatch is considered.
   ReadGrant(grant); if(grant.Account.HomeAccountId.Identifier!=account.HomeAccountId.Identifier) throw new InvalidOperationException("Reply access must use the existing sending account.");
  }finally{ _gate.Release(); }
 }
 static string ReadGrant(AuthenticationResult grant){ if(!grant.Scopes.Any(s=>s.Split('/').Last().Equals("Mail.Read",StringComparison.OrdinalIgnoreCase))) throw new MsalUiRequiredException("mepx_read_consent","Allow reply tracking for this Microsoft account."); return grant.AccessToken; }
 /// <summary>
 /// Only MsalUiRequiredException maps to false; not configured, no account or a changed account
 /// still throw. The argument is compared with the HomeAccountId identifier.
 /// </summary>
 public async Task<bool> HasReplyAccessAsync(string account,CancellationToken token=default){ try{ await AcquireReadAccessAsync(account,token).ConfigureAwait(false); return true; }catch(MsalUiRequiredException){ return false; } }
 /// <summary>
 /// The gate is held only while the token is obtained; the Graph request in ReadMailDeltaAsync runs
 /// outside it.
 /// </summary>
 async Task<string> AcquireReadAccessAsync(string? expectedAccount,CancellationToken token){
  await _gate.WaitAsync(token).ConfigureAwait(false); try{
   var cfg=_store.LoadConfiguration(); if(!cfg.IsConfigured) throw new InvalidOperationException(cfg.BlockingReason);
   var app=Application(cfg); var account=SelectedAccount(await app.GetAccountsAsync().ConfigureAwait(false),_store.LoadAccount()) ?? throw new InvalidOperationException("Connect your Microsoft account to receive reply notifications.");
   // A null expectedAccount skips the check.
   if(expectedAccount!=null&&account.HomeAccountId.Identifier!=expectedAccount) throw new InvalidOperationException("The connected mailbox changed during synchronization.");
   var grant=await app.AcquireTokenSilent(ReplyScopes,account).ExecuteAsync(token).ConfigureAwait(false); return ReadGrant(grant);
  }finally{ _gate.Release(); }
 }
 /// <summary>
 /// Returns one page per call: a null cursor starts a new delta query, and later calls pass back
 /// the returned link unchanged.
 /// </summary>
 public async Task<MailDelta> ReadMailDeltaAsync(string folder,string? cursor,CancellationToken token,DateTimeOffset? since=null,string? expectedAccount=null){
  if(folder is not ("inbox" or "sentitems")) throw new ArgumentException("Unsupported mail folder.");
  var accessToken=await AcquireReadAccessAsync(expectedAccount,token).ConfigureAwait(false);
  var uri=cursor ?? $"https://graph.microsoft.com/v1.0/me/mailFolders/{folder}/messages/delta?$select=id,internetMessageId,conversationId,from,toRecipients,subject,bodyPreview,webLink,receivedDateTime,internetMessageHeaders&$top=50";
  // The since filter applies only to the first request, formatted in UTC with invariant culture
  // and URI-escaped; later links already carry their query.
  if(cursor==null && since.HasValue) uri += "&$filter=" + Uri.EscapeDataString("receivedDateTime ge " + since.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ",System.Globalization.CultureInfo.InvariantCulture));
  // A cursor is accepted only as an absolute https link to graph.microsoft.com on port 443,
  // without user info and under /v1.0/me/. That way the bearer token attached below is sent only
  // to that endpoint.
  if(!Uri.TryCreate(uri,UriKind.Absolute,out var endpoint) || endpoint.Scheme!=Uri.UriSchemeHttps || endpoint.Host!="graph.microsoft.com" || endpoint.Port!=443 || endpoint.UserInfo.Length>0 || !endpoint.AbsolutePath.StartsWith("/v1.0/me/",StringComparison.Ordinal)) throw new InvalidDataException("Invalid mailbox synchronization cursor.");
  // Prefer ImmutableId asks Graph for message ids that stay the same when a message moves between
  // folders.
  using var request=new HttpRequestMessage(HttpMethod.Get,endpoint); request.Headers.Authorization=new("Bearer",accessToken); request.Headers.TryAddWithoutValidation("Prefer","IdType=\"ImmutableId\"");
  using var response=await _httpClient.SendAsync(request,token).ConfigureAwait(false);
  // 410 means the cursor can no longer be used; resuming then needs a new query started from a
  // null cursor.
  if(response.StatusCode==System.Net.HttpStatusCode.Gone) throw new MailCursorExpiredException();
  // The delay is Retry-After as seconds when given, else its date minus now, else null when the
  // header is absent, e.g. "Retry-After: 30" gives 30 seconds.
  if((int)response.StatusCode is 429 or 503) throw new MailSyncBusyException(response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date-DateTimeOffset.UtcNow);
  // Other failures report only the status code; the response body is not read.
  if(!response.IsSuccessStatusCode) throw new HttpRequestException($"Mailbox synchronization unavailable ({(int)response.StatusCode}).");
  using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
  static string StringProperty(string key,JsonElement r)=>r.TryGetProperty(key,out var v)?v.GetString()??"":"";
  var envelopes=new List<MailEnvelope>();
  foreach(var r in document.RootElement.GetProperty("value").EnumerateArray()){
   // Entries marked @removed are skipped, so deletions and moves out of the folder are not
   // reported.
   if(r.TryGetProperty("@removed",out _))continue;
   var internetHeaders=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   // Header names are matched case-insensitively; when a name repeats, the last value wins.
   if(r.TryGetProperty("internetMessageHeaders",out var raw))foreach(var h in raw.EnumerateArray())internetHeaders[h.GetProperty("name").GetString()??""]=h.GetProperty("value").GetString()??"";
   string from=r.TryGetProperty("from",out var f)&&f.TryGetProperty("emailAddress",out var ea)?ea.GetProperty("address").GetString()??"":"";
   var to=r.TryGetProperty("toRecipients",out var arr)?arr.EnumerateArray().Select(x=>x.GetProperty("emailAddress").GetProperty("address").GetString()??"").ToArray():Array.Empty<string>();
   // Missing string properties become "", and an unparsable receivedDateTime becomes
   // DateTimeOffset.MinValue.
   envelopes.Add(new(StringProperty("id",r),StringProperty("internetMessageId",r),StringProperty("conversationId",r),from,StringProperty("bodyPreview",r),StringProperty("webLink",r),DateTimeOffset.TryParse(StringProperty("receivedDateTime",r),out var received)?received:DateTimeOffset.MinValue,internetHeaders,StringProperty("subject",r),to));
  }
  // Graph includes @odata.nextLink while pages remain and @odata.deltaLink on the last page, so
  // the returned cursor is whichever is present; GetProperty throws if neither exists.
  var root=document.RootElement; var hasMore=root.TryGetProperty("@odata.nextLink",out var next); return new(envelopes,(hasMore?next:root.GetProperty("@odata.deltaLink")).GetString()!,hasMore);
 }
}
