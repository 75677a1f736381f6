/*
 * Describes an Entra app registration and derives from it whether sign-in can proceed, the
 * authority URL to use, and the message shown when it cannot.
 */
using System.Text.Json;

namespace RenriRio.Infrastructure.Email;

/// <summary>Microsoft Entra application registration settings.</summary>
public sealed record MicrosoftEmailConfiguration(string ClientId, string Tenant, string RedirectUri)
{
    /// <summary>
    /// Only a ClientId that parses as a non-empty GUID counts as configured.
    /// </summary>
    public bool IsConfigured => Guid.TryParse(ClientId, out var id) && id != Guid.Empty;
    public string Authority => "https://login.microsoftonline.com/" + (string.IsNullOrWhiteSpace(Tenant) ? "common" : Tenant.Trim());
    public string BlockingReason => IsConfigured
        ? ""
        : "The existing Microsoft Entra Application (client) ID is not configured. Set MEPX_MICROSOFT_CLIENT_ID or place the existing Client ID in EmailAccounts\\microsoft-entra.json. Do not create a second App Registration.";
}
