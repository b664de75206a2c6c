using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// The game itself: players, terrain, shells and hazards, and how they interact.
/// 
/// It owns no timer and no animation. The host calls <see cref="Update"/>, and the engine reports what
/// happened through its events — a shell was fired, it struck, this much damage was dealt — and whoever
/// is watching decides how to show them.
/// </summary>
public sealed class GameEngine
{
    // ---- tunables ----------------------------------------------------------

    /// <summary>Blast radius of a player's shell, in play-area units.</summary>
    public const double BlastRadius = 60;

    /// <summary>Damage taken standing at the middle of a player's blast (falls off to zero at the edge).</summary>
    public const double MaxDamage = 40;

    /// <summary>Blast radius of a heavy shell — broader than a normal one.</summary>
    public const double HeavyBlastRadius = 85;

    /// <summary>Damage at the middle of a heavy blast — more than a normal one, since the blast is wider.</summary>
    public const double HeavyMaxDamage = 55;

    /// <summary>
    /// How much of the damage gets through when rock stands between a blast and the player — standing behind
    /// a ridge.
    /// </summary>
    public const double CoverFactor = 0.35;

    /// <summary>Blast radius of an asteroid strike.</summary>
    public const double AsteroidBlastRadius = 45;

    /// <summary>Damage at the middle of an asteroid's blast.</summary>
    public const double AsteroidMaxDamage = 25;

    /// <summary>Warning time before a rock falls, in seconds.</summary>
    public const double AsteroidWarningTime = 2.0;

    /// <summary>How far from the pivot a click counts as full power.</summary>
    public const double AimReach = 350;

    /// <summary>Walking speed, in play-area units per second.</summary>
    public const double WalkSpeed = 70;

    /// <summary>
    /// How long after firing a shell ignores its own owner, in seconds.
    /// </summary>
    private const double OwnerGraceTime = 0.3;
    /// <summary>
    /// How long the Ending phase lasts before the game is over, in seconds.
    /// </summary>
    private const double EndingTime = 1.5;

    /// <summary>Pause between meteoroids, in seconds.</summary>
    private const double MinAsteroidGap = 4, MaxAsteroidGap = 8;

    /// <summary>
    /// Chance that a meteoroid comes with a second one.
    /// </summary>
    private const double DoubleAsteroidChance = 0.25;

    /// <summary>How the next meteoroid is aimed: at a player's column, or wherever chance landed.</summary>
    private const double AsteroidHomingChance = 0.5;

    /// <summary>How far either side of a player a homing meteoroid is aimed.</summary>
    private const double AsteroidHomingSpread = 90;

    // ---- storms ------------------------------------------------------------

    /// <summary>The gap between the storm warning and the strike itself, in seconds.</summary>
    public const double StormWarningTime = 2.5;

    /// <summary>How far from the middle of the play area lightning reaches.</summary>
    public const double LightningReach = 280;

    /// <summary>Lightning hits at the middle of its reach and falls off to nothing at the edge.</summary>
    public const double LightningMaxDamage = 30;

    public const double WindstormWarningTime = 3;
    public const double WindstormDuration = 10;
    private const double FirstWindstormAt = 30;
    private const double MinWindstormGap = 25, MaxWindstormGap = 40;

    /// <summary>Gale strength during a windstorm, as a multiple of the planet's normal maximum wind.</summary>
    private const double GaleMin = 1.6, GaleMax = 2.4;

    /// <summary>How much the gale gusts around its own strength, as a share of the planet's maximum wind.</summary>
    private const double GustShare = 0.35;

    /// <summary>
    /// How fast wind changes while a gale blows, per second.
    /// </summary>
    private const double GaleShiftRate = 12;

    /// <summary>How hard a whirlwind shakes a caught player's aim.</summary>
    private const double BarrelJostle = 60;

    // ---- lava --------------------------------------------------------------

    public const double LavaBlobDamage = 5;
    public const double LavaPoolBurnRate = 10;
    private const double LavaSplashRadius = 20;
    private const double LavaBlobRate = 14;
    private const double LavaBurnReportInterval = 0.5;

    private const double FirstEruptionAt = 24;
    private const double MinEruptionGap = 20, MaxEruptionGap = 35;
    private const double VentHomingChance = 0.5;
    private const double VentHomingSpread = 130;

    /// <summary>First storm, N seconds in.</summary>
    private const double FirstStormAt = 18;
    private const double MinStormGap = 15, MaxStormGap = 25;

    // ---- power-ups ---------------------------------------------------------

    private const double FirstPowerUpAt = 6;
    private const double MinPowerUpGap = 8, MaxPowerUpGap = 14;
    private const double PowerUpPickupRadius = 24;
    private const double PowerUpShotRadius = 16;

    // ---- wind --------------------------------------------------------------

    private const double MinWindHold = 8, MaxWindHold = 14;
    /// <summary>
    /// How fast wind moves toward a new calm target, per second.
    /// </summary>
    private const double WindShiftRate = 3;

    /// <summary>Length of one physics step, in seconds.</summary>
    private const double PhysicsStep = 1.0 / 120;

    private readonly Random _rng;
    private readonly ComputerBrain _brain;
    /// <summary>
    /// Fractional blobs carried between ticks.
    /// </summary>
    private double _blobsOwed;
    private double _burnReportIn;
    private double _galeWind;
    /// <summary>
    /// Time not yet used by a whole physics step.
    /// </summary>
    private double _accumulator;
    private double _phaseTime;
    private double _nextAsteroidIn;
    private double _windTarget;
    private double _nextWindShiftIn;
    private readonly List<Shell> _shells = new();
    private readonly List<Explosion> _explosions = new();
    private readonly List<Asteroid> _asteroids = new();
    private readonly List<AsteroidWarning> _warnings = new();
    private readonly List<PowerUp> _powerUps = new();
    private double _nextPowerUpIn = FirstPowerUpAt;
    private double _nextStormIn = FirstStormAt;
    private double _nextWindstormIn = FirstWindstormAt;
    private readonly List<LavaBlob> _lavaBlobs = new();
    /// <summary>
    /// Lava burn dealt since the last report, per player.
    /// </summary>
    private readonly Dictionary<Player, double> _burnPending = new();
    private double _nextEruptionIn = FirstEruptionAt;
    private double _windEaseRate = WindShiftRate;
    private readonly HashSet<Player> _fireQueued = new();

    public GameEngine(int? seed = null, CpuProfile? cpu = null, bool twoPlayer = false)
    {
        _rng = seed.HasValue ? new Random(seed.Value) : new Random();
        // With no profile given, the computer plays CpuProfile.Normal.
        cpu ??= CpuProfile.Normal;
        _brain = new ComputerBrain(_rng, cpu);

        TwoPlayer = twoPlayer;
        Planet = new Planet(_rng);
        // Order matters: Human is index 0 and Computer is index 1, even in two-player mode.
        Players = new[]
        {
            new Player(twoPlayer ? "Player 1" : "You", isComputer: false, facing: +1, Planet, Planet.StartInset),
            new Player(twoPlayer ? "Player 2" : cpu.Name, isComputer: !twoPlayer, facing: -1, Planet, Planet.WorldWidth - Planet.StartInset),
        };
        // Wind starts at its target, so there is no easing at the start.
        Wind = _windTarget = RollWind();
        _nextWindShiftIn = Between(MinWindHold, MaxWindHold);
        _nextAsteroidIn = Between(MinAsteroidGap, MaxAsteroidGap);
    }

    public Planet Planet { get; }
    public bool TwoPlayer { get; }
    public IReadOnlyList<Player> Players { get; }
    public Player Human => Players[0];
    public Player Computer => Players[1];

    public GamePhase Phase { get; private set; }
    public double Time { get; private set; }

    public IReadOnlyList<Shell> Shells => _shells;
    public IReadOnlyList<Explosion> Explosions => _explosions;
    public double Wind { get; private set; }

    /// <summary>Columns where a warned asteroid is about to come.</summary>
    public IReadOnlyList<double> AsteroidForecast => _warnings.Select(w => w.X).ToList();

    /// <summary>Bumped whenever <see cref="AsteroidForecast"/> changes.</summary>
    public int ForecastVersion { get; private set; }

    public IReadOnlyList<Asteroid> Asteroids => _asteroids;
    public IReadOnlyList<PowerUp> PowerUps => _powerUps;
    public LavaVent? Vent { get; private set; }
    public IReadOnlyList<LavaBlob> LavaBlobs => _lavaBlobs;

    /// <summary>Seconds until a warned windstorm begins, or null.</summary>
    public double? WindstormWarning { get; private set; }

    /// <summary>Seconds left of the windstorm in progress, or null.</summary>
    public double? WindstormLeft { get; private set; }

    public Tornado? Tornado { get; private set; }

    /// <summary>Seconds until the warned lightning strikes, or null.</summary>
    public double? StormCountdown { get; private set; }

    /// <summary>The peak the lightning strikes.</summary>
    public Point Summit => Planet.RockPeak;

    /// <summary>Lightning damage at the given x.</summary>
    public static double LightningDamageAt(double x) =>
        LightningMaxDamage * Math.Max(0, 1 - Math.Abs(x - Planet.WorldWidth / 2) / LightningReach);

    /// <summary>Winner, set once the phase reaches <see cref="GamePhase.GameOver"/>; null if nobody is left standing.</summary>
    public Player? Winner { get; private set; }

    public bool CanHumanAct => Phase == GamePhase.Aiming && Human.IsAlive;
    public bool IsHumanFireQueued => IsFireQueued(Human);

    public bool IsFireQueued(Player p) => _fireQueued.Contains(p);
    public bool CanAct(Player p) => Phase == GamePhase.Aiming && p.IsAlive;

    /// <summary>Practice: shots still fly and strike, but any damage is undone every tick and no hazards arrive.</summary>
    public bool Practice { get; set; }

    /// <summary>
    /// <paramref name="at"/> is where the shell struck and <paramref name="radius"/> is how far across the
    /// blast reaches — plain for a normal shell, broader for a heavy one.
    /// </summary>
    public event Action<Point, double>? Impact;
    public event Action<Player, double>? PlayerDamaged;
    /// <summary>Where lightning struck, and each player it hurt with how much — a dome doesn't stop it.</summary>
    public event Action<Point, IReadOnlyList<(Player Player, double Damage)>>? LightningStruck;
    /// <summary>Where a dropped lava blob finished — a splat, not a blast.</summary>
    public event Action<Point>? LavaSplat;
    /// <summary>The vent's x, once it has finished.</summary>
    public event Action<double>? VentSealed;
    public event Action<Shell>? ShotFired;
    public event Action<Shell, Player, double>? ShellStruck;      // shell, who it hit, how much damage
    /// <summary>A shell shot a power-up down; its owner collects it.</summary>
    public event Action<Player>? CapsuleShotDown;
    /// <summary>A player's dome took a hit and held.</summary>
    public event Action<Player>? DomeCracked;
    /// <summary>A player's dome couldn't absorb a hit — the player is exposed again.</summary>
    public event Action<Player>? DomeShattered;
    public event Action<Player, PowerUpKind>? PowerUpCollected;

    /// <summary>Sets the human's aim and power directly.</summary>
    public void SetAim(double elevation, double power)
    {
        SetAim(Human, elevation, power);
    }

    public void SetAim(Player p, double elevation, double power)
    {
        // Ignored outside Aiming or once the player is dead. AdjustAim and AimAt go through here
        // too.
        if (!CanAct(p)) return;
        p.Elevation = elevation;
        p.Power = power;
    }

    /// <summary>Nudges the current elevation/power by the given deltas.</summary>
    public void AdjustAim(double deltaElevation, double deltaPower)
    {
        AdjustAim(Human, deltaElevation, deltaPower);
    }

    public void AdjustAim(Player p, double deltaElevation, double deltaPower)
    {
        SetAim(p, p.Elevation + deltaElevation, p.Power + deltaPower);
    }

    /// <summary>Derives elevation/power from a click at the given world point.</summary>
    public void AimAt(Point target)
    {
        AimAt(Human, target);
    }

    public void AimAt(Player p, Point target)
    {
        if (!CanAct(p)) return;
        var dir = target - p.Pivot;
        double raw = Math.Atan2(-dir.Y, dir.X * p.Facing) * 180 / Math.PI;
        // A click behind the player and below the pivot gives an angle under -90. It is mapped to
        // 89, nearly straight up. A click behind and above passes through unchanged.
        if (raw < -90) raw = 89;
        // Power scales linearly with click distance: 175 units from the pivot gives 50.
        double power = dir.Length / AimReach * 100;
        SetAim(p, raw, power);
    }

    /// <summary>Starts walking toward the given x; the walk itself stays within the player's own range.</summary>
    public void SetWalkTarget(double x)
    {
        SetWalkTarget(Human, x);
    }

    public void SetWalkTarget(Player p, double x)
    {
        if (CanAct(p)) p.WalkTarget = x;
    }

    public void StopWalking()
    {
        StopWalking(Human);
    }

    /// <summary>Drops whatever walk <paramref name="p"/> was on.</summary>
    public void StopWalking(Player p)
    {
        // Not gated on CanAct, so a walk can be dropped at any phase.
        p.WalkTarget = null;
    }

    /// <summary>Fires at once if loaded, otherwise the shot goes off the moment the reload finishes.</summary>
    public void FireHumanShot()
    {
        FireShot(Human);
    }

    public void FireShot(Player p)
    {
        if (!CanAct(p)) return;
        if (p.IsLoaded)
        {
            Fire(p);
        }
        else
        {
            // The queued shot fires in Update once the reload completes and the phase is still
            // Aiming.
            _fireQueued.Add(p);
        }
    }

    /// <summary>Backs out of a queued shot.</summary>
    public void CancelQueuedFire()
    {
        CancelQueuedFire(Human);
    }

    public void CancelQueuedFire(Player p) => _fireQueued.Remove(p);

    /// <summary>
    /// Advances the game by <paramref name="dt"/> seconds. Shells, asteroids and lava move in fixed small
    /// steps so a fast shot does not skip over thin terrain, whatever the frame rate.
    /// </summary>
    public void Update(double dt)
    {
        // After game over only the explosion animations advance.
        if (Phase == GamePhase.GameOver)
        {
            AdvanceExplosions(dt);
            return;
        }

        Time += dt;
        _phaseTime += dt;
        AdvanceExplosions(dt);
        // Windstorms advance only while aiming outside practice. In Ending, a storm in progress
        // freezes with its tornado still pushing shells.
        if (Phase == GamePhase.Aiming && !Practice) UpdateWindstorm(dt);
        UpdateWind(dt);
        foreach (var p in Players.Where(p => p.IsAlive))
        {
            p.TickReload(dt);
            StepWalk(p, dt);
        }

        if (Phase == GamePhase.Aiming)
        {
            // A queued human shot still fires in practice. The computer's shots and all hazards
            // are skipped there.
            if (_fireQueued.Contains(Human) && Human.IsLoaded) Fire(Human);
            if (!Practice)
            {
                if (TwoPlayer)
                {
                    if (_fireQueued.Contains(Computer) && Computer.IsLoaded) Fire(Computer);
                }
                else if (Computer.IsAlive && _brain.Update(this, Computer, Human, dt))
                {
                    Fire(Computer);
                }
                UpdateAsteroidSchedule(dt);
                UpdatePowerUps(dt);
                UpdateStorm(dt);
                UpdateLava(dt);
            }
        }

        _accumulator += dt;
        // Fixed steps: leftover time stays in the accumulator for the next call. At dt = 1/60 that
        // is two steps a frame; at dt = 1/50 it is two steps plus a remainder that adds up to an
        // extra step every few frames.
        while (_accumulator >= PhysicsStep)
        {
            _accumulator -= PhysicsStep;
            StepShells();
            StepAsteroids();
            StepLavaBlobs();
        }

        // Done after the physics steps, so practice damage is dealt, reported, then undone within
        // the same tick.
        if (Practice) RestorePlayers();

        // A death in Aiming moves straight to Ending and returns. The winner is decided on a later
        // tick, once EndingTime has passed and no shell is still flying.
        if (Phase == GamePhase.Aiming && Players.Any(p => !p.IsAlive))
        {
            _fireQueued.Clear();
            SetPhase(GamePhase.Ending);
            return;
        }

        if (Phase == GamePhase.Ending && _phaseTime >= EndingTime && _shells.Count == 0)
        {
            // Null when both players fell.
            Winner = Players.FirstOrDefault(p => p.IsAlive);
            SetPhase(GamePhase.GameOver);
        }
    }

    /// <summary>Leaves practice: restores everyone, clears shells in flight and queued shots, and reloads.</summary>
    public void EndPractice()
    {
        // Health is restored and shells cleared before reload finishes, so no practice shot lands
        // in the real game.
        Practice = false;
        RestorePlayers();
        _shells.Clear();
        _fireQueued.Clear();
        foreach (var p in Players) p.FinishReload();
    }

    private void RestorePlayers()
    {
        foreach (var p in Players) p.RestoreForPractice();
    }

    private void AdvanceExplosions(double dt)
    {
        foreach (var e in _explosions) e.Advance(dt);
        // An explosion is dropped once its progress reaches 1.
        _explosions.RemoveAll(e => e.Progress >= 1);
    }

    private void UpdateWind(double dt)
    {
        double target;
        if (WindstormLeft.HasValue)
        {
            // The product of two sines stays within ±GustShare × MaxWind around the gale.
            double gust = GustShare * Planet.MaxWind * Math.Sin(Time * 1.7) * Math.Sin(Time * 0.63 + 1);
            target = _galeWind + gust;
            _windEaseRate = GaleShiftRate;
        }
        else
        {
            _nextWindShiftIn -= dt;
            if (_nextWindShiftIn <= 0)
            {
                _windTarget = RollWind();
                _nextWindShiftIn = Between(MinWindHold, MaxWindHold);
            }
            target = _windTarget;
            // The faster gale rate stays in force after a windstorm until the wind actually
            // reaches the new calm target. Only then does it drop back to WindShiftRate.
            if (Wind == target) _windEaseRate = WindShiftRate;
        }

        double step = _windEaseRate * dt;
        // Moves toward the target by at most rate × dt and snaps onto it when within one step, so
        // it never overshoots.
        Wind = Math.Abs(target - Wind) <= step ? target : Wind + Math.Sign(target - Wind) * step;
    }

    private void UpdateWindstorm(double dt)
    {
        // The storm has three states, in this order of checks: blowing, warned, waiting.
        if (WindstormLeft is { } left)
        {
            left -= dt;
            if (left <= 0)
            {
                // At the end of a storm, a fresh calm target and hold time are rolled, and the
                // next storm is scheduled.
                WindstormLeft = null;
                Tornado = null;
                _nextWindstormIn = Between(MinWindstormGap, MaxWindstormGap);
                _windTarget = RollWind();
                _nextWindShiftIn = Between(MinWindHold, MaxWindHold);
                return;
            }

            WindstormLeft = left;
            if (Tornado is { } tornado)
            {
                tornado.Step(dt, _rng);
                foreach (var p in Players.Where(p => p.IsAlive))
                {
                    double grip = tornado.Grip(Planet, p.Pivot);
                    if (grip <= 0) continue;
                    double jostle = BarrelJostle * grip * dt;
                    // Elevation shake is ±3 of noise plus a sin(7t) sway, scaled by grip, so a
                    // player outside the tornado's grip is untouched.
                    p.Elevation += ((_rng.NextDouble() * 2 - 1) * 3 + Math.Sin(Time * 7)) * jostle;
                    p.Power += (_rng.NextDouble() * 2 - 1) * 2 * jostle;
                }
            }
            return;
        }

        if (WindstormWarning is { } warning)
        {
            warning -= dt;
            if (warning > 0)
            {
                WindstormWarning = warning;
                return;
            }

            WindstormWarning = null;
            WindstormLeft = WindstormDuration;
            // Random sign times 1.6–2.4 × MaxWind, so a gale always blows harder than any calm
            // wind.
            _galeWind = (_rng.Next(2) * 2 - 1) * Between(GaleMin, GaleMax) * Planet.MaxWind;
            // The tornado starts somewhere from x 250 to 950 with a random ±1.
            Tornado = new Tornado(Between(250, 950), _rng.Next(2) * 2 - 1);
            return;
        }

        _nextWindstormIn -= dt;
        if (_nextWindstormIn <= 0) WindstormWarning = WindstormWarningTime;
    }

    /// <summary>
    /// Whole-number wind in [−MaxWind, MaxWind].
    /// </summary>
    private double RollWind() => Math.Round((_rng.NextDouble() * 2 - 1) * Planet.MaxWind);

    private static void StepWalk(Player p, double dt)
    {
        if (p.WalkTarget is not { } target) return;
        // The target is re-clamped to the player's own range every step. The walk ends on arrival.
        double goal = Math.Clamp(target, p.MinX, p.MaxX);
        double step = WalkSpeed * dt;
        p.WalkTo(Math.Abs(goal - p.X) <= step ? goal : p.X + Math.Sign(goal - p.X) * step);
        if (p.X == goal) p.WalkTarget = null;
    }

    private void Fire(Player p)
    {
        // Firing always clears the player's queued shot.
        _fireQueued.Remove(p);
        // A heavy shell is taken per shot, so it applies only to this one.
        var shell = new Shell(p, p.MuzzlePoint(p.Elevation), p.LaunchVelocity(p.Elevation, p.Power), p.TakeHeavyShell());
        _shells.Add(shell);
        p.StartReload();
        ShotFired?.Invoke(shell);
    }

    private void StepShells()
    {
        // Iterates backwards so RemoveAt doesn't skip the next shell.
        for (int i = _shells.Count - 1; i >= 0; i--)
        {
            var shell = _shells[i];
            var from = shell.Position;
            if (Tornado is { } tornado) shell.Push(tornado.ForceAt(Planet, shell.Position));
            shell.Step(Planet, Wind);
            // A shell only becomes able to strike the ground after it has once been outside rock,
            // so a shell whose muzzle point starts inside terrain doesn't burst at launch.
            if (!Planet.Contains(shell.Position)) shell.HasClearedGround = true;

            Point? hit = null;
            Player? domeStruck = null;
            // Checks run in order (power-up, ground, dome, player) and the first match decides the
            // strike, so a shell that shoots a capsule down bursts there, even over a player.
            var powerUp = _powerUps.FirstOrDefault(u => (u.Position - shell.Position).Length <= PowerUpShotRadius);
            if (powerUp != null)
            {
                _powerUps.Remove(powerUp);
                Collect(shell.Owner, powerUp);
                CapsuleShotDown?.Invoke(shell.Owner);
                hit = shell.Position;
            }
            else if (shell.HasClearedGround && Planet.Contains(shell.Position))
            {
                hit = Planet.ImpactPoint(shell.Position);
            }
            else if (DomeEntered(from, shell.Position) is { } dome)
            {
                domeStruck = dome;
                hit = shell.Position;
            }
            else if (Players.Any(p => p.IsAlive && (p != shell.Owner || shell.Age > OwnerGraceTime)
                                      && (shell.Position - p.HitCenter).Length <= Player.HitRadius))
            {
                hit = shell.Position;
            }

            if (hit is { } at)
            {
                shell.EndAt(at);
                _shells.RemoveAt(i);
                if (shell.IsHeavy) Explode(at, HeavyBlastRadius, HeavyMaxDamage, domeStruck, shell);
                else Explode(at, BlastRadius, MaxDamage, domeStruck, shell);
                // Only non-computer shells feed the brain's record of enemy impacts.
                if (!shell.Owner.IsComputer) _brain.NoteEnemyImpact(at);
            }
            else if (!Planet.IsInPlayArea(shell.Position) || shell.Age > 30)
            {
                _shells.RemoveAt(i);
            }
        }
    }

    /// <summary>The living player whose dome the path from <paramref name="from"/> to <paramref name="to"/> enters, or null.</summary>
    private Player? DomeEntered(Point from, Point to) =>
        Players.FirstOrDefault(p => p.IsAlive && !p.IsInsideDome(from) && p.IsInsideDome(to));

    private void Explode(Point at, double radius, double maxDamage, Player? domeStruck, Shell? source = null)
    {
        _explosions.Add(new Explosion(at, radius));
        Impact?.Invoke(at, radius);
        // Capsules inside the blast are destroyed, not collected.
        _powerUps.RemoveAll(u => (u.Position - at).Length < radius);

        foreach (var p in Players.Where(p => p.IsAlive))
        {
            double distance = (p.HitCenter - at).Length;
            bool inBlast = distance < radius;
            // A dome takes the whole hit when the player is inside the blast or the shell entered
            // the dome directly. The player takes no damage, and ShellStruck reports 0.
            if (p.HasDome && (inBlast || p == domeStruck))
            {
                if (p.HitDome()) DomeShattered?.Invoke(p);
                else DomeCracked?.Invoke(p);
                if (source != null) ShellStruck?.Invoke(source, p, 0);
                continue;
            }

            if (!inBlast) continue;
            // Linear falloff with cover: 30 units from a normal blast gives 40 × (1 − 30/60) = 20,
            // or 7 with rock in between.
            double damage = maxDamage * (1 - distance / radius);
            if (Planet.RockBetween(at, p.HitCenter)) damage *= CoverFactor;
            p.TakeDamage(damage);
            PlayerDamaged?.Invoke(p, damage);
            if (source != null) ShellStruck?.Invoke(source, p, damage);
        }
    }

    private void UpdatePowerUps(double dt)
    {
        _nextPowerUpIn -= dt;
        if (_nextPowerUpIn <= 0)
        {
            _nextPowerUpIn = Between(MinPowerUpGap, MaxPowerUpGap);
            var side = Players[_rng.Next(Players.Count)];
            // Picks uniformly by index; the cast holds only while PowerUpKind's values run 0..n−1.
            var kind = (PowerUpKind)_rng.Next(Enum.GetValues<PowerUpKind>().Length);
            var start = new Point(Between(side.MinX, side.MaxX), -30);
            _powerUps.Add(new PowerUp(kind, start, side.MinX, side.MaxX));
        }

        foreach (var u in _powerUps) u.Step(Planet, Wind, dt);
        _powerUps.RemoveAll(u => u.Expired);

        // ToList, because matches are removed from _powerUps inside the loop.
        foreach (var u in _powerUps.Where(u => u.Landed).ToList())
        {
            // Pickup looks at x only. When both players are in reach, the earlier one in Players
            // takes it.
            var taker = Players.FirstOrDefault(p => p.IsAlive && Math.Abs(p.X - u.Position.X) <= PowerUpPickupRadius);
            if (taker != null)
            {
                _powerUps.Remove(u);
                Collect(taker, u);
            }
        }
    }

    private void UpdateStorm(double dt)
    {
        if (StormCountdown is not { } left)
        {
            _nextStormIn -= dt;
            // The strike timer stays expired until the strike, which resets it.
            if (_nextStormIn <= 0) StormCountdown = StormWarningTime;
            return;
        }

        left -= dt;
        if (left > 0)
        {
            StormCountdown = left;
            return;
        }

        StormCountdown = null;
        _nextStormIn = Between(MinStormGap, MaxStormGap);
        var at = Summit;
        var struck = new List<(Player Player, double Damage)>();
        foreach (var p in Players.Where(p => p.IsAlive))
        {
            // Lightning depends only on distance from the middle and ignores domes: 140 units
            // off-centre takes 30 × (1 − 140/280) = 15.
            double damage = LightningDamageAt(p.X);
            if (damage <= 0) continue;
            p.TakeDamage(damage);
            struck.Add((p, damage));
        }

        // The flash is 40 across, but capsules within 60 of the summit are destroyed.
        _explosions.Add(new Explosion(at, 40));
        _powerUps.RemoveAll(u => (u.Position - at).Length < 60);
        Impact?.Invoke(at, 40);
        LightningStruck?.Invoke(at, struck);
        // PlayerDamaged is raised after LightningStruck, and all damage is already applied by
        // then.
        foreach (var (p, damage) in struck) PlayerDamaged?.Invoke(p, damage);
    }

    private void UpdateLava(double dt)
    {
        var vent = Vent;
        if (vent == null)
        {
            _nextEruptionIn -= dt;
            if (_nextEruptionIn <= 0)
            {
                // Half the time within ±130 of a random player, otherwise anywhere from 80 to
                // 1120. The result is kept within 60–1140.
                double x = Math.Clamp(_rng.NextDouble() < VentHomingChance
                    ? Players[_rng.Next(Players.Count)].X + (_rng.NextDouble() * 2 - 1) * VentHomingSpread
                    : Between(80, 1120), 60, 1140);
                // Too close to an outcrop: nothing is placed and the timer stays expired, so a new
                // spot is rolled on the next tick.
                if (Planet.Outcrops.Any(o => x > o.Left - LavaVent.PoolRadius && x < o.Right + LavaVent.PoolRadius)) return;
                Vent = new LavaVent(x);
            }
            return;
        }

        vent.Step(dt);
        if (vent.Finished)
        {
            // Unreported burn is flushed before the vent goes away, so no damage goes unreported.
            foreach (var (p, dealt) in _burnPending.Where(b => b.Value > 0).ToList()) PlayerDamaged?.Invoke(p, dealt);
            _burnPending.Clear();
            Vent = null;
            _nextEruptionIn = Between(MinEruptionGap, MaxEruptionGap);
            VentSealed?.Invoke(vent.X);
            return;
        }

        var mouth = Planet.SurfacePoint(vent.X);
        if (vent.Phase == VentPhase.Erupting)
        {
            // Blobs accrue fractionally. At 14 per second and 60 frames a second that is about
            // 0.23 a frame, so one blob every four or five frames.
            _blobsOwed += LavaBlobRate * dt;
            var normal = Planet.NormalAt(mouth);
            var tangent = new Vector(-normal.Y, normal.X);
            while (_blobsOwed >= 1)
            {
                // Up to ±0.6 radians either side of the surface normal.
                double spread = (_rng.NextDouble() * 2 - 1) * 0.6;
                var dir = normal * Math.Cos(spread) + tangent * Math.Sin(spread);
                _lavaBlobs.Add(new LavaBlob(mouth + normal * 4, dir * Between(140, 300), Between(5, 9)));
                _blobsOwed--;
            }
        }

        double heat = vent.PoolHeat;
        if (heat > 0)
        {
            foreach (var p in Players.Where(p => p.IsAlive && Math.Abs(p.X - vent.X) < LavaVent.PoolRadius))
            {
                // While cooling, heat is squared so the burn fades faster: heat 0.5 burns at a
                // quarter rate instead of half.
                double scale = vent.Phase == VentPhase.Cooling ? heat * heat : heat;
                double burn = LavaPoolBurnRate * scale * dt;
                p.TakeDamage(burn);
                // Burn is dealt every tick, but it is reported in batches through _burnPending.
                _burnPending[p] = _burnPending.GetValueOrDefault(p) + burn;
            }
            _powerUps.RemoveAll(u => u.Landed && Math.Abs(u.Position.X - vent.X) < LavaVent.PoolRadius);
        }

        _burnReportIn -= dt;
        if (_burnReportIn <= 0)
        {
            _burnReportIn = LavaBurnReportInterval;
            foreach (var (p, dealt) in _burnPending.Where(b => b.Value > 0).ToList()) PlayerDamaged?.Invoke(p, dealt);
            _burnPending.Clear();
        }
    }

    private void StepLavaBlobs()
    {
        for (int i = _lavaBlobs.Count - 1; i >= 0; i--)
        {
            var l = _lavaBlobs[i];
            var from = l.Position;
            l.Step(Planet, Wind);

            // A dome stops a blob where it lands; an open player takes it.
            bool domeHit = DomeEntered(from, l.Position) != null;
            var struck = Players.FirstOrDefault(p => p.IsAlive && (l.Position - p.HitCenter).Length <= Player.HitRadius);
            bool onRock = Planet.Contains(l.Position);
            // A blob that has hit nothing keeps flying. It is dropped silently only once it leaves
            // the play area.
            if (!domeHit && struck == null && !onRock)
            {
                if (!Planet.IsInPlayArea(l.Position)) _lavaBlobs.RemoveAt(i);
                continue;
            }

            var at = onRock ? Planet.ImpactPoint(l.Position) : l.Position;
            _lavaBlobs.RemoveAt(i);
            LavaSplat?.Invoke(at);
            // Any dome entry cancels all damage from this blob, even to a player it also touched.
            if (domeHit) continue;

            foreach (var p in Players.Where(p => p.IsAlive))
                if (p == struck || (onRock && (at - p.Base).Length < LavaSplashRadius && !p.HasDome))
                {
                    p.TakeDamage(LavaBlobDamage);
                    PlayerDamaged?.Invoke(p, LavaBlobDamage);
                }
        }
    }

    private void Collect(Player p, PowerUp u)
    {
        p.Apply(u.Kind);
        PowerUpCollected?.Invoke(p, u.Kind);
    }

    private void UpdateAsteroidSchedule(double dt)
    {
        _nextAsteroidIn -= dt;
        if (_nextAsteroidIn <= 0)
        {
            // One rock in four comes with a second, warned 0.6 s later.
            int count = _rng.NextDouble() < DoubleAsteroidChance ? 2 : 1;
            for (int i = 0; i < count; i++)
                _warnings.Add(new AsteroidWarning(RollAsteroidSpot(), AsteroidWarningTime + i * 0.6));
            ForecastVersion++;
            _nextAsteroidIn = Between(MinAsteroidGap, MaxAsteroidGap);
        }

        foreach (var w in _warnings.Where(w => !w.Launched))
        {
            w.LaunchIn -= dt;
            if (w.LaunchIn > 0) continue;
            w.Launched = true;
            var ground = Planet.GroundPoint(w.X);
            _asteroids.Add(new Asteroid(ground, _rng.Next(2) * 2 - 1, 9 + _rng.NextDouble() * 6));
        }
    }

    /// <summary>
    /// Half the time within ±90 of a random player, otherwise uniform over 60–1140. The result is
    /// kept within 40–1160.
    /// </summary>
    private double RollAsteroidSpot() =>
        Math.Clamp(_rng.NextDouble() < AsteroidHomingChance
            ? Players[_rng.Next(Players.Count)].X + (_rng.NextDouble() * 2 - 1) * AsteroidHomingSpread
            : 60 + _rng.NextDouble() * 1080, 40, 1160);

    private void StepAsteroids()
    {
        for (int i = _asteroids.Count - 1; i >= 0; i--)
        {
            var asteroid = _asteroids[i];
            var from = asteroid.Position;
            bool done = asteroid.Step(PhysicsStep);
            var dome = DomeEntered(from, asteroid.Position);
            bool hitPlayer = Players.Any(p => p.IsAlive && (asteroid.Position - p.HitCenter).Length <= Player.HitRadius);
            bool grounded = done || Planet.Contains(asteroid.Position);
            if (dome == null && !hitPlayer && !grounded) continue;

            // An asteroid that finished its own flight bursts where it is. One that went into rock
            // bursts at the surface point.
            var at = grounded && !done ? Planet.ImpactPoint(asteroid.Position) : asteroid.Position;
            _asteroids.RemoveAt(i);
            // Launched warnings stay in the forecast until their asteroid lands. Landing clears
            // every warning at the same column.
            _warnings.RemoveAll(w => w.X == asteroid.Target.X);
            ForecastVersion++;
            // No source shell, so asteroid hits raise no ShellStruck.
            Explode(at, AsteroidBlastRadius, AsteroidMaxDamage, dome);
        }
    }

    private double Between(double min, double max) => min + _rng.NextDouble() * (max - min);

    private void SetPhase(GamePhase phase)
    {
        Phase = phase;
        _phaseTime = 0;
    }

    private sealed class AsteroidWarning
    {
        public AsteroidWarning(double x, double launchIn)
        {
            X = x;
            LaunchIn = launchIn;
        }

        public double X { get; }
        public double LaunchIn { get; set; }
        public bool Launched { get; set; }
    }
}
