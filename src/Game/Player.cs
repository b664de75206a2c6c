using System.Windows;

namespace MartianMortars.Game;

/// <summary>
/// A mortar and the one who fires it: where it stands on the ground, how it is aimed, and what it carries.
/// </summary>
public sealed class Player
{
    public const double MinElevation = 10;
    public const double MaxElevation = 89;   // almost vertical is a real move here
    public const double MinPower = 10;
    public const double MaxPower = 100;

    public const double MaxHealth = 100;
    public const double HitRadius = 16;

    public const double TubeLength = 28;
    public const double MuzzleSpeed = 420;
    /// <summary>The dome: a ring around the mortar base that throws the shell back.</summary>
    public const double DomeRadius = 68;
    /// <summary>Hits the dome takes before it breaks.</summary>
    public const int DomeStrength = 2;
    /// <summary>Seconds to reload after a shot.</summary>
    public const double ReloadTime = 3;
    public const double RepairAmount = 30;
    public const double RapidFireDuration = 10;
    public const double RapidFireFactor = 2.5;
    public const int HeavyShellCount = 2;

    /// <summary>
    /// How many degrees above the ground's own tilt the lowest elevation starts from.
    /// </summary>
    private const double SlopeClearance = 2;

    private readonly Planet _planet;

    private double _elevation = 45;
    private double _power = 60;

    /// <summary>
    /// _planet and Facing must be set before PlaceAt. The base offset and the barrel check both use
    /// them. The starting x is not clamped to the zone.
    /// </summary>
    public Player(string name, bool isComputer, int facing, Planet planet, double x)
    {
        _planet = planet;
        Name = name;
        IsComputer = isComputer;
        Facing = facing;
        (MinX, MaxX) = planet.SideZone(facing);

        PlaceAt(x);
    }

    public string Name { get; }
    public bool IsComputer { get; }

    /// <summary>Which way the mortar points: -1 left, +1 right.</summary>
    public int Facing { get; }
    public double X { get; private set; }
    public double MinX { get; }
    public double MaxX { get; }
    public double? WalkTarget { get; set; }
    /// <summary>Heavy shells still to fire.</summary>
    public int HeavyShells { get; private set; }

    public Point Base { get; private set; }       // on the hull, or on the outcrop above it
    public Vector Normal { get; private set; }    // from the centre of the hull through my point on it
    public Vector Tangent { get; private set; }

    /// <summary>How far the hull has turned away from upright under me, in degrees.</summary>
    public double TiltDegrees { get; private set; }
    public Point MortarBase { get; private set; }
    public Point Pivot { get; private set; }
    public Point HitCenter { get; private set; }  // body hit point

    public double Health { get; private set; } = MaxHealth;
    public bool IsAlive => Health > 0;

    /// <summary>The lowest elevation this mortar can fire at without grinding its barrel into the rock.</summary>
    public double LowestElevation { get; private set; } = MinElevation;

    public double Elevation
    {
        // Moving can raise LowestElevation without touching _elevation. The stored aim is kept, so
        // it returns once the ground allows it.
        get => Math.Max(_elevation, LowestElevation);
        set => _elevation = Math.Clamp(value, LowestElevation, MaxElevation);
    }

    public double Power
    {
        get => _power;
        set => _power = Math.Clamp(value, MinPower, MaxPower);
    }

    /// <summary>Seconds until the mortar is loaded again.</summary>
    public double ReloadLeft { get; private set; }
    public bool IsLoaded => ReloadLeft <= 0;

    /// <summary>Seconds of rapid fire left.</summary>
    public double RapidFireLeft { get; private set; }
    public int DomeHitsLeft { get; private set; } = DomeStrength;

    public bool HasDome => DomeHitsLeft > 0;
    public bool IsDomeCracked => HasDome && DomeHitsLeft < DomeStrength;

    public bool IsInsideDome(Point p) => HasDome && (p - Base).Length <= DomeRadius;

    /// <returns>True when that was the dome's last blow.</returns>
    public bool HitDome()
    {
        // Extra hits never take it below 0.
        DomeHitsLeft = Math.Max(0, DomeHitsLeft - 1);
        return DomeHitsLeft == 0;
    }

    /// <summary>How long the launcher needs before its next shot: shorter while rapid fire lasts.</summary>
    public double CurrentReloadTime => RapidFireLeft > 0 ? ReloadTime / RapidFireFactor : ReloadTime;

    /// <summary>A shot is fired: the launcher is empty, and reloading again.</summary>
    public void StartReload() => ReloadLeft = CurrentReloadTime;

    public void TickReload(double dt)
    {
        ReloadLeft = Math.Max(0, ReloadLeft - dt);
        RapidFireLeft = Math.Max(0, RapidFireLeft - dt);
    }

    /// <summary>Spends one heavy shell, if there is one.</summary>
    public bool TakeHeavyShell()
    {
        if (HeavyShells == 0)
        {
            return false;
        }

        HeavyShells--;
        return true;
    }

    public void Apply(PowerUpKind kind)
    {
        switch (kind)
        {
            case PowerUpKind.Repair:
                Health = Math.Min(MaxHealth, Health + RepairAmount);
                break;
            case PowerUpKind.Dome:
                DomeHitsLeft = DomeStrength;
                break;
            case PowerUpKind.RapidFire:
                RapidFireLeft = RapidFireDuration;
                // A reload already running is cut to the faster time: 2.5 seconds left becomes
                // 1.2.
                ReloadLeft = Math.Min(ReloadLeft, CurrentReloadTime);
                break;
            case PowerUpKind.HeavyShells:
                HeavyShells += HeavyShellCount;
                break;
        }
    }

    public void WalkTo(double x) => PlaceAt(Math.Clamp(x, MinX, MaxX));

    private void PlaceAt(double x)
    {
        X = x;
        Base = _planet.GroundPoint(x);
        // This is the hull's radial direction, even when Base stands on rock.
        Normal = _planet.NormalAt(Base);
        // For the upright normal (0, -1), the tangent is (1, 0), pointing right.
        Tangent = new Vector(-Normal.Y, Normal.X);
        // This is 0 when upright, and positive when the normal leans right of centre.
        TiltDegrees = Math.Atan2(Normal.X, -Normal.Y) * 180 / Math.PI;

        // The mortar sits 24 units along the tangent toward its facing, dropped onto the ground at
        // that x.
        MortarBase = _planet.GroundPoint((Base + Tangent * (Facing * 24)).X);
        Pivot = MortarBase + Normal * 8;
        HitCenter = Base + Normal * 24;

        // How far the ground tips the mortar is taken into account for the lowest elevation;
        // from there it is raised a degree at a time until the barrel clears the rock.
        var tilt = -TiltDegrees * Facing;
        var low = Math.Max(MinElevation, tilt + SlopeClearance);

        // If no elevation clears, LowestElevation ends at MaxElevation.
        for (; low < MaxElevation && !BarrelClear(low); low++)
        {
        }
        LowestElevation = Math.Min(low, MaxElevation);
    }

    /// <summary>Is the barrel, from the pivot to a little past the muzzle, clear of the ground at this elevation?</summary>
    /// <remarks>Checked in 4-unit steps.</remarks>
    private bool BarrelClear(double elevation)
    {
        Vector direction = AimDirection(elevation);

        // This samples from 0 to 56 units out, the pivot included. If the pivot itself is in the
        // ground, every elevation fails.
        for (double d = 0; d <= TubeLength + 30; d += 4)
        {
            if (_planet.Contains(Pivot + direction * d))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Pointed by the facing direction +1 or -1.</summary>
    public Vector AimDirection(double elevation)
    {
        var radians = elevation * Math.PI / 180;
        // Y grows downward, so the minus points the barrel up. At 90 it points straight up for
        // either facing.
        return new Vector(Facing * Math.Cos(radians), -Math.Sin(radians));
    }

    public Point MuzzlePoint(double elevation) => Pivot + AimDirection(elevation) * TubeLength;

    /// <summary>
    /// Power 100 gives 420 units per second, and 60 gives 252.
    /// </summary>
    public Vector LaunchVelocity(double elevation, double power) => AimDirection(elevation) * (MuzzleSpeed * power / 100.0);

    public void TakeDamage(double amount) => Health = Math.Max(0, Health - amount);

    public void RestoreForPractice()
    {
        // Reload, rapid fire and heavy shells are left as they are.
        Health = MaxHealth;
        DomeHitsLeft = DomeStrength;
    }

    public void FinishReload() => ReloadLeft = 0;
}
