using System.Diagnostics;
using System.Globalization;

namespace RenriRio.Infrastructure.Export;

public static partial class TemplatePerformanceTrace
{
    private sealed partial class Scope
    {
        private bool disposed;

        /// <summary>Closes the measurement once and writes the operation, its duration and any path to the trace listeners.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            lock (Sync)
                Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{operation}: {elapsed:0.0} ms{(string.IsNullOrEmpty(path) ? "" : " (" + path + ")")}"), "TemplatePerformance");
        }
    }
}
