using RenriRio.Core.Abstractions;

namespace RenriRio.Infrastructure.Import;

/// <summary>Constructs only the hardened first-party semantic edge for production wiring.</summary>
public static class ProductionSemanticAccess
{
    /// <summary>Creates an explicitly built remote-gateway client. The caller must select this path deliberately and supply its authentication handler.</summary>
    public static RemoteBoqSemanticAnalyzer CreateRemote(
        Uri gatewayOrigin,
        Func<HttpClient, HttpRequestMessage, CancellationToken, Task> authorizeRequest,
        HttpMessageHandler? handler = null)
    {
        // Validate before building any handler so a bad origin never creates a client.
        var origin = NormalizeGatewayOrigin(gatewayOrigin);
        // Redirects are off so a response cannot move an authorized request to another host.
        var effectiveHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        var client = new HttpClient(effectiveHandler) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(30) };
        // The endpoint is resolved against the normalized origin, so it always sits directly under
        // the gateway root.
        return RemoteBoqSemanticAnalyzer.CreateProduction(client, new Uri(origin, "api/semantic/boq"), authorizeRequest);
    }

    /// <summary>Creates the default analyzer. No ambient option or administrative flag can select a remote gateway.</summary>
    public static IBoqSemanticAnalyzer Create(
        Uri gatewayOrigin,
        Func<HttpClient, HttpRequestMessage, CancellationToken, Task> authorizeRequest,
        HttpMessageHandler? handler = null) => LocalBoqSemanticAnalyzer.Shared;

    /// <summary>Creates the local production semantic analyzer. The service remains available, but its default route is local.</summary>
    public static IBoqSemanticAnalyzer Create() => LocalBoqSemanticAnalyzer.Shared;

    /// <summary>
    /// Accepts only an absolute HTTPS origin with root path and no query, fragment or user info;
    /// the result always ends with a single slash.
    /// </summary>
    private static Uri NormalizeGatewayOrigin(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!value.IsAbsoluteUri || value.Scheme != Uri.UriSchemeHttps || value.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(value.Query) || !string.IsNullOrEmpty(value.Fragment) || !string.IsNullOrEmpty(value.UserInfo))
            throw new ArgumentException("A plain HTTPS gateway origin is required.", nameof(value));
        // The trailing slash makes relative endpoint paths append to the origin rather than
        // replace its last segment.
        return new Uri(value.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
    }
}
