using System.Windows;

namespace MartianMortars.Game;

/// <summary>One vein of magma through the cracked ground.</summary>
/// <remarks>
/// A vent goes through three phases. First the pool widens and the fractures under it begin to
/// glow: that is the warning, and it lasts three seconds. Then the crack opens and throws out
/// liquid rock. Then it cools, and when it has cooled it is finished.
/// </remarks>
public sealed class LavaVent
{
    /// <summary>How long the pool widens before it erupts: the player's three seconds.</summary>
    public const double CreepTime = 3.0;
    /// <summary>
    /// A vent erupts for four seconds, then cools for six.
    /// </summary>
    public const double EruptTime = 4.0;
    public const double CoolTime = 6.0;
    /// <summary>How far a vent's pool reaches.</summary>
    public const double PoolRadius = 45.0;

    public LavaVent(double x) => X = x;

    public double X { get; }

    public VentPhase Phase { get; private set; }

    /// <summary>Time spent in the current phase, so the renderer can show how fierce it is.</summary>
    public double PhaseTime { get; private set; }

    public bool Finished { get; private set; }

    /// <summary>How long until it cracks. Zero once it is already boiling.</summary>
    public double EruptsIn => Phase == VentPhase.Creeping ? CreepTime - PhaseTime : 0;

    /// <summary>0..1: how hot the ground is right now, which is what the draw goes by.</summary>
    public double PoolHeat => Phase switch
    {
        VentPhase.Erupting => Math.Min(1, PhaseTime / (EruptTime * 0.15)),
        VentPhase.Cooling => 1 - PhaseTime / CoolTime,
        _ => 0,
    };

    /// <summary>
    /// The time left over past a phase's end carries into the next phase. For example, 3.1 seconds
    /// into creeping leaves 0.1 seconds of eruption. A single call moves on by at most one phase,
    /// however large dt is.
    /// </summary>
    public void Step(double dt)
    {
        PhaseTime += dt;
        var length = Phase switch
        {
            VentPhase.Creeping => CreepTime,
            VentPhase.Erupting => EruptTime,
            _ => CoolTime,
        };
        if (PhaseTime < length)
        {
            return;
        }
        PhaseTime -= length;
        if (Phase == VentPhase.Cooling)
        {
            Finished = true;
        }
        else
        {
            // This relies on VentPhase listing Creeping, Erupting and Cooling in that order.
            Phase++;
        }
    }
}
