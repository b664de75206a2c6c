namespace MartianMortars.Game;

/// <summary>How a match fell out, seen from one of the two sides.</summary>
public enum MatchOutcome { Win, Loss, Draw }
