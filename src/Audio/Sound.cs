namespace MartianMortars.Audio;

/// <summary>Every sound effect the game can play.</summary>
public enum Sound
{
	/// <summary>
	/// Values follow declaration order, so inserting a member renumbers every later one.
	/// </summary>
	Fire, HeavyFire, Explosion, Thunder, StormBrewing, AsteroidFall, LavaSplat, Eruption,
	DomeCrack, DomeShatter, PowerUp, Reloaded, Windstorm, Victory, Defeat
}
