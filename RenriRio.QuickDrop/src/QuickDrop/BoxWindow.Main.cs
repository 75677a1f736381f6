/*
 * Runs a borderless, topmost drop-box window that takes dropped or chosen files and folders and
 * talks to the main app over a local pipe. The constructor restores the saved companion state,
 * draws the box, wires the drag, drop and click handlers, and starts a pipe listener. That
 * listener passes each message to the UI thread, where HandleCompanionMessageAsync answers it. The
 * handlers share the saved state, the current job and the busy, starting, transitionPending and
 * restoringMain flags; those flags make drops and manual choices return without effect while work
 * or a main-window transition is under way. Persist chains state writes so they reach disk in call
 * order.
 */
using System.Diagnostics;
using IOException = System.IO.IOException;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RenriRio.LocalBridge;

namespace RenriRio.QuickDrop;

/// <summary>
/// The drop box: a borderless, topmost window drawn in code, with the companion pipe that the
/// main app and a second instance talk to.
/// </summary>
public sealed partial class BoxWindow : Window
{
    static readonly SolidColorBrush Blue = Brush("#006DFF");
    static readonly SolidColorBrush Ink = Brush("#48648A");
    static string StatePath => System.IO.Path.Combine(BridgePaths.Root, "companion-state.json");
    /// <summary>
    /// Reply detail for the warm and wait-ready answers; it carries this process id, so it differs
    /// with every launch.
    /// </summary>
    static string Premium => "premium-v1:" + Environment.ProcessId;

    readonly bool background;
    /// <summary>
    /// Cancelled when the window closes; its token is the one handed to the pipe listener, which
    /// ends the listener.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly SemaphoreSlim shellCommands = new(1, 1);
    /// <summary>
    /// wait-ready and reveal messages await this. RunContinuationsAsynchronously keeps those
    /// awaiting handlers from running inline on whichever thread completes it.
    /// </summary>
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly StackPanel panel = new() { HorizontalAlignment = HorizontalAlignment.Center };
    readonly Grid boxHost = new() { Width = 136, Height = 136 };
    readonly Path box;
    readonly Path arrow = new() { Data = Geometry.Parse("M 0,0 L 7,7 L 14,0"), Stroke = Blue, StrokeThickness = 2, Width = 14, Height = 8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Opacity = .45, RenderTransform = new TranslateTransform() };
    readonly StackPanel arrowGuide = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 2, 0, 0) };
    readonly TextBlock hint = new() { TextWrapping = TextWrapping.Wrap };
    readonly List<ForegroundPart> upperForegroundParts = [];
    readonly List<ModeVisual> modeVisuals = [];
    readonly Dictionary<FrameworkElement, (Color Color, bool Shadow)> contrastCache = [];
    readonly DispatcherTimer contrastDelay = new() { Interval = TimeSpan.FromMilliseconds(120) };
    readonly List<nint> contrastHooks = [];
    System.Windows.Interop.HwndSource? contrastSource;
    WinEventCallback? contrastCallback;
    Brush? observedBackground;
    int externalContrastPending;
    bool contrastClosed;

    /// <summary>
    /// Replaced whole through with-expressions, never changed in place, and written to
    /// companion-state.json by Persist.
    /// </summary>
    CompanionState saved = new();
    /// <summary>
    /// Tail of the chain of state writes; each Persist call appends one write to it.
    /// </summary>
    Task pendingPersist = Task.CompletedTask;
    JobRecord? job;
    string? source;
    List<string> drawingSources = [];
    QuickDropUiState uiState = QuickDropUiState.Dormant;
    ProgressBar? progressBar;
    TextBlock? progressText;
    Process? startingMain;
    // Direct worker runs are refused (PackageWorkerExecutionPolicy), so no worker is ever started.
    Process? worker = null;
    /// <summary>
    /// Box opening restored from the saved state and valid only when hasAnchor is set; Opening
    /// falls back to it while the box has no presentation source.
    /// </summary>
    Point anchor;
    bool busy, starting, cancelling, importingActiveBoqs, quantitySurveyMode;
    bool movingBoxWindow, fitting, hasAnchor, boxMotionActive;
    bool restoringMain, transitionPending, revealRequested, allowShutdown;

    public BoxWindow(bool background)
    {
        this.background = background;
        // A missing or malformed state file leaves the default state; only IOException and
        // JsonException are swallowed, and a null read also gives the default.
        try { saved = BridgePaths.Read<CompanionState>(StatePath) ?? new(); }
        catch (Exception error) when (error is IOException or JsonException) { }
        base.Title = "MEP RalviNo Quick Drop";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Topmost = true;
        // Created invisible and without taking focus; a reveal message later sets Opacity to 1,
        // shows it and activates it.
        ShowActivated = false;
        Opacity = 0;
        FontFamily = new("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Starting position is 260 by 300 units in from the bottom-right corner of the work area.
        Left = SystemParameters.WorkArea.Right - 260;
        Top = SystemParameters.WorkArea.Bottom - 300;
        // Both saved coordinates must be present for the anchor to count; one alone is ignored.
        if (saved.BoxOpeningX is double x && saved.BoxOpeningY is double y) { anchor = new(x, y); hasAnchor = true; }

        // Three closed faces of a box; the top face spans (20,50) to (116,50), so its centre is
        // (68,50), the point Opening maps to the screen.
        box = new Path
        {
            Data = Geometry.Parse("M 20,50 L 68,28 L 116,50 L 68,72 Z M 20,50 L 68,72 L 68,120 L 20,98 Z M 68,72 L 116,50 L 116,98 L 68,120 Z"),
            Fill = new LinearGradientBrush(Color.FromRgb(233, 243, 255), Color.FromRgb(176, 207, 242), 90),
            Stroke = Ink, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round,
            Width = 136, Height = 136, Cursor = Cursors.Hand,
            RenderTransform = new ScaleTransform(), RenderTransformOrigin = new(.5, .5)
        };
        boxHost.Children.Add(box);
        BuildArrowGuide();
        Content = new StackPanel { Children = { panel, boxHost } };
        box.MouseLeftButtonDown += async (_, e) =>
        {
            // The first press of a double-click has ClickCount 1 and so reaches DragBoxWindow;
            // only the second press restores the main window.
            if (e.ClickCount == 2) await RestoreMainAsync(false, ActivationReason.PrimaryClick);
            else DragBoxWindow();
        };
        AllowDrop = true;
        DragEnter += (_, e) => { e.Effects = DragDropEffects.Copy; Hover(true); };
        DragLeave += (_, _) => Hover(false);
        Drop += async (_, e) =>
        {
            Hover(false);
            // Drops are also ignored when the data holds no file paths. For example, dragged text
            // has no FileDrop string array and is discarded without a message.
            if (busy || starting || transitionPending || restoringMain || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
            await UseSourcesAsync(paths);
        };
        // Unsubscribed in Closed, because the static event would otherwise keep this window
        // reachable.
        SystemParameters.StaticPropertyChanged += OnSystemMotionChanged;
        Closed += (_, _) =>
        {
            allowShutdown = true;
            lifetime.Cancel();
            SystemParameters.StaticPropertyChanged -= OnSystemMotionChanged;
        };
        InitializeForegroundContrast();
        RebuildMenu();
        var token = lifetime.Token;
        // InvokeAsync returns a task of the handler's task; Unwrap gives the listener the reply
        // task itself. The last callback receives each message together with the reply that was
        // sent for it.
        _ = Task.Run(() => LocalPipe.ListenAsync(BridgePaths.CompanionPipe,
            message => Dispatcher.InvokeAsync(() => HandleCompanionMessageAsync(message)).Task.Unwrap(),
            token,
            (message, reply) =>
            {
                // Closing waits until the reply is written, so the main app reads it first.
                if (reply.Ok && message.Command is "release-warm" or "commercial-access-revoked")
                    Dispatcher.BeginInvoke(() => { if (message.Command == "release-warm" && IsVisible) return; allowShutdown = true; Close(); });
            }));
    }

    /// <summary>
    /// Without a saved main-app context the box stays in English.
    /// </summary>
    bool Arabic => saved.Context?.Arabic == true;

    string L(string en, string ar) => Arabic ? ar : en;

    static SolidColorBrush Brush(string color)
    {
        // Frozen so the static brushes can be shared and read from any thread.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(color)!;
        brush.Freeze();
        return brush;
    }

    static Button Button(string label, Func<Task> action)
    {
        var button = new Button { Content = label, Padding = new(14, 6, 14, 6), Margin = new(4) };
        // The handler is an async lambda on an event, so an exception thrown by action surfaces on
        // the dispatcher rather than being returned.
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Hides Window.Title with a static text helper, which is why the constructor sets the caption
    /// through base.Title.
    /// </summary>
    static new TextBlock Title(string text) => Text(text, 18, "#08244A", true, new Thickness(0, 0, 0, 12));

    Window ApplyDialog(UIElement content)
    {
        var dialog = new Window
        {
            Owner = this, Content = content, SizeToContent = SizeToContent.WidthAndHeight, MaxHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false, Background = Brush("#F3F8FF"),
            FlowDirection = Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, FontFamily = FontFamily
        };
        // Keyed by type, so the style applies to every Button inside the dialog.
        dialog.Resources.Add(typeof(Button), ButtonStyle());
        return dialog;
    }

    void Persist()
    {
        // Saves are chained so a later state never lands before an earlier one.
        var state = saved;
        // The record is captured before queuing, so later changes to saved cannot alter this
        // write. ContinueWith runs even after an earlier write failed, so one failure does not
        // stop later saves.
        pendingPersist = pendingPersist.ContinueWith(_ => BridgePaths.Write(StatePath, state), TaskScheduler.Default);
    }

    /// <summary>
    /// The screen point (device pixels) of the box opening, where the main window enters and leaves.
    /// </summary>
    Point Opening() => PresentationSource.FromVisual(box) is null ? anchor : box.PointToScreen(new Point(68, 50));

    /// <summary>
    /// Lets the main process bring its own window to the front, which Windows otherwise restricts
    /// for a process that is not in the foreground.
    /// </summary>
    void GrantMainForeground(int pid) => AllowSetForegroundWindow(pid);

    Task<BridgeReply> SendExportMessageAsync(string pipe, BridgeMessage message, int timeoutMs)
    {
        QuickDropCommandTrace.Write("export-message", 0, message.Command);
        return LocalPipe.SendAsync(pipe, message, timeoutMs);
    }

    void ClearBrokerSessionState()
    {
        // Clearing the context also returns the language to English and forgets the main pipe,
        // because both are read from it.
        saved = saved with { Context = null };
        Persist();
    }

    Task OpenMainAsync() => RestoreMainAsync(false, ActivationReason.OpenMain);

    async Task UseSourcesAsync(IEnumerable<string> paths)
    {
        drawingSources = paths.ToList();
        // Needs at least one path. Drops check for a non-empty array, and the dialogs pass only
        // confirmed selections.
        source = drawingSources[0];
        // Holding Shift shows the action choice instead of going straight to the destination.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { ShowActionSelection(); return; }
        await ChooseDestinationAndProcessAsync(false);
    }

    async Task ManualAsync()
    {
        if (busy || starting || transitionPending || restoringMain) return;
        var folder = ChooseFolder(L("Select source folder", "اختر فولدر المصدر"), "");
        if (folder is not null) await UseSourcesAsync([System.IO.Path.GetFullPath(folder)]);
    }

    async Task ManualBoqsAsync()
    {
        // Only busy and starting block this path; transition and restore flags are not checked
        // here.
        if (busy || starting) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "BOQs and project archives|*.xlsx;*.xls;*.xlsm;*.xlsb;*.zip;*.rar;*.7z", Multiselect = true };
        if (dialog.ShowDialog(this) == true) await UseSourcesAsync(dialog.FileNames);
    }

    async Task ExitCompletelyAsync()
    {
        // The main app refuses while its work runs; the box then stays and says why.
        try
        {
            // Discovery runs on the thread pool. Finding no running session counts as a successful
            // exit, and the box closes.
            var session = await Task.Run(() => MainSessionDiscovery.Find(saved.Context?.MainPipe));
            // The main app gets up to 20 seconds to answer the exit request.
            var reply = session is null ? new BridgeReply(true) : await LocalPipe.SendAsync(session.Pipe, new BridgeMessage("exit"), 20000);
            // A refusal keeps the box open and shows the main app's reason, or a generic message
            // when it gives none.
            if (!reply.Ok) { ShowError(reply.Detail ?? L("MEP RalviNo could not exit.", "تعذر إغلاق البرنامج.")); return; }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or TimeoutException)
        {
            ShowError(error.Message);
            return;
        }
        allowShutdown = true;
        Close();
    }

    async Task<BridgeReply> HandleCompanionMessageAsync(BridgeMessage message)
    {
        QuickDropCommandTrace.Write("companion-" + message.Command);
        switch (message.Command)
        {
            case "warm":
                // Answers at once: success only once ready has completed, otherwise a Starting
                // refusal.
                return ready.Task.IsCompleted ? new(true, Premium) : new(false, "Starting");
            case "wait-ready":
                await ready.Task;
                return new(true, Premium);
            case "reveal" or "reveal-premium":
                await ready.Task;
                revealRequested = true;
                // The main app sends its pipe, language and project; a second instance sends none.
                if (message.MainPipe is not null) { saved = saved with { Context = message }; Persist(); }
                // reveal-premium marks a transition as pending, which blocks drops until
                // transition-ready clears it.
                transitionPending = message.Command == "reveal-premium";
                RebuildMenu();
                if (job is null) ShowHome(); else ShowJob();
                // A dormant box becomes Ready here only when no transition is pending; otherwise
                // transition-ready does it later.
                if (!transitionPending && uiState == QuickDropUiState.Dormant) uiState = QuickDropUiState.Ready;
                // Coordinates from the message place the box only when no saved anchor exists;
                // (0,0) counts as no position sent.
                if (!hasAnchor && (message.X != 0 || message.Y != 0)) Place(message.X, message.Y);
                Opacity = 1;
                Show();
                Activate();
                var opening = Opening();
                // The reply carries the process id in invariant digits and the opening's screen
                // point in device pixels.
                return new(true, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), opening.X, opening.Y);
            case "transition-ready":
                transitionPending = false;
                if (uiState == QuickDropUiState.Dormant) uiState = QuickDropUiState.Ready;
                return new(true);
            case "transition-settle":
                // The animation is started without awaiting, so the reply goes back at once.
                _ = AnimateBoxAsync();
                return new(true);
            case "hide-for-home":
                Hide();
                return new(true);
            // Whether to close is decided in the reply callback, which keeps a visible box open.
            case "release-warm":
                return new(true);
            case "commercial-access-revoked":
                // The job is cleared in memory and in the saved record; ClearBrokerSessionState
                // then persists that change together with the cleared context.
                job = null;
                saved = saved with { ActiveJob = null };
                ClearBrokerSessionState();
                return new(true);
            default:
                return new(false, "Unsupported command.");
        }
    }

    /// <summary>
    /// Win32 imports for window placement, monitor lookup, event hooks, screen pixel reads and
    /// foreground hand-off; handles are pointer-sized nint values.
    /// </summary>
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(NativePoint point, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo information);
    [DllImport("user32.dll")] static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventCallback callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] static extern nint GetDC(nint window);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint dc);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("gdi32.dll")] static extern uint GetPixel(nint dc, int x, int y);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
}
