/*
 * Nested helpers for the main view model. One publishes prepared mechanical and electrical item
 * lists into a project state, but only if that state still holds the exact lists they were built
 * from. The other two throttle progress reports so that at most one value reaches a consumer per
 * timer tick. Producers on any thread overwrite a single slot under a lock. A background-priority
 * DispatcherTimer, bound to the dispatcher of the thread that constructs the helper, takes and
 * clears that slot, so reports made between ticks are dropped.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Windows.Threading;
using RenriRio.Core;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Scanning;
using RenriRio.Infrastructure.Organization;
using RenriRio.LocalBridge;
using WPF = System.Windows;
using WpfControls = System.Windows.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Views;
using Microsoft.Win32;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Remembers the owner and lists a state held when the replacement lists were built, so Apply
    /// can refuse to publish over a state that changed meanwhile.
    /// </summary>
    private sealed class PreparedImportedCollections
    {
        private readonly ProjectState owner;
        private readonly List<BoqItem> originalMechanical;
        private readonly List<BoqItem> originalElectrical;
        private readonly List<BoqItem> mechanical;
        private readonly List<BoqItem> electrical;

        public PreparedImportedCollections(
            ProjectState owner,
            List<BoqItem> originalMechanical,
            List<BoqItem> originalElectrical,
            List<BoqItem> mechanical,
            List<BoqItem> electrical)
        {
            this.owner = owner;
            this.originalMechanical = originalMechanical;
            this.originalElectrical = originalElectrical;
            this.mechanical = mechanical;
            this.electrical = electrical;
        }

        public void Apply(ProjectState state)
        {
            // The checks compare references, not contents, so a state whose lists were swapped for
            // equal copies still fails and the publish throws.
            if (!ReferenceEquals(owner, state)
                || !ReferenceEquals(originalMechanical, state.MechanicalItems)
                || !ReferenceEquals(originalElectrical, state.ElectricalItems))
                throw new InvalidOperationException(
                    "The imported project changed before its view could be published.");

            // Only the combined count is compared: 3+2 originals against 4+1 replacements keeps
            // the tree, while 3+2 against 3+3 clears it.
            var topologyChanged = originalMechanical.Count + originalElectrical.Count
                != mechanical.Count + electrical.Count;
            if (topologyChanged)
                state.BreakdownTree = null;
            state.MechanicalItems = mechanical;
            state.ElectricalItems = electrical;
        }
    }
/// <summary>
/// Keeps only the newest scan report, and ignores any report that arrives after Dispose.
/// </summary>
private sealed class BufferedScanProgress : IProgress<ScanProgress>, IDisposable
{
    private readonly DispatcherTimer timer;
    private readonly Action<ScanProgress> consume;
    private readonly object gate = new();
    private ScanProgress? latest;
    private bool disposed;

    public BufferedScanProgress(Action<ScanProgress> consume)
    {
        this.consume = consume;
        timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        timer.Tick += Tick;
        timer.Start();
    }

    public void Report(ScanProgress value)
    {
        lock (gate)
            if (!disposed)
                latest = value;
    }

    /// <summary>
    /// Takes the slot under the lock but calls consume outside it, so a slow consumer never blocks
    /// Report callers.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        ScanProgress? value;
        lock (gate)
        {
            value = latest;
            latest = null;
        }
        if (value is not null)
            consume(value);
    }

    /// <summary>
    /// Marking disposed under the same lock stops later reports from refilling the slot, and
    /// removing the handler ends delivery.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            latest = null;
        }
        timer.Stop();
        timer.Tick -= Tick;
    }
}
/// <summary>
/// Uses the same slot pattern with an 80 ms interval but has no disposed flag, so a report made
/// after Dispose is stored yet never delivered by the stopped timer.
/// </summary>
private sealed class BufferedJobProgress : IProgress<OperationProgressUpdate>, IDisposable
{
    private readonly DispatcherTimer timer;
    private readonly object gate = new();
    private OperationProgressUpdate? latest;

    public BufferedJobProgress(Action<OperationProgressUpdate> consume)
    {
        timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) =>
        {
            OperationProgressUpdate? value;
            lock (gate) { value = latest; latest = null; }
            if (value is not null)
                consume(value);
        };
        timer.Start();
    }

    public void Report(OperationProgressUpdate value)
    {
        lock (gate)
            latest = value;
    }

    public void Dispose()
    {
        timer.Stop();
        lock (gate)
            latest = null;
    }
}
}
