namespace MartianMortars.Input;

/// <summary>One read of a pad: sticks and triggers scaled to fractions, and which buttons are down.</summary>
public readonly record struct PadState(
    double LeftX,
    double LeftY,
    double RightX,
    double RightY,
    double LeftTrigger,
    double RightTrigger,
    bool A,
    bool B,
    bool X,
    bool Y,
    bool Start,
    bool Back,
    bool DpadUp,
    bool DpadDown,
    bool DpadLeft,
    bool DpadRight);

/// <summary>Reads game controllers across all four slots, one read per pad per tick.</summary>
public interface IPadSource
{
    /// <summary>Reads the pad plugged into the given slot, null when nothing is there.</summary>
    PadState? Read(int slot);

    /// <summary>Lets a pad shake, or stops it when both are zero.</summary>
    void Rumble(int slot, double low, double high);
}
