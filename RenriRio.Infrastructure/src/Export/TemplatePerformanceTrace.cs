/*
 * Times named operations: Measure returns a disposable scope that stores the operation name and
 * reads a Stopwatch timestamp when it is created.
 */
using System.Diagnostics;

namespace RenriRio.Infrastructure.Export;

public static partial class TemplatePerformanceTrace
{
    private static readonly object Sync = new();

    /// <summary>
    /// No path is given here, so the scope carries null for it.
    /// </summary>
    public static IDisposable Measure(string operation)
        => new Scope(operation, null);

    private sealed partial class Scope : IDisposable
    {
        private readonly long started;
        private string operation;
        private string path;
        public Scope(string operation, string path)
        {
            this.operation = operation;
            this.path = path;
            // The raw timestamp is taken last, so the field assignments above are not counted in
            // the timing.
            started = Stopwatch.GetTimestamp();
        }
    }
}
