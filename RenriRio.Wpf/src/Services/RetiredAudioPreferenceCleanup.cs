using System.IO;
using System.Text.Json.Nodes;

namespace RenriRio.Wpf.Services;

/// <summary>
/// Removes the retired audio/sound settings from a stored preferences file, keeping every other
/// value. A missing, unreadable or malformed file is left as it is.
/// </summary>
internal static class RetiredAudioPreferenceCleanup
{
    public static void Apply(string path)
    {
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject preferences) return;
            var retired = preferences.Select(property => property.Key)
                .Where(name => name.Contains("audio", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("sound", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (retired.Length == 0) return;
            foreach (var name in retired) preferences.Remove(name);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, preferences.ToJsonString());
            File.Move(temporary, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }
    }
}
