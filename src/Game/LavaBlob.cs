using System.Windows;

namespace MartianMortars.Game;

/// <summary>A melt that was thrown out of a vent.</summary>
/// <remarks>
/// It rides the same ballistics as a shell, with only part of the wind's pull on it.
/// </remarks>
public sealed class LavaBlob(Point position, Vector velocity, double size)
{
    public Point Position { get; private set; } = position;
    public Vector Velocity { get; private set; } = velocity;

    /// <summary>How big the blob is.</summary>
    public double Size { get; } = size;

    /// <summary>
    /// The wind pulls on a blob with 30% of its strength: a wind of 20 moves it like a shell in a
    /// wind of 6.
    /// </summary>
    private const double WindEffect = 0.3;

    public void Step(Planet planet, double wind)
    {
        (Position, Velocity) = Ballistics.Step(
            Position, Velocity, planet, wind * WindEffect, Ballistics.StepSeconds);
    }
}
