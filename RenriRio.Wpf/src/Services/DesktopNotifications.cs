using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;

namespace RenriRio.Wpf.Services;

/// <summary>
/// Windows toast activations of the app: a click on one of its desktop notifications hands the
/// toast's argument (the notice id) to the main window on the UI thread.
/// </summary>
public sealed class DesktopNotifications : IDisposable
{
    private readonly Action<string> _activate;

    public DesktopNotifications(Action<string> activate)
    {
        _activate = activate;
        ToastNotificationManagerCompat.OnActivated += Activated;
    }

    private void Activated(ToastNotificationActivatedEventArgsCompat e) =>
        Application.Current?.Dispatcher.BeginInvoke(() => _activate(e.Argument));

    public void Dispose() => ToastNotificationManagerCompat.OnActivated -= Activated;
}
