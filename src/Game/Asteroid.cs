using System.Windows;

namespace MartianMortars.Game;

/// A space rock falling towards <see cref="Target"/>. Detonates when it reaches it.
public sealed class Asteroid
{
    public const double Speed = 480;
    private const double EntryDistance = 1000;

    public Asteroid(Point target, int side, double size)
    {
        Target = target;
        // Tilted by side so it comes in at a slant rather than straight down.
        Vector direction = new(side * 0.35, 1);
        // Normalised so it covers exactly Speed units per second, whatever the tilt.
        direction.Normalize();
        Direction = direction;
        // Starts EntryDistance back along its own path, so at Speed 480 it reaches the target
        // about 2.08 s after spawning (1000 / 480).
        Position = target - direction * EntryDistance;
        Size = size;
    }

    public Point Target { get; }
    public Vector Direction { get; }
    public Point Position { get; private set; }
    public double Size { get; }

    /// True once it's arrived and should detonate.
    public bool Step(double dt)
    {
        double remaining = (Target - Position).Length;
        double travel = Speed * dt;
        // Snaps onto Target instead of overshooting on the last frame, so it always detonates
        // exactly there.
        if (travel >= remaining)
        {
            Position = Target;
            return true;
        }
        Position += Direction * travel;
        return false;
    }
}
