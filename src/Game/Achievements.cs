using System.Collections.Generic;

namespace MartianMortars.Game;

/// <summary>
/// One unlockable, and the check that unlocks it. A check is a pure function of what one match
/// measured and what the record now says (<see cref="MatchResult"/> and <see cref="PlayerRecord"/>).
/// </summary>
public sealed record Achievement(
    string Id,
    string Title,
    string Description,
    System.Func<MatchResult, PlayerRecord, bool> Earned)
{
    /// <summary>
    /// In the order the menu shows them, from the simple things (winning) to the ones that take doing.
    /// </summary>
    public static readonly IReadOnlyList<Achievement> All =
    [
        new("first-win", "First Blood", "Win a match.",
            (m, _) => Won(m)),
        new("hard-win", "Hard Target", "Beat Quake, the Veteran.",
            (m, _) => Won(m) && m.Rival == QuakeRival),
        new("untouched", "Untouched", "Win a match without losing any health.",
            (m, _) => Won(m) && m.HealthLost == 0),
        new("last-gasp", "Last Gasp", $"Win with {LastGaspHealth:0} HP or less.",
            (m, _) => Won(m) && m.HealthLeft <= LastGaspHealth),
        new("long-shot", "Long Shot", $"Damage your rival from {LongShotDistance:0} units away.",
            (m, _) => !m.TwoPlayer && m.LongestHit >= LongShotDistance),
        new("bullseye", "Bullseye", $"Do {BullseyeDamage:0} damage with a single normal shell.",
            (m, _) => !m.TwoPlayer && m.BiggestNormalHit >= BullseyeDamage),
        new("heavy-hitter", "Heavy Hitter", $"Do {HeavyHitDamage:0} damage with a single Heavy Shell.",
            (m, _) => !m.TwoPlayer && m.BiggestHeavyHit >= HeavyHitDamage),
        new("skeet", "Skeet Shooter", "Shoot a capsule out of the sky.",
            (m, _) => !m.TwoPlayer && m.CapsulesShot > 0),
        new("well-supplied", "Well Supplied", $"Collect {WellSuppliedCapsules} capsules in one match.",
            (m, _) => !m.TwoPlayer && m.Capsules >= WellSuppliedCapsules),
        new("blitz", "Blitz", $"Win in under {BlitzSeconds:0} seconds.",
            (m, _) => Won(m) && m.Seconds < BlitzSeconds),
        new("on-a-roll", "On a Roll", $"Win {RollStreak} matches in a row.",
            (_, r) => r.BestStreak >= RollStreak),
        new("veteran", "Veteran", $"Win {VeteranWins} matches.",
            (_, r) => r.Wins >= VeteranWins),
        new("champion", "Champion of Mars", "Beat every rival in the campaign.",
            (_, r) => r.CampaignBeaten >= Campaign.Rivals.Count),
        new("friendly-fire", "Friendly Fire", "Finish a two-player match.",
            (m, _) => m.TwoPlayer)
    ];

    // A win counts only for the left player, and only against the computer.
    private static bool Won(MatchResult m) => m.Outcome == MatchOutcome.Win && !m.TwoPlayer;

    /// <summary>
    /// These thresholds also appear in the descriptions shown, so changing one changes its text.
    /// </summary>
    private const double BullseyeDamage = 35;
    private const double HeavyHitDamage = 50;
    private const double LongShotDistance = 900;
    /// <summary>
    /// Compared with &lt;=, so exactly 10 HP still counts.
    /// </summary>
    private const double LastGaspHealth = 10;
    /// <summary>
    /// Strictly less: a win at exactly 60 s misses.
    /// </summary>
    private const double BlitzSeconds = 60;
    private const int WellSuppliedCapsules = 5;
    /// <summary>
    /// On a Roll reads BestStreak, which never drops, so once earned it stays reachable from any
    /// later check.
    /// </summary>
    private const int RollStreak = 5;
    private const int VeteranWins = 25;
    /// <summary>
    /// This is a campaign index compared with MatchResult.Rival, which is null outside the
    /// campaign. Hard Target can therefore only come from a campaign match.
    /// </summary>
    private const int QuakeRival = 4;
}
