using System.IO;
using System.Text.Json;
using System.Windows.Media;
using BravoTra.Diagnostics;
using MartianMortars.Input;

namespace MartianMortars;

/// <summary>The settings that aren't the sound board's, kept between runs in the game's folder.</summary>
public sealed class GameSettings
{
    /// <summary>How much a reduced screen motion keeps of the full one.</summary>
    private const double ReducedMotion = 0.35;

    public KeyBindings Keys { get; set; } = new();
    public PlayerColours Colours { get; set; }
    public ScreenMotion Motion { get; set; }

    /// <summary>Whether letting go of the mouse fires, or only the Fire key or button does.</summary>
    public bool FireOnRelease { get; set; } = true;

    public bool CheckForUpdates { get; set; } = true;

    /// <summary>Where the update file is; null for <see cref="UpdateCheck.VersionUrl"/>.</summary>
    public string? UpdateUrl { get; set; }

    private string _path = "";

    /// <summary>The two sides' colours, by player index, for <see cref="Rendering.GameRenderer.Skins"/>.</summary>
    public Color[] Skins() => Colours == PlayerColours.BlueYellow
        ? [Color.FromRgb(80, 160, 255), Color.FromRgb(255, 214, 64)]
        : [Color.FromRgb(124, 219, 90), Color.FromRgb(185, 140, 255)];

    /// <summary>The renderer's <see cref="Rendering.GameRenderer.MotionScale"/> for the screen motion chosen.</summary>
    public double MotionScale() => Motion switch
    {
        ScreenMotion.Off => 0,
        ScreenMotion.Reduced => ReducedMotion,
        _ => 1,
    };

    /// <summary>Reads the settings from disk, or starts with the defaults.</summary>
    public static GameSettings Load(string? folder = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MartianMortars");
        string path = Path.Combine(folder, "settings.json");
        GameSettings settings;
        try
        {
            settings = JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(path)) ?? new GameSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Settings that can't be read are logged, and the defaults stand.
            AppLog.Warn("The settings couldn't be read, so the defaults are in use: " + ex.Message);
            settings = new GameSettings();
        }
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The settings couldn't be saved: " + ex.Message);
        }
    }
}
