/*
 * Draws the game world onto WPF canvas layers and keeps them in step with the game engine's state
 * every frame. Scenery such as the sky, stars, mountain ranges, planet disc, craters, rocks and
 * outcrops is built by the Add and Build methods into layers. Update then runs once per frame and
 * compares the engine's live collections (shells, asteroids, power-ups, lava blobs, explosions)
 * with dictionaries or pools of visuals, creating, moving and dropping elements to match. The On
 * methods react to single game moments by spawning short-lived animated elements, each of which
 * removes itself when its fade completes. A shared decaying screen shake is raised by impacts,
 * lightning and eruptions and is applied by UpdateShake.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MartianMortars.Game;

namespace MartianMortars.Rendering;

/// <summary>
/// Renders the game world onto a WPF canvas.
/// </summary>
public sealed partial class GameRenderer
{
    /// <summary>Player colours, by player index.</summary>
    public static Color[] Skins { get; set; } =
    [
        Color.FromRgb(124, 219, 90),   // Leaf Green
        Color.FromRgb(185, 140, 255),  // Violet
    ];
    /// <summary>Colour of the protective dome — the same glass everywhere.</summary>
    public static readonly Color Glass = Color.FromRgb(159, 232, 255);

    /// <summary>
    /// SceneryLeft plus SceneryWidth equals SceneryRight (-600 + 2400 = 1800); star placement and
    /// the dust wrap-around in UpdateDust use only the left edge and the width, so the three must
    /// stay consistent.
    /// </summary>
    private const double SceneryLeft = -600, SceneryRight = 1800, SceneryWidth = 2400;
    /// <summary>
    /// Seconds a shake takes to die away, also used as the length of the lightning flash; the live
    /// shake strength is scaled by _shakeLeft / ShakeDuration, so it falls linearly to zero.
    /// </summary>
    private const double ShakeDuration = 0.35;
    private static readonly Color Electric = Color.FromRgb(159, 216, 255);
    private static readonly Color LavaYellow = Color.FromRgb(255, 230, 122);
    private static readonly Color LavaOrange = Color.FromRgb(255, 122, 26);
    private static readonly Color LavaRed = Color.FromRgb(200, 34, 10);
    private static readonly Color Crust = Color.FromRgb(42, 26, 22);

    /// <summary>
    /// Per-player aiming elements: Guide, Reticle and Readout are shown or hidden together in
    /// UpdateAimGuide, and all four are recoloured together in RefreshColours.
    /// </summary>
    private sealed record AimVisual(Player Player, Line Guide, Ellipse Reticle, TextBlock Readout, Polygon WalkTarget);

    /// <summary>
    /// Sway comes before Place in the root's transform group, so the box swings about its shackle
    /// in local space before being moved to its world position; Phase is a random 0–10 offset that
    /// keeps boxes from swinging and pulsing in unison.
    /// </summary>
    private sealed record PowerUpVisual(Canvas Root, TranslateTransform Place, RotateTransform Sway,
        Canvas Chute, Ellipse Glow, double Phase);

    /// <summary>
    /// Tail is a line from the blob's local origin back along its velocity, reset every frame in
    /// UpdateLavaBlobs.
    /// </summary>
    private sealed record BlobVisual(Canvas Root, TranslateTransform Place, Line Tail);

    /// <summary>
    /// A class rather than a record because TrailCount changes: it counts how many of the shell's
    /// trail points have already been copied into Trail, so AppendTrail only adds the new ones.
    /// </summary>
    private sealed class ShellVisual(Ellipse ball, Polyline trail, Polygon offscreen)
    {
        public Ellipse Ball { get; } = ball;
        public Polyline Trail { get; } = trail;
        public Polygon Offscreen { get; } = offscreen;
        public int TrailCount { get; set; }
    }

    /// <summary>
    /// _craters is clipped to the planet disc in AddPlanet and _rockScars to the outcrop outlines
    /// in AddOutcrops, so anything added to them shows only inside those shapes; _rockLayer holds
    /// the boulders.
    /// </summary>
    private readonly Canvas _canvas, _craters, _rockLayer, _rockScars;
    private readonly GameEngine _game;
    private readonly WorldTheme _theme;
    private readonly Random _rng;
    /// <summary>
    /// Offset rewritten every frame by UpdateShake with a fresh random value in each axis.
    /// </summary>
    private readonly TranslateTransform _shake;
    private readonly Canvas _dustLayer;
    /// <summary>
    /// Parallax scales how fast each mote drifts with the wind; Size is its resting diameter, which
    /// UpdateDust stretches horizontally in strong wind.
    /// </summary>
    private readonly List<(Ellipse Element, double Parallax, double Size)> _dust = [];
    private readonly Rectangle _galeHaze;
    /// <summary>
    /// Stars that twinkle: their resting opacity, angular speed in radians per second and a phase
    /// offset so they do not pulse together.
    /// </summary>
    private readonly List<(Ellipse Element, double Base, double Speed, double Phase)> _twinklers = [];
    /// <summary>
    /// Every rock placed by AddRock, with its ground point and size; BlastRocks searches and
    /// removes from this list, so a rock missing from it is no longer considered for blasting.
    /// </summary>
    private readonly List<(Canvas Root, Point Base, double Size)> _rocks = [];

    /// <summary>
    /// Zero means no frame has been drawn yet, which makes the first frame's dt zero.
    /// </summary>
    private double _lastTime;
    /// <summary>
    /// _shakeStrength is the peak offset in pixels and _shakeLeft the seconds remaining; impacts
    /// compare against their product ratio to decide whether to restart the shake.
    /// </summary>
    private double _shakeLeft, _shakeStrength;

    private readonly MartianVisual[] _martians;
    private readonly Brush _blastBrush;
    /// <summary>
    /// A pool of blast ellipses matched by index to the engine's explosions; it grows when needed
    /// and never shrinks, spare entries are just collapsed.
    /// </summary>
    private readonly List<Ellipse> _blasts = [];
    private readonly List<AimVisual> _aims = [];
    private readonly Canvas _trailLayer, _shellLayer;
    /// <summary>
    /// Visuals keyed by the engine's shell objects; an entry is removed as soon as its shell leaves
    /// the engine's list.
    /// </summary>
    private readonly Dictionary<Shell, ShellVisual> _shellVisuals = [];
    /// <summary>
    /// The newest trail for each player; it stays on screen after its shell lands and is removed
    /// only when that player fires again, so each player leaves at most one finished trail.
    /// </summary>
    private readonly Dictionary<Player, Polyline> _lastTrails = [];
    private readonly Canvas _forecastLayer;
    /// <summary>
    /// Starts at -1 so the markers are built on the first frame whenever the engine's version
    /// differs from -1.
    /// </summary>
    private int _shownForecastVersion = -1;
    private readonly Canvas _asteroidLayer;
    private readonly Dictionary<Asteroid, (Polygon Body, Line Streak)> _asteroidVisuals = [];
    private readonly Canvas _powerUpLayer;
    private readonly Dictionary<PowerUp, PowerUpVisual> _powerUpVisuals = [];
    private readonly Canvas _stormClouds;
    private readonly Ellipse _stormGlow;
    private readonly Polyline _stormZone;
    private readonly Canvas _boltLayer;
    private readonly Rectangle _flash;
    /// <summary>
    /// Height of the storm cloud bank's centre; lightning strokes start just below it, at CloudY +
    /// 15.
    /// </summary>
    private const double CloudY = 90;

    private readonly Canvas _lavaCrust, _lavaGlow, _lavaBlobLayer;
    private readonly Dictionary<LavaBlob, BlobVisual> _blobVisuals = [];
    private readonly List<(Ellipse Element, double Rate, double Offset, double Sway)> _magmaBubbles = [];
    /// <summary>
    /// The conduit, fountain, pool and halo fields stay null until BuildVent runs; UpdateLava only
    /// dereferences them after a vent has been shown, which is why the null-forgiving operators
    /// hold.
    /// </summary>
    private Canvas? _conduit;
    private RectangleGeometry? _conduitClip;
    private Polygon? _fountain;
    private ScaleTransform? _fountainSpurt;
    private LavaVent? _shownVent;
    private Ellipse? _ventPool, _ventHalo;
    /// <summary>
    /// Fractional steam puffs carried between frames: heat times dt is added each frame and one
    /// puff is spawned per whole unit.
    /// </summary>
    private double _steamOwed;
    /// <summary>
    /// The vent phase drawn last frame, compared with the current phase to spot the moment an
    /// eruption starts.
    /// </summary>
    private VentPhase _shownPhase = VentPhase.Creeping;
    /// <summary>
    /// Length of the magma shaft below the vent mouth, in the conduit's local units.
    /// </summary>
    private const double ConduitDepth = 170;
    private readonly List<Ellipse> _tornadoRings = [];
    private readonly List<(Rectangle Element, double Slot, double Speed, double Angle)> _tornadoDebris = [];
    private readonly Canvas _tornadoLayer;
    private readonly Polygon _funnel;
    private readonly Ellipse _tornadoSkirt;
    /// <summary>
    /// Last known tornado position, kept after the tornado ends so the funnel fades out where it
    /// was rather than jumping.
    /// </summary>
    private double _tornadoX;

    /// <summary>Scales decorative camera movement, such as explosion shake and wind sway.</summary>
    public double MotionScale { get; set; } = 1;

    /// <summary>
    /// Call once per frame with a running time in seconds; each step reads engine state and
    /// rewrites the matching elements, and UpdateLava may raise the shake values, which UpdateShake
    /// then applies on the next frame because it runs earlier.
    /// </summary>
    public void Update(double time)
    {
        // dt is clamped to 0–0.05 s, so after a stall of, say, half a second, fades and shake
        // decay advance by only 0.05 s, and a time that goes backwards yields zero rather than a
        // negative step.
        double dt = _lastTime == 0 ? 0 : Math.Clamp(time - _lastTime, 0, 0.05);
        _lastTime = time;
        foreach (var m in _martians)
            m.Update();
        foreach (var (element, baseOpacity, speed, phase) in _twinklers)
            element.Opacity = baseOpacity * (0.55 + 0.45 * Math.Sin(time * speed + phase));
        UpdateShake(dt);
        UpdateAimGuide();
        UpdateWalkMarkers();
        UpdateShells();
        UpdateDust(dt);
        UpdateForecast(time);
        UpdateAsteroids();
        UpdatePowerUps(time);
        UpdateStorm(time, dt);
        UpdateTornado(time, dt);
        UpdateLava(time, dt);
        UpdateBlasts();
    }

    // --- Storm -----------------------------------------------------------

    private void BuildStormClouds()
    {
        // Fixed seed 5, so the cloud bank has the same layout every time it is built.
        var rng = new Random(5);
        double cx = Planet.WorldWidth / 2;
        _stormClouds.Opacity = 0;
        _stormGlow.Width = 220;
        _stormGlow.Height = 70;
        _stormGlow.Fill = new RadialGradientBrush(
            Color.FromArgb(192, Electric.R, Electric.G, Electric.B),
            Color.FromArgb(0, Electric.R, Electric.G, Electric.B));
        Place(_stormGlow, new Point(cx, 100));
        // Sixteen clouds; the glow is inserted after the ninth (i == 8), so it lies between the
        // back and front clouds and its flicker appears to come from inside the bank.
        for (int i = 0; i < 16; i++)
        {
            double size = 90 + rng.NextDouble() * 100;
            // shade lies in 34–61, so the bluish tint (green 4 lower, blue 16 higher) stays within
            // 30–77 and never overflows a byte.
            byte shade = (byte)(34 + rng.Next(28));
            var color = Color.FromArgb(255, shade, (byte)(shade - 4), (byte)(shade + 16));
            var cloud = new Ellipse
            {
                Width = size,
                Height = size * (0.45 + rng.NextDouble() * 0.2)
            };
            // Opaque in the middle, alpha 232 at 60% of the radius and transparent at the edge, so
            // neighbouring clouds merge softly; the offset origin puts the bright spot up and to
            // the left.
            cloud.Fill = new RadialGradientBrush(
                new GradientStopCollection
                {
                    new(color, 0),
                    new(Color.FromArgb(232, color.R, color.G, color.B), 0.6),
                    new(Color.FromArgb(0, color.R, color.G, color.B), 1),
                }) { GradientOrigin = new Point(0.45, 0.35) };
            // Clouds spread ±150 px around the world centre and ±20 px around CloudY.
            Place(cloud, new Point(cx + (rng.NextDouble() - 0.5) * 300,
                CloudY + (rng.NextDouble() - 0.5) * 40));
            _stormClouds.Children.Add(cloud);
            if (i == 8)
                _stormClouds.Children.Add(_stormGlow);
        }
    }

    /// <summary>
    /// Builds the glowing dashed line that marks the lightning zone: 41 points along the surface
    /// from LightningReach left to LightningReach right of the world centre, each pushed 4 px
    /// outward along the surface normal.
    /// </summary>
    private Polyline BuildStormZone()
    {
        var planet = _game.Planet;
        double centre = Planet.WorldWidth / 2;
        double half = GameEngine.LightningReach;
        const int steps = 40;
        // Dash lengths are multiples of the stroke thickness, so with 9 px thickness each dash is
        // 9 px and each gap 5.4 px.
        var line = new Polyline { Points = new PointCollection(), StrokeThickness = 9, StrokeDashArray = [1, 0.6] };
        // Absolute mapping pins the transparent ends of the gradient to the true ends of the zone,
        // fading the line out at both edges.
        line.Stroke = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Color.FromArgb(0, Electric.R, Electric.G, Electric.B), 0),
                new(Color.FromArgb(255, Electric.R, Electric.G, Electric.B), 0.5),
                new(Color.FromArgb(0, Electric.R, Electric.G, Electric.B), 1),
            },
            new Point(centre - half, 0), new Point(centre + half, 0))
        { MappingMode = BrushMappingMode.Absolute };
        for (int i = 0; i <= steps; i++)
        {
            // x walks the zone in equal steps of 2 * half / 40; with a reach of 200, for example,
            // that is every 10 px.
            double x = centre - half + 2 * half * i / steps;
            var p = planet.SurfacePoint(x);
            line.Points.Add(p + planet.NormalAt(p) * 4);
        }
        // Hidden until a storm countdown starts; UpdateStorm shows it.
        line.Visibility = Visibility.Collapsed;
        return line;
    }

    private void UpdateStorm(double time, double dt)
    {
        // StormCountdown has a value only while a storm warning is running; otherwise the storm
        // visuals fade away.
        if (_game.StormCountdown is { } remaining)
        {
            // strength climbs from 0 to 1 as the countdown runs down; halfway through it is 0.5,
            // and strength * 2 already caps the cloud opacity at 0.95.
            double strength = 1 - remaining / GameEngine.StormWarningTime;
            _stormClouds.Opacity = Math.Min(0.95, strength * 2);
            // Lightning flickers inside the cloud bank.
            _stormGlow.Opacity = _rng.NextDouble() < 0.08 + strength * 0.25 ? 0.4 + strength * 0.6 : 0.05;
            _stormZone.Visibility = Visibility.Visible;
            // The pulse quickens from 8 to 22 radians per second as the storm gathers, while
            // opacity stays between 0.4 and 1.
            _stormZone.Opacity = 0.7 + 0.3 * Math.Sin(time * (8 + strength * 14));
        }
        else
        {
            // Clouds fade at 0.8 opacity per second, so a full 0.95 bank clears in about 1.2 s.
            _stormClouds.Opacity = Math.Max(0, _stormClouds.Opacity - dt * 0.8);
            _stormGlow.Opacity = 0;
            _stormZone.Visibility = Visibility.Collapsed;
        }
    }

    private void OnLightningStruck(Point at, IReadOnlyList<(Player Player, double Damage)> hurt)
    {
        // A jagged stroke from the cloud bank down to the surface, with a couple of
        // short forks, a branch from the strike to each martian it hurt, and a
        // brief flash over the whole scene.
        var from = new Point(at.X + (_rng.NextDouble() - 0.5) * 60, CloudY + 15);
        // The main stroke starts within ±30 px sideways of the strike point and is the heaviest,
        // at weight 1.
        AddBolt(JaggedPath(from, at, segments: 16, jitter: 22), 1);
        for (int i = 0; i < 2; i++)
        {
            // Forks branch off the main line's straight path at 30% and 60% of the way down.
            var fork = new Point(from.X + (at.X - from.X) * (0.3 + 0.3 * i),
                from.Y + (at.Y - from.Y) * (0.3 + 0.3 * i));
            // Each fork ends 50–110 px to a random side and 60–120 px lower than where it
            // branched.
            var end = fork + new Vector((_rng.Next(2) == 0 ? -1 : 1) * (50 + _rng.NextDouble() * 60),
                60 + _rng.NextDouble() * 60);
            AddBolt(JaggedPath(fork, end, 6, 12), 0.5);
        }
        // One lighter branch runs from the strike to every martian in the hurt list; an empty list
        // draws none.
        foreach (var (player, _) in hurt)
            AddBolt(JaggedPath(at, player.HitCenter, 10, 14), 0.7);

        // The flash flickers: 0.55 at once, down to 0.10 at 0.08 s, back up to 0.35 at 0.13 s,
        // then to zero at 0.35 s.
        var flare = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(ShakeDuration) };
        flare.KeyFrames.Add(new LinearDoubleKeyFrame(0.55, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        flare.KeyFrames.Add(new LinearDoubleKeyFrame(0.10, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.08))));
        flare.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.13))));
        flare.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(ShakeDuration))));
        // Starting a new animation on the same property replaces any flash still running, so
        // back-to-back strikes restart the flicker instead of stacking.
        _flash.BeginAnimation(UIElement.OpacityProperty, flare);

        // Unlike OnImpact, lightning sets the shake outright, replacing whatever shake was in
        // progress.
        _shakeStrength = 9;
        _shakeLeft = ShakeDuration;
    }

    /// <summary>
    /// Returns segments + 1 points from one end to the other with exact endpoints; every interior
    /// point sits on the straight line at an equal fraction and is pushed sideways along the
    /// perpendicular by up to ±jitter.
    /// </summary>
    private PointCollection JaggedPath(Point from, Point to, int segments, double jitter)
    {
        var span = to - from;
        // The span rotated by 90 degrees, normalised so jitter is measured in pixels.
        var perp = new Vector(-span.Y, span.X);
        perp.Normalize();
        var points = new PointCollection { from };
        for (int i = 1; i < segments; i++)
        {
            var along = from + span * (i / (double)segments);
            // Offsets are uniform in [-jitter, jitter); with jitter 22 an interior point can stray
            // up to 22 px either side.
            points.Add(along + perp * ((_rng.NextDouble() - 0.5) * 2 * jitter));
        }
        points.Add(to);
        return points;
    }

    /// <summary>Draws one bolt — a pale blue halo beneath a white core — and
    /// fades it over half a second.</summary>
    private void AddBolt(PointCollection points, double weight)
    {
        // Bolts ignore hit testing so they never block input on elements beneath.
        var bolt = new Canvas { IsHitTestVisible = false };
        // Halo alpha 112 and width 10 × weight; the white core below is 2.6 × weight, so a weight
        // of 0.5 gives a 5 px halo and a 1.3 px core.
        bolt.Children.Add(new Polyline
        {
            Points = points,
            Stroke = new SolidColorBrush(Color.FromArgb(112, Electric.R, Electric.G, Electric.B)),
            StrokeThickness = 10 * weight,
            StrokeLineJoin = PenLineJoin.Round,
        });
        bolt.Children.Add(new Polyline
        {
            Points = points,
            Stroke = Brushes.White,
            StrokeThickness = 2.6 * weight,
            StrokeLineJoin = PenLineJoin.Round,
        });
        _boltLayer.Children.Add(bolt);

        // The bolt flickers too: full, down to 0.2 at 0.07 s, full again at 0.12 s, then out by
        // 0.5 s.
        var fade = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(0.5) };
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.07))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.12))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
        // Removing the bolt when its fade completes keeps the layer from filling up with spent
        // bolts.
        fade.Completed += (_, _) => _boltLayer.Children.Remove(bolt);
        bolt.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // --- Power-ups -------------------------------------------------------

    /// <summary>Art for each box: glyph, colour, and the word painted on the box.</summary>
    public static (string Glyph, Color Tint, string Label) Describe(PowerUpKind kind) => kind switch
    {
        PowerUpKind.Repair => ("✚", Color.FromRgb(92, 224, 122), "REPAIR"),
        PowerUpKind.Dome => ("◠", Glass, "DOME"),
        PowerUpKind.RapidFire => ("⚡", Color.FromRgb(255, 216, 74), "RAPID"),
        _ => ("✸", Color.FromRgb(255, 122, 58), "HEAVY"),
    };

    /// <summary>
    /// Diffs the engine's power-ups against the visuals: the first loop drops visuals whose box is
    /// gone, and the second creates missing visuals and updates the rest.
    /// </summary>
    private void UpdatePowerUps(double time)
    {
        var live = _game.PowerUps;
        // The keys are copied with ToList before the loop because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var u in _powerUpVisuals.Keys.Where(u => !live.Contains(u)).ToList())
        {
            _powerUpLayer.Children.Remove(_powerUpVisuals[u].Root);
            _powerUpVisuals.Remove(u);
        }
        foreach (var u in live)
        {
            // A visual is created the first frame a box appears; CreatePowerUpVisual also adds it
            // to the layer.
            if (!_powerUpVisuals.TryGetValue(u, out var v))
            {
                v = CreatePowerUpVisual(u);
                _powerUpVisuals[u] = v;
            }
            v.Place.X = u.Position.X;
            v.Place.Y = u.Position.Y;

            bool dropping = !u.Landed;
            // The parachute is shown only while falling and the ground glow only after landing.
            v.Chute.Visibility = dropping ? Visibility.Visible : Visibility.Collapsed;
            v.Glow.Visibility = dropping ? Visibility.Collapsed : Visibility.Visible;
            // While falling the rig swings ±7 degrees at 2.2 radians per second; once landed it
            // stands still.
            v.Sway.Angle = dropping ? 7 * Math.Sin(time * 2.2 + v.Phase) : 0;
            // The glow pulses between 0.1 and 0.6 opacity, offset by each box's phase.
            v.Glow.Opacity = 0.35 + 0.25 * Math.Sin(time * 5 + v.Phase);

            // The last few seconds of a missed box blink, to warn it's going.
            double remaining = PowerUp.GroundLifetime - u.GroundTime;
            // Blinks only in the last 3 seconds on the ground; if the lifetime were 10 s and the
            // box had been down 7.5 s, remaining is 2.5 and the box drops to 0.35 opacity whenever
            // the sine is negative, about twice a second.
            v.Root.Opacity = u.Landed && remaining < 3 && Math.Sin(time * 14) < 0
                ? 0.35 : 1;
        }
    }

    /// <summary>
    /// Builds the box art in local coordinates whose origin is the box's position: glow, parachute,
    /// gem with its glyph, and a caption below, all under one root canvas.
    /// </summary>
    private PowerUpVisual CreatePowerUpVisual(PowerUp u)
    {
        var (glyph, tint, label) = Describe(u.Kind);
        // The gem's rim colour is the tint at 45% brightness.
        var rim = Color.FromRgb((byte)(tint.R * 0.45), (byte)(tint.G * 0.45), (byte)(tint.B * 0.45));

        var glow = new Ellipse
        {
            Width = 46, Height = 46,
            Fill = new RadialGradientBrush(Color.FromArgb(192, tint.R, tint.G, tint.B),
                Color.FromArgb(0, tint.R, tint.G, tint.B))
        };
        // Offsets centre the 46 px glow on (0, -12), the same centre as the gem.
        Canvas.SetLeft(glow, -23);
        Canvas.SetTop(glow, -35);

        // The parachute canopy and its shroud lines, shown while it's in the air.
        var chute = new Canvas();
        // The canopy is an arc spanning x ±22 at y -44 with a scalloped bottom edge.
        chute.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M -22,-44 A 22,16 0 0 1 22,-44 Q 11,-40 0,-44 Q -11,-40 -22,-44 Z"),
            Fill = new SolidColorBrush(Color.FromArgb(208, 244, 236, 224)),
            Stroke = new SolidColorBrush(tint), StrokeThickness = 1.2,
        });
        // Three shroud lines run from the canopy's edges and middle at y -44 down to the top of
        // the gem near y -20.
        foreach (var (topX, bottomX) in new[] { (-21.0, -7.0), (0.0, 0.0), (21.0, 7.0) })
            chute.Children.Add(new Line
            {
                X1 = topX, Y1 = -44, X2 = bottomX, Y2 = -20,
                Stroke = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)), StrokeThickness = 0.8
            });

        var gem = new Ellipse
        {
            Width = 24, Height = 24,
            Fill = new RadialGradientBrush(tint, rim) { GradientOrigin = new Point(0.35, 0.3) },
            Stroke = Brushes.White, StrokeThickness = 1.5,
        };
        // The gem spans y -24 to 0, so its bottom sits on the origin, which is the box's position.
        Canvas.SetLeft(gem, -12);
        Canvas.SetTop(gem, -24);
        var glyphText = new TextBlock
        {
            Text = glyph, Width = 24, TextAlignment = TextAlignment.Center,
            FontSize = 14, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 16, 8))
        };
        Canvas.SetLeft(glyphText, -12);
        Canvas.SetTop(glyphText, -22);

        // The caption is 60 px wide and centred, just below the origin.
        var caption = new TextBlock
        {
            Text = label, Width = 60, TextAlignment = TextAlignment.Center,
            FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(tint)
        };
        Canvas.SetLeft(caption, -30);
        Canvas.SetTop(caption, 2);

        // The whole rig swings on the parachute's shackle until it lands.
        var sway = new RotateTransform { CenterY = -44 };
        var place = new TranslateTransform();
        // Transforms apply in child order: the sway rotates in local space, then the translation
        // moves the whole rig into the world.
        var root = new Canvas { RenderTransform = new TransformGroup { Children = { sway, place } } };
        foreach (var child in new UIElement[] { glow, chute, gem, glyphText, caption })
            root.Children.Add(child);
        _powerUpLayer.Children.Add(root);
        return new PowerUpVisual(root, place, sway, chute, glow, _rng.NextDouble() * 10);
    }

    private void OnPowerUpCollected(Player player, PowerUpKind kind)
    {
        // Uses the same glyph and colour as the box art, so the message matches the box that was
        // picked up.
        var (glyph, color, _) = Describe(kind);
        string text = kind switch
        {
            PowerUpKind.Repair => $"{glyph} +{Player.RepairAmount:0} HP",
            PowerUpKind.Dome => $"{glyph} DOME RESTORED",
            PowerUpKind.RapidFire => $"{glyph} RAPID FIRE!",
            _ => $"{glyph} HEAVY SHELLS ×{Player.HeavyShellCount}",
        };
        FloatText(player, text, color, 18);
    }

    // --- Creation --------------------------------------------------------

    private void AddDust()
    {
        // Dust is the surface's light colour at alpha 112; one brush is shared by all motes.
        var brush = new SolidColorBrush(Color.FromArgb(112, _theme.SurfaceLight.R, _theme.SurfaceLight.G, _theme.SurfaceLight.B));
        // Ninety motes scattered across the full scenery width and between y 30 and 510.
        for (int i = 0; i < 90; i++)
        {
            double size = 1.5 + _rng.NextDouble() * 2;
            var dot = new Ellipse { Width = size, Height = size, Fill = brush };
            Canvas.SetLeft(dot, SceneryLeft + _rng.NextDouble() * SceneryWidth);
            Canvas.SetTop(dot, 30 + _rng.NextDouble() * 480);
            _dustLayer.Children.Add(dot);
            // Parallax 2.5–5.5 multiplies the wind's drift, so motes move at different speeds.
            _dust.Add((dot, 2.5 + _rng.NextDouble() * 3, size));
        }
        _canvas.Children.Add(_dustLayer);
    }

    private void UpdateDust(double dt)
    {
        // exposure runs from 1 in calm air to 4 at the planet's maximum wind; the Math.Max guard
        // keeps a small or zero MaxWind from blowing it up. With wind 5 and MaxWind 10 it is 2.5.
        double exposure = 1 + 3 * Math.Abs(_game.Wind) / Math.Max(1, _game.Planet.MaxWind);
        foreach (var (element, parallax, size) in _dust)
        {
            // x is the mote's position measured from SceneryLeft, already moved along by this
            // frame's drift.
            double x = Canvas.GetLeft(element) + _game.Wind * parallax * dt - SceneryLeft;
            // The double modulo wraps in both directions, because C#'s % keeps the sign; x = -10
            // gives (-10 % 2400 + 2400) % 2400 = 2390, so the mote reappears at 1790 on the right.
            Canvas.SetLeft(element, SceneryLeft + ((x % SceneryWidth) + SceneryWidth) % SceneryWidth);
            // Only the width grows, so in strong wind the motes stretch into horizontal streaks.
            element.Width = size * exposure;
        }
        // The sky itself darkens while a windstorm blows, easing in and out.
        double target = _game.WindstormLeft is null ? 0 : 0.16;
        // Eases the haze toward its target at a rate of 2 per second; the Math.Min stops a long
        // frame from overshooting.
        _galeHaze.Opacity += (target - _galeHaze.Opacity) * Math.Min(1, dt * 2);
    }

    /// <summary>
    /// Blends every channel including alpha; t is expected in 0–1.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Draws the lava vent, its magma shaft, fountain and steam, plus the flying lava blobs,
    /// following the engine's vent and its phase.
    /// </summary>
    private void UpdateLava(double time, double dt)
    {
        var vent = _game.Vent;
        // A different vent object, or the vent going to or from null, triggers a rebuild;
        // comparing by reference means a new vent is picked up even if it looks like the old one.
        if (!ReferenceEquals(vent, _shownVent))
        {
            if (vent is not null) BuildVent(vent);
            _shownVent = vent;
            // Reset so that the next eruption of this vent jolts the screen.
            _shownPhase = VentPhase.Creeping;
        }
        // Blobs are updated before the vent check, so they keep flying and landing after the vent
        // has gone.
        UpdateLavaBlobs();
        if (vent is null)
        {
            // With no vent the crust and glow fade out together at 1.5 per second; their children
            // are cleared only once fully faded, so the vent does not vanish abruptly.
            _lavaCrust.Opacity = _lavaGlow.Opacity = Math.Max(0, _lavaGlow.Opacity - dt * 1.5);
            if (_lavaGlow.Opacity <= 0)
            {
                _lavaCrust.Children.Clear();
                _lavaGlow.Children.Clear();
            }
            return;
        }
        // Fires only on the frame the phase changes from Creeping to Erupting.
        if (vent.Phase == VentPhase.Erupting && _shownPhase == VentPhase.Creeping)
        {
            // The ground breaks open with a jolt.
            _shakeStrength = Math.Max(_shakeStrength * (_shakeLeft / ShakeDuration), 5);
            _shakeLeft = ShakeDuration;
        }
        _shownPhase = vent.Phase;
        UpdateMagma(vent, time);
        var mouth = _game.Planet.SurfacePoint(vent.X);
        // The product of two sines keeps breathe between 0.7 and 1.0 with an irregular flicker.
        double breathe = 0.85 + 0.15 * Math.Sin(time * 11) * Math.Sin(time * 7.3);

        double heat;
        switch (vent.Phase)
        {
            case VentPhase.Creeping:
                // grown runs from 0 to 1 over the creep time.
                double grown = vent.PhaseTime / LavaVent.CreepTime;
                // The crust shows at half opacity at once and reaches full at grown 0.5, while the
                // glow reaches full at grown of about 0.77.
                _lavaCrust.Opacity = Math.Min(1, 0.5 + grown) * breathe;
                _lavaGlow.Opacity = Math.Min(1, grown * 1.3) * breathe;
                // The halo grows from 40% to 100% of its size, scaled about its own centre.
                _ventHalo!.RenderTransform = new ScaleTransform(0.4 + 0.6 * grown, 0.4 + 0.6 * grown,
                    _ventHalo.Width / 2, _ventHalo.Height / 2);
                _ventPool!.Opacity = 0;
                // heat is steam puffs per second: 2 rising to 8 while creeping, 14 while erupting,
                // and 1 to 11 while cooling, depending on PoolHeat.
                heat = 2 + 6 * grown;
                break;
            case VentPhase.Erupting:
                _lavaCrust.Opacity = _lavaGlow.Opacity = breathe;
                _ventHalo!.RenderTransform = new ScaleTransform(1.2 * breathe, 1.2 * breathe,
                    _ventHalo.Width / 2, _ventHalo.Height / 2);
                _ventPool!.Opacity = 1;
                heat = 14;
                break;
            // Every phase other than Creeping and Erupting lands here, so the crust stays solid
            // while the glow dims with the pool's heat.
            default:
                double dies = vent.PoolHeat;
                _lavaCrust.Opacity = 1;
                _lavaGlow.Opacity = dies * breathe;
                heat = 10 * dies + 1;
                break;
        }

        double pool = vent.PoolHeat;
        // Rebuilt every frame outside Creeping so the pool's colour follows PoolHeat, from crust
        // brown at 0 to yellow-orange at 1.
        if (_ventPool is not null && vent.Phase != VentPhase.Creeping)
            _ventPool.Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(Lerp(Crust, LavaYellow, pool), 0.0),
                new(Lerp(Crust, LavaOrange, pool), 0.55),
                new(Lerp(Color.FromArgb(224, Crust.R, Crust.G, Crust.B), LavaRed, pool), 0.85),
                new(Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B), 1.0),
            });

        // With heat 14 at 60 frames per second, each frame adds about 0.23, so a puff appears
        // every four or five frames.
        _steamOwed += heat * dt;
        var normal = _game.Planet.NormalAt(mouth);
        // Along the ground at the mouth, perpendicular to the normal.
        var tangent = new Vector(-normal.Y, normal.X);
        while (_steamOwed >= 1)
        {
            double along = vent.Phase == VentPhase.Creeping ? 18 : 45;
            // Puffs start up to 18 px either side of the mouth while creeping and up to 45 px
            // otherwise, 2 px below the surface.
            var at = mouth + tangent * ((_rng.NextDouble() * 2 - 1) * along) - normal * 2;
            // Erupting puffs are 12–32 px across and others 12–22 px; all last 1.2–2 s.
            SpawnSteam(at, 12 + _rng.NextDouble() * (vent.Phase == VentPhase.Erupting ? 20 : 10),
                1.2 + _rng.NextDouble() * 0.8);
            _steamOwed -= 1;
        }
    }

    /// <summary>
    /// Builds the scenery for one vent: the pool, seven glowing cracks, the shaft, the fountain and
    /// the halo, all placed at the mouth and turned to match the ground.
    /// </summary>
    private void BuildVent(LavaVent vent)
    {
        // Clearing first keeps the art from a previous vent from piling up.
        _lavaCrust.Children.Clear();
        _lavaGlow.Children.Clear();
        var planet = _game.Planet;
        var mouth = planet.SurfacePoint(vent.X);
        var normal = planet.NormalAt(mouth);
        // Everything at the mouth is tilted to stand upright on the curve.
        double tilt = Math.Atan2(normal.X, -normal.Y) * 180 / Math.PI;
        // The pool is centred on the mouth horizontally and 2 px below it, and rotated about its
        // own centre (45, 11).
        _ventPool = new Ellipse { Width = 90, Height = 22, Opacity = 0 };
        _ventPool.RenderTransform = new RotateTransform(tilt, 45, 11);
        Canvas.SetLeft(_ventPool, mouth.X - 45);
        Canvas.SetTop(_ventPool, mouth.Y - 9);
        _lavaCrust.Children.Add(_ventPool);

        // Seeded with the vent's position, so a vent at the same place always gets the same
        // cracks.
        var rng = new Random((int)vent.X);
        for (int i = 0; i < 7; i++)
        {
            // The first four cracks alternate between 0 and 180 degrees, running along the ground
            // either way; the other three aim 60–120 degrees, down into the ground; each gets ±15
            // degrees of jitter.
            double heading = ((i < 4
                ? (i % 2 == 0 ? 0 : 180)
                : 60 + rng.NextDouble() * 60) + (rng.NextDouble() - 0.5) * 30) * Math.PI / 180;
            var direction = new Vector(Math.Cos(heading), Math.Sin(heading));
            // Turns the local heading into world space: its x part follows the ground's tangent
            // and its y part points opposite the normal, into the ground.
            var along = new Vector(-normal.Y, normal.X) * direction.X - normal * direction.Y;
            var points = new PointCollection { mouth };
            var at = mouth;
            // Four to seven segments, each 7–16 px long with up to ±4 px of sideways wobble.
            int segments = 4 + rng.Next(4);
            for (int seg = 0; seg < segments; seg++)
            {
                var wobble = new Vector(-along.Y, along.X) * ((rng.NextDouble() - 0.5) * 8);
                at += along * (7 + rng.NextDouble() * 9)
                      + wobble;
                points.Add(at);
            }
            // Each crack is drawn twice: a wide translucent orange stroke with a thin yellow core
            // over it.
            _lavaCrust.Children.Add(new Polyline
            {
                Points = points,
                Stroke = new SolidColorBrush(Color.FromArgb(144, LavaOrange.R, LavaOrange.G, LavaOrange.B)),
                StrokeThickness = 5,
                StrokeLineJoin = PenLineJoin.Round
            });
            _lavaCrust.Children.Add(new Polyline
            {
                Points = points,
                Stroke = new SolidColorBrush(LavaYellow),
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round
            });
        }

        // The conduit goes under the pool and cracks on the crust layer, while the fountain and
        // halo go on the glow layer.
        BuildMagmaConduit(mouth, tilt);
        BuildFountain(mouth, tilt);
        _ventHalo = new Ellipse
        {
            Width = 150,
            Height = 90,
            Fill = new RadialGradientBrush(
                Color.FromArgb(144, LavaOrange.R, LavaOrange.G, LavaOrange.B),
                Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B)),
        };
        Canvas.SetLeft(_ventHalo, mouth.X - 75);
        Canvas.SetTop(_ventHalo, mouth.Y - 50);
        _lavaGlow.Children.Add(_ventHalo);
        // Both layers start invisible; UpdateLava brings them up as the vent creeps.
        _lavaCrust.Opacity = _lavaGlow.Opacity = 0;
    }

    // --- The underground channel and the fountain -------------------------

    private void BuildMagmaConduit(Point mouth, double tilt)
    {
        // Drops the bubbles of any earlier vent before making new ones.
        _magmaBubbles.Clear();
        // The seed differs from BuildVent's by one, so the shaft's randomness does not repeat the
        // cracks'.
        var rng = new Random((int)mouth.X + 1);
        var canvas = new Canvas();
        // A glowing pit at the bottom of the shaft, and the stream narrowing as
        // it rises to the mouth.
        var pit = new Ellipse
        {
            Width = 120,
            Height = 54,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(LavaOrange, 0),
                new(Color.FromArgb(224, LavaRed.R, LavaRed.G, LavaRed.B), 0.5),
                new(Color.FromArgb(0, 96, 8, 4), 1)
            })
        };
        // Centres the pit on x 0, 15 px below the bottom of the shaft.
        Canvas.SetLeft(pit, -60);
        Canvas.SetTop(pit, ConduitDepth - 12);
        canvas.Children.Add(pit);
        // The stream is yellow at the mouth, orange by 30% of the way down and deep red at the
        // bottom.
        var stream = new Polygon
        {
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new(LavaYellow, 0),
                new(LavaOrange, 0.3),
                new(Color.FromArgb(232, LavaRed.R, LavaRed.G, LavaRed.B), 1)
            }, new Point(0.5, 0), new Point(0.5, 1))
        };
        stream.Points = new PointCollection();
        // The polygon runs down the left edge, then back up the right, widening from a half-width
        // of 5 at the mouth to 18 at the bottom, plus up to 4 px of jitter on each side.
        for (int seg = 0; seg <= 10; seg++)
        {
            double t = seg / 10.0;
            stream.Points.Add(new Point(-(5 + 13 * t) - rng.NextDouble() * 4, ConduitDepth * t));
        }
        for (int seg = 10; seg >= 0; seg--)
        {
            double t = seg / 10.0;
            stream.Points.Add(new Point(5 + 13 * t + rng.NextDouble() * 4, ConduitDepth * t));
        }
        canvas.Children.Add(stream);

        var bubbleBrush = new SolidColorBrush(Color.FromArgb(192, LavaYellow.R, LavaYellow.G, LavaYellow.B));
        for (int i = 0; i < 9; i++)
        {
            double size = 2.5 + rng.NextDouble() * 3.5;
            var bubble = new Ellipse { Width = size, Height = size, Fill = bubbleBrush };
            canvas.Children.Add(bubble);
            // Each bubble rises at 50–110 px per second from a random start height and keeps a
            // fixed sideways position between -1 and 1.
            _magmaBubbles.Add((bubble, 50 + rng.NextDouble() * 60, rng.NextDouble() * ConduitDepth,
                rng.NextDouble() * 2 - 1));
        }
        // The clip starts at the bottom of the shaft, so only the pit shows; UpdateMagma raises
        // the clip's top as the magma climbs.
        _conduitClip = new RectangleGeometry(new Rect(-80, ConduitDepth, 160, 80));
        canvas.Clip = _conduitClip;
        // Rotation happens before translation, so the shaft points straight into the ground at the
        // mouth; with tilt 0, local y grows downward.
        canvas.RenderTransform = new TransformGroup
        {
            Children = { new RotateTransform(tilt), new TranslateTransform(mouth.X, mouth.Y) }
        };
        _conduit = canvas;
        _lavaCrust.Children.Insert(0, canvas);
    }

    private void BuildFountain(Point mouth, double tilt)
    {
        // The spurt scale comes first in the group, so it stretches the fountain about its base at
        // the mouth before it is turned and placed.
        _fountainSpurt = new ScaleTransform(1, 1);
        // The jet's base spans x ±8 at y 0 and its tip reaches y -70, just above the mouth.
        var fountain = new Polygon
        {
            Points = new PointCollection
            {
                new(-8, 0), new(-11, -21), new(-6, -49), new(0, -70),
                new(6, -49), new(11, -21), new(8, 0)
            },
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new(LavaYellow, 0),
                new(LavaOrange, 0.35),
                new(Color.FromArgb(208, LavaRed.R, LavaRed.G, LavaRed.B), 0.75),
                new(Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B), 1)
            }, new Point(0.5, 1), new Point(0.5, 0)),
            Visibility = Visibility.Collapsed,
            RenderTransform = new TransformGroup
            {
                Children = { _fountainSpurt, new RotateTransform(tilt), new TranslateTransform(mouth.X, mouth.Y + 2) }
            }
        };
        _fountain = fountain;
        _lavaGlow.Children.Add(fountain);
    }

    /// <summary>
    /// Moves the visible magma up the shaft, dims it while cooling, rises the bubbles and makes the
    /// fountain flicker during an eruption.
    /// </summary>
    private void UpdateMagma(LavaVent vent, double time)
    {
        // The shaft fills up from beneath as the creep grows; the eruption
        // forces it all the way up out of the mouth.
        double rise = vent.Phase == VentPhase.Creeping
            ? 0.15 + 0.85 * Math.Pow(vent.PhaseTime / LavaVent.CreepTime, 1.4)
            : 1;
        // With rise 0.47, about 90 of the 170 px of the shaft stay hidden.
        double hidden = ConduitDepth * (1 - rise);
        // The extra 80 px below the shaft keep the pit inside the clip.
        _conduitClip!.Rect = new Rect(-80, hidden, 160, ConduitDepth - hidden + 80);
        // A cooling channel goes dark as the pool loses its heat.
        _conduit!.Opacity = vent.Phase == VentPhase.Cooling ? 0.2 + 0.8 * vent.PoolHeat : 1;

        foreach (var (bubble, rate, offset, sway) in _magmaBubbles)
        {
            // Bubbles rise from the bottom and wrap back to it; a bubble at rate 80 with offset 0
            // is 10 px above the bottom at t = 2 (160 % 170 = 160).
            double y = ConduitDepth - ((time * rate + offset) % ConduitDepth);
            // The same half-width rule as the stream, so bubbles stay inside it.
            double halfWidth = 5 + 13 * (y / ConduitDepth);
            // A factor of 0.7 keeps bubbles off the stream's ragged edges.
            Canvas.SetLeft(bubble, sway * halfWidth * 0.7 - bubble.Width / 2);
            Canvas.SetTop(bubble, y - bubble.Height / 2);
        }

        bool spurting = vent.Phase == VentPhase.Erupting;
        _fountain!.Visibility = spurting ? Visibility.Visible : Visibility.Collapsed;
        if (spurting)
        {
            // The fountain's height varies irregularly between 60% and 130%.
            _fountainSpurt!.ScaleY = 0.6 + 0.7 * Math.Abs(Math.Sin(time * 13) * Math.Sin(time * 5.1 + 1));
            // Its width sways between 85% and 115%.
            _fountainSpurt.ScaleX = 0.85 + 0.3 * Math.Sin(time * 17);
        }
    }

    /// <summary>
    /// Diffs the engine's lava blobs against their visuals in two passes; here new roots are added
    /// to the layer in this loop rather than in the create method.
    /// </summary>
    private void UpdateLavaBlobs()
    {
        var live = _game.LavaBlobs;
        // A snapshot copy lets the loop remove entries from the dictionary it is reading.
        foreach (var blob in _blobVisuals.Keys.Where(b => !live.Contains(b)).ToList())
        {
            _lavaBlobLayer.Children.Remove(_blobVisuals[blob].Root);
            _blobVisuals.Remove(blob);
        }
        foreach (var blob in live)
        {
            if (!_blobVisuals.TryGetValue(blob, out var v))
            {
                v = CreateBlobVisual(blob);
                _blobVisuals[blob] = v;
                _lavaBlobLayer.Children.Add(v.Root);
            }
            v.Place.X = blob.Position.X;
            v.Place.Y = blob.Position.Y;
            // The tail points back along the velocity: a blob moving at (200, -100) gets a tail to
            // (-14, 7).
            var wake = -blob.Velocity * 0.07;
            v.Tail.X2 = wake.X;
            v.Tail.Y2 = wake.Y;
        }
    }

    /// <summary>
    /// Every part scales with the blob's Size d: a 5d halo, a 2d core and a tail 1.4d thick; the
    /// halo goes in first and the core last, so the core is drawn over the tail.
    /// </summary>
    private BlobVisual CreateBlobVisual(LavaBlob blob)
    {
        double d = blob.Size;
        var halo = new Ellipse
        {
            Width = d * 5, Height = d * 5,
            Fill = new RadialGradientBrush(
                Color.FromArgb(112, LavaRed.R, LavaRed.G, LavaRed.B),
                Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B))
        };
        Canvas.SetLeft(halo, -d * 2.5);
        Canvas.SetTop(halo, -d * 2.5);
        var tail = new Line
        {
            StrokeThickness = d * 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = new SolidColorBrush(Color.FromArgb(160, 224, 48, 16)),
        };
        var core = new Ellipse { Width = d * 2, Height = d * 2, Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(LavaYellow, 0),
                new(LavaOrange, 0.35),
                new(LavaRed, 0.8),
                new(Color.FromRgb(106, 16, 6), 1)
            }) { GradientOrigin = new Point(0.4, 0.35) } };
        Canvas.SetLeft(core, -d);
        Canvas.SetTop(core, -d);
        var place = new TranslateTransform();
        var root = new Canvas { RenderTransform = place };
        root.Children.Add(halo);
        root.Children.Add(tail);
        root.Children.Add(core);
        return new BlobVisual(root, place, tail);
    }

    private void OnLavaSplat(Point at)
    {
        var molten = new Ellipse { Width = 16, Height = 16, Fill = new RadialGradientBrush(
                Color.FromArgb(224, LavaYellow.R, LavaYellow.G, LavaYellow.B),
                Color.FromArgb(0, LavaRed.R, LavaRed.G, LavaRed.B)) };
        // Start and end are the same point, so the splash only swells from 0.6 to 1.6 while fading
        // over 0.4 s.
        SpawnParticle(molten, at, at, 0.4, 0.6, 1.6);
        // Part of the flow quenches to steam where it lands.
        if (_rng.NextDouble() < 0.5)
            SpawnSteam(at, 8 + _rng.NextDouble() * 6, 0.8);
    }

    private void OnVentSealed(double x)
    {
        // The scab goes on the crater layer, so it stays as permanent scenery clipped to the
        // planet disc.
        var point = _game.Planet.SurfacePoint(x);
        var scab = new Ellipse { Width = 81, Height = 40.5,
            Fill = new RadialGradientBrush(Color.FromArgb(224, Crust.R, Crust.G, Crust.B),
                Color.FromArgb(48, Crust.R, Crust.G, Crust.B)),
            Stroke = new SolidColorBrush(Color.FromArgb(80, LavaRed.R, LavaRed.G, LavaRed.B)), StrokeThickness = 1.5 };
        Place(scab, point);
        _craters.Children.Add(scab);
    }

    /// <summary>
    /// The surface's light colour averaged with a pale warm tone, for the tornado's dust.
    /// </summary>
    private Color TornadoDust => Color.FromRgb(
        (byte)((_theme.SurfaceLight.R + 255) / 2),
        (byte)((_theme.SurfaceLight.G + 220) / 2),
        (byte)((_theme.SurfaceLight.B + 190) / 2));

    /// <summary>
    /// Creates the tornado's parts once and hides the layer; UpdateTornado shapes and places them
    /// every frame while a tornado is shown.
    /// </summary>
    private void BuildTornado()
    {
        const int rings = 10, debris = 14;
        var dust = TornadoDust;
        // The funnel fades out toward its top.
        _funnel.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0, dust.R, dust.G, dust.B), 0),
            new(Color.FromArgb(80, dust.R, dust.G, dust.B), 0.35),
            new(Color.FromArgb(154, dust.R, dust.G, dust.B), 1)
        }, 90);
        _tornadoLayer.Children.Add(_funnel);

        _tornadoSkirt.Width = 100;
        _tornadoSkirt.Height = 22;
        _tornadoSkirt.Fill = new RadialGradientBrush(
            Color.FromArgb(176, dust.R, dust.G, dust.B), Color.FromArgb(0, dust.R, dust.G, dust.B));
        _tornadoLayer.Children.Add(_tornadoSkirt);

        var ringBrush = new SolidColorBrush(Color.FromArgb(128, dust.R, dust.G, dust.B));
        for (int i = 0; i < rings; i++)
        {
            var ring = new Ellipse { Stroke = ringBrush, StrokeThickness = 2 };
            _tornadoRings.Add(ring);
            _tornadoLayer.Children.Add(ring);
        }
        var debrisBrush = new SolidColorBrush(Darken(_theme.SurfaceMid));
        for (int i = 0; i < debris; i++)
        {
            double size = 2 + _rng.NextDouble() * 3;
            var shard = new Rectangle { Width = size, Height = size, Fill = debrisBrush };
            // Each shard orbits at a fixed height within the lower 90% of the funnel, at 3–7
            // radians per second, with a random starting angle.
            _tornadoDebris.Add((shard, _rng.NextDouble() * Tornado.Height * 0.9,
                3 + _rng.NextDouble() * 4, _rng.NextDouble() * 10));
            _tornadoLayer.Children.Add(shard);
        }
        _tornadoLayer.Opacity = 0;
    }

    /// <summary>
    /// Fades the tornado in and out and rebuilds its funnel, rings, skirt and debris around
    /// _tornadoX each frame.
    /// </summary>
    private void UpdateTornado(double time, double dt)
    {
        // The funnel widens linearly with height, and its sideways wobble grows with height from 4
        // px at the ground.
        double HalfWidth(double y) => Tornado.Radius + y * Tornado.Flare;
        double Wobble(double y) => Math.Sin(time * 4 + y / 60) * (4 + y / 25);

        var tornado = _game.Tornado;
        const double fadeTime = 0.8;
        // A new tornado fades in over 0.8 s by its age; once it ends, the layer fades out at 1.5
        // per second.
        double alpha = tornado is null ? 0 : Math.Min(1, tornado.Age / fadeTime);
        _tornadoLayer.Opacity = tornado is null ? Math.Max(0, _tornadoLayer.Opacity - dt * 1.5) : alpha;
        if (tornado is not null)
            _tornadoX = tornado.X;
        // Once fully faded there is nothing to draw, so the shape work is skipped.
        if (_tornadoLayer.Opacity <= 0) return;

        // The clamp keeps the surface lookup inside the world even if the tornado is off the edge;
        // Sink lowers the base below the surface.
        double baseY = _game.Planet.SurfacePoint(Math.Clamp(_tornadoX, 1, Planet.WorldWidth - 1)).Y + Tornado.Sink;
        const int steps = 12;
        var funnelPoints = new PointCollection();
        // The polygon climbs the left edge and descends the right, at 85% of the rings' width.
        for (int i = 0; i <= steps; i++)
        {
            double y = Tornado.Height * i / steps;
            funnelPoints.Add(new Point(_tornadoX + Wobble(y) - HalfWidth(y) * 0.85, baseY - y));
        }
        for (int i = steps; i >= 0; i--)
        {
            double y = Tornado.Height * i / steps;
            funnelPoints.Add(new Point(_tornadoX + Wobble(y) + HalfWidth(y) * 0.85, baseY - y));
        }
        _funnel.Points = funnelPoints;

        for (int i = 0; i < _tornadoRings.Count; i++)
        {
            // Rings are spread evenly from the base to the top; the divisor needs at least two
            // rings, and BuildTornado makes ten.
            double y = Tornado.Height * i / (_tornadoRings.Count - 1);
            var ring = _tornadoRings[i];
            ring.Width = HalfWidth(y) * 1.8;
            ring.Height = 6 + y / 12;
            Canvas.SetLeft(ring, _tornadoX + Wobble(y) - ring.Width / 2);
            Canvas.SetTop(ring, baseY - y - ring.Height / 2);
            // Each ring pulses with its own phase and fades toward the top, to 20% at full height.
            ring.Opacity = (0.5 + 0.5 * Math.Sin(time * 9 + i)) * (1 - 0.8 * y / Tornado.Height);
        }

        // barrel swings between 0.88 and 1.12, and the height is scaled by its inverse, so the
        // skirt bulges without growing.
        double barrel = 1 + 0.12 * Math.Sin(time * 6);
        _tornadoSkirt.RenderTransform = new ScaleTransform(barrel, 1 / barrel,
            _tornadoSkirt.Width / 2, _tornadoSkirt.Height / 2);
        Canvas.SetLeft(_tornadoSkirt, _tornadoX + Wobble(0) - _tornadoSkirt.Width / 2);
        Canvas.SetTop(_tornadoSkirt, baseY - _tornadoSkirt.Height * 0.6);

        // Grit orbiting the funnel, dimmer while it passes behind.
        foreach (var (shard, slot, speed, angle) in _tornadoDebris)
        {
            // The orbit angle; its cosine gives the sideways position and its sine a small ±6 px
            // vertical bob and which side of the funnel the shard is on.
            double y = time * speed + angle;
            Canvas.SetLeft(shard, _tornadoX + Wobble(slot) + Math.Cos(y) * HalfWidth(slot) * 0.9);
            Canvas.SetTop(shard, baseY - slot + Math.Sin(y) * 6);
            shard.Opacity = Math.Sin(y) > 0 ? 1 : 0.35;
        }
    }

    // --- Asteroid warning and strike --------------------------------------

    private void UpdateForecast(double time)
    {
        // Markers are rebuilt only when the engine's forecast version changes, not every frame.
        if (_game.ForecastVersion != _shownForecastVersion)
        {
            _shownForecastVersion = _game.ForecastVersion;
            _forecastLayer.Children.Clear();
            foreach (var x in _game.AsteroidForecast)
                AddForecastMarker(x);
        }
        // A steady beat so the warning reads against the dust and the scenery.
        _forecastLayer.Opacity = 0.65 + 0.35 * Math.Sin(time * 6);
    }

    /// <summary>
    /// Marks one forecast impact point with a red dashed band 90 px wide following the ground
    /// around x, and a downward arrow above its centre.
    /// </summary>
    private void AddForecastMarker(double x)
    {
        var danger = new SolidColorBrush(Color.FromRgb(255, 59, 47));
        var planet = _game.Planet;
        var line = new Polyline
        {
            Points = new PointCollection(), StrokeThickness = 5,
            StrokeDashArray = [1.5, 1],
            Stroke = danger, Opacity = 0.8
        };
        const int steps = 12;
        for (int i = 0; i <= steps; i++)
        {
            // Samples are kept inside the world so ground lookups near the edges stay valid.
            double surfaceX = Math.Clamp(x - 45 + 90.0 * i / steps, 1, Planet.WorldWidth - 1);
            var p = planet.GroundPoint(surfaceX);
            line.Points.Add(p + planet.GroundNormal(p.X) * 3);
        }
        _forecastLayer.Children.Add(line);

        var centre = planet.GroundPoint(x);
        var normal = planet.GroundNormal(x);
        // The arrow's tip is at its local origin with its body above, so placing the origin 14 px
        // out from the ground leaves it pointing down at the spot.
        var arrow = new Polygon
        {
            Points = new PointCollection { new(-7, -12), new(7, -12), new(0, 0) },
            Fill = danger
        };
        var tip = centre + normal * 14;
        Canvas.SetLeft(arrow, tip.X);
        Canvas.SetTop(arrow, tip.Y);
        _forecastLayer.Children.Add(arrow);
    }

    /// <summary>
    /// Diffs the engine's asteroids against their body and streak visuals, then moves each body and
    /// stretches its streak from 110 px behind to the asteroid.
    /// </summary>
    private void UpdateAsteroids()
    {
        var live = _game.Asteroids;
        foreach (var asteroid in _asteroidVisuals.Keys.Where(a => !live.Contains(a)).ToList())
        {
            _asteroidLayer.Children.Remove(_asteroidVisuals[asteroid].Body);
            _asteroidLayer.Children.Remove(_asteroidVisuals[asteroid].Streak);
            _asteroidVisuals.Remove(asteroid);
        }

        foreach (var asteroid in live)
        {
            if (!_asteroidVisuals.TryGetValue(asteroid, out var v))
            {
                v = CreateAsteroidVisual(asteroid);
                _asteroidVisuals[asteroid] = v;
            }
            Canvas.SetLeft(v.Body, asteroid.Position.X);
            Canvas.SetTop(v.Body, asteroid.Position.Y);
            var tail = asteroid.Position - asteroid.Direction * 110;
            v.Streak.X1 = tail.X;
            v.Streak.Y1 = tail.Y;
            v.Streak.X2 = asteroid.Position.X;
            v.Streak.Y2 = asteroid.Position.Y;
        }
    }

    /// <summary>
    /// The body is a rough nine-sided rock whose corners sit at 0.75–1.1 times the asteroid's Size.
    /// </summary>
    private (Polygon Body, Line Streak) CreateAsteroidVisual(Asteroid a)
    {
        var points = new PointCollection();
        for (int i = 0; i < 9; i++)
        {
            double angle = i * 2 * Math.PI / 9;
            double radius = a.Size * (0.75 + _rng.NextDouble() * 0.35);
            points.Add(new Point(radius * Math.Cos(angle), radius * Math.Sin(angle)));
        }
        var body = new Polygon
        {
            Points = points,
            Fill = new RadialGradientBrush(Color.FromRgb(138, 122, 106), Color.FromRgb(58, 48, 42))
                { GradientOrigin = new Point(0.35, 0.3) },
            Stroke = new SolidColorBrush(Color.FromRgb(255, 154, 64)), StrokeThickness = 1.5
        };

        // A fiery wake trails whichever way it came from.
        bool fromLeft = a.Direction.X > 0;
        // The gradient runs along the line's bounding box; which end is transparent flips with the
        // direction of travel, so the glow is brightest at the asteroid and fades behind it.
        var streak = new Line
        {
            StrokeThickness = a.Size * 1.3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = new LinearGradientBrush(Color.FromArgb(0, 255, 96, 16),
                Color.FromArgb(208, 255, 192, 96),
                new Point(fromLeft ? 0 : 1, 0), new Point(fromLeft ? 1 : 0, 1))
        };
        // Streak first, so the body draws over its own tail.
        _asteroidLayer.Children.Add(streak);
        _asteroidLayer.Children.Add(body);
        return (body, streak);
    }

    /// <summary>
    /// Shows one pooled ellipse per engine explosion, sized to its radius and fading as its
    /// Progress rises, e.g. 75% opaque at Progress 0.25.
    /// </summary>
    private void UpdateBlasts()
    {
        var explosions = _game.Explosions;
        while (_blasts.Count < explosions.Count)
        {
            var blast = new Ellipse { Fill = _blastBrush, IsHitTestVisible = false };
            _blasts.Add(blast);
            _canvas.Children.Add(blast);
        }
        for (int i = 0; i < _blasts.Count; i++)
        {
            var blast = _blasts[i];
            // Pool entries beyond the current explosion count are hidden, not removed.
            if (i >= explosions.Count) { blast.Visibility = Visibility.Collapsed; continue; }
            var exp = explosions[i];
            double size = exp.Radius * 2;
            blast.Width = blast.Height = size;
            Canvas.SetLeft(blast, exp.Position.X - exp.Radius);
            Canvas.SetTop(blast, exp.Position.Y - exp.Radius);
            blast.Opacity = 1 - exp.Progress;
            blast.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Refresh colours after the player changes their skin.</summary>
    public void RefreshColours()
    {
        // Each martian takes the skin at its own index.
        for (int i = 0; i < _martians.Length; i++)
            _martians[i].SetSkin(Skins[i]);

        // In a one-player game the aim elements are not recoloured here.
        if (!_game.TwoPlayer) return;
        foreach (var a in _aims)
        {
            // A player's colour is the skin at that player's position in the engine's player list.
            var brush = new SolidColorBrush(Skins[_game.Players.ToList().IndexOf(a.Player)]);
            a.Guide.Stroke = a.Reticle.Stroke = a.Readout.Foreground = a.WalkTarget.Fill = brush;
        }
    }

    /// <summary>Whether the aiming guide is drawn.</summary>
    public bool ShowAim { get; set; }

    // --- Aiming guide ------------------------------------------------------

    private void UpdateAimGuide()
    {
        foreach (var a in _aims)
        {
            var player = a.Player;
            // Drawn only while the guide is switched on and the engine lets this player act.
            bool show = ShowAim && _game.CanAct(player);
            SetVisible(show, a.Guide, a.Reticle, a.Readout);
            if (!show) continue;
            // The guide's length is Power as a percentage of AimReach, so power 50 reaches half of
            // AimReach.
            var tip = player.Pivot + player.AimDirection(player.Elevation)
                * (player.Power / 100.0 * GameEngine.AimReach);
            a.Guide.X1 = player.Pivot.X;
            a.Guide.Y1 = player.Pivot.Y;
            a.Guide.X2 = tip.X;
            a.Guide.Y2 = tip.Y;
            Place(a.Reticle, tip);
            // Dimmed while the mortar is not loaded.
            a.Guide.Opacity = player.IsLoaded ? 0.6 : 0.25;
            a.Reticle.Opacity = player.IsLoaded ? 0.9 : 0.3;
            a.Readout.Text = $"{player.Elevation:0}°  ·  {player.Power:0}%";
            // The readout floats 84 px out from the player's base along the surface normal.
            Place(a.Readout, player.Base + player.Normal * 84);
        }
    }

    private static void SetVisible(bool visible, params UIElement[] elements)
    {
        foreach (var e in elements)
            e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Shells ------------------------------------------------------------

    private void UpdateShells()
    {
        var live = _game.Shells;
        // Before a finished shell's visuals are dropped, its last trail points are appended so the
        // trail reaches the impact.
        foreach (var shell in _shellVisuals.Keys.Where(s => !live.Contains(s)).ToList())
        {
            var v = _shellVisuals[shell];
            AppendTrail(shell, v);
            _shellLayer.Children.Remove(v.Ball);
            _shellLayer.Children.Remove(v.Offscreen);
            // The trail fades once the shell hits home.
            v.Trail.Opacity = 0.35;
            _shellVisuals.Remove(shell);
        }

        foreach (var shell in live)
        {
            if (!_shellVisuals.TryGetValue(shell, out var v))
            {
                v = CreateShellVisual(shell);
                _shellVisuals[shell] = v;
            }

            // Catches up the trail with any points the shell has added since the last frame.
            AppendTrail(shell, v);
            Canvas.SetLeft(v.Ball, shell.Position.X - v.Ball.Width / 2);
            Canvas.SetTop(v.Ball, shell.Position.Y - v.Ball.Height / 2);

            // A shell above the top of the canvas is marked by an arrow pinned 4 px below the top
            // edge at the shell's x.
            bool offscreen = shell.Position.Y < 0;
            v.Offscreen.Visibility = offscreen ? Visibility.Visible : Visibility.Collapsed;
            if (offscreen)
                Place(v.Offscreen, new Point(shell.Position.X, 4));
        }
    }

    /// <summary>
    /// Copies only points past TrailCount, so this relies on the shell's trail only ever growing.
    /// </summary>
    private static void AppendTrail(Shell shell, ShellVisual v)
    {
        while (v.TrailCount < shell.Trail.Count)
        {
            v.Trail.Points.Add(shell.Trail[v.TrailCount]);
            v.TrailCount++;
        }
    }

    private ShellVisual CreateShellVisual(Shell shell)
    {
        // The shell's colour is its owner's skin.
        var colour = new SolidColorBrush(Skins[_game.Players.ToList().IndexOf(shell.Owner)]);
        // Firing again removes the owner's previous trail, so one finished trail per player stays
        // on screen.
        if (_lastTrails.Remove(shell.Owner, out var previous))
            _trailLayer.Children.Remove(previous);

        var trail = new Polyline
        {
            Points = new PointCollection(),
            Stroke = colour,
            StrokeThickness = 2,
            StrokeDashArray = [2, 2],
            Opacity = 0.9
        };
        _trailLayer.Children.Add(trail);
        _lastTrails[shell.Owner] = trail;

        double d = shell.IsHeavy ? 13 : 8; // Heavy shells are drawn larger.
        // Heavy shells are filled with the HEAVY power-up's tint; normal shells are dark grey;
        // both are outlined in the owner's colour.
        var ball = new Ellipse
        {
            Width = d, Height = d,
            Fill = shell.IsHeavy ? new SolidColorBrush(Describe(PowerUpKind.HeavyShells).Tint) : new SolidColorBrush(Color.FromRgb(48, 48, 48)),
            Stroke = colour, StrokeThickness = 1.5
        };

        // The arrow's tip is at its local origin, pointing up toward the shell.
        var offscreen = new Polygon
        {
            Points = new PointCollection { new(-7, 12), new(7, 12), new(0, 0) },
            Fill = colour,
            Visibility = Visibility.Collapsed
        };

        _shellLayer.Children.Add(ball);
        _shellLayer.Children.Add(offscreen);
        return new ShellVisual(ball, trail, offscreen);
    }

    // --- Impact, debris and floating text ----------------------------------

    private void OnImpact(Point at, double blastRadius)
    {
        // Leaves a crater or scorch, clears nearby rocks, then adds a flash ring, flying clods,
        // smoke and a shake scaled to the blast; the crater radius is 0.27–0.37 times the blast
        // radius.
        var planet = _game.Planet;
        // A hit off the disc's edge leaves only a scorch mark, not a crater.
        if ((at - planet.Center).Length > planet.Radius + 1)
            AddScorch(at, blastRadius * 0.4);
        else
            AddCrater(at, blastRadius * (0.27 + _rng.NextDouble() * 0.1));
        // Rocks are cleared out to 0.6 of the blast radius plus each rock's size, wider than any
        // crater.
        BlastRocks(at, blastRadius);

        var flash = new Ellipse
        {
            Width = blastRadius * 2, Height = blastRadius * 2,
            Stroke = new SolidColorBrush(Color.FromArgb(192, 255, 232, 176)),
            StrokeThickness = 3
        };
        // A ring that swells from 0.3 to 1.6 times the blast's size while fading over 0.45 s.
        SpawnParticle(flash, at, at, 0.45, 0.3, 1.6, new QuadraticEase { EasingMode = EasingMode.EaseOut });

        var outward = _game.Planet.NormalAt(at);
        var tangent = new Vector(-outward.Y, outward.X);
        var clod = new SolidColorBrush(Darken(_theme.SurfaceMid));
        // One clod per 6 px of blast radius: a 30 px blast throws 5, and a blast under 6 px throws
        // none.
        int clods = (int)(blastRadius / 6);
        for (int i = 0; i < clods; i++)
        {
            // Spread is up to ±1.1 radians, about ±63 degrees either side of the normal.
            double spread = (_rng.NextDouble() - 0.5) * 2.2;
            // Clods fly out in a fan about the surface normal.
            var flung = outward * Math.Cos(spread) + tangent * Math.Sin(spread);
            // This point is where a clod ends up, not where it starts: it is passed as the
            // destination below, and the extra 20 px downward makes clods fall back.
            var from = at + flung * (blastRadius * (0.6 + _rng.NextDouble() * 0.9)) + new Vector(0, 20);
            double size = 2 + _rng.NextDouble() * 3.5;
            var shard = new Rectangle { Width = size, Height = size * 0.8, Fill = clod,
                RenderTransform = new RotateTransform(_rng.Next(360)) };
            SpawnParticle(shard, at, from, 0.6 + _rng.NextDouble() * 0.4, 1.0, 0.6,
                new QuadraticEase { EasingMode = EasingMode.EaseOut });
        }

        // Four smoke puffs start within ±0.3 blast radii sideways and up to 10 px above the
        // impact.
        for (int i = 0; i < 4; i++)
            SpawnSmoke(at + new Vector((_rng.NextDouble() - 0.5) * blastRadius * 0.6,
                -_rng.NextDouble() * 10), blastRadius * 0.45, 1.4 + _rng.NextDouble() * 0.8);

        // The shake is stronger when the blast lands near a martian.
        double near = _game.Players.Min(p => (p.HitCenter - at).Length);
        // A 36 px blast near a martian shakes with strength 3; far from every martian it gets 40%
        // of that, 1.2.
        double strength = blastRadius / 12 * (near < blastRadius * 1.5 ? 1 : 0.4);
        // A new shake replaces the current one only if it is stronger than what is left of the
        // current one after its decay.
        if (strength > _shakeStrength * (_shakeLeft / ShakeDuration))
        {
            _shakeStrength = strength;
            _shakeLeft = ShakeDuration;
        }
    }

    private void OnShotFired(Shell shell)
    {
        var at = shell.Position;
        var flash = new Ellipse
        {
            Width = shell.IsHeavy ? 40 : 28, Height = shell.IsHeavy ? 40 : 28,
            Fill = new RadialGradientBrush(Color.FromArgb(255, 255, 246, 200), Color.FromArgb(0, 255, 144, 48))
        };
        // The muzzle flash is 40 px for heavy shells and 28 px otherwise, and lasts 0.18 s.
        SpawnParticle(flash, at, at, 0.18, 0.6, 1.3);
        var facing = shell.Velocity;
        // The shell's direction of travel as a unit vector, so the smoke puffs line up at 4, 9 and
        // 14 px along the shot.
        facing.Normalize();
        for (int i = 0; i < 3; i++)
            SpawnSmoke(at + facing * (4 + i * 5), 9 + i * 3, 0.9 + i * 0.25);
    }

    private void SpawnSmoke(Point at, double size, double duration)
    {
        // Grey between 112 and 159, with alpha 112 and a 25 px rise.
        byte grey = (byte)(112 + _rng.Next(48));
        SpawnPuff(at, size, duration, Color.FromRgb(grey, grey, grey), 112, 25);
    }

    /// <summary>Steam off a vent — brighter and rising more briskly than
    /// battle smoke.</summary>
    private void SpawnSteam(Point at, double size, double duration)
    {
        // Near white, 216–255, with a faint blue lift capped at 255, alpha 128 and a 60 px rise.
        byte w = (byte)(216 + _rng.Next(40));
        SpawnPuff(at, size, duration, Color.FromRgb(w, w, (byte)Math.Min(255, w + 8)), 128, 60);
    }

    /// <summary>
    /// A soft round puff that swells from 0.6 to 2.2 times its size while drifting; the wind pushes
    /// it 1.2 px per unit of wind, plus ±6 px at random.
    /// </summary>
    private void SpawnPuff(Point at, double size, double duration, Color color, byte alpha, double rise)
    {
        var puff = new Ellipse
        {
            Width = size, Height = size,
            Fill = new RadialGradientBrush(
                Color.FromArgb(alpha, color.R, color.G, color.B),
                Color.FromArgb(0, color.R, color.G, color.B))
        };
        var to = at + new Vector(_game.Wind * 1.2 + (_rng.NextDouble() - 0.5) * 12,
            -rise - _rng.NextDouble() * rise * 0.8);
        SpawnParticle(puff, at, to, duration, 0.6, 2.2, new QuadraticEase { EasingMode = EasingMode.EaseOut });
    }

    /// <summary>Animates a transient element and removes it when finished.</summary>
    private void SpawnParticle(FrameworkElement element, Point from, Point to, double seconds,
        double startScale = 1, double endScale = 1, IEasingFunction? ease = null)
    {
        // Builds a transform chain in this order: any existing transform (such as a clod's spin),
        // then a shift that centres the element on its origin, then the scale, then the moving
        // translation, so the element scales about its centre and its centre follows the path; its
        // Width and Height must be set.
        double w = element.Width, h = element.Height;
        var grow = new ScaleTransform(startScale, startScale);
        var place = new TranslateTransform(from.X, from.Y);
        var group = new TransformGroup();
        // Keeps a transform the caller set, but skips the identity default.
        if (element.RenderTransform is { } existing && existing != Transform.Identity)
            group.Children.Add(existing);
        group.Children.Add(new TranslateTransform(-w / 2, -h / 2));
        group.Children.Add(grow);
        group.Children.Add(place);
        element.RenderTransform = group;
        element.IsHitTestVisible = false;
        _canvas.Children.Add(element);

        // Position, scale and fade all run over the same span, so the element vanishes exactly
        // when it reaches its destination.
        var span = TimeSpan.FromSeconds(seconds);
        place.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(from.X, to.X, span) { EasingFunction = ease });
        place.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(from.Y, to.Y, span) { EasingFunction = ease });
        var scale = new DoubleAnimation(startScale, endScale, span) { EasingFunction = ease };
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, scale);

        var fade = new DoubleAnimation(1, 0, span);
        // The element removes itself when its fade finishes, so transient effects need no
        // bookkeeping.
        fade.Completed += (_, _) => _canvas.Children.Remove(element);
        element.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Push the world along on a random offset that quickly dies away.</summary>
    private void UpdateShake(double dt)
    {
        // Shake decays linearly: a strength 9 shake with 0.175 s of 0.35 s left moves up to 4.5 px
        // in each axis, times MotionScale.
        _shakeLeft = Math.Max(0, _shakeLeft - dt);
        double strength = _shakeStrength * (_shakeLeft / ShakeDuration) * MotionScale;
        // A new random offset every frame gives a jitter rather than a smooth sway; MotionScale 0
        // stops it entirely.
        _shake.X = (_rng.NextDouble() * 2 - 1) * strength;
        _shake.Y = (_rng.NextDouble() * 2 - 1) * strength;
    }

    private void OnPlayerDamaged(Player player, double amount)
    {
        FloatText(player, $"-{amount:0}", Color.FromRgb(255, 90, 60), 24);
    }

    private void OnDomeCracked(Player player)
    {
        FloatText(player, "DOME CRACKED!", Color.FromRgb(255, 200, 106), 18);
        // A crack throws 5 shards and a shattering 18.
        BurstShards(player, 5);
    }

    private void OnDomeShattered(Player player)
    {
        FloatText(player, "DOME SHATTERED!", Glass, 18);
        BurstShards(player, 18);
    }

    /// <summary>Glass fragments tumbling out over the top of the dome.</summary>
    private void BurstShards(Player player, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // The angle covers 0 to π, so shards leave from the upper half of the dome, using the
            // player's tangent and normal as axes.
            double angle = Math.PI * _rng.NextDouble();
            var outward = player.Tangent * Math.Cos(angle) + player.Normal * Math.Sin(angle);
            var start = player.Base + outward * Player.DomeRadius;
            // Shards fly 30–90 px outward, with 25 px of fall added.
            var end = start + outward * (30 + _rng.NextDouble() * 60) + new Vector(0, 25);
            double size = 4 + _rng.NextDouble() * 7;
            var spin = new RotateTransform(_rng.NextDouble() * 360);
            var place = new TranslateTransform(start.X, start.Y);
            var shard = new Polygon
            {
                Points = new PointCollection { new(0, -size), new(size * 0.6, size * 0.5), new(-size * 0.5, size * 0.3) },
                Fill = new SolidColorBrush(Color.FromArgb(144, Glass.R, Glass.G, Glass.B)),
                Stroke = Brushes.White, StrokeThickness = 0.75, IsHitTestVisible = false,
                RenderTransform = new TransformGroup { Children = { spin, place } }
            };
            _canvas.Children.Add(shard);
            var duration = TimeSpan.FromSeconds(0.7 + _rng.NextDouble() * 0.5);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation(1, 0, duration);
            fade.Completed += (_, _) => _canvas.Children.Remove(shard);
            place.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(start.X, end.X, duration) { EasingFunction = ease });
            place.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(start.Y, end.Y, duration) { EasingFunction = ease });
            spin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(spin.Angle, spin.Angle + (_rng.Next(2) == 0 ? -1 : 1) * 400, duration));
            shard.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Shows a centred, 220 px wide message starting 85 px above the player's base along the
    /// normal; it rises 45 px and fades over 1.4 s, then removes itself.
    /// </summary>
    private void FloatText(Player player, string message, Color color, double fontSize)
    {
        var text = new TextBlock
        {
            Text = message, Width = 220, TextAlignment = TextAlignment.Center,
            FontSize = fontSize, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(color),
            IsHitTestVisible = false
        };
        var start = player.Base + player.Normal * 85;
        Canvas.SetLeft(text, start.X - text.Width / 2);
        Canvas.SetTop(text, start.Y);
        _canvas.Children.Add(text);

        var duration = TimeSpan.FromSeconds(1.4);
        var fade = new DoubleAnimation(1, 0, duration);
        fade.Completed += (_, _) => _canvas.Children.Remove(text);
        text.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(start.Y, start.Y - 45, duration));
        text.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // --- Terrain -----------------------------------------------------------

    private void AddSky()
    {
        // The backdrop spans x -640 to 1840 and y -40 to 740, beyond the scenery's edges.
        var backdrop = new Rectangle
        {
            // Wide enough to cover the scenery on either side.
            Width = 2480, Height = 780,
            Fill = new LinearGradientBrush(_theme.SkyTop, _theme.SkyBottom, 90)
        };
        Canvas.SetLeft(backdrop, -640);
        Canvas.SetTop(backdrop, -40);
        _canvas.Children.Add(backdrop);

        // A few soft nebula wisps give the sky some depth.
        var nebula = new Random(3);
        // A fixed seed of 3 gives the same four wisps every time.
        var wispColour = _theme.Nebula;
        for (int i = 0; i < 4; i++)
        {
            var wisp = new Ellipse
            {
                Width = 500 + nebula.NextDouble() * 400,
                Height = 180 + nebula.NextDouble() * 140,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(44, wispColour.R, wispColour.G, wispColour.B),
                    Color.FromArgb(0, wispColour.R, wispColour.G, wispColour.B)),
                RenderTransform = new RotateTransform(-25 + nebula.NextDouble() * 50),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            Place(wisp, new Point(-400 + nebula.NextDouble() * 2000, 60 + nebula.NextDouble() * 260));
            _canvas.Children.Add(wisp);
        }
    }

    private void AddStars()
    {
        // A fixed seed of 42 gives the same star field every time.
        var rng = new Random(42);
        // Three of five entries are white, so about 60% of stars are white and the rest faint blue
        // or warm.
        var colours = new[] { Colors.White, Colors.White, Colors.White,
            Color.FromRgb(200, 220, 255), Color.FromRgb(255, 232, 192) };
        for (int i = 0; i < 420; i++)
        {
            // Most stars are tiny; a few are brighter and twinkle.
            double size = 0.8 + Math.Pow(rng.NextDouble(), 3) * 2.4;
            // Opacity 0.25–1 gives the sky depth.
            double baseOpacity = 0.25 + rng.NextDouble() * 0.75;
            var star = new Ellipse
            {
                Width = size, Height = size,
                Fill = new SolidColorBrush(colours[rng.Next(colours.Length)]),
                Opacity = baseOpacity
            };
            Place(star, new Point(SceneryLeft + rng.NextDouble() * SceneryWidth,
                rng.NextDouble() * 650));
            _canvas.Children.Add(star);
            // About 15% of stars twinkle.
            if (rng.NextDouble() < 0.15)
                _twinklers.Add((star, baseOpacity, 1.5 + rng.NextDouble() * 3, rng.NextDouble() * 10));
        }
    }

    private void AddSkyBodies()
    {
        // Two small moons.
        foreach (var (x, y, diameter) in new[] { (930.0, 110.0, 14.0), (260.0, 70.0, 7.0) })
        {
            var moon = new Ellipse { Width = diameter, Height = diameter,
                Fill = new SolidColorBrush(Color.FromRgb(154, 134, 116)) };
            Place(moon, new Point(x, y));
            _canvas.Children.Add(moon);
        }
    }

    /// <summary>
    /// Paints the planet in back-to-front order: mountain ranges, the haze halo, the surface disc,
    /// the crater layer with its texture and 16 random craters, the rock layer, then the outcrops
    /// and the scorch layer.
    /// </summary>
    private void AddPlanet()
    {
        var planet = _game.Planet;
        double radius = planet.Radius;
        AddMountains();
        // Atmospheric haze around the surface's silhouette against the sky.
        var haze = _theme.Haze;
        byte hazeAlpha = (byte)(255 * _theme.HazeStrength);
        const double rim = 60;
        // Where the disc's edge falls in the halo's gradient; with a 600 px radius it is 600 /
        // 660, about 0.91.
        double edge = radius / (radius + rim);
        // The haze is clear just inside the edge, at full alpha just outside, a third of that 35%
        // of the way out into the rim, and clear at the outer edge.
        var halo = new Ellipse { Width = (radius + rim) * 2, Height = (radius + rim) * 2,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(0, haze.R, haze.G, haze.B), edge - 0.01),
                new(Color.FromArgb(hazeAlpha, haze.R, haze.G, haze.B), edge + 0.002),
                new(Color.FromArgb((byte)(hazeAlpha / 3), haze.R, haze.G, haze.B), edge + (1 - edge) * 0.35),
                new(Color.FromArgb(0, haze.R, haze.G, haze.B), 1)
            }) };
        Place(halo, planet.Center);
        _canvas.Children.Add(halo);

        // Dark fills the inner 84%, shading to mid at 97% and the light colour at the rim.
        var surface = new Ellipse
        {
            Width = radius * 2, Height = radius * 2,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(_theme.SurfaceDark, 0.84), new(_theme.SurfaceMid, 0.97), new(_theme.SurfaceLight, 1)
            }),
            Stroke = new SolidColorBrush(_theme.SurfaceLight), StrokeThickness = 3
        };
        Place(surface, planet.Center);
        _canvas.Children.Add(surface);

        // Craters are clipped to the planet's disc so they never spill into the sky.
        _craters.Clip = new EllipseGeometry(planet.Center, radius - 1.5, radius - 1.5);
        _canvas.Children.Add(_craters);
        AddSurfaceTexture();
        // A fixed seed of 7 places the same starting craters each time.
        var craterRng = new Random(7);
        for (int i = 0; i < 16; i++)
        {
            // The craters spread 300 px beyond each end of the world.
            double x = -300 + craterRng.NextDouble() * (Planet.WorldWidth + 2 * 300);
            AddCrater(planet.SurfacePoint(x), 10 + craterRng.NextDouble() * 25);
        }

        // Rocks sit on the surface, drawn above the craters.
        _canvas.Children.Add(_rockLayer);
        AddRocks();
        // Rock outcrops are painted last.
        AddOutcrops();
    }

    /// <summary>
    /// Paints each <see cref="Planet.Outcrops">rock outcrop</see> and shows scorch
    /// marks only where they fall on one.
    /// </summary>
    private void AddOutcrops()
    {
        // A separate generator seeded from the shared one, so outcrop details do not disturb the
        // draws that come after.
        var rng = new Random(_rng.Next());
        var outcrops = new GeometryGroup();
        foreach (var o in _game.Planet.Outcrops)
            outcrops.Children.Add(AddOutcrop(o, rng));
        // Frozen before it is used as a clip, since it will not change.
        outcrops.Freeze();
        // Clipping the scorch layer to the union of outlines means scorch marks show only over
        // outcrops.
        _rockScars.Clip = outcrops;
        // Added after the cliffs, so scorches draw on top of them.
        _canvas.Children.Add(_rockScars);
    }

    /// <summary>
    /// Paints one rock outcrop as a cliff standing on the surface, with strata,
    /// cracks and a dark rim, and returns its outline.
    /// </summary>
    private Geometry AddOutcrop(Outcrop o, Random rng)
    {
        var planet = _game.Planet;
        var outline = planet.OutlineOf(o);
        double peakY = planet.GroundPoint(o.PeakX).Y;
        double groundY = planet.SurfacePoint(o.Left).Y;
        var figure = new PathFigure { StartPoint = outline[0], IsClosed = true };
        // The first outline point starts the figure and the rest join it as one stroked polyline.
        figure.Segments.Add(new PolyLineSegment(outline.Skip(1), true));
        var shape = new PathGeometry([figure]);
        shape.Freeze();

        // Clipping the cliff to its own outline keeps strata and cracks from spilling past it.
        var cliff = new Canvas { IsHitTestVisible = false, Clip = shape };
        // The mass itself: a light band at the crest shading to a dark base.
        cliff.Children.Add(new System.Windows.Shapes.Path
        {
            Data = shape,
            Fill = new LinearGradientBrush(Blend(_theme.SurfaceMid, _theme.SurfaceLight, 0.3),
                Darken(_theme.SurfaceDark), new Point(0, peakY), new Point(0, groundY + 10))
            { MappingMode = BrushMappingMode.Absolute }
        });
        // Light from the left, shade on the right.
        cliff.Children.Add(new System.Windows.Shapes.Path
        {
            Data = shape,
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(80, 255, 240, 224), 0),
                new(Color.FromArgb(0, 255, 240, 224), 0.4),
                new(Color.FromArgb(0, 0, 0, 0), 0.55),
                new(Color.FromArgb(112, 0, 0, 0), 1)
            }, new Point(o.Left, 0), new Point(o.Right, 0)) { MappingMode = BrushMappingMode.Absolute }
        });

        // Bedding strata — thin, pale dashed bands; a massif has three.
        var strata = new SolidColorBrush(Color.FromArgb(56, _theme.SurfaceLight.R,
            _theme.SurfaceLight.G, _theme.SurfaceLight.B));
        // Each band sits at a fixed fraction of the outcrop's height at that x, measured down from
        // its top.
        foreach (var depth in o.IsMassif ? new[] { 0.25, 0.5, 0.72 } : new[] { 0.35, 0.65 })
        {
            var layer = new Polyline { Stroke = strata, StrokeThickness = 1.5,
                StrokeDashArray = [10, 4, 3, 6] };
            // Each band is sampled every 4 px across the outcrop.
            for (double crossX = o.Left; crossX <= o.Right; crossX += 4)
                layer.Points.Add(new Point(crossX, planet.SurfacePoint(crossX).Y - o.HeightAt(crossX) * depth));
            cliff.Children.Add(layer);
        }

        // Cracks running down from the crest; longer on a massif.
        var scarBrush = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));
        // One crack per 25 px of width, at least one; an 80 px outcrop gets 3.
        int scars = Math.Max(1, (int)(o.Width / 25));
        for (int scar = 0; scar < scars; scar++)
        {
            // Cracks start within the middle 70% of the width.
            double scarX = o.Left + o.Width * (0.15 + rng.NextDouble() * 0.7);
            double scarY = planet.GroundPoint(scarX).Y;
            var crack = new Polyline { Stroke = scarBrush, StrokeThickness = 1.2,
                StrokeLineJoin = PenLineJoin.Round };
            crack.Points.Add(new Point(scarX, scarY));
            // Each crack takes 2–6 steps on a massif or 2–4 otherwise, each going 6–18 px down and
            // up to ±7 px sideways.
            for (int step = 0, steps = 2 + rng.Next(o.IsMassif ? 5 : 3); step < steps; step++)
            {
                scarX += (rng.NextDouble() - 0.5) * 14;
                scarY += 6 + rng.NextDouble() * 12;
                crack.Points.Add(new Point(scarX, scarY));
            }
            cliff.Children.Add(crack);
        }

        // A dark outline around the whole mass.
        cliff.Children.Add(new System.Windows.Shapes.Path
        {
            Data = shape, Stroke = new SolidColorBrush(Darken(_theme.SurfaceDark)), StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        });
        // The cliff is added directly to the canvas, above the rock layer, and the outline is
        // returned for the scorch clip.
        _canvas.Children.Add(cliff);
        return shape;
    }

    /// <summary>
    /// The back range goes down first so the nearer range overlaps it; both draw from one derived
    /// generator.
    /// </summary>
    private void AddMountains()
    {
        // A distant range blended toward the sky, behind a nearer, darker one.
        var rng = new Random(_rng.Next());
        var sky = _theme.SkyBottom;
        // The back range is mixed 60–68% toward the sky so it reads as distant; the front stays
        // close to the ground colours.
        var back = (Base: Blend(_theme.SurfaceDark, sky, 0.6), Peak: Blend(_theme.SurfaceMid, sky, 0.68));
        var front = (Base: Blend(_theme.SurfaceDark, sky, 0.15), Peak: Blend(_theme.SurfaceMid, _theme.SurfaceDark, 0.3));
        AddMountainRange(rng, sink: 12, minHeight: 28, maxHeight: 115,
            baseColor: back.Base, peakColor: back.Peak, octaves: 4);
        AddMountainRange(rng, sink: 4, minHeight: 6, maxHeight: 55,
            baseColor: front.Base, peakColor: front.Peak, octaves: 5);
    }

    /// <summary>
    /// Draws one ridge line over the top of the planet and closes it at the planet's centre, so the
    /// range fills in behind the disc.
    /// </summary>
    private void AddMountainRange(Random rng, double sink, double minHeight, double maxHeight,
        Color baseColor, Color peakColor, int octaves)
    {
        var planet = _game.Planet;
        const int samples = 360;
        // Fractal ridge noise: overlapping folds summed with halving amplitude.
        var noise = RidgeNoise(rng, samples, octaves, baseKnots: 5);
        double bottom = planet.Radius - sink;
        var vertices = new PointCollection(samples + 1);
        for (int i = 0; i < samples; i++)
        {
            // Angles run from -0.95 to 0.95 radians around the top of the planet, where 0 is
            // straight up.
            double angle = -0.95 + 1.9 * i / (samples - 1);
            // The power of 1.6 flattens the lower noise values, so broad low ground separates
            // fewer, sharper peaks.
            double height = minHeight + (maxHeight - minHeight) * Math.Pow(noise[i], 1.6);
            // bottom + sink equals the planet's radius, so heights are measured from the rim; sink
            // only moves where the gradient starts.
            vertices.Add(planet.Center + new Vector(Math.Sin(angle), -Math.Cos(angle))
                * (bottom + sink + height));
        }
        // Close the shape at the planet's centre.
        vertices.Add(planet.Center);
        // The radius a peak of maximum height reaches, used as the gradient's outer edge.
        double outerRadius = planet.Radius + maxHeight;
        // In absolute units, the base colour starts at bottom / outerRadius and blends to the peak
        // colour at the highest possible peak.
        var range = new Polygon
        {
            Points = vertices,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new(baseColor, bottom / outerRadius), new(peakColor, 1)
            })
            { MappingMode = BrushMappingMode.Absolute, Center = planet.Center,
              GradientOrigin = planet.Center, RadiusX = outerRadius, RadiusY = outerRadius },
            // Soft edge-light so the ridges stand out.
            Stroke = new SolidColorBrush(Color.FromArgb(80, peakColor.R, peakColor.G, peakColor.B)),
            StrokeThickness = 1, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false
        };
        _canvas.Children.Add(range);
    }

    /// <summary>
    /// Fractal ridge noise: overlapping multi-resolution folds, each mapping a
    /// smoothed random curve into a valley-and-ridge triangle, summed with halving
    /// amplitude and normalised to 0–1.
    /// </summary>
    private static double[] RidgeNoise(Random rng, int samples, int octaves, int baseKnots)
    {
        // Each octave has twice as many knots and half the weight of the one before it.
        var values = new double[samples];
        double amplitude = 1;
        for (int octave = 0; octave < octaves; octave++)
        {
            // With 5 base knots the octaves have 7, 12, 22, 42 and 82 knots.
            int knots = baseKnots * (1 << octave) + 2;
            var control = Enumerable.Range(0, knots).Select(_ => rng.NextDouble()).ToArray();
            for (int i = 0; i < samples; i++)
            {
                // Maps the sample index onto knot positions, from 0 to knots - 1.
                double t = (double)i / (samples - 1) * (knots - 1);
                // The clamp lets the last sample use the final segment with frac = 1 instead of
                // reading past the end.
                int seg = Math.Min((int)t, knots - 2);
                double frac = t - seg;
                // Smoothstep, 3t² - 2t³, eases in and out of each knot.
                frac = frac * frac * (3 - 2 * frac); // Smooth between control points.
                double smooth = control[seg] + (control[seg + 1] - control[seg]) * frac;
                // The fold peaks at 1 where the curve crosses 0.5 and drops to 0 at 0 or 1, making
                // sharp ridges.
                values[i] += amplitude * (1 - Math.Abs(2 * smooth - 1)); // Valley-ridge fold.
            }
            amplitude *= 0.5;
        }
        // Rescales so the lowest sample is 0 and the highest 1.
        double min = values.Min(), max = values.Max();
        return [.. values.Select(v => (v - min) / (max - min))];
    }

    private void AddRocks()
    {
        // Clusters of boulders, loose stones, and rubble at each outcrop's foot.
        var rng = new Random(_rng.Next());
        // Spots range from 150 px left of the world to 150 px past its right edge.
        double Spot() => -150 + rng.NextDouble() * (Planet.WorldWidth + 300);
        // Twelve clusters: one boulder of size 5–8 plus 1–4 smaller stones within ±20 px.
        for (int i = 0; i < 12; i++)
        {
            double x = Spot();
            AddRock(rng, x, 5 + rng.NextDouble() * 3);
            for (int j = 0, extra = 1 + rng.Next(4); j < extra; j++)
                AddRock(rng, x + (rng.NextDouble() - 0.5) * 40, 2.5 + rng.NextDouble() * 2.5);
        }
        // Thirty scattered stones of size 2–5.
        for (int i = 0; i < 30; i++)
            AddRock(rng, Spot(), 2 + rng.NextDouble() * 3);
        // Each outcrop is ringed with broken stone on both flanks.
        foreach (var o in _game.Planet.Outcrops)
        {
            // A massif gets 7 stones per side, any other outcrop 3.
            int perFlank = o.IsMassif ? 7 : 3;
            foreach (var (from, side) in new[] { (o.Left, -1), (o.Right, 1) })
                for (int i = 0; i < perFlank; i++)
                    AddRock(rng, from + side * Math.Pow(rng.NextDouble(), 1.5)
                        * (o.IsMassif ? 35 : 18), 2.5 + rng.NextDouble() * (o.IsMassif ? 4 : 2.5));
        }
    }

    /// <summary>
    /// Adds a single rock standing on the surface, with an irregular, lumpy top
    /// and a soft shadow at its foot.
    /// </summary>
    private void AddRock(Random rng, double x, double size)
    {
        var planet = _game.Planet;
        // x is clamped so a rock never asks for a surface point far outside the drawn scenery.
        var ground = planet.SurfacePoint(Math.Clamp(x, -380, Planet.WorldWidth + 380));
        var normal = planet.NormalAt(ground);
        // Six to nine corners.
        int n = 6 + rng.Next(4);
        double sink = 0.55 + rng.NextDouble() * 0.35;
        var shape = new PointCollection(n);
        for (int i = 0; i < n; i++)
        {
            // Each corner's angle is jittered within its share of the circle, so corners never
            // cross.
            double angle = 2 * Math.PI * (i + rng.NextDouble() * 0.6) / n;
            double radius = size * (0.75 + rng.NextDouble() * 0.4);
            // Negative lift is up; the rock is raised by its sink and its top bulges by the sine,
            // and the Math.Min below keeps every point no deeper than a quarter of its size under
            // the ground.
            double lift = -size * sink * 0.7 - Math.Sin(angle) * radius * sink;
            shape.Add(new Point(Math.Cos(angle) * radius, Math.Min(lift, size * 0.25)));
        }

        var stone = Blend(_theme.SurfaceMid, _theme.SurfaceLight, 0.35 + rng.NextDouble() * 0.3);
        var rock = new Canvas { IsHitTestVisible = false,
            RenderTransform = new RotateTransform(Math.Atan2(normal.X, -normal.Y) * 180 / Math.PI) };
        var shadow = new Ellipse { Width = size * 2.6, Height = size * 0.7,
            Fill = new RadialGradientBrush(Color.FromArgb(112, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)) };
        Canvas.SetLeft(shadow, -size * 1.1);
        Canvas.SetTop(shadow, -size * 0.35);
        rock.Children.Add(shadow);
        rock.Children.Add(new Polygon { Points = shape,
            Fill = new LinearGradientBrush(stone, Darken(_theme.SurfaceDark),
                new Point(0.2, 0), new Point(0.8, 1)),
            Stroke = new SolidColorBrush(Darken(_theme.SurfaceDark)), StrokeThickness = 0.8,
            StrokeLineJoin = PenLineJoin.Round });
        Canvas.SetLeft(rock, ground.X);
        Canvas.SetTop(rock, ground.Y);
        _rockLayer.Children.Add(rock);
        // Recorded so BlastRocks can find and fade it later.
        _rocks.Add((rock, ground, size));
    }

    /// <summary>Fades away the rocks near a blast. The blast clears a slightly
    /// wider area than the crater, so no boulder is left sitting on the fresh
    /// crater lip.</summary>
    private void BlastRocks(Point at, double blastRadius)
    {
        // Copied with ToList because matches are removed from _rocks inside the loop.
        foreach (var r in _rocks.Where(r => (r.Base - at).Length < blastRadius * 0.6 + r.Size).ToList())
        {
            _rocks.Remove(r);
            // Fades from the rock's current opacity to zero in 0.15 s before it is removed from
            // the layer.
            var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.15));
            fade.Completed += (_, _) => _rockLayer.Children.Remove(r.Root);
            r.Root.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Blends the colour channels only; the result is always fully opaque.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>Faint dashed rings inside the rim and scattered light and dark
    /// chips that give the ground some texture.</summary>
    private void AddSurfaceTexture()
    {
        var planet = _game.Planet;
        // Faint dashed rings at different depths below the rim.
        foreach (var (inset, alpha) in new[] { (14.0, 48), (34.0, 34), (60.0, 24) })
        {
            // Three dashed rings 14, 34 and 60 px inside the rim, fainter the deeper they are.
            var ring = new Ellipse { Width = (planet.Radius - inset) * 2, Height = (planet.Radius - inset) * 2,
                Stroke = new SolidColorBrush(Color.FromArgb((byte)alpha, _theme.SurfaceLight.R, _theme.SurfaceLight.G, _theme.SurfaceLight.B)), StrokeThickness = 1.5,
                StrokeDashArray = [18, 7, 4, 9] };
            Place(ring, planet.Center);
            _craters.Children.Add(ring);
        }
        // Small shadowed and lit chips scattered just below the surface.
        var rng = new Random(11);
        // A fixed seed of 11 keeps the chips in the same places each time.
        var shadow = Darken(_theme.SurfaceMid);
        for (int i = 0; i < 320; i++)
        {
            var at = planet.SurfacePoint(-380 + rng.NextDouble() * (Planet.WorldWidth + 2 * 380));
            // Chips sit 3–53 px below the surface; squaring the random number crowds them toward
            // the top.
            var pixel = at - planet.NormalAt(at)
                * (3 + Math.Pow(rng.NextDouble(), 2) * 50);
            double length = 1.5 + rng.NextDouble() * 3;
            // About 60% of chips are shadow and the rest lit.
            var colour = rng.NextDouble() < 0.6 ? shadow : _theme.SurfaceLight;
            var chip = new Ellipse { Width = length * (1 + rng.NextDouble()), Height = length,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(64 + rng.Next(80)), colour.R, colour.G, colour.B)) };
            Place(chip, pixel);
            _craters.Children.Add(chip);
        }
    }

    /// <summary>
    /// Scorches go on the outcrop-clipped layer, so a miss in open ground leaves no mark.
    /// </summary>
    private void AddScorch(Point at, double radius)
    {
        var scorch = new Ellipse
        {
            Width = radius * 2, Height = radius * 2,
            Fill = new RadialGradientBrush(Color.FromArgb(176, 20, 10, 6), Color.FromArgb(0, 20, 10, 6))
        };
        Place(scorch, at);
        _rockScars.Children.Add(scorch);
    }

    /// <summary>
    /// Craters go on the disc-clipped layer, so a crater near the rim is cut off at the planet's
    /// edge.
    /// </summary>
    private void AddCrater(Point at, double radius)
    {
        var crater = new Ellipse
        {
            Width = radius * 2, Height = radius * 2,
            Fill = new RadialGradientBrush(Darken(_theme.Crater), _theme.Crater),
            Stroke = new SolidColorBrush(_theme.SurfaceLight) { Opacity = 0.5 }, StrokeThickness = 1.5
        };
        Place(crater, at);
        _craters.Children.Add(crater);
    }

    private static void Place(FrameworkElement element, Point center)
    {
        // An element without an explicit size counts as zero, so its top-left corner lands on the
        // given point.
        double w = double.IsNaN(element.Width) ? 0 : element.Width;
        double h = double.IsNaN(element.Height) ? 0 : element.Height;
        Canvas.SetLeft(element, center.X - w / 2);
        Canvas.SetTop(element, center.Y - h / 2);
    }

    /// <summary>
    /// Keeps 60% of each channel, so (100, 50, 20) becomes (60, 30, 12).
    /// </summary>
    private static Color Darken(Color c) => Color.FromRgb(
        (byte)(c.R * 0.6), (byte)(c.G * 0.6), (byte)(c.B * 0.6));
}
