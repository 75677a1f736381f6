/*
 * Two helpers for the commercial access flow. The launch-entry controller accepts only three
 * actions, records the last accepted one instead of carrying it out, and reports success. The
 * checkout journal stores pending checkout intents for one account in a file encrypted with
 * Windows DPAPI for the current user, with at most one intent per order kind. Each public journal
 * call holds a single semaphore while it reads and validates the whole file and, when it changes
 * something, writes the full list back through a temporary file and a move.
 */
#pragma warning disable CA1707
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using RenriRio.Wpf.Authentication;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed class LaunchEntryCommercialController : ICommercialAccessController
{
    internal CommercialAccessActionKind? RequestedAction { get; private set; }

    public Task<CommercialAccessActionResult> ExecuteAsync(CommercialAccessCommand command, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (command.Action is not (CommercialAccessActionKind.StartTrial or CommercialAccessActionKind.OpenProConfirmation or CommercialAccessActionKind.StartProPurchase))
        {
            // Any other action gets an "invalid_request" failure and leaves RequestedAction as it
            // was.
            return Task.FromResult(new CommercialAccessActionResult(false, null, false, "invalid_request", null));
        }
        RequestedAction = command.Action;
        return Task.FromResult(new CommercialAccessActionResult(true, null, true, null, null));
    }
}

internal sealed class SandboxCheckoutJournal : IDisposable
{
    private readonly string _path;
    private readonly byte[] _entropy;
    private readonly SemaphoreSlim _gate;

    // Transactional and bound to endpoint + user. No plaintext order document is
    // written; missing credentials leave no secret, malformed records fail closed.
    public SandboxCheckoutJournal(string path, string accountScope, string environmentBinding = "mepx-auth0-billing-sandbox-v1")
    {
        // The base64url SHA-256 of the account scope is appended to the given path, so each
        // account scope gets its own file next to it.
        _path = Path.GetFullPath(path) + "." + Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(accountScope)));
        // The entropy combines the environment binding and the scope, so a file protected under
        // another binding or scope fails Unprotect and surfaces as payment_session_invalid.
        _entropy = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(environmentBinding + "|checkout|" + accountScope));
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<Intent> AcquireAsync(CommercialOrderKind kind, string locale, CancellationToken token, bool autoRenewConsent = false)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(token).ConfigureAwait(false);
            // SingleOrDefault relies on ReadAsync rejecting duplicate kinds. An existing intent is
            // returned unchanged, so a repeat call with a different locale or consent keeps the
            // first values and the same key.
            var current = entries.SingleOrDefault(i => i.Kind == kind);
            if (current is not null) return current;
            // The key is "desktop-checkout-" plus 32 hex digits, 49 characters in all, which fits
            // the 16–128 range that ReadAsync accepts.
            current = new Intent(kind, locale, "desktop-checkout-" + Guid.NewGuid().ToString("N"), null, autoRenewConsent);
            entries.Add(current);
            await WriteAsync(entries, token).ConfigureAwait(false);
            return current;
        }
        finally { _gate.Release(); }
    }

    public async Task UpdateAsync(CommercialOrderKind kind, string orderId, bool remove, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(token).ConfigureAwait(false);
            // Updating a kind that has no intent is an error; it does not create one.
            var current = entries.SingleOrDefault(i => i.Kind == kind) ?? throw new CommercialAccessException("payment_session_invalid");
            entries.Remove(current);
            // With remove set, the entry is dropped. Otherwise it is re-added at the end with the
            // order id, which can change which intent PendingAsync returns.
            if (!remove) entries.Add(current with { OrderId = orderId });
            await WriteAsync(entries, token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<Intent?> PendingAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        // Returns the first intent in file order, or null when there is no file or the list is
        // empty.
        try { return (await ReadAsync(token).ConfigureAwait(false)).FirstOrDefault(); }
        finally { _gate.Release(); }
    }

    private async Task<List<Intent>> ReadAsync(CancellationToken token)
    {
        // A missing file is the empty journal, not an error.
        if (!File.Exists(_path)) return [];
        byte[]? clear = null;
        byte[]? cipher = null;
        try
        {
            // An interrupted or racing writer must never surface as a valid
            // session. Load only this bounded encrypted store.
            const int maxBytes = 64 * 1024;
            // The size check runs before any bytes are read, so a file over 64 KiB is never
            // loaded.
            if (new FileInfo(_path).Length > maxBytes) throw new CommercialAccessException("payment_session_invalid");
            cipher = await File.ReadAllBytesAsync(_path, token).ConfigureAwait(false);
            clear = System.Security.Cryptography.ProtectedData.Unprotect(cipher, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var data = System.Text.Json.JsonSerializer.Deserialize<List<Intent>>(clear) ?? throw new System.Text.Json.JsonException();
            // At most three entries with distinct, defined kinds, locale "en" or "ar", a key of
            // 16–128 characters with no control characters, and an order id of at most 100
            // characters. Any violation is raised as JsonException so it maps to the same error as
            // a decryption failure.
            if (data.Count > 3 || data.Select(i => i.Kind).Distinct().Count() != data.Count || data.Any(i => !Enum.IsDefined(i.Kind)
                || i.Locale is not ("en" or "ar")
                || i.Key.Length is < 16 or > 128
                || i.Key.Any(char.IsControl)
                || i.OrderId is { Length: > 100 })) throw new System.Text.Json.JsonException();
            return data;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            throw new CommercialAccessException("payment_session_invalid");
        }
        finally
        {
            // Both buffers are zeroed even when decryption or parsing fails.
            if (clear is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear);
            if (cipher is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(cipher);
        }
    }

    private async Task WriteAsync(List<Intent> entries, CancellationToken token)
    {
        var clear = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(entries);
        byte[]? cipher = null;
        string? temporary = null;
        try
        {
            cipher = System.Security.Cryptography.ProtectedData.Protect(clear, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory, so the move replaces the old
            // journal in one step and a failed write leaves the previous file as it was.
            temporary = Path.Combine(directory, ".checkout-" + Guid.NewGuid().ToString("N") + ".tmp");
            await File.WriteAllBytesAsync(temporary, cipher, token).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
            // Clearing this marks success, so the finally block does not delete the file that was
            // just moved.
            temporary = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            throw new CommercialAccessException("secure_storage_unavailable");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear);
            if (cipher is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(cipher);
            if (temporary is not null)
            {
                // Cleanup errors are swallowed so that secure_storage_unavailable, or the original
                // exception, is what propagates.
                try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Only the semaphore is released; journal calls after Dispose fail in WaitAsync.
    /// </summary>
    public void Dispose() => _gate.Dispose();
    /// <summary>
    /// This is the JSON shape stored in the journal. OrderId stays null until UpdateAsync sets it.
    /// </summary>
    internal sealed record Intent(CommercialOrderKind Kind, string Locale, string Key, string? OrderId, bool AutoRenewConsent = false);
}
