namespace MartianMortars.Game;

using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

/// <summary>What one finished match came to.</summary>
public sealed record MatchResult
{
    public MatchOutcome Outcome { get; init; }
    public bool TwoPlayer { get; init; }

    /// <summary>Which campaign rival you fought; null outside the campaign.</summary>
    public int? Rival { get; init; }

    public double Seconds { get; init; }
    public double HealthLeft { get; init; }
    public double HealthLost { get; init; }
    public int ShotsFired { get; init; }
    public int ShotsLanded { get; init; }
    public double DamageDone { get; init; }
    public double LongestHit { get; init; }
    public double BiggestNormalHit { get; init; }
    public double BiggestHeavyHit { get; init; }
    public int Capsules { get; init; }
    public int CapsulesShot { get; init; }
}

/// <summary>Your career so far, kept between runs.</summary>
public sealed class PlayerRecord
{
    public int Games { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public int Streak { get; set; }
    public int BestStreak { get; set; }
    public int ShotsFired { get; set; }
    public int ShotsLanded { get; set; }
    public double DamageDone { get; set; }
    public double LongestHit { get; set; }
    public double BiggestHit { get; set; }
    public int Capsules { get; set; }

    /// <summary>Your quickest victory, blank until you have one.</summary>
    public double? FastestWin { get; set; }

    public int TwoPlayerGames { get; set; }

    /// <summary>Campaign progress: the index of the next rival you have to beat.</summary>
    public int CampaignBeaten { get; set; }

    public List<double> RivalBestHealth { get; set; } = [];

    public List<string> Achievements { get; set; } = [];

    private string _path = "";

    /// <summary>Reads your record from disk, or starts a fresh one.</summary>
    public static PlayerRecord Load(string? folder = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MartianMortars");
        string path = Path.Combine(folder, "record.json");
        PlayerRecord record;
        try
        {
            // A file holding the JSON null gives a fresh record. Exceptions other than those
            // listed propagate.
            record = JsonSerializer.Deserialize<PlayerRecord>(File.ReadAllText(path)) ?? new PlayerRecord();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A record that can't be read is logged, not crashed over, so you start again.
            BravoTra.Diagnostics.AppLog.Warn("The stats couldn't be read, so they start again: " + ex.Message);
            record = new PlayerRecord();
        }
        // _path is private, so the serializer neither writes nor reads it; it is set again after
        // every load.
        record._path = path;
        return record;
    }

    /// <summary>Takes a match in, and tells you which honours it earned.</summary>
    public IReadOnlyList<Achievement> Add(MatchResult m)
    {
        // Two-player matches touch only TwoPlayerGames, not the career totals, the streak or the
        // campaign.
        if (m.TwoPlayer) TwoPlayerGames++;
        else
        {
            Games++;
            ShotsFired += m.ShotsFired;
            ShotsLanded += m.ShotsLanded;
            DamageDone += m.DamageDone;
            LongestHit = Math.Max(LongestHit, m.LongestHit);
            BiggestHit = Math.Max(BiggestHit, Math.Max(m.BiggestNormalHit, m.BiggestHeavyHit));
            Capsules += m.Capsules;
            switch (m.Outcome)
            {
                case MatchOutcome.Win:
                    Wins++;
                    Streak++;
                    BestStreak = Math.Max(BestStreak, Streak);
                    // Null until the first win, then the smallest Seconds seen.
                    FastestWin = FastestWin is { } t ? Math.Min(t, m.Seconds) : m.Seconds;
                    if (m.Rival is { } beaten) RecordRivalBeaten(beaten, m.HealthLeft);
                    break;
                case MatchOutcome.Loss:
                    Losses++;
                    Streak = 0;
                    break;
                default:
                    Draws++;
                    Streak = 0;
                    break;
            }
        }

        // Honours are checked after every match, two-player ones included.
        List<Achievement> earned = Achievement.All
            .Where(a => !Achievements.Contains(a.Id) && a.Earned(m, this)).ToList();
        // The checks ran after the totals above were updated, so streak, win and campaign honours
        // count this match. Held ids are filtered out, so each is stored once.
        Achievements.AddRange(earned.Select(a => a.Id));
        // Every Add saves. A failed save is logged, and the honours are still returned.
        Save();
        return earned;
    }

    /// <summary>
    /// Max keeps progress from moving back when an earlier rival is beaten again. At 3, beating
    /// rival 1 leaves it at 3.
    /// </summary>
    private void RecordRivalBeaten(int rival, double health)
    {
        // The campaign hands you rivals in order, so beating the campaign's current one opens the next.
        CampaignBeaten = Math.Max(CampaignBeaten, rival + 1);
        // Each rival keeps the most health you have finished with against them.
        while (RivalBestHealth.Count <= rival) RivalBestHealth.Add(0);
        // The list is padded with zeros so the index exists; rivals not yet beaten read 0.
        RivalBestHealth[rival] = Math.Max(RivalBestHealth[rival], health);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged, not fatal.
            BravoTra.Diagnostics.AppLog.Warn("The stats couldn't be saved: " + ex.Message);
        }
    }
}

/// <summary>Watches a match as it plays: every shot you send, every hit you land,
/// how hard it struck and how far it flew.</summary>
public sealed class MatchTracker
{
    private readonly GameEngine _game;
    private readonly int? _rival;
    private int _shotsFired, _shotsLanded, _capsules, _capsulesShot;
    private double _healthLost, _damageDone, _longestHit, _biggestNormal, _biggestHeavy;
    private double _startedAt;
    private readonly Dictionary<Shell, Point> _launchedFrom = [];

    public MatchTracker(GameEngine game, int? rival)
    {
        _game = game;
        _rival = rival;
        // Match time runs on the game's own clock, from construction or Restart.
        _startedAt = game.Time;
        game.ShotFired += shell =>
        {
            if (game.Practice) return;
            // The shell's position when fired is its launch point, kept per shell instance.
            _launchedFrom[shell] = shell.Position;
            if (shell.Owner == game.Human) _shotsFired++;
        };
        game.ShellStruck += OnShellStruck;
        game.PlayerDamaged += (p, amount) => { if (!game.Practice && p == game.Human) _healthLost += amount; };
        game.PowerUpCollected += (p, _) => { if (!game.Practice && p == game.Human) _capsules++; };
        game.CapsuleShotDown += p => { if (!game.Practice && p == game.Human) _capsulesShot++; };
    }

    /// <summary>Another game begins, your zeroed sheet waiting.</summary>
    public void Restart()
    {
        _startedAt = _game.Time;
        _shotsFired = _shotsLanded = _capsules = _capsulesShot = 0;
        _healthLost = _damageDone = _longestHit = _biggestNormal = _biggestHeavy = 0;
    }

    private void OnShellStruck(Shell shell, Player target, double damage)
    {
        // Only the human's shells hitting someone else count. A zero-damage hit still counts as
        // landed but leaves the damage figures alone.
        if (_game.Practice || shell.Owner != _game.Human || target == _game.Human) return;
        _shotsLanded++;
        if (damage <= 0) return;
        _damageDone += damage;
        if (shell.IsHeavy) _biggestHeavy = Math.Max(_biggestHeavy, damage);
        else _biggestNormal = Math.Max(_biggestNormal, damage);
        if (_launchedFrom.TryGetValue(shell, out Point from))
            _longestHit = Math.Max(_longestHit, Math.Abs(target.Base.X - from.X));
    }

    public MatchResult Result() => new()
    {
        Outcome = _game.Winner == null ? MatchOutcome.Draw
            : _game.Winner == _game.Human ? MatchOutcome.Win : MatchOutcome.Loss,
        TwoPlayer = _game.TwoPlayer,
        Rival = _rival,
        Seconds = _game.Time - _startedAt,
        HealthLeft = _game.Human.Health,
        HealthLost = _healthLost,
        ShotsFired = _shotsFired,
        ShotsLanded = _shotsLanded,
        DamageDone = _damageDone,
        LongestHit = _longestHit,
        BiggestNormalHit = _biggestNormal,
        BiggestHeavyHit = _biggestHeavy,
        Capsules = _capsules,
        CapsulesShot = _capsulesShot
    };
}
