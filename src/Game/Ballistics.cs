using System.Windows;

namespace MartianMortars.Game;

public static class Ballistics
{
    public const double StepSeconds = 1.0 / 120.0;

    /// Gravity always pulls towards the planet's centre.
    public static (Point position, Vector velocity) Step(Point position, Vector velocity, Planet planet, double wind, double dt)
    {
        Vector toCentre = planet.Center - position;
        toCentre.Normalize();
        // Velocity is updated before position, so this step's move already uses the new velocity.
        // Wind only pushes along x.
        velocity += (toCentre * planet.Gravity + new Vector(wind, 0)) * dt;
        return (position + velocity * dt, velocity);
    }

    /// Where a shell will land, without drawing anything. Null if it leaves the play area or doesn't land in time.
    public static Point? PredictImpact(Planet planet, Point start, Vector velocity, double wind, double maxSeconds = 30)
    {
        Point position = start;
        Vector velocityNow = velocity;
        bool launched = false;
        // At 120 steps a second, the default 30 s is about 3600 steps.
        for (double t = 0; t < maxSeconds; t += StepSeconds)
        {
            (position, velocityNow) = Step(position, velocityNow, planet, wind, StepSeconds);

            bool over = planet.Contains(position);
            if (over && launched)
                return planet.ImpactPoint(position);
            // A shell only counts as landed after at least one step outside the planet, so a shell
            // starting inside Contains doesn't register an impact at once.
            launched |= !over;

            if (!Planet.IsInPlayArea(position))
                return null;
        }
        return null;
    }
}
