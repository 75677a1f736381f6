/*
 * Shows an update notice when preferences and the app's update agent allow it, and holds back
 * window closing when an update is set to install at exit. Closing is cancelled first, then the
 * asynchronous update close path runs.
 */
using System.Security.Principal;
using Media = System.Windows.Media;
using Input = System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Controls;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Infrastructure.Email;
using RenriRio.Wpf.Updates;
using Microsoft.Win32;
using Microsoft.VisualBasic;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    private async void ShowCustomerUpdateNotice(string version)
    {
        if (!preferences.UpdateNotifications) return;
        // Stops unless the agent's version equals the requested one and that version is not
        // deferred.
        if ((System.Windows.Application.Current as App)?.CustomerUpdates is not { } agent || agent.Version != version || agent.IsDeferred(version)) return;
        // The notice message shows "v" plus the public version when one exists, otherwise the raw
        // version.
        var notice = new ApplicationNotice("update:" + version, "update", "", "", DateTimeOffset.UtcNow, default, default, "", false) { Message = new NoticeMessage("update.available", agent.PublicVersion is { } publicVersion ? "v" + publicVersion : version, false, "") };
        await PublishNoticeAsync(notice, agent.TakeDueReminder(version), false);
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if ((System.Windows.Application.Current as App)?.CustomerUpdates?.InstallAtExit == true && !_updateCloseSaved && !e.Cancel)
        {
            // Cancel must be set before any await, since the handler returns to the caller at its
            // first await.
            e.Cancel = true;
            // Starts no second save while one is already pending.
            if (!_updateSavePending) await CloseForCustomerUpdateAsync();
            return;
        }
    }

}
