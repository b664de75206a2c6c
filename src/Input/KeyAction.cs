namespace MartianMortars.Input;

/// <summary>What a key can be bound to — for one player at a time, or for each of two.</summary>
public enum KeyAction
{
	WalkLeft, WalkRight, AngleLeft, AngleRight, PowerUp, PowerDown, Fire,
	/// <summary>
	/// The P1 and P2 rows repeat the unprefixed seven in order.
	/// </summary>
	P1WalkLeft, P1WalkRight, P1AngleLeft, P1AngleRight, P1PowerUp, P1PowerDown, P1Fire,
	P2WalkLeft, P2WalkRight, P2AngleLeft, P2AngleRight, P2PowerUp, P2PowerDown, P2Fire
}
