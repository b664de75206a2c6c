/*
 * Pairs each campaign opponent's name, title, blurb and taunt with a CPU profile, and keeps them
 * in a fixed order. The profiles are copies of the Easy, Normal and Hard presets, made with `with`
 * and changing only the fields listed. Static helpers use a PlayerRecord's CampaignBeaten count to
 * pick the next rival and decide which rivals are unlocked, and turn the health left after a win
 * into a medal.
 */
namespace MartianMortars.Game;

/// A named opponent for one round of the campaign.
public sealed record Rival(string Name, string Title, string Blurb, CpuProfile Profile)
{
    /// What this one says as the battle starts.
    public string Taunt { get; init; } = "";
}

/// The rivals, easiest first.
public static class Campaign
{
    /// <summary>
    /// Rivals are looked up by index against CampaignBeaten, so reordering this list changes which
    /// rival comes next and which are unlocked.
    /// </summary>
    public static readonly IReadOnlyList<Rival> Rivals =
    [
        new("Rusty", "The Rookie", "Slow to aim and easily flustered. Find your range.",
            CpuProfile.Easy with { Name = "Rusty" })
        { Taunt = "Is this thing loaded?" },

        new("Pebble", "The Lobber", "Sends every shell up high. Long flights give you time to walk away.",
            CpuProfile.Easy with { Name = "Pebble", StartError = 10, MinError = 3, ThinkTime = 0.8, FavouriteAngle = 65, AngleSpread = 18 })
        { Taunt = "What goes up..." },

        new("Flak", "The Flat Shooter", "Fires low and fast, so its shells land before you can move.",
            CpuProfile.Normal with { Name = "Flak", ThinkTime = 0.35, SettlePause = 0.2, FavouriteAngle = 20, AngleSpread = 15, StartError = 9 })
        { Taunt = "No time to duck." },

        new("Dash", "The Dodger", "Rarely stands still when you fire. Aim for where it's going to be.",
            CpuProfile.Normal with { Name = "Dash", ShellDodgeChance = 0.95, ReactionTime = 0.25 })
        { Taunt = "Catch me if you can." },

        new("Quake", "The Veteran", "Barely misses once it has your range, so don't let it settle.",
            CpuProfile.Hard with { Name = "Quake", ShellDodgeChance = 0.7, MinError = 0.7 })
        { Taunt = "I already have your range." },

        new("Olympus", "Champion of Mars", "Quick, accurate and hard to hit. The best on the planet.",
            CpuProfile.Hard with { Name = "Olympus", ThinkTime = 0.1, SettlePause = 0.05, StartError = 2.5, ErrorDecay = 2.5, MinError = 0.25, WindError = 0.4, ReactionTime = 0.2, ShellDodgeChance = 0.97 })
        { Taunt = "You're standing on my planet." }
    ];

    public const int TrialRivals = 2;

    /// Victories with this much health to spare win the gold.
    private const double GoldHealth = 70;
    /// <summary>
    /// A win with less health than this earns Bronze.
    /// </summary>
    private const double SilverHealth = 35;

    /// <summary>
    /// Both thresholds are inclusive, so 70 health gives Gold, 50 gives Silver and 34.9 gives
    /// Bronze.
    /// </summary>
    public static string MedalFor(double healthLeft) => healthLeft >= GoldHealth ? "Gold" : healthLeft >= SilverHealth ? "Silver" : "Bronze";

    /// Who to fight next. Clamps to the last one once everyone's beaten.
    public static int NextRival(PlayerRecord record) => Math.Min(record.CampaignBeaten, Rivals.Count - 1);

    /// <summary>
    /// With CampaignBeaten at 2, rivals 0 to 2 are unlocked, and index 2 is also what NextRival
    /// returns.
    /// </summary>
    public static bool IsUnlocked(PlayerRecord record, int rival) => rival <= record.CampaignBeaten;
}
