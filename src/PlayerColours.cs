namespace MartianMortars;

/// <summary>The colour pair the two sides are drawn in.</summary>
public enum PlayerColours { GreenPurple, BlueYellow }
