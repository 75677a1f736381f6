/*
 * Issues production desktop sessions through a fixed chain: a gateway readiness check, an
 * identity-provider login, a session request that carries the provider access token, device-key
 * activation and an owner-access check. If any step after issuance fails, the new session is
 * rolled back through logout. Refresh, logout and device deactivation go to a wrapped
 * HttpAuthenticationClient. Readiness, session creation and owner endpoints use a private
 * HttpClient, and owner requests also carry a device proof. Every server reply is checked against
 * fixed expectations, and the JSON helpers turn missing, empty, oversized or malformed fields into
 * service_unavailable, while registration, email verification and password reset fail at once.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;

namespace RenriRio.Wpf.Authentication;

/// <summary>The sole production session issuer. Identity tokens and authentication proofs are never authorization.</summary>
public sealed class ProductionAuthenticationClient : IAuthenticationClient, IHostedIdentityAuthenticationClient, IDeviceAuthorizationClient, IAuthenticatedSessionReadiness, IDisposable
{ private readonly HttpClient _http; private readonly HttpAuthenticationClient _sessions; private readonly DeviceProofProtocol _proof; private readonly ISandboxIdentityProvider _identity; private readonly Action<Uri> _launch; private bool _disposed;
 /// <summary>
 /// Each dependency defaults to production. A supplied handler is shared by both HTTP clients, and
 /// the wrapped client gets it through BorrowedHandler, whose invoker is created with
 /// disposeHandler false, so disposing the wrapped client leaves that handler in place.
 /// </summary>
 public ProductionAuthenticationClient(ISandboxIdentityProvider? identity=null, HttpMessageHandler? handler=null, IDeviceIdentity? deviceIdentity=null, Action<Uri>? launch=null)
 { _identity=identity??new SandboxIdentityProvider(NativeOidcConfiguration.Production);
  // The flag passed to the proof protocol is true exactly when no device identity was supplied and
  // the production one is created here.
  _proof=new DeviceProofProtocol(deviceIdentity??ProductionDesktopConfiguration.CreateDeviceIdentity(),deviceIdentity is null);
  _sessions=new HttpAuthenticationClient(ProductionDesktopConfiguration.GatewayOrigin,new UnavailableHumanVerificationProvider(),handler is null?null:new BorrowedHandler(handler),deviceIdentity??ProductionDesktopConfiguration.CreateDeviceIdentity());
  // The default handler follows no redirects and keeps no cookies, and each call is capped at 20
  // seconds; relative paths such as readiness resolve against the gateway origin.
  _http=new(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){BaseAddress=ProductionDesktopConfiguration.GatewayOrigin,Timeout=TimeSpan.FromSeconds(20)};
  // By default a verification URL is opened through the shell's default handler; callers can pass
  // another launcher.
  _launch=launch??(uri=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true})); }
 /// <summary>
 /// Reports configured until disposed, and supplies no legal material.
 /// </summary>
 public bool IsConfigured=>!_disposed; public SandboxLegalMaterial? LegalMaterial=>null;
 public Task<PendingEmailVerification> RegisterAsync(RegistrationInput input,CancellationToken token)=>Task.FromException<PendingEmailVerification>(new AuthenticationUiException("customer_services_closed"));
 public Task VerifyEmailAsync(PendingEmailVerification pending,string code,CancellationToken token)=>Task.FromException(new AuthenticationUiException("customer_services_closed"));
 public Task ResendVerificationAsync(PendingEmailVerification pending,CancellationToken token)=>Task.FromException(new AuthenticationUiException("customer_services_closed"));
 /// <summary>
 /// This shorter overload signs in with keep-signed-in off.
 /// </summary>
 public Task<AuthenticationSession> SignInAsync(string email,string password,string appVersion,CancellationToken token)=>SignInAsync(email,password,appVersion,false,token);
 /// <summary>
 /// The password must be empty, because the credential is checked at the identity provider; a
 /// non-empty value is refused before any network call.
 /// </summary>
 public async Task<AuthenticationSession> SignInAsync(string email,string password,string appVersion,bool keepSignedIn,CancellationToken token)
 { ObjectDisposedException.ThrowIf(_disposed,this); if(!string.IsNullOrEmpty(password)) throw new AuthenticationUiException("provider_password_required");
  // The local device key is checked first, so a missing or unusable key fails before the readiness
  // and login round-trips, and the public code of the identity error reaches the UI.
  try{_proof.VerifyLocalPrivateKeyPreflight();}catch(DeviceIdentityException error){throw new AuthenticationUiException(error.PublicCode);}
  await RequireReadinessAsync(token).ConfigureAwait(false);
  SandboxProviderIdentity identity=await _identity.LoginAsync(email,false,token).ConfigureAwait(false);
  // The provider must report a verified email that is exactly equal, by string comparison, to the
  // normalized typed email.
  if(!identity.EmailVerified||identity.Email!=AuthenticationInputValidator.NormalizeEmail(email))throw new AuthenticationUiException("identity_not_verified");
  using HttpRequestMessage request=DeviceProofProtocol.CreateJsonRequest(HttpMethod.Post,"api/auth/provider/session",new{deviceId=_proof.PublicIdentity.DeviceId,appVersion,keepSignedIn}); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",identity.AccessToken); using HttpResponseMessage response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false); using JsonDocument body=await SandboxResponse.ReadAsync(response,token).ConfigureAwait(false);
  // Only 201 Created counts as success; any other status, 200 included, is reported as
  // service_unavailable.
  if(response.StatusCode!=System.Net.HttpStatusCode.Created)throw new AuthenticationUiException("service_unavailable");
  // The issued session must belong to the same email that the provider verified.
  AuthenticationSession session=ParseSession(body.RootElement,_proof.PublicIdentity.DeviceId,keepSignedIn); if(session.User.Email!=identity.Email)throw new AuthenticationUiException("identity_not_verified");
  // Device activation and the owner-access check both use the new session's token, and the session
  // is returned only when both succeed.
  try{await _proof.ActivateAsync(_http,session.AccessToken,token).ConfigureAwait(false); await RequireOwnerAccessAsync(session.AccessToken,token).ConfigureAwait(false); return session;}catch(Exception failure) {
    using CancellationTokenSource cleanup=new(TimeSpan.FromSeconds(5)); try{await LogoutAsync(session.AccessToken,session.RefreshToken,session.DeviceId,cleanup.Token).ConfigureAwait(false);}catch(Exception uploaderE)when(uploaderE is AuthenticationUiException or DeviceProofException or HttpRequestException or OperationCanceledException){}
    // Proof and identity failures become UI exceptions, and the proof one keeps its
    // server-state-changed flag; any other failure is rethrown unchanged.
    if(failure is DeviceProofException proof)throw new AuthenticationUiException(proof.PublicCode,proof.ServerStateChanged); if(failure is DeviceIdentityException identityFailure)throw new AuthenticationUiException(identityFailure.PublicCode); throw; }}
 public async Task<AuthenticationSession> RefreshAsync(string refreshToken,string deviceId,string appVersion,CancellationToken token)
 {
  // Refresh goes to the wrapped client, and the result then gets the same production token, role
  // and lifetime checks as a new sign-in.
  AuthenticationSession session = await _sessions.RefreshAsync(refreshToken,deviceId,appVersion,token).ConfigureAwait(false);
  return ValidateProductionSession(session);
 }
 /// <summary>
 /// Preparing a restored session only re-runs the owner-access check.
 /// </summary>
 public Task PrepareSessionAsync(AuthenticationSession session,CancellationToken token)=>RequireOwnerAccessAsync(session.AccessToken,token);
 /// <summary>
 /// Owner access must report status verified through trusted-device-session-v1, or recovery is
 /// required. Its assurance must also pass ValidateAssurance and expire no later than five minutes
 /// from now.
 /// </summary>
 private async Task RequireOwnerAccessAsync(string accessToken,CancellationToken token)
 { using JsonDocument response=await OwnerRequestAsync(HttpMethod.Get,"api/owner/access",null,accessToken,token).ConfigureAwait(false); if(Text(response.RootElement,"status")!="verified"||Text(response.RootElement,"authenticationMethod")!="trusted-device-session-v1")throw new AuthenticationUiException("owner_recovery_required"); ValidateAssurance(response.RootElement); if(Milliseconds(response.RootElement,"assuranceExpiresAt")>DateTimeOffset.UtcNow.AddMinutes(5))throw new AuthenticationUiException("service_unavailable"); }
 /// <summary>
 /// Every readiness field must match its fixed value, including an audience equal to the gateway
 /// origin's scheme and authority without a trailing slash, and ready and ownerRuntimeEnabled must
 /// both be true. Any mismatch or malformed field stops sign-in.
 /// </summary>
 private async Task RequireReadinessAsync(CancellationToken token)
 { using HttpResponseMessage response=await _http.GetAsync("readiness",HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false); using JsonDocument document=await SandboxResponse.ReadAsync(response,token).ConfigureAwait(false); JsonElement value=document.RootElement; string GatewayAudience=ProductionDesktopConfiguration.GatewayOrigin.GetLeftPart(UriPartial.Authority); if(Text(value,"service")!="mep-ralvino-owner-production"||Text(value,"environment")!="production"||Text(value,"identityProvider")!="auth0"||Text(value,"issuer")!="https://YOUR_TENANT.us.auth0.com/"||Text(value,"clientId")!="YOUR_PRODUCTION_CLIENT_ID"||Text(value,"audience")!=GatewayAudience||!Boolean(value,"ready")||!Boolean(value,"ownerRuntimeEnabled")||Text(value,"desktopAuthenticationPolicy")!="trusted-device-session-v1")throw new AuthenticationUiException("service_unavailable"); }
 /// <summary>
 /// Unless forceFresh is set, an already verified assurance is reused, a required status starts a
 /// browser step-up, and any other status means recovery. The begin reply must echo the poll path
 /// and browser URL built from its transactionRef and expire within the next five minutes.
 /// </summary>
 private async Task RequireOwnerAssuranceAsync(string accessToken,CancellationToken token,bool forceFresh=false)
 { if(!forceFresh){using JsonDocument status=await OwnerRequestAsync(HttpMethod.Get,"api/owner/assurance",null,accessToken,token).ConfigureAwait(false); string state=Text(status.RootElement,"status"); if(state=="verified"){ValidateAssurance(status.RootElement);return;} if(state!="required")throw new AuthenticationUiException("owner_recovery_required");}
  using JsonDocument begin=await OwnerRequestAsync(HttpMethod.Post,"api/owner/step-up/begin",new{},accessToken,token).ConfigureAwait(false); string transactionRef=SandboxResponse.Opaque(begin.RootElement,"transactionRef"); string expectedPoll="/api/owner/step-up/status?ref="+transactionRef; Uri browserUri=new(ProductionDesktopConfiguration.GatewayOrigin,"owner/verify?ref="+transactionRef); DateTimeOffset expires=Milliseconds(begin.RootElement,"expiresAt"); if(Text(begin.RootElement,"pollPath")!=expectedPoll||Text(begin.RootElement,"browserUrl")!=browserUri.AbsoluteUri||expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddMinutes(5))throw new AuthenticationUiException("service_unavailable");
  // Only Win32 and invalid-operation launch errors map to browser_unavailable; any other launch
  // error propagates.
  try { _launch(browserUri); } catch(Exception error) when(error is Win32Exception or InvalidOperationException) { throw new AuthenticationUiException("browser_unavailable"); }
  using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(expires-DateTimeOffset.UtcNow);
  // Polls once a second under a deadline linked to the caller's token and set to the step-up
  // expiry. Verified returns after validation, pending waits, and each other status ends with its
  // own error. A cancellation from the deadline rather than from the caller becomes
  // login_timed_out.
  try { while(true){using JsonDocument poll=await OwnerRequestAsync(HttpMethod.Get,expectedPoll.TrimStart('/'),null,accessToken,deadline.Token).ConfigureAwait(false);switch(Text(poll.RootElement,"status")){case "verified":ValidateAssurance(poll.RootElement);return;case "pending":await Task.Delay(TimeSpan.FromSeconds(1),deadline.Token).ConfigureAwait(false);break;case "recovery_required":throw new AuthenticationUiException("owner_recovery_required");case "expired":throw new AuthenticationUiException("owner_step_up_required");default:throw new AuthenticationUiException("service_unavailable");}}}catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new AuthenticationUiException("login_timed_out");}}
 /// <summary>
 /// Sends one owner request with the bearer token and an attached device proof, and a null body
 /// sends no content. The caller owns and disposes the returned JsonDocument.
 /// </summary>
 private async Task<JsonDocument> OwnerRequestAsync(HttpMethod method,string path,object? body,string accessToken,CancellationToken token)
 { using HttpRequestMessage request=body is null?new(method,path):DeviceProofProtocol.CreateJsonRequest(method,path,body); request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken); try{await _proof.AttachAsync(_http,request,DeviceProofKind.Proof,accessToken,null,token).ConfigureAwait(false);}catch(DeviceProofException error){throw new AuthenticationUiException(error.PublicCode);}catch(DeviceIdentityException error){throw new AuthenticationUiException(error.PublicCode);}
 using HttpResponseMessage response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false); return await SandboxResponse.ReadAsync(response,token).ConfigureAwait(false); }
 /// <summary>
 /// Assurance must expire after now but within eight hours, name a non-empty ownerGrantId, and
 /// carry an integer securityEpoch of at least 1.
 /// </summary>
 private static void ValidateAssurance(JsonElement root){DateTimeOffset expires=Milliseconds(root,"assuranceExpiresAt");if(expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddHours(8)||string.IsNullOrEmpty(Text(root,"ownerGrantId"))||!root.TryGetProperty("securityEpoch",out JsonElement epoch)||!epoch.TryGetInt64(out long value)||value<1)throw new AuthenticationUiException("service_unavailable");}
 /// <summary>
 /// Parses with the shared parser, then applies the production checks.
 /// </summary>
 internal static AuthenticationSession ParseSession(JsonElement root,string deviceId,bool keepSignedIn)=>ValidateProductionSession(HttpAuthenticationClient.ParseSession(root,deviceId,keepSignedIn));
 private static AuthenticationSession ValidateProductionSession(AuthenticationSession session)
 {
  DateTimeOffset now=DateTimeOffset.UtcNow;
  // Both tokens must pass Base64Url.IsDigest, the session ID must be a hyphenated GUID, and the
  // role must be exactly user. The access expiry must lie within the next 15 minutes, and the
  // refresh expiry at most 30 days ahead; for example, an access expiry 20 minutes away is
  // rejected.
  if(!Base64Url.IsDigest(session.AccessToken)||!Base64Url.IsDigest(session.RefreshToken)||!Guid.TryParseExact(session.SessionId,"D",out _)||session.User.Role!="user"||session.AccessExpiresAt<=now||session.AccessExpiresAt>now.AddMinutes(15)||session.RefreshExpiresAt>now.AddDays(30))
   throw new AuthenticationUiException("service_unavailable");
  return session;
 }
 /// <summary>
 /// Accepts only a string property of 1 to 2048 characters with no control characters; a missing or
 /// mismatched property throws service_unavailable.
 /// </summary>
 private static string Text(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.ValueKind==JsonValueKind.String&&property.GetString() is {Length:>0 and <=2048} text&&!text.Any(char.IsControl)?text:throw new AuthenticationUiException("service_unavailable");
 /// <summary>
 /// Requires a JSON true or false literal, so a string such as "true" is rejected.
 /// </summary>
 private static bool Boolean(JsonElement value,string name)=>value.TryGetProperty(name,out JsonElement property)&&property.ValueKind is JsonValueKind.True or JsonValueKind.False?property.GetBoolean():throw new AuthenticationUiException("service_unavailable");
 /// <summary>
 /// Reads integer Unix milliseconds. Values outside the range of DateTimeOffset become
 /// service_unavailable rather than ArgumentOutOfRangeException.
 /// </summary>
 private static DateTimeOffset Milliseconds(JsonElement value,string name)
 { if(!value.TryGetProperty(name,out JsonElement property)||!property.TryGetInt64(out long raw))throw new AuthenticationUiException("service_unavailable"); try{return DateTimeOffset.FromUnixTimeMilliseconds(raw);}catch(ArgumentOutOfRangeException){throw new AuthenticationUiException("service_unavailable");} }
 public Task LogoutAsync(string accessToken,string refreshToken,string deviceId,CancellationToken token)=>_sessions.LogoutAsync(accessToken,refreshToken,deviceId,token);
 /// <summary>
 /// Only this device's own ID may be deactivated, and a fresh browser step-up is forced before the
 /// request.
 /// </summary>
 public async Task DeactivateCurrentDeviceAsync(string accessToken,string deviceId,CancellationToken token) { if(deviceId!=_proof.PublicIdentity.DeviceId)throw new AuthenticationUiException("session_invalid"); await RequireOwnerAssuranceAsync(accessToken,token,true).ConfigureAwait(false); await _sessions.DeactivateCurrentDeviceAsync(accessToken,deviceId,token).ConfigureAwait(false); }
 /// <summary>
 /// Password recovery is not offered here.
 /// </summary>
 public Task ForgotPasswordAsync(string email,string appVersion,CancellationToken token)=>Task.FromException(new AuthenticationUiException("owner_recovery_required"));
 public Task ResetPasswordAsync(string resetToken,string password,string confirmPassword,CancellationToken token)=>Task.FromException(new AuthenticationUiException("provider_password_required"));
 /// <summary>
 /// Repeated calls return immediately, so each resource is released once.
 /// </summary>
 public void Dispose(){ if(_disposed)return; _disposed=true; _proof.Dispose(); _sessions.Dispose(); _http.Dispose(); }
 /// <summary>
 /// Forwards sends to a caller's handler without owning it, so disposing this wrapper releases only
 /// its invoker.
 /// </summary>
 private sealed class BorrowedHandler:HttpMessageHandler { private readonly HttpMessageInvoker _invoker; public BorrowedHandler(HttpMessageHandler handler)=>_invoker=new(handler,false); protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token)=>_invoker.SendAsync(request,token); protected override void Dispose(bool disposing){ if(disposing)_invoker.Dispose(); base.Dispose(disposing); } }
}
