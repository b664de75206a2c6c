using MartianMortars.Game;

namespace MartianMortars.Audio;

/// <summary>
/// Turns what the match is doing into how far up the score to turn the music's intensity.
/// </summary>
public sealed class MusicDirector
{
    const float MatchBase = 0.42f;
    const float TitleLevel = 0.42f;
    const float LessonLevel = 0.1f;
    const float IntroLevel = 0.15f;
    const float FinalBlowLevel = 0.12f;  // with a player already beaten
    const float GameOverLevel = 0.05f;

    const float HazardShare = 0.2f;   // a meteor, a storm building, a storm over you, the vent
    const float DangerShare = 0.3f;   // scaled by the most hurt human
    const float ClosingShare = 0.14f; // and by the closest anyone is to beaten
    GameEngine _game;
    MusicPlayer _music;

    public MusicDirector(GameEngine game, MusicPlayer music)
    {
        _game = game;
        _music = music;
    }

    /// <summary>Set once per update.</summary>
    public void Update(bool attract, bool waiting) =>
        _music.Intensity = attract ? TitleLevel : (_game.Practice ? LessonLevel
            : waiting ? IntroLevel
            : _game.Phase == GamePhase.GameOver ? GameOverLevel
            : _game.Phase == GamePhase.Ending ? FinalBlowLevel
            : InMatch());

    private float InMatch()
    {
        bool hazard = _game.Asteroids.Count > 0 || _game.AsteroidForecast.Count > 0
            || _game.StormCountdown != null || _game.WindstormWarning != null
            || _game.WindstormLeft != null || _game.Tornado != null || _game.Vent != null;
        // Min throws when no player is human, so a match here needs at least one. A human at a
        // quarter of MaxHealth gives 0.75, which adds 0.225.
        float humanDanger = 1f - (float)(_game.Players.Where(p => !p.IsComputer).Min(p => p.Health) / Player.MaxHealth);
        float closing = 1f - (float)(_game.Players.Min(p => p.Health) / Player.MaxHealth);
        // Every share at full adds up to 0.42 + 0.2 + 0.3 + 0.14 = 1.06. A calm match at full
        // health sits at 0.42, the title's level.
        return MatchBase + (hazard ? HazardShare : 0f) + humanDanger * DangerShare + closing * ClosingShare;
    }
}
