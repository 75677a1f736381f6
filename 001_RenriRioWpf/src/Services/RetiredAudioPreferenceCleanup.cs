using System.IO;
using System.Text.Json.Nodes;

namespace RenriRio.Wpf.Services;

/// <summary>
/// Earlier versions kept an audio (sound) setting in the user preferences file; the setting is
/// retired, so its entries are dropped from the file before it is read.
/// </summary>
internal static class RetiredAudioPreferenceCleanup
{
    public static void Apply(string path)
    {
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject preferences) return;
            var retired = preferences
                .Where(p => p.Key.Contains("Audio", StringComparison.OrdinalIgnoreCase) || p.Key.Contains("Sound", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Key).ToList();
            if (retired.Count == 0) return;
            foreach (var key in retired) preferences.Remove(key);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, preferences.ToJsonString());
            File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
    }
}
