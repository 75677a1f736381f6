using System.Net.Http;
using System.Net.Http.Headers;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Authorizes outgoing gateway requests for the signed-in session: a current access token plus a
/// device proof over the finished request.
/// </summary>
public sealed class DeviceBoundRequestAuthorizer : IDisposable
{
    private readonly ICommercialSessionSource _sessions;
    private readonly DeviceProofProtocol _proof;

    public DeviceBoundRequestAuthorizer(ICommercialSessionSource sessions, IDeviceIdentity deviceIdentity)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        // The proof takes ownership of the device identity, so disposing this authorizer disposes
        // the identity too.
        _proof = new DeviceProofProtocol(deviceIdentity, ownsIdentity: true);
    }

    public async Task AuthorizeAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
    {
        var accessToken = await _sessions.GetAccessTokenAsync(HttpAuthenticationClient.CurrentAppVersion, token)
            .ConfigureAwait(false);
        // Set before the proof is attached, so the proof covers the finished request that is
        // actually sent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            // Device key failures surface as AuthenticationUiException with the same public code.
            // Other exceptions pass through unchanged.
            await _proof.AttachAsync(http, request, DeviceProofKind.Proof, accessToken, null, token).ConfigureAwait(false);
        }
        catch (DeviceIdentityException error) { throw new AuthenticationUiException(error.PublicCode); }
    }

    public void Dispose() => _proof.Dispose();
}
