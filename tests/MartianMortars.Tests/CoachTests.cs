/*
 * Tests the tutorial coach's steps as the window reports drags, shots, shells in the air and
 * walking to it.
 */
using MartianMortars.Game;
using Xunit;

namespace MartianMortars.Tests;

public class CoachTests
{
    [Fact]
    public void FiringOnReleaseTeachesAimThenWatchThenWalk()
    {
        // With fire on release, starting a drag moves Point to Release, and the shot that the
        // release fires leads to Aim once the drag ends.
        var coach = new Coach(firesOnRelease: true);
        Assert.Equal(CoachStep.Point, coach.Step);
        coach.DragStarted();
        Assert.Equal(CoachStep.Release, coach.Step);
        // The window fires on release before it tells the coach the drag has ended.
        coach.ShotFired();
        coach.DragEnded();
        Assert.Equal(CoachStep.Aim, coach.Step);
        coach.ShotFired();
        Assert.Equal(CoachStep.Watch, coach.Step);
        // Watch holds while a shell is in the air and turns to Walk once none are left.
        coach.Update(shellsInAir: 1, walked: 0, dt: 0.1);
        Assert.Equal(CoachStep.Watch, coach.Step);
        coach.Update(shellsInAir: 0, walked: 0, dt: 0.1);
        Assert.Equal(CoachStep.Walk, coach.Step);
        // A walk of 10 leaves the step at Walk, and a walk of 30 ends the lesson.
        coach.Update(0, walked: 10, dt: 0.1);
        Assert.Equal(CoachStep.Walk, coach.Step);
        coach.Update(0, walked: 30, dt: 0.1);
        Assert.Equal(CoachStep.Done, coach.Step);
    }

    [Fact]
    public void WithoutFireOnReleaseTheFireKeyIsTaught()
    {
        var coach = new Coach(firesOnRelease: false);
        // Without fire on release, starting a drag doesn't leave Point, and ending it leads to
        // Fire rather than Release.
        coach.DragStarted();
        Assert.Equal(CoachStep.Point, coach.Step);
        coach.DragEnded();
        Assert.Equal(CoachStep.Fire, coach.Step);
        coach.ShotFired();
        Assert.Equal(CoachStep.Watch, coach.Step);
    }

    [Fact]
    public void ACancelledDragMovesOnToAimingWithoutAShot()
    {
        var coach = new Coach(firesOnRelease: true);
        coach.DragStarted();
        coach.DragCancelled();
        Assert.Equal(CoachStep.Aim, coach.Step);
    }

    [Fact]
    public void TheWalkStepEndsOnItsOwnAfterAWhile()
    {
        var coach = new Coach(firesOnRelease: true);
        // Here the shot comes before any drag. The 0.1 s update with no shells reaches Walk; after
        // that, five idle seconds still leave Walk and a sixth ends it.
        coach.ShotFired();
        coach.Update(0, 0, 0.1);
        for (int i = 0; i < 5; i++) coach.Update(0, 0, 1);
        Assert.Equal(CoachStep.Walk, coach.Step);
        coach.Update(0, 0, 1);
        Assert.Equal(CoachStep.Done, coach.Step);
    }

    [Fact]
    public void SkipEndsTheLessonAtOnce()
    {
        var coach = new Coach(firesOnRelease: true);
        coach.Skip();
        Assert.Equal(CoachStep.Done, coach.Step);
    }
}
