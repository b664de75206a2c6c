using System;
using System.Collections.Generic;
using System.Linq;

namespace MartianMortars.Audio;

/// Beats: 16 steps of a sixteenth note per bar.
public sealed record MusicTheme(
    string Name,
    int Root,
    double Bpm,
    int[][] Chords,
    string Arp,
    string Bass,
    string Kick,
    string Melody)
{
    /// <summary>
    /// Kept apart from any real offset, which may be negative.
    /// </summary>
    public const int Rest = int.MinValue;

    /// <summary>
    /// Parsed only by the constructor; a `with` that changes a pattern string keeps the old arrays.
    /// </summary>
    public int[] ArpSteps { get; } = Parse(Arp);
    public int[] BassSteps { get; } = Parse(Bass);
    /// <summary>
    /// Any token but "." is a hit, and "|" is not removed here, so kick patterns carry no bar
    /// marks.
    /// </summary>
    public bool[] KickSteps { get; } = Kick.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s != ".").ToArray();
    public int[] MelodySteps { get; } = Parse(Melody);

    /// <summary>
    /// "|" only marks bars for reading; any token that is not a number or "." throws while the
    /// themes are built.
    /// </summary>
    static int[] Parse(string pattern) =>
        pattern.Replace("|", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s == "." ? Rest : int.Parse(s)).ToArray();
}

public static class MusicThemes
{
    // Notes are written as half-steps above the theme's root, so moving key
    // means changing root and nothing else.
    static readonly int[] I = { 0, 3, 7 };
    static readonly int[] FlatII = { 1, 5, 8 };
    static readonly int[] Three = { 3, 7, 10 };
    static readonly int[] Four = { 5, 8, 12 };
    /// <summary>
    /// Negative offsets put the chord below the root, so pads and bass stay in a narrow range.
    /// </summary>
    static readonly int[] Five = { -5, -1, 2 };
    static readonly int[] FiveHigh = { 7, 11, 14 };
    static readonly int[] Six = { -4, 0, 3 };
    static readonly int[] Seven = { -2, 2, 5 };

    /// <summary>
    /// The 64 melody eighths span eight bars, twice the four-chord cycle.
    /// </summary>
    public static readonly MusicTheme Title = new(
        "Title", 57, 72,
        new[] { I, Six, Three, Seven },
        "0 . 1 . 2 . 3 . 4 . 3 . 2 . 1 .",
        "0 . . . . . . . 0 . . . . . . .",
        "x . . . . . . . x . . . . . . .",
        "12 . . 15 14 . 12 . | 8 . . 12 10 . 7 . | 7 . . 10 12 . 15 . | 14 . . . 10 . . . | 12 . . 15 19 . 17 . | 15 . . 12 14 . 12 . | 10 . 12 . 14 . 15 . | 14 . . . . . . .");

    /// <summary>
    /// Bass numbers are half-steps above the current chord's first note.
    /// </summary>
    public static readonly MusicTheme TwoPlayers = new(
        "Two players", 50, 108,
        new[] { I, Seven, Six, Five },
        "0 1 2 1 3 2 1 2 0 1 2 1 3 2 4 2",
        "0 . 0 . . 0 . 0 0 . 0 . . 7 . 5",
        "x . . . x . . . x . . . x . . .",
        "12 . 15 . 14 . 12 10 | 10 . 14 . 12 . 10 8 | 8 . 12 . 10 . 8 7 | 7 . 11 . 14 . . .");

    /// One theme for each rival, picked to suit their personality.
    public static readonly IReadOnlyList<MusicTheme> Rivals = new[]
    {
        // Quicker and a little jumpier than the boss.
        new MusicTheme("Rusty", 52, 100,
            new[] { I, Three, Four, FiveHigh },
            "0 . 2 . 1 . 2 . 0 . 2 . 1 . 2 .",
            "0 . . 7 . . 0 . 0 . . 7 . . 5 .",
            "x . . . x . . x x . . . x . . .",
            "7 7 . 10 12 . 10 7 | 10 10 . 12 14 . 12 10 | 12 12 . 15 17 . 15 12 | 14 . 11 . 14 . . ."),
        // A soft, curious, slightly mischievous little tune.
        new MusicTheme("Pebble", 55, 92,
            new[] { I, Six, Three, Seven },
            "0 1 2 3 4 5 . . 5 4 3 2 . . . .",
            "0 . . . . . 0 . 0 . . . . . . .",
            "x . . . . . . . x . . x . . . .",
            "12 15 19 24 . 19 15 12 | 8 12 15 20 . 15 12 8 | 10 15 19 22 . 19 15 10 | 10 14 17 22 . . . ."),
        // Small, scrappy and fast, like someone running at you.
        new MusicTheme("Flak", 48, 126,
            new[] { I, I, Six, Five },
            "0 0 . 0 0 . 1 . 0 0 . 0 2 . 1 .",
            "0 0 . 0 0 . 0 . 0 0 . 0 0 . 3 .",
            "x . . . x . . . x . . . x . x .",
            "12 . . 12 . . 15 . | 14 . . 14 . . 12 . | 8 . . 8 . . 12 . | 11 . . 14 . . . ."),
        // Dash is the fastest thing around, so everything runs.
        new MusicTheme("Dash", 54, 138,
            new[] { I, Seven, I, Six },
            "0 1 2 3 2 1 0 1 2 3 4 3 2 1 2 3",
            "0 . 0 0 . 0 . 0 0 . 0 0 . 0 7 .",
            "x . . x x . . . x . . x x . . .",
            "19 17 15 12 15 17 19 . | 17 15 14 10 14 15 17 . | 19 17 15 12 15 17 19 22 | 20 19 15 12 8 . . ."),
        // Quake shakes the ground, so the low chords land hard.
        new MusicTheme("Quake", 47, 104,
            new[] { I, FlatII, I, Six },
            "0 . . 2 . . 1 . 0 . . 2 . . 3 .",
            "0 . . . 0 . . 1 0 . . . 0 . 1 .",
            "x . . . . . x . x . . . . . x .",
            "12 . . . . . 13 12 | 13 . . . 17 . . . | 12 . . . . . 15 13 | 12 . 8 . . . . ."),
        // Olympus is the slow, heavy boss on top of everything else.
        new MusicTheme("Olympus", 45, 80,
            new[] { I, Six, FlatII, Five },
            "0 . . . 3 . . . 2 . 1 . 0 . . .",
            "0 . . 0 0 . . . 0 . . 0 0 . 7 .",
            "x . . x x . . . x . . x x . x .",
            "12 . 12 15 19 . . . | 15 . 15 12 8 . . . | 13 . 13 17 20 . . . | 19 . 14 11 7 . . ."),
    };
}
