using System.Text.Json;

namespace EvvaTro.Core.Workspace;

/// <summary>
/// Appearance settings of this computer (not of the database file), kept in ui.json.
/// </summary>
public sealed class AppUiPreferences
{
    public static AppUiPreferences Current { get; } = new();

    private string _theme = "default";

    /// <summary>
    /// The theme tag of the appearance page; setting it saves at once.
    /// </summary>
    public string Theme
    {
        get => _theme;
        set
        {
            _theme = string.IsNullOrWhiteSpace(value) ? "default" : value;
            Save();
        }
    }

    public void Load()
    {
        try
        {
            var path = AppDataFolder.File("ui.json");
            if (!File.Exists(path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.TryGetProperty("theme", out var theme) && theme.ValueKind == JsonValueKind.String)
                _theme = string.IsNullOrWhiteSpace(theme.GetString()) ? "default" : theme.GetString()!;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A damaged or unreadable file leaves the defaults.
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataFolder.Path);
            File.WriteAllText(AppDataFolder.File("ui.json"), JsonSerializer.Serialize(new Dictionary<string, string> { ["theme"] = _theme }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
