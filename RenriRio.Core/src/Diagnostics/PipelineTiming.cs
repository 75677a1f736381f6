/*
 * Collects wall-clock timings for named pipeline stages within one async flow and writes them as
 * JSON when the session ends. Start makes a Session current. Measure returns a span that adds its
 * duration and start offset to that session when disposed, or a no-op object when no session is
 * active.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RenriRio.Core.Diagnostics;

public static class PipelineTiming
{
    static readonly AsyncLocal<Session?> Active = new();
    public sealed class Session : IDisposable
    {
        readonly Session? previous; readonly string path; readonly Stopwatch wall = Stopwatch.StartNew();
        readonly Dictionary<string, (int C, double Ms)> stages = []; readonly List<object> timeline = [];
        bool disposed;
        internal double ElapsedMs => wall.Elapsed.TotalMilliseconds;
        internal Session(string path) { this.path = path; previous = Active.Value; Active.Value = this; }
        internal void Add(string name, double ms, double startMs)
        { lock (stages) { var value = stages.GetValueOrDefault(name); stages[name] = (value.C + 1, value.Ms + ms); if (timeline.Count < 20_000) timeline.Add(new { name, startMs, dur = ms }); } }
        public void Dispose()
        { if (disposed) return; disposed = true; wall.Stop(); Active.Value = previous; Directory.CreateDirectory(Path.GetDirectoryName(path)!); lock (stages) File.WriteAllText(path, JsonSerializer.Serialize(new { wallTime = wall.Elapsed.TotalMilliseconds, stages = stages.ToDictionary(p => p.Key, p => new { count = p.Value.C, total = p.Value.Ms }), timeline }, new JsonSerializerOptions { WriteIndented = true })); }
    }
    sealed class Empty : IDisposable { public static readonly Empty Instance = new(); public void Dispose() { } }
    sealed class Span(Session session, string stage) : IDisposable
    {
        readonly double startMs = session.ElapsedMs; readonly Stopwatch clock = Stopwatch.StartNew();
        public void Dispose() => session.Add(stage, clock.Elapsed.TotalMilliseconds, startMs);
    }
    public static Session Start(string path) => new(path);
    public static IDisposable Measure(string stage) => Active.Value is { } session ? new Span(session, stage) : Empty.Instance;
}
