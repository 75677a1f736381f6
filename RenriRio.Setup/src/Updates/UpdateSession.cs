/*
 * Checks a signed update feed, stages the offered installer in a per-release cache directory and
 * hands it over locked for installation. CheckAsync fetches and verifies the metadata, rejects
 * versions below the highest one recorded in a history file, and sets Available when the release
 * is newer than the installed assembly. DownloadAsync or InstallerAvailable then fill
 * InstallerPath and MetadataPath, and LockReadyInstallerAsync re-verifies both under the history
 * lock. Calls must follow that order, because each step reads the properties the step before set.
 * WindowsInstallerAuthenticity checks a file's Authenticode signature and pins the signer
 * certificate by its SHA-256.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RenriRio.Updates;

public sealed class UpdateSession(UpdateTrust trust,Version installed,string cacheRoot,HttpClient client,IInstallerAuthenticity authenticity)
{
 public string? CheckedEnvelopeHash{get;private set;}
 public VerifiedRelease? LastVerified{get;private set;}
 public VerifiedRelease? Available{get;private set;}
 public string? InstallerPath{get;private set;}public string? MetadataPath{get;private set;}
 readonly UpdateTransfer _transfer=new(client);
 /// <summary>
 /// Holds the raw envelope bytes of the last release accepted as available; only CheckAsync writes
 /// it.
 /// </summary>
 string History=>Path.Combine(cacheRoot,"highest-accepted.json");
 /// <summary>A session for the customer channel of the running program, with its trust configuration.</summary>
 public static Task<UpdateSession> OpenDefaultAsync(CancellationToken token)
 {
  token.ThrowIfCancellationRequested();
  var trust=CustomerUpdateTrust.Read();UpdateProtocol.ValidateTrust(trust);
  var installed=typeof(UpdateSession).Assembly.GetName().Version??throw new UpdateRejectedException("installed_version_missing");
  return Task.FromResult(new UpdateSession(trust,installed,UpdateHistory.CacheRoot(trust.Channel),UpdateTransfer.CreateClient(),new WindowsInstallerAuthenticity()));
 }
 /// <summary>
 /// True when the installer and metadata of the offered release are already staged in the cache;
 /// they are then selected for LockReadyInstallerAsync, which verifies them in full.
 /// </summary>
 public bool InstallerAvailable(UpdateCheckResult check)
 {
  if(check.AlreadyCurrent||Available?.Release!=check.Release)return false;
  // The cache directory is keyed by the release's lowercased SHA-256, so each release gets its own
  // folder.
  var dir=Path.Combine(cacheRoot,check.Release.Sha256.ToLowerInvariant());var target=Path.Combine(dir,"MEP RalviNo Update.exe");var metadata=Path.Combine(dir,"release.json");
  UpdateFiles.NoReparse(target);UpdateFiles.NoReparse(metadata);
  // Only the installer's length is checked here; hash and signature are left to
  // LockReadyInstallerAsync. The staged metadata must equal the checked envelope byte for byte.
  if(!File.Exists(target)||new FileInfo(target).Length!=check.Release.Bytes||!File.Exists(metadata)||new FileInfo(metadata).Length>UpdateProtocol.MaximumMetadataBytes
   ||!File.ReadAllBytes(metadata).AsSpan().SequenceEqual(check.Verified.Envelope))return false;
  InstallerPath=target;MetadataPath=metadata;return true;
 }
 public async Task<UpdateCheckResult> CheckAsync(DateTimeOffset now,CancellationToken token)
 {
  // Clears every result of an earlier check first, so a failure below leaves no stale selection
  // for DownloadAsync or LockReadyInstallerAsync.
  Available=null;CheckedEnvelopeHash=InstallerPath=MetadataPath=null;UpdateProtocol.ValidateTrust(trust);UpdateFiles.NoReparse(cacheRoot);
  // The hash is set before Verify runs, so it is kept even when verification throws.
  var bytes=await _transfer.MetadataAsync(new Uri(trust.MetadataUrl),token).ConfigureAwait(false);CheckedEnvelopeHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));var next=UpdateProtocol.Verify(bytes,trust,now);
  // The lock lives until the method returns, so reading the history and saving it below are not
  // interleaved with another holder of the lock.
  await using var historyLock=await UpdateHistory.AcquireAsync(cacheRoot,token).ConfigureAwait(false);var high=await UpdateHistory.ReadAndCheckAsync(cacheRoot,next,trust,now,token).ConfigureAwait(false);var highVersion=high==null?null:UpdateProtocol.TechnicalVersion(high.Release.Version);var nextVersion=UpdateProtocol.TechnicalVersion(next.Release.Version);
  // Example: with 2.3 recorded in history and 2.2 offered, the check stops here, before any
  // comparison with the installed version.
  if(highVersion!=null&&nextVersion<highVersion)throw new UpdateRejectedException("metadata_rollback_rejected");
  // Example: with 2.1 installed and 2.0 offered, the result is AlreadyCurrent and neither history
  // nor Available changes; only a newer release is saved to history.
  LastVerified=next;if(nextVersion<=installed)return new(next,true);UpdateProtocol.RequireNewer(next,installed,highVersion);await UpdateFiles.SaveAtomicAsync(History,bytes,token).ConfigureAwait(false);Available=next;return new(next,false);
 }
 public async Task DownloadAsync(IProgress<double>? progress,CancellationToken token)
 {
  var release=Available??throw new UpdateRejectedException("no_update_selected");
  // Checks the envelope again against the current clock, so a release accepted earlier can be
  // refused now.
  UpdateProtocol.Verify(release.Envelope,trust,DateTimeOffset.UtcNow);
  // The random partial name keeps concurrent downloads from writing into the same file.
  var dir=Path.Combine(cacheRoot,release.Release.Sha256.ToLowerInvariant());UpdateFiles.NoReparse(dir);Directory.CreateDirectory(dir);var target=Path.Combine(dir,"MEP RalviNo Update.exe");var temporary=Path.Combine(dir,Guid.NewGuid().ToString("N")+".partial");
  try
  {
   if(!File.Exists(target))
   {
    await _transfer.DownloadAsync(release,temporary,progress,token).ConfigureAwait(false);
    // The opened handle is disposed at once; only the check matters here, before the file may take
    // the final name.
    await using(await UpdateFiles.OpenVerifiedAsync(temporary,release,trust,authenticity,token).ConfigureAwait(false)){}
    // Another download that has already moved a file into place is tolerated; that file is checked
    // again below.
    try{File.Move(temporary,target,false);}catch(IOException)when(File.Exists(target)){}
   }
   await using(var cacheLock=await UpdateHistory.AcquireAsync(cacheRoot,token).ConfigureAwait(false))
   {
    // A target that existed before this call was never checked in this run, so it is verified
    // under the lock. Only a hash or size mismatch deletes it, so that a later call downloads it
    // again.
    try{await using(await UpdateFiles.OpenVerifiedAsync(target,release,trust,authenticity,token).ConfigureAwait(false)){}}
    catch(UpdateRejectedException ex)when(ex.Message is "installer_hash_invalid"or"installer_size_invalid"){UpdateFiles.NoReparse(target);File.Delete(target);throw;}
   }
   // Records the release URL as HostUrl in the Zone.Identifier alternate stream of the installer.
   if(OperatingSystem.IsWindows())await File.WriteAllTextAsync(target+":Zone.Identifier","[ZoneTransfer]\r\nZoneId=3\r\nHostUrl="+release.Release.Url+"\r\n",token).ConfigureAwait(false);
   var metadata=Path.Combine(dir,"release.json");await UpdateFiles.SaveAtomicAsync(metadata,release.Envelope,token).ConfigureAwait(false);InstallerPath=target;MetadataPath=metadata;
  }
  finally{if(File.Exists(temporary))File.Delete(temporary);}
 }
 public async Task<VerifiedInstallerLease> LockReadyInstallerAsync(CancellationToken token)
 {
  if(InstallerPath==null||MetadataPath==null)throw new UpdateRejectedException("update_not_downloaded");
  // On success, the lock passes to the returned lease; the catch below releases it on any failure.
  var history=await UpdateHistory.AcquireAsync(cacheRoot,token).ConfigureAwait(false);try{
   UpdateFiles.NoReparse(MetadataPath);if(new FileInfo(MetadataPath).Length>65536)throw new UpdateRejectedException("metadata_size");
   var bytes=await File.ReadAllBytesAsync(MetadataPath,token).ConfigureAwait(false);var fresh=UpdateProtocol.Verify(bytes,trust,DateTimeOffset.UtcNow);UpdateProtocol.RequireNewer(fresh,installed);
   // The staged metadata must describe the same release that CheckAsync selected.
   if(Available?.Release!=fresh.Release)throw new UpdateRejectedException("staged_metadata_changed");
   // A missing history entry is refused, so the staged release must also have passed CheckAsync's
   // rollback check.
   if(await UpdateHistory.ReadAndCheckAsync(cacheRoot,fresh,trust,DateTimeOffset.UtcNow,token).ConfigureAwait(false)==null)throw new UpdateRejectedException("history_missing");
   // The verified handle stays open inside the lease together with the lock.
   return new VerifiedInstallerLease(await UpdateFiles.OpenVerifiedAsync(InstallerPath,fresh,trust,authenticity,token).ConfigureAwait(false),history);
  }catch{await history.DisposeAsync().ConfigureAwait(false);throw;}
 }
}

/// <summary>A verified feed release and whether it is no newer than the installed version.</summary>
public sealed record UpdateCheckResult(VerifiedRelease Verified,bool AlreadyCurrent)
{
 public UpdateRelease Release=>Verified.Release;
}

public sealed class WindowsInstallerAuthenticity:IInstallerAuthenticity
{
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct FileInfoNative{public uint Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public IntPtr File;public IntPtr KnownSubject;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct TrustData{public uint Size;public IntPtr Policy,Sip;public uint UiChoice,Revocation,UnionChoice;public IntPtr File;public uint StateAction;public IntPtr StateData,UrlReference;public uint ProviderFlags,UiContext;public IntPtr SignatureSettings;}
 [DllImport("wintrust.dll",ExactSpelling=true)]static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
 public void Verify(string path,IReadOnlyList<string> certificateSha256)
 {
  // An empty pin list or a platform other than Windows is refused, not skipped.
  if(!OperatingSystem.IsWindows()||certificateSha256.Count==0)throw new UpdateRejectedException("publisher_not_configured");
  var file=new FileInfoNative{Size=(uint)Marshal.SizeOf<FileInfoNative>(),Path=path};var filePtr=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());Marshal.StructureToPtr(file,filePtr,false);
  var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),UiChoice=2,Revocation=1,UnionChoice=1,File=filePtr,StateAction=1,ProviderFlags=0x00002080,UiContext=1};var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  // The finally block calls WinVerifyTrust again with a changed StateAction and frees the native
  // block, whether verification passed or threw.
  try
  {
   if(WinVerifyTrust(new IntPtr(-1),ref action,ref data)!=0)throw new UpdateRejectedException("authenticode_untrusted");
   // A validly signed file is still refused unless its signer certificate's SHA-256 hex matches
   // one pinned value, compared case-insensitively.
   using var cert=new X509Certificate2(X509Certificate.CreateFromSignedFile(path));var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
   if(!certificateSha256.Contains(hash,StringComparer.OrdinalIgnoreCase))throw new UpdateRejectedException("publisher_pin_mismatch");
  }
  finally{data.StateAction=2;WinVerifyTrust(new IntPtr(-1),ref action,ref data);Marshal.DestroyStructure<FileInfoNative>(filePtr);Marshal.FreeHGlobal(filePtr);}
 }
}
