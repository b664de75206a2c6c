/*
 * Builds three WPF element trees for one player (body, mortar and dome) and keeps them in step
 * with that player's state. Each tree's RenderTransform holds rotate and translate objects kept in
 * fields, so Update only rewrites their angles and offsets and never rebuilds any shape. The
 * constructor must build every tree before calling Update, because Update writes to the crack path
 * and transforms that the builders wire in. A small hop is derived from the accumulated horizontal
 * travel, so the Martian bobs as he walks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MartianMortars.Game;

namespace MartianMortars.Rendering;

/// <summary>
/// Builds and updates the vector drawing of the Martian and his mortar.
/// </summary>
public sealed class MartianVisual
{
    /// <summary>
    /// The hop is 3·|sin(stride/12·π)|, so the feet touch down after every 12 units of travel and
    /// peak halfway. For example, a stride of 6 gives sin(π/2) = 1 and a hop of 3.
    /// </summary>
    const double StepLength = 12;
    const double HopHeight = 3;
    readonly Player _player;
    /// <summary>
    /// Assigned in BuildDome. Until then it is null, and Update reads it.
    /// </summary>
    Path _domeCracks = null!;
    double _lastX;
    double _stride;

    public MartianVisual(Player player, Color skin)
    {
        _player = player;
        _lastX = player.X;
        Body = BuildBody(skin);
        Mortar = BuildMortar();
        Dome = BuildDome();
        Update();
    }

    public UIElement Body { get; }
    public UIElement Mortar { get; }
    public UIElement Dome { get; }

    public void Update()
    {
        var p = _player;
        // Math.Abs makes walking left and right both advance the stride.
        _stride += Math.Abs(p.X - _lastX);
        _lastX = p.X;

        var hop = HopHeight * Math.Abs(Math.Sin(_stride / StepLength * Math.PI));
        // The lift follows the surface normal rather than screen vertical, so on a slope he hops
        // away from the ground.
        var position = p.Base + p.Normal * hop;
        // The three trees each own a separate RotateTransform, so the same tilt is written to all
        // of them.
        _bodyTilt.Angle = _plateTilt.Angle = _domeTilt.Angle = p.TiltDegrees;
        _bodyPlace.X = position.X;
        _bodyPlace.Y = position.Y;
        _platePlace.X = p.MortarBase.X;
        _platePlace.Y = p.MortarBase.Y;
        _pivotPlace.X = p.Pivot.X;
        _pivotPlace.Y = p.Pivot.Y;
        // WPF angles turn clockwise on a y-down screen. With elevation 45, a right-facing tube
        // gets -45 and points up-right. A left-facing tube gets 45-180 = -135 and points up-left.
        _tubeRotation.Angle = p.Facing > 0 ? -p.Elevation : p.Elevation - 180;

        Body.Opacity = p.IsAlive ? 1.0 : 0.3;
        _domePlace.X = p.Base.X;
        _domePlace.Y = p.Base.Y;
        // A dead player's dome is hidden even when HasDome is set. The cracks are children of the
        // dome, so they vanish with it.
        Dome.Visibility = p.HasDome && p.IsAlive ? Visibility.Visible : Visibility.Collapsed;
        _domeCracks.Visibility = p.IsDomeCracked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The fixed seeds give the same crack pattern on every build for a given facing. The start
    /// point is at 58° or 122°, mirror images across the vertical. There are six branches of 3 to 5
    /// steps, and each step is 6 to 15 units long.
    /// </summary>
    Path BuildCracks(double r)
    {
        var rng = new Random(_player.Facing > 0 ? 17 : 29);
        var origin = Polar(r - 2, _player.Facing > 0 ? 58 : 122);
        var figures = new List<PathFigure>();

        for (var branch = 0; branch < 6; branch++)
        {
            // Atan2 of the negated origin aims the branch at the dome centre, then turns it up to
            // ±1.2 radians off that line.
            var direction = Math.Atan2(-origin.Y, -origin.X) + (rng.NextDouble() - 0.5) * 2.4;
            var point = origin;
            var segments = new List<PathSegment>();
            var steps = 3 + rng.Next(3);
            for (var i = 0; i < steps; i++)
            {
                direction += (rng.NextDouble() - 0.5) * 0.9;
                point += new Vector(Math.Cos(direction), Math.Sin(direction)) * (6 + rng.NextDouble() * 9);
                // Screen y grows downward, so y > -2 means the branch has reached the dome's flat
                // base. A branch also stops when it nears the glass edge at r-1.
                if (point.Y > -2) break;
                if ((point - default(Point)).Length > r - 1) break;
                segments.Add(new LineSegment(point, true));
                // There is a 30% chance of a short side spur turned 0.6 to 1.1 radians left or
                // right. The spur is kept only if its tip stays inside the dome.
                if (rng.NextDouble() < 0.3)
                {
                    var offshoot = direction + (rng.Next(2) * 2 - 1) * (0.6 + rng.NextDouble() * 0.5);
                    var tip = point + new Vector(Math.Cos(offshoot), Math.Sin(offshoot)) * (5 + rng.NextDouble() * 7);
                    if (tip.Y < -2 && (tip - default(Point)).Length < r - 1)
                        figures.Add(new PathFigure(point, [new LineSegment(tip, true)], false));
                }
            }
            // Branches whose first step already broke off add no figure.
            if (segments.Count > 0) figures.Add(new PathFigure(origin, segments, false));
        }
        return new Path
        {
            Data = new PathGeometry(figures),
            Stroke = new SolidColorBrush(Color.FromArgb(0xE0, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1.2,
            StrokeLineJoin = PenLineJoin.Bevel,
            Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>
    /// A clockwise arc from (-R,0) to (R,0) on a y-down screen passes over the top, which gives an
    /// upper semicircle resting on the origin.
    /// </summary>
    UIElement BuildDome()
    {
        const double Radius = Player.DomeRadius;
        var glass = GameRenderer.Glass;
        var skin = new PathFigure(
            new Point(-Radius, 0),
            [new ArcSegment(new Point(Radius, 0), new Size(Radius, Radius), 0, false, SweepDirection.Clockwise, true)],
            true);
        var canopy = new Path
        {
            Data = new PathGeometry([skin]),
            Fill = new LinearGradientBrush(
                Color.FromArgb(0x38, glass.R, glass.G, glass.B),
                Color.FromArgb(0x10, glass.R, glass.G, glass.B), 90),
            Stroke = new SolidColorBrush(Color.FromArgb(0xB0, glass.R, glass.G, glass.B)),
            StrokeThickness = 2,
        };
        // A short highlight arc on the upper left, running from 150° to 115° nine units inside the
        // rim.
        const double rim = Radius - 9;
        var rimArc = new Path
        {
            Data = new PathGeometry([new PathFigure(
                Polar(rim, 150),
                [new ArcSegment(Polar(rim, 115), new Size(rim, rim), 0, false, SweepDirection.Clockwise, true)],
                false)]),
            Stroke = new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 3.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };

        var dome = new Canvas { IsHitTestVisible = false };
        // The dome is rotated about the player's base, then moved there, in the same order as the
        // body.
        dome.RenderTransform = new TransformGroup { Children = { _domeTilt, _domePlace } };
        dome.Children.Add(canopy);
        dome.Children.Add(rimArc);
        _domeCracks = BuildCracks(Radius);
        dome.Children.Add(_domeCracks);
        return dome;
    }

    /// <summary>
    /// Angles are measured counterclockwise from +x, and y is negated for the screen. For example,
    /// Polar(10, 90) gives (0,-10), straight up.
    /// </summary>
    static Point Polar(double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(radius * Math.Cos(radians), -radius * Math.Sin(radians));
    }

    readonly RotateTransform _tubeRotation = new();
    readonly RotateTransform _bodyTilt = new();
    readonly TranslateTransform _bodyPlace = new();
    readonly RotateTransform _plateTilt = new();
    readonly TranslateTransform _platePlace = new();
    readonly TranslateTransform _pivotPlace = new();
    readonly RotateTransform _domeTilt = new();
    readonly TranslateTransform _domePlace = new();
    SolidColorBrush _skin = null!;
    SolidColorBrush _outline = null!;

    /// <summary>
    /// All body shapes share these two brushes, so recoloring them changes the whole figure without
    /// rebuilding. BuildBody must have run first, which the constructor ensures.
    /// </summary>
    public void SetSkin(Color skin)
    {
        _skin.Color = skin;
        _outline.Color = Darker(skin);
    }

    /// <summary>
    /// Halves each channel: (200,100,50) becomes (100,50,25). The result is opaque, since FromRgb
    /// sets alpha to 255.
    /// </summary>
    static Color Darker(Color skin) => Color.FromRgb((byte)(skin.R / 2), (byte)(skin.G / 2), (byte)(skin.B / 2));

    /// <summary>
    /// The figure is drawn with the feet at y=0: each leg spans -10 to 0. Children added later
    /// paint on top, so the head covers the antenna roots and the eye sits on the head.
    /// </summary>
    UIElement BuildBody(Color skin)
    {
        var body = _skin = new SolidColorBrush(skin);
        var outline = _outline = new SolidColorBrush(Darker(skin));
        var gold = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x66));
        var c = new Canvas();

        Add(c, new Rectangle { Width = 4, Height = 10, Fill = outline }, -7, -10);
        Add(c, new Rectangle { Width = 4, Height = 10, Fill = outline }, 3, -10);
        Add(c, new Ellipse { Width = 18, Height = 22, Fill = body, Stroke = outline, StrokeThickness = 1.5 }, -9, -30);
        // Lines carry their own coordinates, so they skip the Canvas offsets that Add applies.
        c.Children.Add(new Line { X1 = 6, Y1 = -22, X2 = 17, Y2 = -15, Stroke = outline, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        foreach (var side in new[] { -1, 1 })
        {
            c.Children.Add(new Line { X1 = side * 5, Y1 = -46, X2 = side * 10, Y2 = -60, Stroke = outline, StrokeThickness = 2 });
            Add(c, new Ellipse { Width = 6, Height = 6, Fill = gold }, side * 10 - 3, -63);
        }
        Add(c, new Ellipse { Width = 24, Height = 20, Fill = body, Stroke = outline, StrokeThickness = 1.5 }, -12, -49);
        Add(c, new Ellipse { Width = 11, Height = 11, Fill = Brushes.White, Stroke = outline, StrokeThickness = 1 }, -3, -45);
        Add(c, new Ellipse { Width = 5, Height = 5, Fill = Brushes.Black }, 2.5, -41.5);
        // Facing is read once here. A negative value mirrors the figure horizontally before it is
        // tilted and placed.
        c.RenderTransform = new TransformGroup { Children = { new ScaleTransform(_player.Facing, 1), _bodyTilt, _bodyPlace } };
        return c;
    }

    /// <summary>
    /// The plate is tilted and moved to MortarBase. The tube is shifted so that its pivot lies 4
    /// units in from one end on its midline, then rotated and moved to Pivot.
    /// </summary>
    UIElement BuildMortar()
    {
        var canvas = new Canvas();
        var plate = new Polygon
        {
            Points = new PointCollection { new(-11, 0), new(11, 0), new(6, -8), new(-6, -8) },
            Fill = new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x33)),
            RenderTransform = new TransformGroup { Children = { _plateTilt, _platePlace } },
        };

        canvas.Children.Add(plate);

        var tube = new Rectangle
        {
            Width = 32,
            Height = 9,
            RadiusX = 2,
            RadiusY = 2,
            Fill = new LinearGradientBrush(
                Color.FromRgb(0x8A, 0x8E, 0x9A),
                Color.FromRgb(0x2E, 0x30, 0x38), 90),
            Stroke = new SolidColorBrush(Color.FromRgb(0x1C, 0x1D, 0x22)),
            StrokeThickness = 1,
            RenderTransform = new TransformGroup { Children = { new TranslateTransform(-4, -4.5), _tubeRotation, _pivotPlace } },
        };
        canvas.Children.Add(tube);

        var cap = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = new SolidColorBrush(Color.FromRgb(0x44, 0x46, 0x50)),
            RenderTransform = new TransformGroup { Children = { new TranslateTransform(-4.5, -4.5), _pivotPlace } },
        };
        canvas.Children.Add(cap);
        return canvas;
    }

    /// <summary>
    /// Places the element's top-left corner at (left, top) within the canvas.
    /// </summary>
    static void Add(Canvas canvas, UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        canvas.Children.Add(element);
    }
}
