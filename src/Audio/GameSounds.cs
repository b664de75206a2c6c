/*
 * Turns the game engine's events and frame-to-frame state changes into sound effects on a
 * SoundBoard. The constructor subscribes to one-off engine events, and each of those plays a sound
 * straight away. Update, called every frame, compares the engine's state with what it saw the
 * frame before and plays a sound only on the edge where a condition starts. Every sound gets a
 * slightly randomised pitch from Vary and a stereo pan from PanAt, based on where it happens.
 */
using System.Windows;
using MartianMortars.Game;

namespace MartianMortars.Audio;

/// <summary>
/// Everything the arena plays: which effect each event calls and how loudly,
/// at what pitch and panned to where on the planet.
/// </summary>
public sealed class GameSounds
{
    private readonly GameEngine _game;
    private readonly SoundBoard _board;
    private readonly Random _rng = new();
    private readonly Dictionary<Player, bool> _loaded = [];
    private int _asteroidCount;
    private bool _stormBrewing, _windstorm;
    private VentPhase? _ventPhase;
    private GamePhase _phase;

    public GameSounds(GameEngine game, SoundBoard board)
    {
        _game = game;
        _board = board;
        // These loaded flags are snapshotted here so the first Update doesn't play a reload for
        // anyone already loaded. Update looks each player up in this map, so it relies on the
        // players being the ones present at construction.
        foreach (Player p in game.Players) _loaded[p] = p.IsLoaded;
        _phase = game.Phase;

        game.ShotFired += OnShotFired;
        game.Impact += OnImpact;
        game.LightningStruck += (at, _) => _board.Play(Sound.Thunder, 0.9, Vary(0.03), PanAt(at));
        game.LavaSplat += at => _board.Play(Sound.LavaSplat, 0.18, Vary(0.15), PanAt(at));
        game.DomeCracked += p => _board.Play(Sound.DomeCrack, 0.45, Vary(0.05), PanAt(p.Base));
        game.DomeShattered += p => _board.Play(Sound.DomeShatter, 0.55, Vary(0.05), PanAt(p.Base));
        game.PowerUpCollected += (p, _) => _board.Play(Sound.PowerUp,
            p.IsComputer ? 0.3 : 0.4, p.IsComputer ? 0.8 : 1, PanAt(p.Base));
    }

    /// <summary>Once a frame: plays what has changed since the last one, and remembers it.</summary>
    public void Update()
    {
        foreach (Player p in _game.Players)
        {
            if (p.IsLoaded && !_loaded[p])
                _board.Play(Sound.Reloaded, p.IsComputer ? 0.25 : 0.35, Vary(0.04), PanAt(p.Base));
            _loaded[p] = p.IsLoaded;
        }

        var asteroids = _game.Asteroids;
        // Only asteroids added since the last frame get a sound, on the assumption that new ones
        // are appended to the end of the list.
        for (int i = _asteroidCount; i < asteroids.Count; i++)
            _board.Play(Sound.AsteroidFall, 0.5, Vary(0.06), PanAt(asteroids[i].Target));
        _asteroidCount = asteroids.Count;

        bool brewing = _game.StormCountdown != null;
        if (brewing && !_stormBrewing) _board.Play(Sound.StormBrewing, 0.6, Vary(0.03), PanAt(_game.Summit));
        _stormBrewing = brewing;

        bool windstorm = _game.WindstormLeft != null;
        if (windstorm && !_windstorm)
            _board.Play(Sound.Windstorm, 0.5, Vary(0.02), PanAt(new Point(_game.Tornado?.X ?? Planet.WorldWidth / 2, 0)));
        _windstorm = windstorm;

        var vent = _game.Vent;
        if (vent?.Phase == VentPhase.Erupting && _ventPhase != VentPhase.Erupting)
            _board.Play(Sound.Eruption, 0.6, Vary(0.04), PanAt(_game.Planet.SurfacePoint(vent.X)));
        _ventPhase = vent?.Phase;

        if (_game.Phase == GamePhase.GameOver && _phase != GamePhase.GameOver)
        {
            var winner = _game.Winner;
            // In two-player any winner counts as a victory. Solo, only a human winner does.
            bool won = winner != null && (_game.TwoPlayer || !winner.IsComputer);
            // A draw (no winner) plays centred, with pan 0.
            _board.Play(won ? Sound.Victory : Sound.Defeat, 0.6, 1, winner == null ? 0 : PanAt(winner.Base));
        }
        _phase = _game.Phase;
    }

    private void OnShotFired(Shell shell) =>
        _board.Play(shell.IsHeavy ? Sound.HeavyFire : Sound.Fire, 0.55, Vary(0.05), PanAt(shell.Position));

    private void OnImpact(Point at, double radius) =>
        _board.Play(Sound.Explosion, Math.Clamp(0.4 + 0.3 * (radius / GameEngine.BlastRadius), 0.4, 0.85),
            Vary(0.05) / Math.Sqrt(radius / GameEngine.BlastRadius), PanAt(at));

    /// <summary>A slightly different pitch each time, so the same sound played twice running
    /// doesn't sound like it stuck and was heard twice.</summary>
    private double Vary(double spread) => 1 + (_rng.NextDouble() * 2 - 1) * spread;

    /// <summary>
    /// X of 0 pans to -0.7, half of WorldWidth pans to 0, and WorldWidth pans to 0.7. Positions
    /// outside the world are clamped.
    /// </summary>
    private static double PanAt(Point at) => Math.Clamp(at.X / Planet.WorldWidth * 2 - 1, -1, 1) * 0.7;
}
