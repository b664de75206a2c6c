namespace MartianMortars.Game;

/// <summary>
/// Where a vent is in its cycle — building up, erupting, then cooling off.
/// </summary>
public enum VentPhase { Creeping, Erupting, Cooling }
