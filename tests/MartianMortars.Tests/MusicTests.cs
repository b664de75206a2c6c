/*
 * Tests the generated music by reading samples straight from MusicPlayer.
 */
using MartianMortars.Audio;
using Xunit;

namespace MartianMortars.Tests;

public class MusicTests
{
    private static float Loudest(MusicPlayer music, double seconds)
    {
        // Two floats per frame at 44,100 frames a second, so 0.5 s is 44,100 floats. Read must
        // fill every one of them.
        var buffer = new float[(int)(seconds * 44_100) * 2];
        Assert.Equal(buffer.Length, music.Read(buffer, 0, buffer.Length));
        return buffer.Max(MathF.Abs);
    }

    [Fact]
    public void MusicIsSilentUntilAThemeIsAskedForAndPlaysAfter()
    {
        var music = new MusicPlayer { Intensity = 0.6f };
        // Before Play is called every sample is zero, even with Intensity set.
        Assert.Equal(0f, Loudest(music, 0.5));
        music.Play(MusicThemes.Title);
        Assert.Same(MusicThemes.Title, music.Wanted);
        Assert.True(Loudest(music, 2) > 0.01f);
    }

    [Fact]
    public void EveryThemeIsReadable()
    {
        foreach (var theme in MusicThemes.Rivals.Append(MusicThemes.Title).Append(MusicThemes.TwoPlayers))
        {
            // Every theme needs 16 kick steps and three entries per chord, and there must be one
            // rival theme for each campaign rival.
            Assert.Equal(16, theme.KickSteps.Length);
            Assert.All(theme.Chords, chord => Assert.Equal(3, chord.Length));
        }
        Assert.Equal(Game.Campaign.Rivals.Count, MusicThemes.Rivals.Count);
    }
}
