namespace MartianMortars.Game;

/// <summary>One kind of power-up.</summary>
public enum PowerUpKind { Repair, Dome, RapidFire, HeavyShells }
