/*
 * Tests the setup and update assembly, reached through the setup extern alias: checks on signed
 * update metadata, the rule for which URLs count as the update origin, command-line parsing, and
 * the installer engine driven through an InstallationPlatform built from test delegates.
 * MakeTrust, Release and Envelope produce a trust record, a release description and an RSA-PSS
 * signed envelope, which several tests combine. TestPlatform supplies the payload source and
 * FeedHandler supplies the HTTP responses. Install and update tests each work in their own
 * temporary folder, which is deleted in finally, and the update tests rely on one cache folder
 * shared by successive UpdateSession instances.
 */
extern alias setup;

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using setup::RenriRio.Setup;
using setup::RenriRio.Updates;
using Xunit;

namespace RenriRio.Tests;

public sealed class SetupTests
{
    private const string MetadataUrl = "https://downloads.example/updates/customer/customer-stable.json";

    /// <summary>
    /// Each call creates a fresh 3072-bit RSA key. Its public half is exported as base64
    /// SubjectPublicKeyInfo under the key id "test-key", the same id Envelope writes. The private
    /// key is returned so tests can sign.
    /// </summary>
    private static (UpdateTrust Trust, RSA Key) MakeTrust()
    {
        var key = RSA.Create(3072);
        var keys = new Dictionary<string, string> { ["test-key"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        return (new UpdateTrust(1, "customer-stable", keys, "signed-metadata", [], MetadataUrl), key);
    }

    /// <summary>
    /// The release is valid from one hour before now to one day after it, and the expiry case in
    /// the verify test steps outside that window.
    /// </summary>
    private static UpdateRelease Release(string version, DateTimeOffset now) => new(
        1, "MEP RalviNo", "customer-stable", version, now.AddHours(-1), now.AddDays(1),
        $"https://downloads.example/updates/customer/setup-{version}.exe", 1234, new string('a', 64), "Fixes", "إصلاحات");

    /// <summary>
    /// The envelope carries the payload in base64 and a SHA-256 RSA-PSS signature over signed, or
    /// over the payload itself when signed is null. Passing a different signed array produces an
    /// envelope whose signature does not cover its payload.
    /// </summary>
    private static byte[] Envelope(RSA key, byte[] payload, byte[]? signed = null) => JsonSerializer.SerializeToUtf8Bytes(
        new UpdateEnvelope(1, "test-key", Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(signed ?? payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))),
        UpdateProtocol.Json);

    [Fact]
    public void Verify_accepts_signed_metadata_and_refuses_a_tampered_or_duplicated_one()
    {
        var now = DateTimeOffset.UtcNow;
        var (trust, key) = MakeTrust();
        var payload = JsonSerializer.SerializeToUtf8Bytes(Release("1.0.9.0", now), UpdateProtocol.Json);

        // Correctly signed and inside its validity window, the metadata verifies and exposes the
        // release it carried.
        var verified = UpdateProtocol.Verify(Envelope(key, payload), trust, now);
        Assert.Equal("1.0.9.0", verified.Release.Version);

        var tampered = JsonSerializer.SerializeToUtf8Bytes(Release("9.0.9.0", now), UpdateProtocol.Json);
        var error = Assert.Throws<UpdateRejectedException>(() => UpdateProtocol.Verify(Envelope(key, tampered, signed: payload), trust, now));
        Assert.Equal("metadata_signature_invalid", error.Code);

        var text = Encoding.UTF8.GetString(payload);
        // Inserting after the opening brace gives the JSON a second Version property. This
        // envelope is signed over the altered bytes, so the rejection comes from the duplicate
        // field and not from the signature.
        var duplicated = Encoding.UTF8.GetBytes(text.Insert(1, "\"Version\":\"9.0.9.0\","));
        Assert.Equal("duplicate_metadata_field", Assert.Throws<UpdateRejectedException>(() => UpdateProtocol.Verify(Envelope(key, duplicated), trust, now)).Code);

        // Checked at now plus two days, one day past the release's end time, the same valid
        // envelope is refused as expired.
        Assert.Equal("metadata_expired_or_future", Assert.Throws<UpdateRejectedException>(() => UpdateProtocol.Verify(Envelope(key, payload), trust, now.AddDays(2))).Code);
    }

    [Fact]
    public void TrustedUrl_accepts_only_the_update_origin()
    {
        // The metadata URL itself is accepted, and its host is read back from the returned Uri.
        Assert.Equal("downloads.example", UpdateProtocol.TrustedUrl(MetadataUrl, true).Host);
        // Each URL differs from the metadata URL in one respect: another host, plain http, a
        // different file in the same folder, or an added query string. Every one is refused with
        // the same code.
        foreach (var url in new[]
        {
            "https://evil.example/updates/customer/customer-stable.json",
            "http://downloads.example/updates/customer/customer-stable.json",
            "https://downloads.example/updates/customer/setup.exe",
            "https://downloads.example/updates/customer/a.json?x=1"
        })
            Assert.Equal("update_origin_invalid", Assert.Throws<UpdateRejectedException>(() => UpdateProtocol.TrustedUrl(url, true)).Code);
    }

    [Fact]
    public void SetupCommand_reads_quiet_uninstall_and_folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "Mep Install");
        // The switch is given in upper case and the folder in quotes. The asserts show the quotes
        // are stripped and that launching stays off when no launch switch is given.
        var quiet = SetupCommand.Parse(["/QUIET", $"/dir=\"{folder}\"", "/desktop=yes"]);
        Assert.True(quiet.Quiet);
        Assert.False(quiet.Uninstall);
        Assert.Equal(folder, quiet.Options.InstallDirectory);
        Assert.True(quiet.Options.CreateDesktopShortcut);
        Assert.False(quiet.Options.LaunchAfterInstall);

        // Here the folder is unquoted and launch is set to no; the start menu shortcut is still
        // on, although no switch mentions it.
        var uninstall = SetupCommand.Parse(["/uninstall", "/dir=" + folder, "/launch=no"]);
        Assert.True(uninstall.Uninstall);
        Assert.False(uninstall.Quiet);
        Assert.False(uninstall.Options.LaunchAfterInstall);
        Assert.True(uninstall.Options.CreateStartMenuShortcut);
    }

    /// <summary>
    /// Records which install roots were registered and which files were launched, so the install
    /// test can check both lists after a run.
    /// </summary>
    private sealed class TestPlatform
    {
        public readonly List<string> Launched = [];
        public readonly List<string> Registered = [];
        /// <summary>
        /// Each call gets its own work folder under root, named with a new GUID. Shortcuts are
        /// written under root's menu and desktop folders as plain files that hold their target
        /// path. The remaining arguments are left empty or as no-ops.
        /// </summary>
        public InstallationPlatform Create(string root, Dictionary<string, string> files, string? wrongHashFor = null) => new(
            Path.Combine(root, "work-" + Guid.NewGuid().ToString("N")),
            (destination, token) => WritePayload(destination, files, wrongHashFor),
            _ => { },
            Path.Combine(root, "menu", "MEP RalviNo.lnk"),
            Path.Combine(root, "desktop", "MEP RalviNo.lnk"),
            null,
            (shortcut, target, _) => { Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!); File.WriteAllText(shortcut, target); },
            () => null,
            (installRoot, _) => Registered.Add(installRoot),
            Launched.Add,
            null);
    }

    /// <summary>
    /// Writes each named file under destination, creating subfolders as needed, then lists each
    /// file's byte length and upper-case hex SHA-256 in a manifest written beside the files.
    /// </summary>
    private static async Task WritePayload(string destination, Dictionary<string, string> files, string? wrongHashFor)
    {
        var entries = new List<ProductFile>();
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(destination, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = Encoding.UTF8.GetBytes(content);
            await File.WriteAllBytesAsync(path, bytes);
            // For the file named by wrongHashFor, the listed hash is taken over other bytes, so
            // the manifest disagrees with the file actually written.
            var hash = Convert.ToHexString(SHA256.HashData(name == wrongHashFor ? Encoding.UTF8.GetBytes("other") : bytes));
            entries.Add(new ProductFile(name, bytes.Length, hash));
        }
        var manifest = new ProductManifest(1, "MEP RalviNo", InstallerEngine.ProductVersion, entries, "customer-stable");
        await File.WriteAllBytesAsync(Path.Combine(destination, "MEP RalviNo.install-manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateProtocol.Json));
    }

    [Fact]
    public async Task InstallAsync_installs_the_payload_and_leaves_it_untouched_or_rolled_back_on_failure()
    {
        var root = Directory.CreateTempSubdirectory("renririo-setup-").FullName;
        try
        {
            var target = Path.Combine(root, "Programs", "MEP RalviNo");
            var platform = new TestPlatform();
            var options = new InstallOptions(target, true, false, true, true);
            var first = new Dictionary<string, string> { ["MEP RalviNo.exe"] = "app v1", [Path.Combine("lib", "core.dll")] = "core v1" };
            // First install into an empty target: both payload files are copied into place,
            // including the one in a subfolder.
            await InstallerEngine.InstallAsync(options, null, CancellationToken.None, platform.Create(root, first));

            Assert.Equal("app v1", File.ReadAllText(Path.Combine(target, "MEP RalviNo.exe")));
            Assert.Equal("core v1", File.ReadAllText(Path.Combine(target, "lib", "core.dll")));
            Assert.True(File.Exists(Path.Combine(target, "MEP RalviNo.install-manifest.json")));
            // A second desktop shortcut is created beside the main one. No pending-update marker
            // is left behind, the target is registered once, and its executable is launched once.
            Assert.True(File.Exists(Path.Combine(root, "desktop", "MEP RalviNo - Quick Drop Box.lnk")));
            Assert.False(File.Exists(Path.Combine(target, "MEP RalviNo.update-pending.json")));
            Assert.Equal([target], platform.Registered);
            Assert.Equal([Path.Combine(target, "MEP RalviNo.exe")], platform.Launched);

            // A payload file whose hash is wrong stops setup before anything installed changes.
            var second = new Dictionary<string, string> { ["MEP RalviNo.exe"] = "app v2", ["new.dll"] = "new" };
            var badPlatform = platform.Create(root, second, wrongHashFor: "new.dll");
            // The hash mismatch ends setup with InvalidDataException. The version 1 executable is
            // unchanged, the new file never appears, and the platform's work folder is gone.
            await Assert.ThrowsAsync<InvalidDataException>(() => InstallerEngine.InstallAsync(options, null, CancellationToken.None, badPlatform));
            Assert.Equal("app v1", File.ReadAllText(Path.Combine(target, "MEP RalviNo.exe")));
            Assert.False(File.Exists(Path.Combine(target, "new.dll")));
            Assert.False(Directory.Exists(badPlatform.TemporaryRoot));

            // A failure after the files were copied restores the previous installation.
            var failing = options with { VerifyUpdatedStartup = _ => throw new IOException("updated_startup_failed") };
            // VerifyUpdatedStartup throws after the new payload was copied. The asserts below show
            // the previous files restored, the new file removed and no pending-update marker left.
            await Assert.ThrowsAsync<IOException>(() => InstallerEngine.InstallAsync(failing, null, CancellationToken.None, platform.Create(root, second)));
            Assert.Equal("app v1", File.ReadAllText(Path.Combine(target, "MEP RalviNo.exe")));
            Assert.Equal("core v1", File.ReadAllText(Path.Combine(target, "lib", "core.dll")));
            Assert.False(File.Exists(Path.Combine(target, "new.dll")));
            Assert.False(File.Exists(Path.Combine(target, "MEP RalviNo.update-pending.json")));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Every request gets a 200 response: paths ending in .exe receive the installer bytes and all
    /// others receive the metadata bytes.
    /// </summary>
    private sealed class FeedHandler(byte[] metadata, byte[]? installer = null) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith(".exe") ? installer! : metadata)
            });
    }

    [Fact]
    public async Task UpdateSession_offers_a_newer_release_and_refuses_a_rollback_after_it()
    {
        var cache = Directory.CreateTempSubdirectory("renririo-update-").FullName;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var (trust, key) = MakeTrust();
            // Each check builds a new UpdateSession against the same cache folder, so anything one
            // check remembers must pass through files in that folder.
            async Task<UpdateCheckResult> Check(string version, string installed)
            {
                var feed = Envelope(key, JsonSerializer.SerializeToUtf8Bytes(Release(version, now), UpdateProtocol.Json));
                var session = new UpdateSession(trust, Version.Parse(installed), cache, new HttpClient(new FeedHandler(feed)), new WindowsInstallerAuthenticity());
                return await session.CheckAsync(now, CancellationToken.None);
            }

            // The feed version equals the installed version, so nothing is offered and no
            // highest-accepted record is written.
            var current = await Check("1.0.9.0", "1.0.9.0");
            Assert.True(current.AlreadyCurrent);
            Assert.False(File.Exists(Path.Combine(cache, "highest-accepted.json")));

            var offered = await Check("1.0.9.0", "1.0.8.0");
            Assert.False(offered.AlreadyCurrent);
            Assert.True(File.Exists(Path.Combine(cache, "highest-accepted.json")));

            var rollback = await Assert.ThrowsAsync<UpdateRejectedException>(() => Check("1.0.8.5", "1.0.8.0"));
            Assert.Equal("metadata_rollback_rejected", rollback.Code);
        }
        finally { Directory.Delete(cache, true); }
    }

    [Fact]
    public async Task UpdateSession_stages_only_an_installer_matching_the_signed_release()
    {
        var cache = Directory.CreateTempSubdirectory("renririo-update-").FullName;
        try
        {
            var now = DateTimeOffset.UtcNow;
            var (trust, key) = MakeTrust();
            var installer = Encoding.UTF8.GetBytes("installer");
            // The signed release records the exact size and SHA-256 of the nine-byte installer.
            var release = Release("1.0.9.0", now) with { Bytes = installer.Length, Sha256 = Convert.ToHexString(SHA256.HashData(installer)) };
            var feed = Envelope(key, JsonSerializer.SerializeToUtf8Bytes(release, UpdateProtocol.Json));
            async Task<(UpdateSession, UpdateCheckResult)> Check(byte[] served)
            {
                var session = new UpdateSession(trust, Version.Parse("1.0.8.0"), cache, new HttpClient(new FeedHandler(feed, served)), new WindowsInstallerAuthenticity());
                return (session, await session.CheckAsync(now, CancellationToken.None));
            }

            // "tampered!" is also nine bytes, so the size matches and the download is refused on
            // the hash alone, which leaves no installer path.
            var (bad, _) = await Check(Encoding.UTF8.GetBytes("tampered!"));
            var error = await Assert.ThrowsAsync<UpdateRejectedException>(() => bad.DownloadAsync(null, CancellationToken.None));
            Assert.Equal("installer_hash_invalid", error.Code);
            Assert.Null(bad.InstallerPath);

            var (good, offered) = await Check(installer);
            // Before any download, the freshly checked release has no staged installer.
            Assert.False(good.InstallerAvailable(offered));
            await good.DownloadAsync(null, CancellationToken.None);
            Assert.Equal(installer, File.ReadAllBytes(good.InstallerPath!));
            // Once staged, the ready installer can be locked; here the lock is released at once.
            using (await good.LockReadyInstallerAsync(CancellationToken.None)) { }

            // A later session finds the staged installer without downloading it again.
            var (later, again) = await Check([]);
            // This session is served no installer bytes, so its availability and its identical
            // path come from the file the earlier session staged in the shared cache.
            Assert.True(later.InstallerAvailable(again));
            Assert.Equal(good.InstallerPath, later.InstallerPath);
        }
        finally { Directory.Delete(cache, true); }
    }
}
