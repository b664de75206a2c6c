using System.IO;

namespace BravoTra.Diagnostics;

/// <summary>The game's log: one timestamped line a warning, kept in the game's own folder.</summary>
public static class AppLog
{
    /// <summary>Where the log is written.</summary>
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MartianMortars", "log.txt");

    private static readonly object Gate = new();

    /// <summary>Writes a warning down. Never throws: a log that can't be written is simply not written.</summary>
    public static void Warn(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} WARN {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Writes a warning down with what went wrong.</summary>
    public static void Warn(string message, Exception exception) =>
        Warn($"{message}: {exception.GetType().Name}: {exception.Message}");
}
