namespace MartianMortars.Game;

/// The very first battle, one step at a time. Each step waits for the thing it's teaching to be done.
public sealed class Coach
{
    /// Walking this far counts as done; after this many seconds of walking the step ends anyway.
    private const double WalkGoal = 30;
    private const double WalkPatience = 6;

    private double _walkTime;

    public Coach(bool firesOnRelease)
    {
        FiresOnRelease = firesOnRelease;
    }

    public CoachStep Step { get; private set; }

    /// Whether releasing the mouse is the way a turn ends, or there's a Fire button to press as well.
    public bool FiresOnRelease { get; set; }

    public void DragStarted()
    {
        // With a Fire button there's no Release step, so the drag alone doesn't advance things.
        // DragEnded moves on to Fire instead.
        if (Step == CoachStep.Point && FiresOnRelease)
            Step = CoachStep.Release;
    }

    public void DragEnded()
    {
        // Release leads to Aim whether the drag ends or is cancelled.
        if (Step == CoachStep.Release)
            Step = CoachStep.Aim;
        else if (Step == CoachStep.Point && !FiresOnRelease)
            Step = CoachStep.Fire;
    }

    /// A drag that didn't come to anything shouldn't count as "released to fire".
    public void DragCancelled()
    {
        if (Step == CoachStep.Release)
            Step = CoachStep.Aim;
    }

    public void ShotFired()
    {
        // Firing from any aiming step jumps straight to Watch. A shot during Release leaves the
        // step where it is.
        if (Step is CoachStep.Point or CoachStep.Aim or CoachStep.Fire)
            Step = CoachStep.Watch;
    }

    /// Walked is how far the player has walked.
    public void Update(int shellsInAir, double walked, double dt)
    {
        // Walk only begins once every shell has landed. The timer is reset here so the 6 s
        // patience counts from this moment.
        if (Step == CoachStep.Watch && shellsInAir == 0)
        {
            Step = CoachStep.Walk;
            _walkTime = 0;
        }
        else if (Step == CoachStep.Walk)
        {
            _walkTime += dt;
            if (walked >= WalkGoal || _walkTime >= WalkPatience)
                Step = CoachStep.Done;
        }
    }

    public void Skip() => Step = CoachStep.Done;
}
