/*
 * Builds the game's picture once. Every layer is created in the constructor and added to the
 * canvas back to front, so a child added later draws over those before it. Each player gets a
 * martian visual in player order, and each player who aims by hand also gets an aim visual kept in
 * _aims, which UpdateWalkMarkers reads to place the walk markers. The constructor ends by joining
 * its handlers to the engine's events, so from then on the engine's impacts, shots, damage,
 * lightning, power-ups and lava reach the renderer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MartianMortars.Game;

namespace MartianMortars.Rendering;

/// <summary>Builds the scene once, in the order it is drawn, and joins each handler to its event.</summary>
public sealed partial class GameRenderer
{
    /// <summary>
    /// Draws <paramref name="game"/> on <paramref name="canvas"/>, which is in play-area units
    /// (<see cref="Planet.WorldWidth"/> × <see cref="Planet.WorldHeight"/>).
    /// </summary>
    public GameRenderer(Canvas canvas, GameEngine game, WorldTheme theme)
    {
        _canvas = canvas;
        _game = game;
        _theme = theme;
        _rng = new Random();
        // Each layer is an empty canvas that is filled later. Hit testing is off on all of them,
        // so none of these layers takes mouse hits.
        _craters = new Canvas { IsHitTestVisible = false };
        _rockLayer = new Canvas { IsHitTestVisible = false };
        _rockScars = new Canvas { IsHitTestVisible = false };
        _dustLayer = new Canvas { IsHitTestVisible = false };
        _trailLayer = new Canvas { IsHitTestVisible = false };
        _shellLayer = new Canvas { IsHitTestVisible = false };
        _forecastLayer = new Canvas { IsHitTestVisible = false };
        _asteroidLayer = new Canvas { IsHitTestVisible = false };
        _powerUpLayer = new Canvas { IsHitTestVisible = false };
        _stormClouds = new Canvas { IsHitTestVisible = false };
        _boltLayer = new Canvas { IsHitTestVisible = false };
        _lavaCrust = new Canvas { IsHitTestVisible = false };
        _lavaGlow = new Canvas { IsHitTestVisible = false };
        _lavaBlobLayer = new Canvas { IsHitTestVisible = false };
        _tornadoLayer = new Canvas { IsHitTestVisible = false };
        _stormGlow = new Ellipse();
        _funnel = new Polygon();
        _tornadoSkirt = new Ellipse();
        // Both covers start at Opacity 0. The gale haze goes in behind the clouds and the planet,
        // and the flash goes in front of everything else.
        _galeHaze = Cover(Colors.Black);
        _flash = Cover(Colors.White);
        // The blast gradient runs from a nearly opaque centre (alpha 232), through alpha 192 at
        // 0.45 of the radius, to fully transparent at the rim.
        _blastBrush = new RadialGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(232, 255, 246, 200), 0),
            new(Color.FromArgb(192, LavaOrange.R, LavaOrange.G, LavaOrange.B), 0.45),
            new(Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B), 1),
        });

        // Back to front: the sky, the planet and what lies on it, the martians, then what flies.
        _canvas.Children.Clear();
        // Sky, stars and sky bodies are the backmost layers. The gale haze is added right after
        // them, so the planet and everything added later draw over it.
        AddSky();
        AddStars();
        AddSkyBodies();
        _canvas.Children.Add(_galeHaze);
        BuildStormClouds();
        _canvas.Children.Add(_stormClouds);
        AddPlanet();
        _canvas.Children.Add(_lavaCrust);
        _canvas.Children.Add(_lavaGlow);
        // The storm zone is kept in a field and stacked above the lava layers and below the
        // forecast and tornado layers.
        _stormZone = BuildStormZone();
        _canvas.Children.Add(_stormZone);
        _canvas.Children.Add(_forecastLayer);
        BuildTornado();
        _canvas.Children.Add(_tornadoLayer);

        // One visual per player, in the same order as game.Players and coloured by Skins[i], so
        // Skins needs at least as many entries as there are players.
        _martians = [.. game.Players.Select((p, i) => new MartianVisual(p, Skins[i]))];
        foreach (var m in _martians)
        {
            // Mortar, body, then dome, so each martian's dome draws over its body and its body
            // over its mortar.
            _canvas.Children.Add(m.Mortar);
            _canvas.Children.Add(m.Body);
            _canvas.Children.Add(m.Dome);
        }
        _canvas.Children.Add(_powerUpLayer);
        // Only players who aim by hand get an aim visual. In a two-player match it takes that
        // player's colour so each guide shows whose it is; otherwise it is white.
        for (int i = 0; i < game.Players.Count; i++)
            if (!game.Players[i].IsComputer)
                AddAim(game.Players[i], game.TwoPlayer ? Skins[i] : Colors.White);

        // Dust, trails, lava blobs, asteroids, shells and bolts all sit above the martians and the
        // aim guides, and the flash is added last so it covers the whole scene.
        AddDust();
        _canvas.Children.Add(_trailLayer);
        _canvas.Children.Add(_lavaBlobLayer);
        _canvas.Children.Add(_asteroidLayer);
        _canvas.Children.Add(_shellLayer);
        _canvas.Children.Add(_boltLayer);
        _canvas.Children.Add(_flash);

        // One transform on the whole canvas, so shifting it moves every layer at once.
        _shake = new TranslateTransform();
        _canvas.RenderTransform = _shake;

        // The handlers are joined last, once every layer and visual they use has been built.
        game.Impact += OnImpact;
        game.ShotFired += OnShotFired;
        game.PlayerDamaged += OnPlayerDamaged;
        game.DomeCracked += OnDomeCracked;
        game.DomeShattered += OnDomeShattered;
        game.LightningStruck += OnLightningStruck;
        game.PowerUpCollected += OnPowerUpCollected;
        game.LavaSplat += OnLavaSplat;
        game.VentSealed += OnVentSealed;
    }

    /// <summary>A see-through sheet over the whole scenery, for the gale's gloom and the lightning's flash.</summary>
    private static Rectangle Cover(Color colour)
    {
        // The sheet starts at (-640, -40) and runs 2480 × 780, so it reaches left of and above the
        // canvas origin and ends at x = 1840, y = 740.
        var sheet = new Rectangle
        {
            Width = 2480, Height = 780, Fill = new SolidColorBrush(colour), Opacity = 0, IsHitTestVisible = false
        };
        Canvas.SetLeft(sheet, -640);
        Canvas.SetTop(sheet, -40);
        return sheet;
    }

    /// <summary>The aiming guide, its reticle and readout, and the walk marker, for a player who aims by hand.</summary>
    private void AddAim(Player player, Color colour)
    {
        // One brush is shared by the guide, reticle, readout and walk marker, so all four show the
        // same colour.
        var brush = new SolidColorBrush(colour);
        // The marker triangle points down with its tip at (0, 0), so setting its Left and Top to a
        // ground point stands the tip on the ground. It starts collapsed until a walk begins.
        var aim = new AimVisual(player,
            new Line { Stroke = brush, StrokeThickness = 2, StrokeDashArray = [4, 3], IsHitTestVisible = false },
            new Ellipse { Width = 14, Height = 14, Stroke = brush, StrokeThickness = 2, IsHitTestVisible = false },
            new TextBlock
            {
                Width = 160, TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = brush, IsHitTestVisible = false
            },
            new Polygon
            {
                Points = new PointCollection { new(-7, -14), new(7, -14), new(0, 0) },
                Fill = brush, Opacity = 0.8, IsHitTestVisible = false, Visibility = Visibility.Collapsed
            });
        // All four go straight onto the main canvas in this order, between the power-ups and the
        // dust.
        foreach (var e in new UIElement[] { aim.Guide, aim.Reticle, aim.Readout, aim.WalkTarget })
            _canvas.Children.Add(e);
        // _aims is the list that UpdateWalkMarkers walks through.
        _aims.Add(aim);
    }

    /// <summary>Stands each walk marker on the ground where its player is walking to, and hides it otherwise.</summary>
    private void UpdateWalkMarkers()
    {
        foreach (var a in _aims)
        {
            var player = a.Player;
            // A marker shows only for a living player who has a walk target, so a dead player's
            // target is ignored.
            bool walking = player.IsAlive && player.WalkTarget is not null;
            a.WalkTarget.Visibility = walking ? Visibility.Visible : Visibility.Collapsed;
            if (!walking) continue;
            // The target is clamped to the player's MinX..MaxX before the ground is looked up. For
            // example, a target of 900 with MaxX 800 puts the marker at the ground point for 800.
            var ground = _game.Planet.GroundPoint(Math.Clamp(player.WalkTarget!.Value, player.MinX, player.MaxX));
            Canvas.SetLeft(a.WalkTarget, ground.X);
            Canvas.SetTop(a.WalkTarget, ground.Y);
        }
    }
}
