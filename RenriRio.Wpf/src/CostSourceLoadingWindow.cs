/*
 * A borderless dialog that finds the files behind the given paths, reads them on thread-pool tasks
 * and shows which file is being read. Progress moves between threads through a single field: the
 * reader's callback stores the newest report, and a 100 ms dispatcher timer reads it and updates
 * the controls on the UI thread. When the read produces something usable, the window sets
 * DialogResult. Otherwise it offers Retry, Deep Scan and Cancel buttons, which run ReadAsync
 * again. Its cancellation source is linked to the caller's token and is also cancelled when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Import;
namespace RenriRio.Wpf;
internal sealed class CostSourceLoadingWindow : Window
{
    /// <summary>
    /// Report invokes the action directly on whichever thread reports, with no marshalling, so the
    /// action here only stores the value.
    /// </summary>
    private sealed class ReadingProgress : IProgress<CommercialFileReport>
    {
        private readonly Action<CommercialFileReport> action;
        public ReadingProgress(Action<CommercialFileReport> action) => this.action = action;
        public void Report(CommercialFileReport value) => action(value);
    }
    private readonly TextBlock file = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 430, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(75, 104, 141)), Margin = new(0, 12, 0, 8) };
    private readonly TextBlock count = new() { FontSize = 12, Foreground = Brushes.SlateGray };
    private readonly ProgressBar progress = new() { Height = 4, IsIndeterminate = true, Margin = new(0, 15, 0, 12), Foreground = Brushes.DodgerBlue };
    private readonly WrapPanel actions = new() { HorizontalAlignment = HorizontalAlignment.Right };
    private readonly AppLanguage language;
    private readonly CancellationTokenSource cancellation;
    private readonly CommercialCostBatchReader reader;
    private readonly IReadOnlyList<string> paths;
    /// <summary>
    /// Worker threads never touch controls; this timer turns the stored report into UI updates
    /// about ten times a second while a read runs.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Written by the reader's thread and read by the timer, both through Volatile, so the timer
    /// sees the newest whole report.
    /// </summary>
    private CommercialFileReport latest;
    /// <summary>
    /// Maps "Archive|RelativePath" to the file's position in discovery order; it is rebuilt on
    /// every read.
    /// </summary>
    private Dictionary<string, int> indexes = new();
    private int total;
    /// <summary>
    /// Blocks a second overlapping read and tells Cancel whether to close at once or let ReadAsync
    /// close after it sees the cancellation.
    /// </summary>
    private bool reading;
    internal IReadOnlyList<CommercialFileReport> Reports { get; private set; }
    internal bool WasCancelled { get; private set; }
    private string L(string en, string ar) => language == AppLanguage.Arabic ? ar : en;
    internal CostSourceLoadingWindow(IReadOnlyList<string> paths, CostImportPreviewService previews, AppLanguage language, string cache, CancellationToken token)
    {
        this.paths = paths; this.language = language; reader = new(previews, Path.Combine(cache, "BatchCache"));
        // Linked so that the caller's token stops the read too, while cancelling here leaves the
        // caller's token untouched.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        Title = L("Reading cost source…", "قراءة مصدر التكلفة…"); Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.None; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White; Foreground = new SolidColorBrush(Color.FromRgb(12, 46, 84)); FontFamily = new("Segoe UI"); FlowDirection = language == AppLanguage.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var root = new StackPanel { Margin = new(27) };
        root.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
        root.Children.Add(file); root.Children.Add(count); root.Children.Add(progress); root.Children.Add(actions);
        Content = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(203, 220, 240)), BorderThickness = new(1), CornerRadius = new(10), Child = root };
        AddCancel();
        timer.Tick += (_, _) => DisplayProgress();
        Loaded += async (_, _) => await ReadAsync(false);
        // Closing by any route cancels outstanding work and stops polling.
        Closed += (_, _) => { cancellation.Cancel(); timer.Stop(); };
    }
    private void AddCancel()
    {
        var cancel = new Button { Content = L("Cancel", "إلغاء"), Padding = new(14, 5, 14, 5), Background = Brushes.Transparent, BorderThickness = new(0) };
        // During a read the window stays open until ReadAsync catches the
        // OperationCanceledException and closes it.
        cancel.Click += (_, _) => { WasCancelled = true; cancellation.Cancel(); if (!reading) Close(); };
        actions.Children.Add(cancel);
    }
    private void DisplayProgress()
    {
        var report = Volatile.Read(ref latest);
        if (report is null) return;
        file.Text = report.FileName;
        // An unmatched key gives index 0. Example: the second of 5 files at page 3 of 4 shows
        // "File 2 of 5" and sets the bar to 1 + 0.75 = 1.75 of 5.
        int index = indexes.GetValueOrDefault(report.Archive + "|" + report.RelativePath);
        count.Text = total > 1 ? L($"File {index + 1} of {total}", $"الملف {index + 1} من {total}") : "";
        // With no page count the bar stays indeterminate and keeps its last value.
        progress.IsIndeterminate = report.Pages <= 0;
        if (report.Pages > 0) { progress.Maximum = total; progress.Value = index + Math.Clamp((double)report.CurrentPage / report.Pages, 0, 1); }
    }
    private async Task ReadAsync(bool deep)
    {
        // The action row is rebuilt with Cancel only, so the recovery buttons disappear while a
        // read runs.
        if (reading) return; reading = true; timer.Start(); actions.Children.Clear(); AddCancel();
        file.Text = Path.GetFileName(paths.FirstOrDefault() ?? "");
        try
        {
            // Awaited from a UI-thread handler, so the lines after each await run back on the UI
            // thread.
            var discovery = await Task.Run(() => CommercialSourceIntake.DiscoverAsync(paths, Path.Combine(Path.GetTempPath(), "MEPX", "CostSources"), null, cancellation.Token));
            total = discovery.Files.Count;
            // Duplicate keys would make ToDictionary throw, which ends in the general catch below.
            indexes = discovery.Files.Select((f, i) => (f, i)).ToDictionary(x => x.f.Archive + "|" + x.f.RelativePath, x => x.i);
            Reports = await Task.Run(() => reader.ReadAsync(discovery.Files, new(), new ReadingProgress(r => Volatile.Write(ref latest, r)), deep, cancellation.Token));
            // Success means at least one file yielded extracted items, or there was at least one
            // file and every one was skipped; an empty result falls through to recovery.
            if (Reports.Any(r => r.Extracted > 0) || (Reports.Count > 0 && Reports.All(r => r.Status == "Skipped"))) { DialogResult = true; return; }
            progress.IsIndeterminate = false; progress.Value = 0;
            file.Text = L("This source needs another reading attempt.", "هذا المصدر يحتاج محاولة قراءة أخرى.");
            actions.Children.Clear(); ShowRecoveryActions();
        }
        catch (OperationCanceledException) { WasCancelled = true; Close(); return; }
        catch (Exception)
        {
            // Any other failure leaves the window open with the same recovery choices.
            file.Text = L("The source could not be read.", "تعذرت قراءة المصدر."); progress.IsIndeterminate = false; ShowRecoveryActions();
            return;
        }
        finally { reading = false; timer.Stop(); }
    }
    /// <summary>
    /// Retry repeats the normal read and Deep Scan passes deep = true to the reader; Cancel is
    /// added last.
    /// </summary>
    private void ShowRecoveryActions()
    {
        actions.Children.Clear();
        var retry = new Button { Content = L("Retry", "إعادة المحاولة"), Margin = new(5), Padding = new(12, 6, 12, 6) };
        retry.Click += async (_, _) => await ReadAsync(false);
        actions.Children.Add(retry);
        var deep = new Button { Content = L("Try Deep Scan", "تجربة قراءة متعمقة"), Margin = new(5), Padding = new(12, 6, 12, 6) };
        deep.Click += async (_, _) => await ReadAsync(true);
        actions.Children.Add(deep);
        AddCancel();
    }
}
