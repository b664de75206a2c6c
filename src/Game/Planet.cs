using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// One outcrop of rock: a ridge, or a massif, resting on the hull. Its heights above the hull are
/// sampled at even steps, left to right across its <see cref="Width"/>.
/// </summary>
public sealed class Outcrop
{
    private const int Samples = 48;
    private readonly double[] _heights;

    private Outcrop(double left, double right, double[] heights, bool isMassif)
    {
        Left = left;
        Right = right;
        _heights = heights;
        IsMassif = isMassif;
    }

    public double Left { get; }
    public double Right { get; }
    public double Width => Right - Left;
    public bool IsMassif { get; }

    public double MaxHeight => _heights.Max();
    /// <summary>
    /// If two samples tie for the peak, the first one wins.
    /// </summary>
    public double PeakX => XAt(Array.IndexOf(_heights, MaxHeight));

    public double HeightAt(double x)
    {
        if (x <= Left || x >= Right)
        {
            return 0;
        }
        // This maps x onto the sample index, 0 to 47. For Left 100, Right 200 and x 150, u is
        // 23.5, halfway between samples 23 and 24.
        var u = (x - Left) / Width * (Samples - 1);
        // The index is capped at 46, so i + 1 stays in range as x nears Right.
        var i = Math.Min((int)u, Samples - 2);
        return _heights[i] + (_heights[i + 1] - _heights[i]) * (u - i);
    }

    /// <summary>Every sample, left to right: for drawing the crest, and nothing else.</summary>
    public IEnumerable<(double X, double Height)> Crest() =>
        _heights.Select((h, i) => (XAt(i), h));

    private double XAt(int i) => Left + Width * i / (Samples - 1);

    /// <summary>A massif at <paramref name="center"/>, <paramref name="width"/> across, up to <paramref name="peak"/> tall.</summary>
    public static Outcrop Massif(Random rng, double center, double width, double peak) =>
        new(center - width / 2, center + width / 2,
            Profile(rng, peak, shoulder: 0.32, steepness: 0.75, knots: 4 + rng.Next(3),
                crag: 0.12, floor: 0.6),
            isMassif: true);

    /// <summary>A low ridge at <paramref name="center"/>, <paramref name="width"/> across, up to <paramref name="peak"/> tall.</summary>
    public static Outcrop Cover(Random rng, double center, double width, double peak) =>
        new(center - width / 2, center + width / 2,
            Profile(rng, peak, shoulder: 0.5, steepness: 0.6, knots: 4 + rng.Next(2),
                crag: 0.14, floor: 0.55),
            isMassif: false);

    /// <remarks>
    /// Random knots, smooth-interpolated between them, bulged into a lens by a sine envelope that is
    /// full height across the middle and tapers over the first and last <paramref name="shoulder"/>
    /// of the width, so both ends are exactly 0 and the rock merges into the hull.
    /// </remarks>
    private static double[] Profile(Random rng, double peak, double shoulder, double steepness,
        int knots, double crag, double floor)
    {
        var points = Enumerable.Range(0, knots).Select(_ => rng.NextDouble()).ToArray();
        var heights = new double[Samples];
        for (var i = 0; i < Samples; i++)
        {
            var t = i / (double)(Samples - 1);
            // The envelope rises from 0 at each end to 1 once min(t, 1 - t) reaches shoulder. A
            // steepness below 1 fattens the rise. With shoulder 0.32 and steepness 0.75, t = 0.16
            // gives sin(π/4)^0.75 ≈ 0.77.
            var envelope = Math.Pow(
                Math.Sin(Math.PI / 2 * Math.Min(1, Math.Min(t, 1 - t) / shoulder)), steepness);

            var u = t * (knots - 1);
            // The knots are spread evenly over the width. The index is capped at knots - 2, so t =
            // 1 uses the last segment. This needs at least two knots, and both factories pass four
            // or more.
            var index = Math.Min((int)u, knots - 2);
            var f = u - index;
            // Smoothstep flattens the slope at each knot, so the segments join without kinks.
            f = f * f * (3 - 2 * f);
            var noise = points[index] + (points[index + 1] - points[index]) * f;

            // A little crag on top keeps it from looking like a postcard.
            var crumbling = (rng.NextDouble() - 0.5) * crag;
            // Noise scales height between floor and 1. For example, floor 0.6 and noise 0.5 give
            // 0.8 of peak times envelope. The Max keeps the crag from digging below the hull.
            heights[i] = Math.Max(0, peak * envelope * (floor + (1 - floor) * noise + crumbling));
        }
        // The crag could lift the ends above 0. This pins them back down.
        heights[0] = heights[^1] = 0;
        return heights;
    }
}

/// <summary>
/// The ground: a fixed circle, and, standing up out of it, a <b>massif</b> and low ridges either
/// side of it.
/// </summary>
public sealed class Planet
{
    public const double WorldWidth = 1200;
    public const double WorldHeight = 700;
    public const double StartInset = 150;
    private const double EdgeGap = 110;
    private const double MassifGap = 70;

    /// <summary>
    /// The centre sits 700 below the world's bottom edge, with radius 1000. At x 600 the hull is at
    /// y 400, and at x 0 it is at y 600.
    /// </summary>
    public Point Center { get; } = new(WorldWidth / 2, WorldHeight + 700);
    public double Radius { get; } = 1000;
    public double Gravity { get; } = 120;
    public double MaxWind { get; } = 20;

    public Planet(Random rng)
    {
        // The massif's centre is within 25 of the middle. It is 140 to 210 wide and 95 to 160
        // tall.
        Massif = Outcrop.Massif(rng, WorldWidth / 2 + (rng.NextDouble() * 2 - 1) * 25,
            140 + rng.NextDouble() * MassifGap, 95 + rng.NextDouble() * 65);
        _outcrops.Add(Massif);

        var each = 1 + rng.Next(2);
        // A facing of +1 gives the zone left of the massif.
        var left = PlaceCover(rng, +1, each);
        var right = PlaceCover(rng, -1, each);
        // Both sides keep the same number of ridges. If one side fits fewer, the other is trimmed
        // to match.
        var both = Math.Min(left.Count, right.Count);
        _outcrops.AddRange(left.Take(both));
        _outcrops.AddRange(right.Take(both));
    }

    /// <summary>The biggest piece, in the middle of the hull. Players sit either side of it, never on it.</summary>
    public Outcrop Massif { get; }

    private readonly List<Outcrop> _outcrops = [];

    /// <summary>Every piece of rock standing on the hull.</summary>
    public IReadOnlyList<Outcrop> Outcrops => _outcrops;

    /// <summary>
    /// The band of ground where a player facing <paramref name="facing"/> may stand: left of the
    /// massif when facing right, right of it when facing left.
    /// </summary>
    public (double MinX, double MaxX) SideZone(int facing) => facing > 0
        ? (EdgeGap, Massif.Left - MassifGap)
        : (Massif.Right + MassifGap, WorldWidth - EdgeGap);

    private List<Outcrop> PlaceCover(Random rng, int facing, int count)
    {
        var (minX, maxX) = SideZone(facing);
        var startX = facing > 0 ? StartInset : WorldWidth - StartInset;

        var placed = new List<Outcrop>();
        // This gives up after 200 tries, so it can return fewer than count.
        for (var attempt = 0; placed.Count < count && attempt < 200; attempt++)
        {
            var width = 45 + rng.NextDouble() * 45;
            // The peak is 35 to 55% of the width, held between 18 and 46.
            var peak = Math.Clamp(width * (0.35 + rng.NextDouble() * 0.2), 18, 46);
            var center = minX + width / 2 + rng.NextDouble() * (maxX - minX - width);
            // This keeps rock at least 50 clear of where a player starts.
            if (Math.Abs(center - startX) <= width / 2 + 50)
            {
                continue;
            }

            // Beside neither a player, nor another piece of rock: a body cannot overlap either.
            if (!placed.All(o => center + width / 2 + 35 < o.Left || center - width / 2 - 35 > o.Right))
            {
                continue;
            }
            placed.Add(Outcrop.Cover(rng, center, width, peak));
        }
        return placed;
    }

    /// <summary>
    /// Rock above the hull at <paramref name="x"/>: the height of the piece standing there, or
    /// nothing if there is none.
    /// </summary>
    public double RockHeightAt(double x) =>
        _outcrops.FirstOrDefault(o => x > o.Left && x < o.Right)?.HeightAt(x) ?? 0;

    /// <summary>The upper surface at <paramref name="x"/>: the hull, plus any massif or ridge on it.</summary>
    public Point GroundPoint(double x) => SurfacePoint(x) - new Vector(0, RockHeightAt(x));

    /// <summary>
    /// The way out of the rock: the ground's gradient, read from the ground itself across twenty
    /// units. Points up and out.
    /// </summary>
    public Vector GroundNormal(double x)
    {
        // Y grows downward. Rotating the slope (dx, dy) to (dy, -dx) turns flat ground, slope (20,
        // 0), into (0, -1), which points straight up.
        var slope = GroundPoint(x + 10) - GroundPoint(x - 10);
        Vector normal = new(slope.Y, -slope.X);
        normal.Normalize();
        return normal;
    }

    /// <summary>A piece's silhouette as a closed polygon: its crest, then the hull, end to end. For drawing it solid.</summary>
    public IReadOnlyList<Point> OutlineOf(Outcrop o)
    {
        var crest = o.Crest().ToList();
        var outline = new List<Point>(crest.Count * 2);
        outline.AddRange(crest.Select(c => new Point(c.X, SurfacePoint(c.X).Y - c.Height)));

        // Sunk into the hull, so a piece can never end in a hairline crack.
        outline.AddRange(crest.AsEnumerable().Reverse()
            .Select(c => new Point(c.X, SurfacePoint(c.X).Y + RockSink)));
        return outline;
    }

    /// <summary>How far a piece is sunk into the hull, so the join is never a hairline.</summary>
    private const double RockSink = 15;

    /// <summary>The top of the massif.</summary>
    public Point RockPeak => GroundPoint(Massif.PeakX);

    /// <summary>Is <paramref name="p"/> inside any piece of rock above the hull?</summary>
    public bool InRock(Point p)
    {
        var h = RockHeightAt(p.X);
        // Y grows downward, so anything at or below the crest counts, as long as some piece stands
        // over that x.
        return h > 0 && p.Y >= SurfacePoint(p.X).Y - h;
    }

    /// <summary>Is a straight line from <paramref name="a"/> to <paramref name="b"/> stopped by rock?</summary>
    /// <remarks>
    /// Walks it in 3-unit steps, leaving out 6 units at either end: a sample that stands in rock blocks.
    /// </remarks>
    public bool RockBetween(Point a, Point b)
    {
        var d = b - a;
        var length = d.Length;
        const double step = 3;

        for (var distance = 6.0; distance < length - 6; distance += step)
        {
            if (InRock(a + d * (distance / length)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The point a shell actually lands at: <paramref name="p"/> if it is over the hull, else the
    /// nearest spot on it.
    /// </summary>
    public Point ImpactPoint(Point p) => (p - Center).LengthSquared <= Radius * Radius
        ? ProjectToSurface(p)
        : p;

    public Point SurfacePoint(double x)
    {
        var dx = x - Center.X;
        // This needs |x - Center.X| ≤ Radius. Past that, the square root of a negative is NaN.
        return new(x, Center.Y - Math.Sqrt(Radius * Radius - dx * dx));
    }

    /// <summary>Where the way out of the rock is: from the centre, through the point on its skin. Unit length.</summary>
    public Vector NormalAt(Point p)
    {
        Vector v = p - Center;
        v.Normalize();
        return v;
    }

    public bool Contains(Point p) => (p - Center).LengthSquared <= Radius * Radius || InRock(p);
    public Point ProjectToSurface(Point p) => Center + NormalAt(p) * Radius;

    /// <summary>Shots and capsules aimed past the hull leave the arena.</summary>
    public static bool IsInPlayArea(Point p) => p.X is > -400 and < (WorldWidth + 400);
}
