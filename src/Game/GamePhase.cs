namespace MartianMortars.Game;

/// <summary>Where a game is at — mid-play, winding down over the last of a volley, or spent.</summary>
public enum GamePhase { Aiming, Ending, GameOver }
