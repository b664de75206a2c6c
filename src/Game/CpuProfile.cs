namespace MartianMortars.Game;

/// <summary>
/// A profile's skill is entirely in these numbers. Each preset overrides only what differs, so
/// anything it leaves unset keeps the default below.
/// </summary>
public sealed record CpuProfile
{
    public string Name { get; init; } = "CPU";

    /// <summary>How long it mulls its plan over before turning the instruments toward it.</summary>
    public double ThinkTime { get; init; } = 0.5;

    /// <summary>A short beat after aiming before the round, so it is not instant.</summary>
    public double SettlePause { get; init; } = 0.3;

    /// <summary>The spread of its power error at the start of a fight.</summary>
    public double StartError { get; init; } = 7;

    /// <summary>How quickly the aim tightens with experience gained over the fight.</summary>
    public double ErrorDecay { get; init; } = 1.5;

    /// <summary>Its accuracy ceiling: the error never shrinks below this.</summary>
    public double MinError { get; init; } = 1;

    /// <summary>Extra error added in proportion to the wind's share of the strongest wind possible.</summary>
    public double WindError { get; init; } = 2;

    /// <summary>How long an enemy shell must have been flying before it is noticed.</summary>
    public double ReactionTime { get; init; } = 0.5;

    /// <summary>How likely it is to notice an incoming shell and try to dodge it at all.</summary>
    public double ShellDodgeChance { get; init; } = 0.6;

    /// <summary>The lowest elevation it likes to start its search from.</summary>
    public double FavouriteAngle { get; init; } = 35;

    /// <summary>How far above the favourite angle its starting elevation may be rolled.</summary>
    public double AngleSpread { get; init; } = 30;

    /// <summary>
    /// Normal is all defaults. Its error reaches the floor after (7 − 1) / 1.5 = 4 experience.
    /// </summary>
    public static readonly CpuProfile Normal = new();

    /// <summary>
    /// Easy keeps the default angles but is slower and looser. Its error reaches the 4.5 floor only
    /// after (13 − 4.5) / 1.2 ≈ 7 experience.
    /// </summary>
    public static readonly CpuProfile Easy = new()
    {
        Name = "CPU · Easy",
        ThinkTime = 1.1, SettlePause = 0.6, StartError = 13, ErrorDecay = 1.2, MinError = 4.5,
        WindError = 4,
        ReactionTime = 0.9, ShellDodgeChance = 0.25,
    };

    /// <summary>
    /// Like Normal but sharper: quicker to decide, a smaller initial error,
    /// a finer ceiling and much quicker to react to incoming shells.
    /// </summary>
    public static readonly CpuProfile Hard = new()
    {
        Name = "CPU · Hard",
        ThinkTime = 0.2, SettlePause = 0.1, StartError = 4, ErrorDecay = 2.0, MinError = 0.4,
        WindError = 0.8,
        ReactionTime = 0.3, ShellDodgeChance = 0.9,
    };
}
