namespace MartianMortars;

/// <summary>How much the screen is allowed to move (shakes and the like).</summary>
public enum ScreenMotion { Full, Reduced, Off }
