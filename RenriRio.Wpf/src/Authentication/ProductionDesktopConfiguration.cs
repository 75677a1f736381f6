/*
 * Pins the production endpoints, client identifiers and per-user storage paths for desktop
 * authentication, and builds the device identity and refresh credential store from them.
 * NativeOidcConfiguration bundles the issuer, client, loopback callback and logout URLs and the
 * gateway origin into a sandbox and a production instance. The production instance is read from
 * ProductionDesktopConfiguration. ProductionDeviceIdentity forwards to a lazily loaded Windows
 * device identity under the production metadata path. ProductionOwnerDeviceInspection writes a
 * JSON receipt that offers the sandbox device's public key as a proposal for production, with
 * approval flags always false.
 */
using System.IO;
using System.Text.Json;
using Duende.IdentityModel.OidcClient.Browser;

namespace RenriRio.Wpf.Authentication;

/// <summary>Pinned production authority for desktop authentication. Security issuers are absolute and never configurable from environment variables.</summary>
internal sealed record NativeOidcConfiguration(string Issuer,string ClientId,string CallbackUrl,string LogoutUrl,Uri GatewayOrigin)
{ public static NativeOidcConfiguration Sandbox { get; } = new("https://YOUR_TENANT.us.auth0.com/","YOUR_SANDBOX_CLIENT_ID","http://127.0.0.1:49173/callback/","http://127.0.0.1:49173/logout/",SandboxDesktopConfiguration.GatewayOrigin);
 /// <summary>
 /// Repeats the ProductionDesktopConfiguration values, so it holds no literals of its own.
 /// </summary>
 public static NativeOidcConfiguration Production { get; } = new(ProductionDesktopConfiguration.Issuer,ProductionDesktopConfiguration.ClientId,ProductionDesktopConfiguration.CallbackUrl,ProductionDesktopConfiguration.LogoutUrl,ProductionDesktopConfiguration.GatewayOrigin); }

public static class ProductionDesktopConfiguration
{ public const string EnvironmentId="mepx-auth0-owner-production-v1"; public const string Issuer="https://YOUR_TENANT.us.auth0.com/"; public const string ClientId="YOUR_PRODUCTION_CLIENT_ID"; public const string ApiOrigin="https://auth.gateway.example/"; public const string CallbackUrl="http://127.0.0.1:49173/callback/"; public const string LogoutUrl="http://127.0.0.1:49173/logout/";
 /// <summary>
 /// Each read creates a new Uri from ApiOrigin.
 /// </summary>
 public static Uri GatewayOrigin => new(ApiOrigin);
 /// <summary>
 /// All local state sits under the current user's local application data folder.
 /// </summary>
 public static string RuntimeRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Eng. Bravinor Garrevex","MEP RalviNo Production");
 public static string CredentialPath => Path.Combine(RuntimeRoot,"Authentication","refresh-session.v1.bin");
 public static string DeviceMetadataPath => Path.Combine(RuntimeRoot,"DeviceAuthorization","device-identity.v1.bin");
 public static IDeviceIdentity CreateDeviceIdentity()=>new ProductionDeviceIdentity();
 /// <summary>
 /// The store is bound to EnvironmentId as well as to its file path.
 /// </summary>
 public static DpapiRefreshCredentialStore CreateCredentialStore()=>new(CredentialPath,EnvironmentId); }

/// <summary>
/// Public identity and signing are forwarded to a lazily created Windows device identity tied to
/// the production metadata path and EnvironmentId.
/// </summary>
internal sealed class ProductionDeviceIdentity:IDeviceIdentity,IDisposable { public DevicePublicIdentity PublicIdentity=>_identity.PublicIdentity; public byte[] Sign(ReadOnlySpan<byte> payload)=>_identity.Sign(payload); public void DestroyAfterServerRevocation(){} public void Dispose()=>_identity.Dispose(); private readonly LazyWindowsDeviceIdentity _identity=new(ProductionDesktopConfiguration.DeviceMetadataPath,true,true,ProductionDesktopConfiguration.EnvironmentId,false,true); }

/// <summary>Secret-free proposal and verification handoff. PUBLIC_KEY_PROPOSAL_ONLY output is never an approval, enrollment, fingerprint confirmation, or runtime-authority claim.</summary>
internal static class ProductionOwnerDeviceInspection
{ public static async Task<int> WriteAsync(string outputPath) { if(!ProductionEvidencePath.IsSafeNewReceipt(outputPath))return 2; int status=2; object receipt; try{ using LazyWindowsDeviceIdentity source=new(SandboxDesktopConfiguration.DeviceMetadataPath,true,true,"mepx-auth0-billing-sandbox-v1",false,false); DevicePublicIdentity identity=source.PublicIdentity; receipt=new{result="PUBLIC_KEY_PROPOSAL_ONLY",observedAt=DateTimeOffset.UtcNow,sourceEnvironment="sandbox",targetEnvironment="production",identity,metadataSha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(SandboxDesktopConfiguration.DeviceMetadataPath))),executable=Environment.ProcessPath,metadataPresent=File.Exists(ProductionDesktopConfiguration.DeviceMetadataPath),approved=false,runtimeAuthoritative=false,fingerprintConfirmed=false};status=0; }
  catch(Exception error)when(error is DeviceIdentityException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException){receipt=new{result="BLOCKED",reason=error is DeviceIdentityException identity?identity.PublicCode:"device_identity_unavailable",approved=false,runtimeAuthoritative=false,fingerprintConfirmed=false}; }
  // Returns 0 only after a successful read and write. Returns 2 for an unsafe receipt path, a
  // failed write, or a blocked read; a blocked read still writes its BLOCKED receipt. CreateNew
  // refuses to overwrite an existing file.
  try{ await using FileStream stream=new(outputPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read); await JsonSerializer.SerializeAsync(stream,receipt,new JsonSerializerOptions{WriteIndented=true}); return status; }catch(Exception error)when(error is IOException or UnauthorizedAccessException)
  { return 2; }
 }
}
