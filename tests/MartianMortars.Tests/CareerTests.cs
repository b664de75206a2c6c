/*
 * Tests the player's record and the campaign. Each test loads a PlayerRecord from its own
 * temporary folder, adds match results, and checks the counts, streaks, achievements and unlocked
 * rivals, sometimes after reading the record back from disk. The folder is deleted after each
 * test, so no test sees another test's record.
 */
using MartianMortars.Game;
using Xunit;

namespace MartianMortars.Tests;

public sealed class CareerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mm-record").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A win with 80 health left records 20 lost. The other figures are fixed, so each win adds 6
    /// shots fired.
    /// </summary>
    private static MatchResult Win(int? rival = null, double health = 80) => new()
    {
        Outcome = MatchOutcome.Win, Rival = rival, HealthLeft = health, HealthLost = 100 - health,
        Seconds = 120, ShotsFired = 6, ShotsLanded = 3, DamageDone = 100,
    };

    [Fact]
    public void AWonCampaignMatchIsKeptAndOpensTheNextRival()
    {
        var record = PlayerRecord.Load(_folder);
        Assert.False(Campaign.IsUnlocked(record, 1));

        var earned = record.Add(Win(rival: 0, health: 80));
        Assert.Contains(earned, a => a.Id == "first-win");

        // A second load from the same folder shows that Add saved the result: one game, one win, a
        // streak of one and six shots.
        var kept = PlayerRecord.Load(_folder);
        Assert.Equal((1, 1, 1, 6), (kept.Games, kept.Wins, kept.Streak, kept.ShotsFired));
        Assert.Equal(1, kept.CampaignBeaten);
        // The best health is kept per rival index, here rival 0 with 80.
        Assert.Equal(80, kept.RivalBestHealth[0]);
        Assert.Contains("first-win", kept.Achievements);
        Assert.True(Campaign.IsUnlocked(kept, 1));
        Assert.Equal(1, Campaign.NextRival(kept));

        // A poorer win keeps the best health, and First Blood is earned only once.
        Assert.DoesNotContain(kept.Add(Win(rival: 0, health: 40)), a => a.Id == "first-win");
        Assert.Equal(80, kept.RivalBestHealth[0]);
        Assert.Equal(1, kept.CampaignBeaten);
    }

    [Fact]
    public void ALossEndsTheStreakButNotTheBestOne()
    {
        var record = PlayerRecord.Load(_folder);
        record.Add(Win());
        record.Add(Win());
        record.Add(new MatchResult { Outcome = MatchOutcome.Loss });
        // After two wins and a loss, the streak is back to 0, the best streak stays 2 and there is
        // one loss. The draw that follows only adds to Draws.
        Assert.Equal((0, 2, 1), (record.Streak, record.BestStreak, record.Losses));
        record.Add(new MatchResult { Outcome = MatchOutcome.Draw });
        Assert.Equal(1, record.Draws);
    }

    [Fact]
    public void ATwoPlayerMatchIsCountedApartAndEarnsFriendlyFire()
    {
        var record = PlayerRecord.Load(_folder);
        var earned = record.Add(Win() with { TwoPlayer = true });
        // A two-player match counts in TwoPlayerGames and leaves Games and Wins at zero. It earns
        // only friendly-fire.
        Assert.Equal((1, 0, 0), (record.TwoPlayerGames, record.Games, record.Wins));
        Assert.Equal(["friendly-fire"], earned.Select(a => a.Id));
    }

    [Fact]
    public void AnUnreadableRecordStartsAgain()
    {
        // A cut-off JSON array in record.json must not stop Load; it gives a fresh record instead.
        File.WriteAllText(Path.Combine(_folder, "record.json"), "[1, 2");
        Assert.Equal(0, PlayerRecord.Load(_folder).Games);
    }

    [Fact]
    public void BeatingTheLastRivalLeavesItNextAndEarnsChampion()
    {
        var record = PlayerRecord.Load(_folder);
        int last = Campaign.Rivals.Count - 1;
        // CampaignBeaten is set straight to the last index, so the last rival is open without
        // playing every match before it.
        record.CampaignBeaten = last;
        Assert.True(Campaign.IsUnlocked(record, last));
        var earned = record.Add(Win(rival: last));
        // NextRival stays on the last rival rather than running past the end of the list.
        Assert.Equal(last, Campaign.NextRival(record));
        Assert.Contains(earned, a => a.Id == "champion");
    }

    /// <summary>
    /// The cases sit on each side of 70 and 35: 70 gets gold, 69.9 and 35 get silver, and 34.9 gets
    /// bronze.
    /// </summary>
    [Theory]
    [InlineData(70, "Gold")]
    [InlineData(69.9, "Silver")]
    [InlineData(35, "Silver")]
    [InlineData(34.9, "Bronze")]
    public void MedalsGoByTheHealthLeft(double health, string medal) =>
        Assert.Equal(medal, Campaign.MedalFor(health));
}
