/*
 * Keeps a list of notices and a list of every notice id ever added, encrypted with Windows DPAPI
 * for the current user and cached in memory after the first load. Each public method takes the
 * lock, loads the state, builds a new State and saves it. Save swaps the cache only after the file
 * has been replaced.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace RenriRio.Infrastructure.Email;

/// <summary>Per-user encrypted local history of application notices.</summary>
public sealed class NotificationHistory
{
    private readonly object gate = new();
    private readonly string file;
    private State? state;
    public NotificationHistory(string root) => file = System.IO.Path.Combine(root, "Settings", "notifications.dat");
    private State Load()
    {
        if (state is not null) return state;
        state = System.IO.File.Exists(file)
            ? JsonSerializer.Deserialize<State>(System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? new([], [])
            : new([], []);
        return state;
    }
    public IReadOnlyList<ApplicationNotice> Items() { lock (gate) return Load().Items.ToArray(); }
    public bool Add(ApplicationNotice notice)
    {
        lock (gate)
        {
            var current = Load();
            // Seen is never trimmed, so an id that was cleared or dismissed earlier is still
            // rejected here.
            if (current.Seen.Contains(notice.Id)) return false;
            // The newest notice goes first and the list is capped at 500, which drops the oldest.
            var next = new State(current.Items.Prepend(notice).Take(500).ToList(), current.Seen.Append(notice.Id).ToList());
            Save(next);
            return true;
        }
    }
    public void Mark(string? id = null, bool dismiss = false)
    {
        lock (gate)
        {
            var current = Load();
            // With id null every item is marked read; with an id only that item is, and dismiss
            // also removes it, e.g. Mark("a", true) drops "a" and leaves the rest unchanged.
            var next = new State(current.Items.Where(n => !dismiss || n.Id != id).Select(n => id is null || n.Id == id ? n with { Read = true } : n).ToList(), current.Seen);
            Save(next);
        }
    }
    public void MarkMany(IEnumerable<string> ids)
    {
        var keys = ids.ToHashSet(StringComparer.Ordinal);
        lock (gate) { var c = Load(); Save(new(c.Items.Select(n => keys.Contains(n.Id) ? n with { Read = true } : n).ToList(), c.Seen)); }
    }
    public void Clear(IEnumerable<string> ids)
    {
        var keys = ids.ToHashSet(StringComparer.Ordinal);
        lock (gate) { var c = Load(); Save(new(c.Items.Where(item => !keys.Contains(item.Id)).ToList(), c.Seen)); }
    }
    private void Save(State next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        var bytes = System.Security.Cryptography.ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(next), null, DataProtectionScope.CurrentUser);
        // If writing or moving throws, state keeps its previous value and the leftover temp file
        // is deleted.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, file, true); state = next; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private sealed record State(List<ApplicationNotice> Items, List<string> Seen);
}
