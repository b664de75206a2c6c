using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// A computer opponent, deliberately imperfect.
///
/// It searches a sweep of elevations for the power that lands closest to the
/// enemy, then adds an error to the power that shrinks as it gains experience
/// and grows with the wind. It turns the dials at a fixed rate, pauses once
/// they have settled, and only then fires. Between shots it weighs whether to
/// step away from incoming shells, asteroids, storms, lava and tornadoes, or
/// toward a power-up it wants.
///
/// All of its skill lives in the numbers a <see cref="CpuProfile"/> carries, so
/// easier and harder opponents are the same logic with other numbers.
/// </summary>
public sealed class ComputerBrain
{
    readonly Random _rng;
    readonly CpuProfile _cpu;

    public ComputerBrain(Random rng, CpuProfile profile)
    {
        _rng = rng;
        _cpu = profile;
    }

    const double ElevationRate = 40;     // instrument degrees per second, it turns the dial like a person
    const double PowerRate = 50;
    const double UnitsPerLostShot = 30;
    const double SelfMoveWeight = 0.5;
    const double ReplanTargetMove = 25;
    const double ReplanWindShift = 3;
    const double DodgeRadius = 150;
    const double ImpactMemory = 3;
    const double AsteroidSafeDistance = 75;
    const double ShellSafeDistance = 75;
    const double TornadoSafeDistance = 98;
    const double LavaSafeDistance = 105;
    /// <summary>How often, at most, it re-weighs whether to step before it shoots.</summary>
    const double RethinkInterval = 0.25;
    const double GoodEnoughMiss = 12;            // close enough; no need to search further
    const double ElevationSearchStep = 5;        // degrees between the elevations it tries
    const int MoveSamples = 12;
    readonly Dictionary<Shell, double?> _incoming = new();

    bool _planned;
    double _targetElevation, _targetPower;
    double _plannedTargetX, _plannedWind;
    double _timer;
    double _settled;
    /// <summary>
    /// How many shots it has lined up against a target that stayed put. The
    /// more there are, the tighter its aim, down to the profile's MinError;
    /// movement by either side since the last shot takes some of it away.
    /// </summary>
    double _experience;
    double _plannedExperience;
    double? _lastTargetX;
    double? _lastSelfX;
    Point? _lastEnemyImpact;
    double _impactAge;
    double _rethinkIn;

    /// <summary>Where the human's shell blew up, so the CPU steers clear of it for a while.</summary>
    public void NoteEnemyImpact(Point at)
    {
        _lastEnemyImpact = at;
        _impactAge = 0;
    }

    static bool Wants(Player self, PowerUpKind kind) => kind switch
    {
        PowerUpKind.Repair => self.Health < 90,
        PowerUpKind.Dome => self.DomeHitsLeft < Player.DomeStrength,
        _ => true,
    };

    /// <returns>True when the shot has just been taken and the turn should pass.</returns>
    public bool Update(GameEngine game, Player self, Player enemy, double dt)
    {
        _impactAge += dt;
        if (_impactAge > ImpactMemory) _lastEnemyImpact = null;
        TrackIncoming(game, enemy);
        _rethinkIn -= dt;
        if (_rethinkIn <= 0)
        {
            _rethinkIn = RethinkInterval;
            ConsiderMoving(game, self);
        }

        // Walking between shots, not at them: while a walk is under way the
        // plan is dropped and made again once it has stopped.
        if (self.WalkTarget != null)
        {
            _planned = false;
            return false;
        }

        // If the enemy has not moved much and the wind is much about the
        // same, there is no reason to redo the angle and charge work.
        bool shifted = Math.Abs(enemy.X - _plannedTargetX) > ReplanTargetMove ||
                       Math.Abs(game.Wind - _plannedWind) > ReplanWindShift;
        if (!_planned || shifted)
        {
            // The timer restarts only for a fresh plan, so a replan caused by the enemy or wind
            // shifting mid-aim does not make it think all over again.
            if (!_planned) _timer = 0;
            PlanShot(game.Planet, self, enemy, game.Wind);
            _planned = true;
        }
        _timer += dt;
        if (_timer < _cpu.ThinkTime) return false;

        // It turns the dials like a person does, at a fixed rate, rather than
        // jumping straight to the numbers.
        self.Elevation = MoveToward(self.Elevation, _targetElevation, ElevationRate * dt);
        self.Power = MoveToward(self.Power, _targetPower, PowerRate * dt);
        // This exact comparison works because MoveToward lands exactly on the target rather than
        // near it.
        if (self.Elevation == _targetElevation && self.Power == _targetPower)
            _settled += dt;
        // It waits for the round to load even after the pause, so a settled aim can sit ready.
        if (_settled < _cpu.SettlePause || !self.IsLoaded) return false;

        _planned = false;
        // Any loss of experience from movement becomes real only once the shot is fired. For
        // example, with 4 experience, the target moving 45 and itself moving 30, moved is 45 + 15
        // = 60, which is 2 shots lost, so after firing it has 3.
        _experience = _plannedExperience + 1;
        _lastTargetX = enemy.X;
        _lastSelfX = self.X;
        return true;
    }

    /// <summary>
    /// This snaps exactly onto the target once within one step, so it never oscillates around the
    /// target.
    /// </summary>
    static double MoveToward(double current, double target, double maxDelta) =>
        Math.Abs(target - current) <= maxDelta
            ? target
            : current + Math.Sign(target - current) * maxDelta;

    /// <summary>
    /// The enemy's live shells, each with where it is predicted to land.
    /// A shell is only looked at once it has been up for the profile's
    /// reaction time, and only noticed at all with the profile's dodge chance;
    /// the prediction is made once and remembered while the shell flies.
    /// </summary>
    void TrackIncoming(GameEngine game, Player enemy)
    {
        // ToList takes a copy first, because entries cannot be removed from the dictionary while
        // its keys are being enumerated.
        foreach (var shell in _incoming.Keys.Where(s => !game.Shells.Contains(s)).ToList())
            _incoming.Remove(shell);
        foreach (var shot in game.Shells)
        {
            // Shells too young get no entry, so they are looked at again on a later frame. Once
            // decided, a shell is never rolled for again.
            if (shot.Owner != enemy || shot.Age < _cpu.ReactionTime || _incoming.ContainsKey(shot)) continue;
            double? spot = null;
            if (_rng.NextDouble() < _cpu.ShellDodgeChance)
            {
                Point? impact = Ballistics.PredictImpact(game.Planet, shot.Position, shot.Velocity, game.Wind, 30);
                if (impact.HasValue) spot = impact.Value.X;
            }
            // A null entry means it did not notice the shell or found no landing. The entry is
            // still kept so the dodge chance is rolled only once per shell.
            _incoming[shot] = spot;
        }
    }

    /// <summary>
    /// Whether, and where, to step before shooting. Each column is weighed by
    /// the dangers near it: predicted asteroid and shell landings, the human's
    /// last impact, the storm, the lava vent and the tornado. Where it stands
    /// is safe, it walks to the nearest wanted power-up that is also safe;
    /// otherwise it picks the least dangerous column within reach.
    /// </summary>
    void ConsiderMoving(GameEngine game, Player self)
    {
        var asteroidSpots = game.AsteroidForecast;
        // OfType drops the null entries, leaving only predicted landing columns.
        var shellSpots = _incoming.Values.OfType<double>().ToList();

        // Each danger adds a linear falloff inside its radius. An asteroid landing 30 away adds 3
        // × (75 − 30) = 135.
        double undesirability(double x)
        {
            double worth = 0;
            foreach (var spot in asteroidSpots)
                worth += 3 * Math.Max(0, AsteroidSafeDistance - Math.Abs(x - spot));
            foreach (var spot in shellSpots)
                worth += 3 * Math.Max(0, ShellSafeDistance - Math.Abs(x - spot));
            if (_lastEnemyImpact is Point impact)
                worth += Math.Max(0, DodgeRadius - Math.Abs(x - impact.X));
            if (game.StormCountdown != null)
                worth += 6 * GameEngine.LightningDamageAt(x);
            var vent = game.Vent;
            if (vent != null)
                worth += 3 * Math.Max(0, LavaSafeDistance - Math.Abs(x - vent.X));
            var tornado = game.Tornado;
            if (tornado != null)
                worth += 2 * Math.Max(0, TornadoSafeDistance - Math.Abs(x - tornado.X));
            return worth;
        }

        // When already walking it judges the destination, so a walk toward safety is not
        // second-guessed from where it stands.
        double target = self.WalkTarget ?? self.X;
        // The result is zero only when no danger adds anything at that column.
        if (undesirability(target) == 0)
        {
            var pickup = game.PowerUps
                .Where(p => p.Position.X >= self.MinX && p.Position.X <= self.MaxX &&
                            Wants(self, p.Kind) && undesirability(p.Position.X) == 0)
                .OrderBy(p => Math.Abs(p.Position.X - self.X))
                .FirstOrDefault();
            // Within 2 units counts as already standing on the power-up.
            if (pickup != null && Math.Abs(pickup.Position.X - self.X) > 2)
                self.WalkTarget = pickup.Position.X;
            return;
        }

        double lo = self.MinX, hi = self.MaxX;
        // Standing still is scored without the walking cost or grit. Any column must beat it after
        // both are added.
        double best = self.X, bestWorth = undesirability(self.X);
        // Using <= gives MoveSamples + 1 columns, including both ends of its reach.
        for (int i = 0; i <= MoveSamples; i++)
        {
            // With MinX 0 and MaxX 600, the columns are 50 apart.
            double candidate = lo + (hi - lo) * i / MoveSamples;
            // Walking costs 0.05 per unit, so a column 200 away pays 10.
            double worth = undesirability(candidate) + 0.05 * Math.Abs(candidate - self.X)
                             + _rng.NextDouble() * 4;// a few units' grit: ties between neighbours pick either way
            if (worth < bestWorth) { bestWorth = worth; best = candidate; }
        }

        // Not worth walking somewhere just for a sliver of improvement.
        if (Math.Abs(best - self.X) > 2)
            self.WalkTarget = best;
    }

    /// <summary>
    /// Picks the elevation and power for the next shot: its preferred angle
    /// first, then the others either side of it, stopping once a miss is good
    /// enough. The chosen power is then thrown off by the aiming error.
    /// </summary>
    void PlanShot(Planet planet, Player self, Player target, double wind)
    {
        // A new plan means the settle pause has to be waited out again.
        _settled = 0;
        _plannedTargetX = target.X;
        _plannedWind = wind;
        _plannedExperience = _experience;
        if (_lastTargetX is double lastTarget && _lastSelfX is double lastSelf)
        {
            double moved = Math.Abs(target.X - lastTarget) + SelfMoveWeight * Math.Abs(self.X - lastSelf);
            // Every 30 units of movement costs one shot's worth of experience, and experience
            // never drops below zero.
            _plannedExperience = Math.Max(0, _experience - moved / UnitsPerLostShot);
        }

        // The start lies between FavouriteAngle and FavouriteAngle + AngleSpread, but never below
        // the lowest elevation this player can use.
        double preferred = Math.Max(self.LowestElevation, _cpu.FavouriteAngle + _rng.NextDouble() * _cpu.AngleSpread);
        var elevations = new List<double> { preferred };
        // It tries higher angles up to 85 before any lower ones, and the early stop below makes
        // this order decide which angle wins.
        for (double elevation = preferred + ElevationSearchStep; elevation <= 85; elevation += ElevationSearchStep)
            elevations.Add(elevation);
        for (double elevation = preferred - ElevationSearchStep; elevation >= self.LowestElevation; elevation -= ElevationSearchStep)
            elevations.Add(elevation);

        double bestPower = self.Power, bestMiss = double.MaxValue;
        // If no elevation yields a landing, it keeps the preferred angle and its current power.
        _targetElevation = preferred;
        foreach (double elevation in elevations)
        {
            var (power, miss) = BestPowerFor(planet, self, target, elevation, wind);
            if (miss < bestMiss)
            {
                bestMiss = miss;
                bestPower = power;
                _targetElevation = elevation;
            }
            if (bestMiss <= GoodEnoughMiss) break;
        }

        // With the Normal profile and 2 experience, the error is 7 − 3 = 4. A wind of half the
        // maximum adds 2 × 0.5 = 1, giving 5. The divisor is at least 1, so a zero maximum wind
        // cannot divide by zero.
        double error = Math.Max(_cpu.MinError, _cpu.StartError - _plannedExperience * _cpu.ErrorDecay)
                       + _cpu.WindError * Math.Abs(wind) / Math.Max(1, planet.MaxWind);
        _targetPower = Math.Clamp(bestPower + NextGaussian() * error, Player.MinPower, Player.MaxPower);
    }

    /// <returns>The best power at this elevation and how far from the target's base it lands.</returns>
    static (double Power, double Miss) BestPowerFor(Planet planet, Player self, Player target,
                                                    double elevation, double wind)
    {
        // When no power lands at all, the result is the current power with a miss of MaxValue.
        double bestPower = self.Power, bestMiss = double.MaxValue;
        void Scan(double from, double to, double step)
        {
            // The bounds are clamped so the fine scan never strays outside the power limits.
            for (double power = Math.Max(Player.MinPower, from); power <= Math.Min(Player.MaxPower, to); power += step)
            {
                Point? impact = Ballistics.PredictImpact(planet, self.MuzzlePoint(elevation),
                    self.LaunchVelocity(elevation, power), wind, 30);
                if (impact == null) continue;
                double miss = Math.Abs(impact.Value.X - target.Base.X);
                if (miss < bestMiss) { bestMiss = miss; bestPower = power; }
            }
        }
        Scan(Player.MinPower, Player.MaxPower, 2);
        // A coarse pass every 2 units is followed by a 0.5 pass across ±2 of the best power.
        if (bestMiss < double.MaxValue) Scan(bestPower - 2, bestPower + 2, 0.5);
        return (bestPower, bestMiss);
    }

    /// <summary>A standard normal sample (Box-Muller).</summary>
    double NextGaussian()
    {
        // 1 − NextDouble lies in (0, 1], so Log never receives zero.
        double u1 = 1 - _rng.NextDouble();
        double u2 = _rng.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }
}
