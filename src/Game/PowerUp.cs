using System.Windows;

namespace MartianMortars.Game;

/// <summary>A capsule falling onto the planet.</summary>
public sealed class PowerUp(PowerUpKind kind, Point start, double minX, double maxX)
{
    public const double FallSpeed = 55;
    public const double GroundLifetime = 12;
    private const double WindDrift = 1.5;

    /// <summary>A capsule falls and drifts with the wind until it reaches the ground, then lies there.</summary>
    public void Step(Planet planet, double wind, double dt)
    {
        // Once landed the capsule never moves again. Only its time on the ground keeps counting,
        // and that is what Expired measures.
        if (Landed)
        {
            GroundTime += dt;
            return;
        }

        // Wind only nudges the capsule sideways, at 1.5 times its value, and the clamp holds it
        // inside [minX, maxX]. A wind of 10 over a 0.02 s step moves it 0.3 units.
        var x = Math.Clamp(Position.X + wind * WindDrift * dt, minX, maxX);
        var y = Position.Y + FallSpeed * dt;
        var ground = planet.GroundPoint(x);

        // On touchdown it snaps to the ground point rather than keeping the overshoot, so a landed
        // capsule always sits exactly on the surface.
        if (y >= ground.Y)
        {
            Position = ground;
            Landed = true;
            return;
        }

        Position = new Point(x, y);
    }

    public PowerUpKind Kind { get; } = kind;
    public Point Position { get; private set; } = start;
    public bool Landed { get; private set; }

    /// <summary>How long it has lain on the ground.</summary>
    public double GroundTime { get; private set; }

    /// <summary>After 12 s on the ground, a capsule is gone.</summary>
    public bool Expired => GroundTime >= GroundLifetime;
}
