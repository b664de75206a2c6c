using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// A blast on screen: a ring that grows quickly out of the impact point to
/// its full radius and eases off as it gets there.
/// </summary>
public sealed class Explosion
{
    public Explosion(Point position, double maxRadius)
    {
        Position = position;
        MaxRadius = maxRadius;
    }

    public Point Position { get; }
    public double MaxRadius { get; }
    public double Age { get; private set; }
    public const double Duration = 0.6;
    /// <summary>
    /// Progress is capped at 1, so Radius holds at MaxRadius once the duration has passed, even
    /// though Age keeps growing.
    /// </summary>
    public double Progress => Math.Min(1, Age / Duration);

    /// <summary>The current radius, easing out toward <see cref="MaxRadius"/>.</summary>
    public double Radius => MaxRadius * (1 - Math.Pow(1 - Progress, 3));

    public void Advance(double dt) => Age += dt;
}
