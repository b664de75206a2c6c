/*
 * Tests the daily play allowance against a clock the test controls through _now, so moving _now
 * stands for days passing or for the clock being set back.
 */
using MartianMortars.Licensing;
using Xunit;

namespace MartianMortars.Tests;

public sealed class TrialAllowanceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mm-trial").FullName;
    /// <summary>
    /// _now starts at 20:00, so five hours later is 01:00 on the next calendar day.
    /// </summary>
    private DateTime _now = new(2026, 12, 1, 20, 0, 0);

    private TrialAllowance Load() => TrialAllowance.Load(_folder, () => _now);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void PlayUsesUpTheFirstDaysFifteenMinutes()
    {
        var trial = Load();
        Assert.Equal(15, trial.MinutesLeft);
        // Using 5 of the first day's 15 minutes leaves 10, and using 10 more spends the day.
        trial.AddPlay(5 * 60);
        Assert.Equal(10, trial.MinutesLeft);
        trial.AddPlay(10 * 60);
        Assert.True(trial.Spent);
    }

    [Fact]
    public void EachLaterDayGivesTenMinutesAfresh()
    {
        var trial = Load();
        trial.AddPlay(15 * 60);
        Assert.True(trial.Spent);
        // Five hours on is past midnight, which is a new day with 10 minutes rather than 15.
        _now = _now.AddHours(5);
        Assert.Equal(10, trial.MinutesToday);
        Assert.False(trial.Spent);
        trial.AddPlay(10 * 60);
        Assert.True(trial.Spent);
        _now = _now.AddDays(1);
        Assert.Equal(10, trial.MinutesLeft);
    }

    [Fact]
    public void SettingTheClockBackGivesNothingBack()
    {
        var trial = Load();
        // After 1 minute on day one and 8 on day two, 2 of day two's 10 minutes remain. Setting
        // the clock back a day still shows those 2, not day one's 14.
        trial.AddPlay(60);
        _now = _now.AddDays(1);
        trial.AddPlay(8 * 60);
        _now = _now.AddDays(-1);
        Assert.Equal(2, trial.MinutesLeft);
    }

    [Fact]
    public void WhatIsUsedIsSavedAndReadBack()
    {
        var trial = Load();
        trial.AddPlay(6 * 60);
        trial.Save();
        Assert.Equal(9, Load().MinutesLeft);
    }

    [Fact]
    public void AnUnreadableFileStartsAfresh()
    {
        // An unreadable file gives a fresh 15 minutes, and Save then replaces it with a file that
        // reads back as 14.
        File.WriteAllText(Path.Combine(_folder, "trial.json"), "{ not json");
        var trial = Load();
        Assert.Equal(15, trial.MinutesLeft);
        trial.AddPlay(60);
        trial.Save();
        Assert.Equal(14, Load().MinutesLeft);
    }
}
