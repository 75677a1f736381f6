/*
 * Builds fixed paths under an EmailAccounts folder of the given root, hands out one static
 * registration, and reads, writes and deletes the connected account profile as indented JSON.
 * SaveAccount creates the folder, while LoadAccount and RemoveAccount work when it is absent.
 */
using System.Text.Json;

namespace RenriRio.Infrastructure.Email;

/// <summary>Provides the application registration and persists the connected account profile.</summary>
public sealed class MicrosoftEmailConfigurationStore
{
    private readonly string _folder;
    private readonly string _configurationPath;
    private readonly string _accountPath;
    /// <summary>
    /// Its ClientId does not parse as a GUID, so IsConfigured on this record is false and
    /// BlockingReason is non-empty.
    /// </summary>
    private static readonly MicrosoftEmailConfiguration CustomerConfiguration = new("<your-entra-client-id>", "common", "http://localhost");
    public MicrosoftEmailConfigurationStore(string applicationRoot)
    {
        _folder = System.IO.Path.Combine(applicationRoot, "EmailAccounts");
        _configurationPath = System.IO.Path.Combine(_folder, "microsoft-entra.json");
        _accountPath = System.IO.Path.Combine(_folder, "microsoft-account.json");
    }
    public string ConfigurationPath => _configurationPath;
    public string TokenCachePath => System.IO.Path.Combine(_folder, "microsoft-token-cache.bin");
    public MicrosoftEmailConfiguration LoadConfiguration()
    {
        return CustomerConfiguration;
    }
    public MicrosoftAccountSnapshot? LoadAccount()
    {
        // A missing file or malformed JSON yields null, and other I/O errors reach the caller.
        try { return System.IO.File.Exists(_accountPath) ? JsonSerializer.Deserialize<MicrosoftAccountSnapshot>(System.IO.File.ReadAllText(_accountPath)) : null; }
        catch (JsonException) { return null; }
    }
    public void SaveAccount(MicrosoftAccountSnapshot account)
    {
        System.IO.Directory.CreateDirectory(_folder);
        // Writing to a sibling .tmp file and then moving it over the target with overwrite keeps
        // an interrupted write from truncating the existing profile.
        var temp = _accountPath + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(account, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(temp, _accountPath, true);
    }
    public void RemoveAccount()
    {
        if (System.IO.File.Exists(_accountPath)) System.IO.File.Delete(_accountPath);
    }
}

/// <summary>Profile of the connected Microsoft account.</summary>
public sealed record MicrosoftAccountSnapshot(string HomeAccountId, string? EmailAddress, string DisplayName, DateTimeOffset ConnectedAtUtc, bool IsDefaultSender = true);
