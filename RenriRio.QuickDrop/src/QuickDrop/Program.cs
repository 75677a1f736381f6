/*
 * Gates QuickDrop startup. It first asks the active main application for authorization and exits
 * with code 7 if refused. A per-session mutex then keeps one instance, and later launches ask that
 * instance to reveal itself unless they are background launches.
 */
using System.IO;
using System.Linq;
using System.Windows;
using RenriRio.LocalBridge;

namespace RenriRio.QuickDrop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        bool authorized;
        // Pipe, cancellation and timeout errors count as unauthorized, and other exceptions still
        // propagate.
        try { authorized = QuickDropLaunchPolicy.IsAuthorizedByActiveMainAsync().GetAwaiter().GetResult(); }
        catch (Exception failure) when (failure is IOException or OperationCanceledException or TimeoutException) { authorized = false; }
        if (!authorized) return 7;
        using var single = new Mutex(true, @"Local\MEPX.QuickDrop." + BridgePaths.CompanionSessionKey, out var first);
        var background = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        if (!first)
        {
            if (!background)
                try { LocalPipe.SendAsync(BridgePaths.CompanionPipe, new BridgeMessage("reveal"), 1800).GetAwaiter().GetResult(); } catch { }
            return 0;
        }
        new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new BoxWindow(background));
        // Run returns only after the main window closes.
        single.ReleaseMutex();
        return 0;
    }
}
