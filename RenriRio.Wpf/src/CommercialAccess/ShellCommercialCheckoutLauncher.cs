/*
 * Opens a hosted checkout page with the system's default handler. Only HTTPS addresses without
 * user info are accepted, and launch failures become a CommercialAccessException.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RenriRio.Wpf.CommercialAccess;

public sealed class ShellCommercialCheckoutLauncher : ICommercialCheckoutLauncher
{
    public void Open(Uri hostedUri)
    {
        ArgumentNullException.ThrowIfNull(hostedUri);
        if (hostedUri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(hostedUri.UserInfo))
        {
            // Never let the system shell choose a handler for alternate
            // schemes or local executable targets.
            throw new CommercialAccessException("payment_unavailable");
        }
        try
        {
            // With shell execute, the absolute URI is handed to the operating system, which
            // chooses the registered handler for HTTPS.
            Process.Start(new ProcessStartInfo(hostedUri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception)
        {
            // Callers get one payment error code for either kind of start failure.
            throw new CommercialAccessException("payment_launch_failed");
        }
    }
}
