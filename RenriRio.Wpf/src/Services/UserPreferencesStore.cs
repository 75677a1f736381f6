/*
 * Keeps the interface language and the undo-send delay in a small JSON file, by default under
 * local application data. Each save reads the whole file, changes one field and writes a temporary
 * file that is then moved over the target. An unreadable file yields defaults, and failed writes
 * are ignored.
 */
using System.IO;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Email;

namespace RenriRio.Wpf.Services;

public sealed class UserPreferencesStore
{
    private readonly string _path;

    public UserPreferencesStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Northwind Estimating", "MEP RalviNo", "user-preferences.json");
        // Runs on the path once per instance, before any read or write.
        RetiredAudioPreferenceCleanup.Apply(_path);
    }

    public AppLanguage Load() { try { return Read().Language; } catch { return AppLanguage.English; } }
    public void Save(AppLanguage language)
    {
        Preferences preferences = Read();
        preferences.Language = language;
        Write(preferences);
    }

    /// <summary>
    /// Only 10, 20 or 30 are kept; any other stored value, such as 15, reads as 20.
    /// </summary>
    public int LoadUndoSendSeconds() => Read().UndoSendSeconds switch { 10 => 10, 30 => 30, _ => 20 };
    public void SaveUndoSendSeconds(int seconds)
    {
        if (seconds is not (10 or 20 or 30)) throw new ArgumentOutOfRangeException(nameof(seconds));
        Preferences preferences = Read(); preferences.UndoSendSeconds = seconds; Write(preferences);
    }

    private Preferences Read()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { return new(); }
    }
    private void Write(Preferences preferences)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(preferences));
            File.Move(temporary, _path, true);
        }
        catch { }
    }

    private sealed class Preferences
    {
        public AppLanguage Language { get; set; }
        /// <summary>
        /// A file without this property keeps the initializer's 20 when deserialised.
        /// </summary>
        public int UndoSendSeconds { get; set; } = 20;
    }
}
