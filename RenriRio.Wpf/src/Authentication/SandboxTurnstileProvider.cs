using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Human verification in a small window hosting the gateway's verification page. The page posts
/// its one-time token through the WebView2 message channel; closing the window gives no token.
/// </summary>
public sealed class SandboxTurnstileProvider : IHumanVerificationProvider
{
    private readonly Uri _gatewayOrigin;
    private readonly string _runtimeRoot;
    private readonly string _title;

    public SandboxTurnstileProvider()
        : this(SandboxDesktopConfiguration.GatewayOrigin, SandboxDesktopConfiguration.RuntimeRoot,
            "MEP RalviNo — Sandbox verification")
    {
    }

    public SandboxTurnstileProvider(Uri gatewayOrigin, string runtimeRoot, string title)
    {
        _gatewayOrigin = gatewayOrigin ?? throw new ArgumentNullException(nameof(gatewayOrigin));
        _runtimeRoot = runtimeRoot;
        _title = title;
    }

    public Task<string> AcquireTokenAsync(HumanVerificationAction action, CancellationToken cancellationToken)
    {
        // WPF windows must be created on the UI thread. Without a running Application there is
        // none to use.
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new AuthenticationUiException("human_verification_unavailable");
        return dispatcher.InvokeAsync(() => ShowAsync(action, cancellationToken)).Task.Unwrap();
    }

    private async Task<string> ShowAsync(HumanVerificationAction action, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so that awaiting code does not run inline inside the
        // Closed or message handlers.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var view = new WebView2();
        var window = new Window
        {
            Title = _title,
            Width = 460,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
            Content = view
        };
        // Closed also fires after a token is accepted. TrySetException then loses to the result
        // already set, so only a window closed without a token fails.
        window.Closed += (_, _) => completion.TrySetException(new AuthenticationUiException("human_verification_failed"));
        // The token may fire on any thread, so closing is posted to the window's dispatcher. The
        // Closed handler then faults the task, and that is turned into cancellation below.
        await using var cancel = cancellationToken.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        window.Show();
        try
        {
            // The WebView2 user data folder lives under the runtime root rather than next to the
            // executable.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_runtimeRoot, "WebView2"));
            await view.EnsureCoreWebView2Async(environment);
        }
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            window.Close();
            throw new AuthenticationUiException("human_verification_unavailable");
        }
        // The relative path resolves against the gateway origin. The action name is escaped into
        // the query.
        var page = new Uri(_gatewayOrigin, "human-verification?action=" + Uri.EscapeDataString(action.ToString()));
        view.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            // Only the gateway page may answer, and only with a bounded printable token.
            if (!string.Equals(new Uri(args.Source).GetLeftPart(UriPartial.Authority),
                    _gatewayOrigin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                return;
            string? token;
            try { token = args.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            // The first valid token wins. Tokens that are empty, over 2048 characters or contain
            // control characters are ignored, and the window stays open.
            if (token is { Length: > 0 and <= 2048 } && !token.Any(char.IsControl) && completion.TrySetResult(token))
                window.Close();
        };
        view.CoreWebView2.Navigate(page.AbsoluteUri);
        // A window closed while cancellation is requested surfaces as OperationCanceledException,
        // not as a failed verification.
        try { return await completion.Task; }
        catch (AuthenticationUiException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }
}
