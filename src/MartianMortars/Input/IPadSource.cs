namespace MartianMortars.Input;

/// <summary>The gamepads' end of reading — a slot's current state, and rumbling it.</summary>
public interface IPadSource
{
	PadState? Read(int slot);
	void Rumble(int slot, double low, double high);
}
