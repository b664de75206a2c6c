namespace MartianMortars.Game;

using System.Windows;

/// <summary>The windstorm's whirlwind: a funnel rooted just below the ground that lifts and swirls
/// whatever it holds, strongest at its foot and tapering to nothing as it rises and flares outward.
/// It walks back and forth across the planet, sometimes changing its mind.</summary>
public sealed class Tornado
{
    public const double Radius = 28;
    public const double Height = 100;
    public const double Sink = 22;
    const double Lift = 90;    // peak upward pull, at the foot
    const double Swirl = 110;  // peak sideways pull, at the foot
    const double Speed = 45;   // how fast it wanders, x per s
    const double TurnChance = 0.15; // how likely it changes its mind, per s
    /// <summary>How quickly the funnel widens with height.</summary>
    public const double Flare = 0.15;

    public Tornado(double x, int direction) { X = x; Direction = direction; }

    public double X { get; private set; }
    public int Direction { get; private set; }
    public double Age { get; private set; }

    public void Step(double dt, Random rng)
    {
        Age += dt;
        X += Direction * Speed * dt;
        // It turns when it walks off either end of its range, or by an occasional change of mind.
        const double near = 60, far = 1140;
        // TurnChance is per second, so the per-step chance is 0.15 × dt, about 0.0025 at 60 frames
        // a second. Past either end, the direction is forced inward rather than flipped.
        if (X < near || X > far || rng.NextDouble() < TurnChance * dt)
            Direction = X < near ? 1 : X > far ? -1 : -Direction;
    }

    /// <summary>How firmly it holds a point, 0..1 - for drawing dust and such.</summary>
    public double Grip(Planet planet, Point p)
    {
        double footY = planet.SurfacePoint(Math.Clamp(X, 1, Planet.WorldWidth - 1)).Y + Sink;
        double up = footY - p.Y;
        if (up is < -10 or > Height) return 0;
        // At full Height the radius is 28 + 100 × 0.15 = 43.
        double radius = Radius + Math.Max(0, up) * Flare; // it flares the higher it climbs
        double dx = Math.Abs(p.X - X);
        return dx < radius ? 1 - dx / radius : 0;
    }

    /// <summary>What a point feels: lift up and the spin, both weakening with distance and height.</summary>
    public Vector ForceAt(Planet planet, Point p)
    {
        double grip = Grip(planet, p);
        if (grip <= 0) return default;
        // Points on the side it walks toward are pushed harder. Walking right, a point right of
        // centre gets 1.6 × Swirl × grip and one left of it 0.4. Negative Y is up.
        return new Vector(((p.X >= X ? 1 : -1) * 0.6 + Direction) * Swirl * grip, -Lift * grip);
    }
}
