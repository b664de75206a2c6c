/*
 * Tests one vent through its whole cycle, stepping time and checking its phase, countdown and pool
 * heat at each stage.
 */
using MartianMortars.Game;
using Xunit;

namespace MartianMortars.Tests;

public class LavaVentTests
{
    [Fact]
    public void AVentCreepsEruptsCoolsAndFinishes()
    {
        var vent = new LavaVent(300);
        Assert.Equal(VentPhase.Creeping, vent.Phase);
        // One second in, 2 s remain, so creeping lasts 3 s. The next 2.5 s step overshoots by 0.5
        // s, and that 0.5 s carries into the eruption's PhaseTime.
        vent.Step(1);
        Assert.Equal(2, vent.EruptsIn, 6);
        Assert.Equal(0, vent.PoolHeat);

        vent.Step(2.5);
        Assert.Equal(VentPhase.Erupting, vent.Phase);
        Assert.Equal(0.5, vent.PhaseTime, 6);
        Assert.Equal(0, vent.EruptsIn);
        // Pool heat rises over the first 15% of EruptTime and holds at 1 once full.
        Assert.Equal(0.5 / (LavaVent.EruptTime * 0.15), vent.PoolHeat, 6);
        vent.Step(1);
        Assert.Equal(1, vent.PoolHeat);

        vent.Step(2.5);
        Assert.Equal(VentPhase.Cooling, vent.Phase);
        Assert.Equal(1, vent.PoolHeat, 6);
        vent.Step(3);
        // Three seconds into cooling the heat is down to half, and three more finish the vent.
        Assert.Equal(0.5, vent.PoolHeat, 6);
        Assert.False(vent.Finished);
        vent.Step(3);
        Assert.True(vent.Finished);
    }
}
