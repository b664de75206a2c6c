using System.Collections.Generic;
using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// One shell in flight: its body, its velocity, and the points it has passed.
/// </summary>
public sealed class Shell(Player owner, Point position, Vector velocity, bool heavy = false)
{
    public Player Owner { get; } = owner;

    /// <summary>Whether this is a heavy shell.</summary>
    public bool IsHeavy { get; } = heavy;
    public Point Position { get; private set; } = position;
    public Vector Velocity { get; private set; } = velocity;

    /// <summary>Seconds in flight.</summary>
    public double Age { get; private set; }

    /// <summary>
    /// This is set from outside the shell. Step never changes it.
    /// </summary>
    public bool HasClearedGround { get; set; }

    private int _steps;

    /// <summary>Points it has passed, one every few steps, starting where it was fired.</summary>
    public List<Point> Trail { get; } = [position];

    public void Step(Planet planet, double wind)
    {
        (Position, Velocity) = Ballistics.Step(
            Position, Velocity, planet, wind, Ballistics.StepSeconds);
        Age += Ballistics.StepSeconds;

        // Only every third step is recorded. The launch point is the first entry.
        if (++_steps % StepsPerTrailPoint == 0)
        {
            Trail.Add(Position);
        }
    }

    private const int StepsPerTrailPoint = 3;

    /// <summary>A further acceleration on top of gravity and the wind.</summary>
    public void Push(Vector acceleration) => Velocity += acceleration * Ballistics.StepSeconds;

    public void EndAt(Point point)
    {
        Position = point;
        // The trail ends exactly at the final point, even between recorded steps.
        Trail.Add(point);
    }
}
