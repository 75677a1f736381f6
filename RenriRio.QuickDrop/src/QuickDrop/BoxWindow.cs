/*
 * Builds the floating drop box's interface: a context menu of commands plus home, action-choice,
 * progress, result and error screens drawn into one shared panel. Every screen starts with
 * SetState, usually through BeginPanel, which empties the panel and drops the progress control
 * references before new elements are added. ShowJob reads the status string on the shared job
 * record to pick a screen. Buttons lead to async handlers that save the record with
 * BridgePaths.Save, send LocalPipe messages, or pass work to the main app through
 * RestoreMainAsync. The busy, cancelling and importingActiveBoqs flags are shared by these
 * handlers to block overlapping work and to choose how a cancel is sent.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Text.Json;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Services;
using Environment = System.Environment;
using Panel = System.Windows.Controls.Panel;

namespace RenriRio.QuickDrop;
public sealed partial class BoxWindow : Window
{
    /// <summary>
    /// Builds a new ContextMenu on each call and assigns it to the window, so items and their
    /// closures from an earlier build are not reused.
    /// </summary>
    void RebuildMenu()
    {
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
            QuickDropCommandTrace.Write("menu-opened");
        menu.Closed += (_, _) =>
            QuickDropCommandTrace.Write("menu-closed");
        menu.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new("/RalviNo.QuickDrop;component/QuickDropContextMenu.xaml", UriKind.Relative)
        });
        // The dictionary must be merged first, because FindResource throws when the QuickMenu key
        // cannot be found.
        menu.Style = (Style)menu.FindResource("QuickMenu");
        menu.FlowDirection = Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Icons are matched to items by position, so this array needs one entry for each Add call
        // below; it has six entries for six items.
        var icons = new[] { "\uE8A7", "\uE74E", "\uE8B7", "\uE8A5", "\uE8BB", "\uE7E8" };
        Add(L("Open MEP RalviNo", "فتح البرنامج"), OpenMainAsync);
        Add(L("Full MEP Package in main app…", "باكيدج MEP الكاملة في البرنامج…"), OpenFullPackageExportInMainAsync);
        Add(L("Choose folder…", "اختيار فولدر…"), ManualAsync);
        Add(L("Choose BOQ workbooks…", "اختيار ملفات المقايسات…"), ManualBoqsAsync);
        Add(L("Close Quick Drop", "إغلاق الصندوق"), () => { ClearBrokerSessionState(); Close(); return Task.CompletedTask; });
        Add(L("Exit MEP RalviNo Completely", "إغلاق MEP RalviNo بالكامل"), ExitCompletelyAsync);
        ContextMenu = menu;

        void Add(string text, Func<Task> action)
        {
            // The item count is read before this item is added, so the first Add takes icons[0],
            // the second icons[1], and so on.
            var icon = icons[menu.Items.Count];
            var item = new MenuItem { Header = text };
            // The mouse binding below runs the action and sets this flag, and a Click that arrives
            // while the flag is set is skipped and clears it. This stops one mouse press from
            // running the action twice. Reopening the menu clears the flag, so a stale value
            // cannot swallow the next click.
            var ranByMouse = false;
            menu.Opened += (_, _) => ranByMouse = false;
            if (Application.Current?.TryFindResource("QuickMenuItem") is Style itemStyle)
                item.Style = itemStyle;
            item.Click += (sender, e) =>
            {
                if (sender is not MenuItem clicked)
                    return;
                if (ranByMouse)
                {
                    ranByMouse = false;
                    return;
                }
                // The item count is that of the clicked item's own child items, and a null header
                // is traced as an empty string.
                QuickDropCommandTrace.Write("menu-selected", clicked.Items.Count, clicked.Header?.ToString() ?? "");
                QuickDropCommandTrace.Write("menu-original-handler-running", clicked.Items.Count, clicked.Header?.ToString() ?? "");
                // The task is not awaited, so the menu handler returns while the action keeps
                // running.
                _ = action();
            };
            var label = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = Arabic ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left
                }
            };
            // The grid is kept left-to-right so the 50-wide icon column always stays first; Arabic
            // text is aligned right inside the label instead.
            var layout = new Grid { FlowDirection = FlowDirection.LeftToRight };
            layout.ColumnDefinitions.Add(new() { Width = new(50) });
            layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var iconView = new TextBlock
            {
                Text = icon,
                FontFamily = new("Segoe MDL2 Assets"),
                FontSize = 15,
                Foreground = Blue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 0, 12, 0)
            };
            layout.Children.Add(iconView);
            Grid.SetColumn(label, 1);
            layout.Children.Add(label);
            item.Icon = layout;
            item.InputBindings.Add(new MouseBinding(
                new RelayCommand(p => { ranByMouse = true; _ = action(); }),
                new MouseGesture(MouseAction.LeftClick)));
            item.SizeChanged += (_, _) =>
            {
                // Moves the 12-unit gap to the other side of the icon when the item lays out
                // right-to-left, and checks again on every size change.
                iconView.Margin = item.FlowDirection == FlowDirection.RightToLeft
                    ? new(12, 0, 0, 0)
                    : new(0, 0, 12, 0);
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Resets the shared panel for a new screen by clearing its children, the foreground and mode
    /// lists, and any fixed size (NaN means auto size). It also sets the progress references to
    /// null so that UpdateProgress does nothing until ShowJob creates new controls.
    /// </summary>
    void SetState(QuickDropUiState state)
    {
        uiState = state;
        panel.Children.Clear();
        upperForegroundParts.Clear();
        modeVisuals.Clear();
        panel.Width = double.NaN;
        panel.Height = double.NaN;
        panel.FlowDirection = Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        progressBar = null;
        progressText = null;
        SetArrowMotion();
        box.ToolTip = L("Double-click to restore MEP RalviNo · Drag to move", "انقر مرتين لفتح البرنامج · اسحب لتحريك الصندوق");
        // Animates only when the system allows client-area animation. The panel fades from 0.35 to
        // full opacity over 140 ms and moves up 5 units over 150 ms.
        if (SystemParameters.ClientAreaAnimation)
        {
            // A new TranslateTransform is needed here because the next statement casts
            // RenderTransform to that type.
            panel.RenderTransform = new TranslateTransform();
            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(.35,1,TimeSpan.FromMilliseconds(140)));
            ((TranslateTransform)panel.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(5,0,TimeSpan.FromMilliseconds(150)));
        }
    }

    /// <summary>
    /// Wraps a child in a centred, rounded, translucent card with a soft shadow; the colours are
    /// ARGB hex strings, with alpha first.
    /// </summary>
    Border Floating(UIElement child) => new()
    {
        Child=child,
        Background=Brush("#B0F7FBFF"), BorderBrush=Brush("#38B9D5F1"), BorderThickness=new(1),
        CornerRadius=new(11), Padding=new(12,7,12,7),
        Margin=new(2,2,2,4), HorizontalAlignment=System.Windows.HorizontalAlignment.Center,
        Effect=new DropShadowEffect{Color=System.Windows.Media.Color.FromRgb(20,48,80),BlurRadius=8,ShadowDepth=3,Opacity=.16}
    };

    /// <summary>
    /// Every screen drawn this way begins in the Preparing state, so callers that need another
    /// state set uiState afterwards. Only the tone of the presentation record is used, for the
    /// title colour. The subtitle appears only as a tooltip. The title Border is always the first
    /// child, and ShowJob relies on that.
    /// </summary>
    void BeginPanel(string title, string subtitle, OperationalTone tone = OperationalTone.Information)
    {
        SetState(QuickDropUiState.Preparing);
        var text=Text(title,12.5,new OperationalStatusPresentation("", "", "", tone).Color);
        text.TextAlignment=System.Windows.TextAlignment.Center;
        var border=Floating(text);
        border.ToolTip=subtitle;
        panel.Children.Add(border);
    }

    void ShowHome()
    {
        // A running job, or one in Recovery, takes priority over the home screen.
        if (busy || job?.Status == "Recovery") { ShowJob(); return; }
        SetState(QuickDropUiState.Dormant);
        // Takes hint out of any Border it was placed in earlier; the hint text is then used as the
        // panel tooltip rather than as a child.
        var floatingHint = hint.Parent as Border;
        if (floatingHint != null)
            floatingHint.Child = null;
        hint.Text = L("Drop one or more Excel BOQs for an instant Breakdown / QS", "أفلت ملف أو أكثر من مقايسات Excel لإنشاء Breakdown / QS فورًا");
        // Home uses a fixed size that is wider in Arabic (187.81 against 171.01), while the other
        // screens auto-size after SetState.
        panel.Width = Arabic ? 187.81 : 171.01;
        panel.Height = 96.21;
        panel.ToolTip = hint.Text;
        AddModeSelector();
        // arrowGuide is the same element on every call; SetState has already removed it from the
        // panel, so adding it again does not give it two parents.
        panel.Children.Add(arrowGuide);
        RegisterArrowForeground();
        SetArrowMotion();
        QueueForegroundContrast();
    }

    /// <summary>
    /// Sends the dropped sources to the running main app as JSON and waits with a far longer
    /// timeout than the 5000 used for cancel messages. While this runs, importingActiveBoqs routes
    /// CancelAsync to a cancel-active-boqs message. The finally block clears both flags after
    /// success, error or early return.
    /// </summary>
    async Task ImportActiveBoqsAsync(string activePipe)
    {
        if (busy || starting)
            return;
        busy = true;
        importingActiveBoqs = true;
        BeginPanel(L("Importing BOQs", "استيراد المقايسات"),
            source!,
            OperationalTone.Information);
        try
        {
            var reply = await LocalPipe.SendAsync(activePipe, new(
                "import-active-boqs",
                JsonSerializer.Serialize(drawingSources),
                0,
                0,
                false,
                null), 1800000);
            if (!reply.Ok)
            {
                ShowError(reply.Detail ?? "Import did not commit.");
                return;
            }
            // If any source is still a folder, the action choices are shown again; otherwise a
            // plain "imported" screen shows the reply detail.
            if (drawingSources.Any(Directory.Exists))
            {
                ShowActionSelection();
                return;
            }
            BeginPanel(L("BOQs imported", "تم استيراد المقايسات"), reply.Detail ?? "");
        }
        finally
        {
            busy = false;
            importingActiveBoqs = false;
        }
    }

    /// <summary>
    /// The offered actions depend on the number and kind of sources. One folder, with a main pipe
    /// and a project root, gets Process, Import, Organize and Full Package. One .zip gets Process,
    /// Organize and Full Package. Two sources get only Process.
    /// </summary>
    void ShowActionSelection()
    {
        BeginPanel(L("Choose an action", "اختر الإجراء"), source!);
        uiState = QuickDropUiState.ActionSelection;
        AddModeSelector();
        AddButton(L("Process selected BOQs in main app",
                "معالجة المقايسات المختارة في البرنامج"), StartQuickBreakdownAsync, true);
        if (drawingSources.Count == 1 && Directory.Exists(source!))
        {
            var activePipe = saved.Context?.MainPipe;
            // Import needs a known main-app pipe and a project root that is not blank.
            if (activePipe != null && !string.IsNullOrWhiteSpace(saved.Context!.ProjectRoot))
            {
                AddButton(L("Import BOQs into current project",
                        "استيراد المقايسات للمشروع الحالي"),
                    () => ImportActiveBoqsAsync(activePipe), false);
            }
        }
        if (drawingSources.Count == 1 && (Directory.Exists(source!) || ProjectArchive(source!)))
            AddButton(L("Organize Project Files", "تنظيم ملفات المشروع"), () => ChooseDestinationAndProcessAsync(true), false);
        if (drawingSources.Count <= 1 && (Directory.Exists(source!) || ProjectArchive(source!)))
            AddButton(L("Full Package in main app", "الباكيدج الكاملة في البرنامج"), OpenFullPackageExportInMainAsync, false);
        Link(L("Cancel", "إلغاء"), () => { ShowHome(); return Task.CompletedTask; });
    }

    void OnSystemMotionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Queued onto the window's dispatcher so the arrow transform is changed on the UI thread,
        // whichever thread raised the change.
        Dispatcher.BeginInvoke(SetArrowMotion);
    }

    /// <summary>
    /// The extension test ignores case, so "plans.ZIP" counts. "x.tar.gz" does not count, because
    /// GetExtension returns ".gz".
    /// </summary>
    static bool ProjectArchive(string path) => new[] { ".zip", ".rar", ".7z" }
        .Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    void SetArrowMotion()
    {
        if (arrow == null)
            return;
        var transform = (TranslateTransform)arrow.RenderTransform;
        // Passing null removes any running Y animation; without that, the local value 0 set next
        // would stay hidden under the animated value.
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.Y = 0;
    }

    async Task StartQuickBreakdownAsync()
    {
        await ChooseDestinationAndProcessAsync(false);
    }

    Task OpenFullPackageExportInMainAsync()
    {
        return RestoreMainAsync(
            false,
            ActivationReason.UserRequested,
            new BridgeMessage("open-full-package-export", Arabic: Arabic));
    }

    /// <summary>
    /// "discard" only marks the job Cancelled and saves it. Any other command value takes one path:
    /// the job goes through PackageWorkerExecutionPolicy.Reject, is saved, and the main app gets a
    /// message based on job.Action. For example, a quantity-survey job with no Sources and Source
    /// "a.xlsx" sends import-qs with ["a.xlsx"]. Saving runs on the thread pool, so file I/O stays
    /// off the UI thread.
    /// </summary>
    async Task RunWorkerAsync(string command)
    {
        if (busy || job is null) return;
        if (command == "discard")
        {
            job.Status = "Cancelled";
            job.Detail = "Direct companion work was discarded. No commercial operation ran.";
            await Task.Run(() => BridgePaths.Save(job));
            return;
        }
        PackageWorkerExecutionPolicy.Reject(job);
        await Task.Run(() => BridgePaths.Save(job));
        var command2 = job.Action == "export"
            ? new BridgeMessage("open-full-package-export", Arabic: Arabic)
            : new BridgeMessage(
                job.Action == "quantity-survey" ? "import-qs" : "import-breakdown",
                JsonSerializer.Serialize(job.Sources.Count > 0 ? job.Sources : [job.Source]),
                Arabic: Arabic);
        await RestoreMainAsync(false, ActivationReason.UserRequested, command2);
    }

    async Task AttachWorkerAsync()
    {
        if (job?.Status != "Processing") return;
        // The cancel marker is written into the job folder before the record is rejected and
        // saved, and busy is cleared only after that, so ShowJob redraws from the saved status.
        await Task.Run(() => BridgePaths.Write(Path.Combine(BridgePaths.JobFolder(job.Id), "cancel"), true));
        PackageWorkerExecutionPolicy.Reject(job);
        await Task.Run(() => BridgePaths.Save(job));
        busy = false;
        ShowJob();
    }

    /// <summary>
    /// The cancelling flag takes priority. Broker exports show a generic label such as "Processing…
    /// 42%", and other jobs show the stage, as in "Validating — 42%". With no job, the
    /// interpolation gives " — %".
    /// </summary>
    string ProgressLabel()
    {
        if (cancelling)
            return L("Cancelling…", "جاري الإلغاء…");
        return job?.Command == "quickdrop-export"
            ? $"{L("Processing…", "جارٍ المعالجة…")} {job.Percent}%"
            : $"{job?.Stage} — {job?.Percent}%";
    }

    /// <summary>
    /// Writes into the controls ShowJob created; after SetState on any other screen both are null,
    /// so the call does nothing.
    /// </summary>
    void UpdateProgress()
    {
        if (job is null)
            return;
        if (progressText != null)
            progressText.Text = ProgressLabel();
        if (progressBar != null)
            progressBar.Value = job.Percent;
    }

    void ShowJob()
    {
        if (job is null)
        {
            ShowHome();
            return;
        }
        // busy alone also shows the progress screen, even if the saved status has not yet changed
        // to Processing.
        if (job.Status == "Processing" || busy)
        {
            BeginPanel(
                ProgressLabel(),
                job.Detail,
                OperationalTone.Processing);
            // Any stage that contains "Validat" in any case, such as Validating or Validation,
            // counts as the validation phase.
            uiState = job.Stage.Contains("Validat", StringComparison.OrdinalIgnoreCase)
                ? QuickDropUiState.ProcessingValidation
                : QuickDropUiState.ProcessingExtract;
            // This relies on BeginPanel having added the title Border first, with a TextBlock
            // inside it, so later updates change that same title text.
            progressText = (TextBlock)((Border)panel.Children[0]).Child;
            panel.Children.Add(progressBar = new ProgressBar
            {
                Width=205,
                Height=3,
                Maximum=100,
                Value=job.Percent,
                Foreground=Blue,
                Background=Brush("#666A93B6"),
                Margin=new(0,2,0,4)
            });
            Link(L("Cancel", "إلغاء"), CancelAsync);
            Link(L("View Details", "عرض التفاصيل"), () => { ShowReview(); return Task.CompletedTask; });
            Link(L("Open Full App", "فتح البرنامج"), () => RestoreMainAsync(false));
        }
        else if (job.Status == "QuickReview")
        {
            BeginPanel(L("Quick review ready", "المراجعة السريعة جاهزة"),
                job.Source,
                OperationalTone.Success);
            // N0 adds group separators and no decimals, so 1234 files show as "1,234" in an
            // English culture.
            panel.Children.Add(Floating(Text($"{job.TotalRows:N0} {L("files", "ملف")} · {L("metadata only", "بيانات أولية")}", 11.5, "#35587C")));
            AddButton(L("Continue detailed validation", "استكمال التحقق التفصيلي"), () => RunWorkerAsync("deep-review"), true);
            AddButton(L("Review files", "مراجعة الملفات"), () => { ShowReview(); return Task.CompletedTask; }, false);
            Link(L("Cancel", "إلغاء"), DiscardPreviewAsync);
        }
        else if (job.Status == "Preview")
        {
            BeginPanel(L("Package Review", "مراجعة الباكيدج"),
                job.Source,
                OperationalTone.Information);
            panel.Children.Add(Floating(Text($"M {job.Mechanical} · E {job.Electrical} · {L("Review", "مراجعة")} {job.Uncertain} · {L("Conflicts", "تعارض")} {job.Conflicts}", 11, "#35587C")));
            AddButton(L("Choose output & Export", "اختيار المكان والتصدير"), ApproveAsync, true);
            AddButton(L("Review Plan", "مراجعة الخطة"), () => { ShowReview(); return Task.CompletedTask; }, false);
            Link(L("Cancel", "إلغاء"), DiscardPreviewAsync);
        }
        else if (job.Status is "ExportComplete" or "BreakdownComplete")
            ShowCompletedOutput(job);
        else ShowError(job.Detail);
    }

    /// <summary>
    /// For export jobs, cancelling the folder dialog returns before ReviewConfirmed is set, so
    /// nothing runs and the job is unchanged.
    /// </summary>
    async Task ApproveAsync()
    {
        if (job is null) return;
        if (job.Action == "export")
        {
            var parent = ChooseFolder(L("Choose destination for Full MEP Tender Package", "اختر مكان باكيدج العطاء الكاملة"), saved.LastOutput);
            if (parent is null) return;
            job.OutputParent = parent;
        }
        job.ReviewConfirmed = true;
        await RunWorkerAsync("export");
    }

    /// <summary>
    /// OutputPath can be a file or a folder: an existing "out\Breakdown.xlsx" gives the folder
    /// "out" and also offers Open Breakdown, unless the job is a QS. If that folder does not exist,
    /// the error screen is shown instead. Any warnings turn the tone to Warning and add a link to
    /// review them.
    /// </summary>
    void ShowCompletedOutput(JobRecord completed)
    {
        var output = completed.OutputPath;
        var isFile = File.Exists(output);
        var folder = isFile ? Path.GetDirectoryName(output) : output;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            ShowError(L("Completed output is unavailable. Check its location.", "المخرجات غير متاحة. تحقّق من مكان الحفظ."));
            return;
        }
        var title=completed.Action=="quantity-survey" ? L("QS ready","الحصر جاهز") : L("Export complete", "اكتمل التصدير");
        BeginPanel(title, completed.Detail,
            completed.Warnings.Count > 0 ? OperationalTone.Warning : OperationalTone.Success);
        uiState = QuickDropUiState.OutputResult;
        AddButton(L("Open Folder Location","فتح مجلد المخرجات"),()=>OpenFolderAsync(folder!),true);
        AddButton(L("Next Drop", "عملية إسقاط جديدة"), () => ResetDropAsync(completed.Id), false);
        if (completed.Status=="ExportComplete") Link(L("Open in MEP RalviNo","فتح داخل MEP RalviNo"),()=>RestoreMainAsync(true));
        if (isFile && completed.Action != "quantity-survey") Link(L("Open Breakdown","فتح البريكدون"),()=>OpenFileAsync(output));
        if (completed.Warnings.Count>0) Link(L("Review warnings","مراجعة الملاحظات"),()=>{ShowDetails(string.Join(Environment.NewLine,completed.Warnings));return Task.CompletedTask;});
    }

    /// <summary>
    /// The id was captured when the button was drawn; if another job has replaced it, or work is
    /// running, the reset is ignored. Callers that await the result wait on the pendingPersist task
    /// rather than on one that is already complete.
    /// </summary>
    Task ResetDropAsync(Guid completedId)
    {
        if (busy || job?.Id != completedId)
            return Task.CompletedTask;
        job = null;
        source = "";
        drawingSources.Clear();
        cancelling = false;
        saved = saved with { ActiveJob = null };
        Persist();
        ShowHome();
        return pendingPersist;
    }

    /// <summary>
    /// There are three paths. An interrupted broker export with a known pipe offers a status poll.
    /// Any other broker export shows a cancelled or failed screen. Local jobs may offer resume,
    /// repair, cleanup, retry or rescan.
    /// </summary>
    void ShowError(string detail)
    {
        if (job?.Command == "quickdrop-export")
        {
            if (job.Status == "Interrupted"
                && saved.Context?.MainPipe is { } pipe)
            {
                var jobId = job.Id;
                BeginPanel(L("Check export status", "مراجعة حالة التصدير"), detail,
                    OperationalTone.Warning);
                uiState = QuickDropUiState.FailedResult;
                AddButton(L("Check status", "تحقق من الحالة"), async () =>
                {
                    if (!busy)
                        await PollBrokerJobAsync(pipe, jobId);
                }, true);
                var previousJob = job.Id;
                Link(L("Next Drop", "عملية إسقاط جديدة"), () => ResetDropAsync(previousJob));
                return;
            }
            BeginPanel(job.Status == "Cancelled" ? L("Cancelled safely", "تم الإلغاء بأمان") : L("Operation failed", "فشل التنفيذ"), detail,
                job.Status == "Cancelled" ? OperationalTone.Warning : OperationalTone.Error);
            uiState = QuickDropUiState.FailedResult;
            Link(L("View Details", "عرض التفاصيل"), () => { ShowDetails(detail); return Task.CompletedTask; });
            Link(L("Open Full App", "فتح البرنامج"), () => RestoreMainAsync(false));
            var failedJob = job.Id;
            Link(L("Next Drop", "عملية إسقاط جديدة"), () => ResetDropAsync(failedJob));
            return;
        }
        // Resume needs an export job plus either a checkpoint file, or both the project file and
        // the output parent folder. With no job, the null-conditional makes this false.
        var partialCanResume = job?.Action == "export" && (File.Exists(job.ExportCheckpoint) || (File.Exists(job.ProjectPath) && Directory.Exists(job.OutputParent)));
        BeginPanel(partialCanResume ? L("Export paused — work retained", "التصدير متوقف — العمل محفوظ") : L("Operation failed", "فشل التنفيذ"), detail,
            job?.Status == "Cancelled" ? OperationalTone.Warning : OperationalTone.Error);
        uiState = partialCanResume ? QuickDropUiState.PausedResume : QuickDropUiState.FailedResult;
        Link(L("View Details", "عرض التفاصيل"), () => { ShowDetails(detail); return Task.CompletedTask; });
        if (job is not null)
        {
            if (partialCanResume)
            {
                if (job.RequiresSignatureReview)
                {
                    Link(L("Review digital signature warning", "مراجعة تحذير التوقيع الرقمي"), () => { ShowDetails(detail); return Task.CompletedTask; });
                    // Accepting sets the allow flag and clears the review flag before the repair
                    // run, so the saved job records the user's decision.
                    AddButton(L("Accept signature warning & continue", "قبول تحذير التوقيع والاستكمال"), async () =>
                    {
                        job.AllowSignatureInvalidation = true;
                        job.RequiresSignatureReview = false;
                        await RunWorkerAsync("repair-export");
                    }, true);
                }
                else
                {
                    AddButton(L("Repair / Resume Export", "إصلاح / استكمال التصدير"), async () =>
                    {
                        job.ReviewConfirmed = true;
                        await RunWorkerAsync("repair-export");
                    }, true);
                }
                // Cleanup is offered only when a checkpoint exists to identify which files were
                // generated. The view is then reset, as after a discarded preview.
                var discarded = job.Id;
                if (File.Exists(job.ExportCheckpoint))
                    Link(
                        L("Safe Cleanup Generated Files", "تنظيف الملفات المنشأة الآمنة"),
                        async () => { await RunWorkerAsync("discard"); await ResetDropAsync(discarded); });
            }
            else
            {
                // Retry runs the job's own command again; RunWorkerAsync treats only "discard" as
                // a special case.
                AddButton(L("Retry", "إعادة المحاولة"), async () => await RunWorkerAsync(job.Command), true);
                Link(L("Rescan source", "إعادة فحص المصدر"), async () => { job.ForceRescan = true; await RunWorkerAsync("scan"); });
            }
        }
        Link(L("Open Full App", "فتح البرنامج"), () => RestoreMainAsync(false));
        // Closing drops the job from memory and from the saved state without running discard, so
        // partial output stays on disk.
        Link(partialCanResume ? L("Keep Partial & Close", "الاحتفاظ بالعمل وإغلاق العرض") : L("Cancel", "إلغاء"), () => { job = null; saved = saved with { ActiveJob = null }; Persist(); ShowHome(); return Task.CompletedTask; });
    }

    async Task DiscardPreviewAsync()
    {
        // The worker discard runs only for an existing prepared folder whose name starts,
        // case-sensitively, with ".mepx-extract-". The job is cleared either way.
        if (job is not null && Directory.Exists(job.PreparedRoot) && Path.GetFileName(job.PreparedRoot).StartsWith(".mepx-extract-", StringComparison.Ordinal)) await RunWorkerAsync("discard");
        job = null; saved = saved with { ActiveJob = null }; Persist();
        ShowHome();
    }

    /// <summary>
    /// Picks one cancel route in order. A broker export that is Processing or Queued gets a pipe
    /// cancel message, and the label changes to "Cancelling…" at once. An active BOQ import gets
    /// cancel-active-boqs. Otherwise, a running local job gets a cancel marker file, and the method
    /// then waits for the worker process to exit. In the local route the cancelling flag makes
    /// repeated clicks do nothing.
    /// </summary>
    async Task CancelAsync()
    {
        if (job is { Command: "quickdrop-export", Status: "Processing" or "Queued" }
            && saved.Context?.MainPipe is { } exportPipe)
        {
            cancelling = true;
            UpdateProgress();
            await LocalPipe.SendAsync(
                exportPipe,
                new BridgeMessage("quickdrop-export-cancel", job.Id.ToString()),
                5000);
            return;
        }
        if (importingActiveBoqs && saved.Context?.MainPipe is { } boqPipe)
        {
            await LocalPipe.SendAsync(
                boqPipe,
                new BridgeMessage("cancel-active-boqs"),
                5000);
            return;
        }
        if (!busy || job is null || cancelling)
            return;
        cancelling = true;
        ShowJob();
        await Task.Run(() => BridgePaths.Write(
            Path.Combine(BridgePaths.JobFolder(job.Id), "cancel"), true));
        if (worker is not null)
            await worker.WaitForExitAsync();
    }
}
