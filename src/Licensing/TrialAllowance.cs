using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTra.Diagnostics;

namespace MartianMortars.Licensing;

/// <summary>The free trial's minutes, kept in the user's local data folder.</summary>
/// <remarks>
/// Deleting the file gets another trial which is by design: this is a friendly trial, not copy
/// protection. What it guards against is the limit simply never running down.
/// </remarks>
public sealed class TrialAllowance
{
    /// <summary>The minutes the first day gives, the one that decides whether it's any good.</summary>
    public const int FirstDayMinutes = 15;

    /// <summary>The minutes each day after that gives back once a day is over.</summary>
    public const int DailyMinutes = 10;

    /// <summary>
    /// Play is written after every 15 seconds of it, so a crash loses about that much at most.
    /// </summary>
    private const double SaveEverySeconds = 15;

    private string _path = "";
    private Func<DateTime> _now = () => DateTime.Now;
    private double _unsavedSeconds;
    private bool _changed;

    /// <summary>The local day the seconds below belong to, written as <c>yyyy-MM-dd</c>.</summary>
    public string? Day { get; set; }

    /// <summary>The seconds of play used up that day.</summary>
    public double UsedSeconds { get; set; }

    /// <summary>Whether the first day is past, which makes the trial the daily one from then on.</summary>
    public bool FirstDayOver { get; set; }

    /// <summary>The minutes of play the trial gives today, the first day being the long one.</summary>
    [JsonIgnore]
    public int MinutesToday
    {
        // A read can roll the day over and mark the allowance changed, so even this getter can
        // leave Save something to write.
        get
        {
            CatchUpToToday();
            return FirstDayOver ? DailyMinutes : FirstDayMinutes;
        }
    }

    /// <summary>The seconds of play left today.</summary>
    [JsonIgnore]
    public double SecondsLeft => Math.Max(0, MinutesToday * 60 - UsedSeconds);

    /// <summary>The minutes of play left today, rounded up.</summary>
    [JsonIgnore]
    public int MinutesLeft => (int)Math.Ceiling(SecondsLeft / 60);

    /// <summary>Whether today's minutes are all used and the player has to wait for the next one.</summary>
    [JsonIgnore]
    public bool Spent => SecondsLeft <= 0;

    /// <summary>Reads the allowance from disk, or starts a fresh one when nothing is there.</summary>
    public static TrialAllowance Load(string? folder = null, Func<DateTime>? now = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MartianMortars");

        var path = Path.Combine(folder, "trial.json");
        TrialAllowance? allowance;

        try
        {
            // A missing file throws an IOException too, so a first run logs a warning. A file
            // holding only null deserializes to null, and both cases get a fresh allowance below.
            allowance = JsonSerializer.Deserialize<TrialAllowance>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("The trial's time record couldn't be read: " + exception.Message);
            allowance = null;
        }

        allowance ??= new TrialAllowance();
        allowance._path = path;
        allowance._now = now ?? allowance._now;
        // A negative count from the file would otherwise add time.
        allowance.UsedSeconds = Math.Max(0, allowance.UsedSeconds);
        return allowance;
    }

    /// <summary>Counts another stretch of play against today's minutes.</summary>
    public void AddPlay(double seconds)
    {
        // Day stays null until the first play, so the long first day starts then rather than at
        // load.
        Day ??= Today();
        // Catching up first puts these seconds on today rather than on a day that's over.
        CatchUpToToday();
        UsedSeconds += seconds;
        _changed = true;

        _unsavedSeconds += seconds;
        if (_unsavedSeconds >= SaveEverySeconds)
        {
            Save();
        }
    }

    /// <summary>Writes the allowance out if anything has changed since the last write.</summary>
    public void Save()
    {
        if (!_changed)
        {
            return;
        }

        // Cleared before writing, so a failed write isn't retried until more play or a new day
        // marks it changed again.
        _changed = false;
        _unsavedSeconds = 0;

        try
        {
            var folder = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(folder);
            File.WriteAllText(_path, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("The trial's time record couldn't be saved: " + exception.Message);
        }
    }

    /// <summary>
    /// Fixed width and the invariant culture make ordinal string order match date order.
    /// </summary>
    private string Today() => _now().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Zeroes the used time when the day has changed and retires the long first day.</summary>
    /// <remarks>
    /// The minutes carry over when the clock goes backwards rather than being refreshed, so setting
    /// the date back does nothing for someone in the middle of the trial.
    /// </remarks>
    private void CatchUpToToday()
    {
        if (Day is null)
        {
            return;
        }

        var today = Today();
        var comparison = string.CompareOrdinal(today, Day);
        if (comparison == 0)
        {
            return;
        }

        // Only a later day resets anything; an earlier one keeps the used seconds and just takes
        // the new date.
        if (comparison > 0)
        {
            UsedSeconds = 0;
            FirstDayOver = true;
        }

        Day = today;
        _changed = true;
    }
}
