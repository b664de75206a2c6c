using System.Runtime.InteropServices;
using BravoTra.Diagnostics;

namespace MartianMortars.Input;

/// <summary>
/// Reads the four XInput slots and drives the pads' rumble motors.
/// </summary>
public sealed class XInputPads : IPadSource
{
    private const int SlotCount = 4;
    private const int ErrorSuccess = 0;

    /// <summary>
    /// The left stick's dead zone, so a little drift still reads as standing still.
    /// </summary>
    private const double LeftDeadZone = 7849;

    /// <summary>The right stick gets the bigger of the two.</summary>
    private const double RightDeadZone = 8689;

    /// <summary>The raw value a trigger has to pass before it counts as pressed.</summary>
    private const double TriggerThreshold = 30;

    private const double StickMax = 32767;
    private const double TriggerMax = 255;

    private bool _unavailable;

    /// <summary>
    /// Slots that failed to connect, rechecked only every so often rather than poked once a tick.
    /// </summary>
    private readonly DateTime[] _nextCheck = new DateTime[SlotCount];

    /// <summary>How long an empty slot waits out between connection checks.</summary>
    private static readonly TimeSpan EmptySlotRecheck = TimeSpan.FromSeconds(2);

    /// <summary>Reads the pad in <paramref name="slot"/>, null when nothing is plugged or XInput isn't there.</summary>
    public PadState? Read(int slot)
    {
        // _nextCheck starts at DateTime.MinValue, so a slot's first read always reaches XInput.
        // The slot has to be 0 to 3; anything else throws here.
        if (_unavailable || DateTime.UtcNow < _nextCheck[slot])
        {
            return null;
        }

        try
        {
            if (XInputGetState((uint)slot, out var state) != ErrorSuccess)
            {
                // An empty slot isn't asked again for two seconds, so a pad plugged in during that
                // wait can take that long to show up.
                _nextCheck[slot] = DateTime.UtcNow + EmptySlotRecheck;
                return null;
            }

            var gamepad = state.Gamepad;
            var (leftX, leftY) = Stick(gamepad.ThumbLX, gamepad.ThumbLY, LeftDeadZone);
            var (rightX, rightY) = Stick(gamepad.ThumbRX, gamepad.ThumbRY, RightDeadZone);

            // Each mask goes to the record parameter in the same position, so reordering either
            // list swaps buttons.
            return new PadState(
                leftX, leftY,
                rightX, rightY,
                Trigger(gamepad.LeftTrigger),
                Trigger(gamepad.RightTrigger),
                Has(gamepad, 0x1000),
                Has(gamepad, 0x2000),
                Has(gamepad, 0x4000),
                Has(gamepad, 0x8000),
                Has(gamepad, 0x0010),
                Has(gamepad, 0x0020),
                Has(gamepad, 0x0001),
                Has(gamepad, 0x0002),
                Has(gamepad, 0x0004),
                Has(gamepad, 0x0008));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without XInput the loader throws on the first call. Say so once and never ask again.
            AppLog.Warn("No XInput, so no controllers: " + exception.Message);
            _unavailable = true;
        }

        return null;
    }

    /// <summary>Sets the pad's two motors, each from zero to one.</summary>
    /// <remarks>
    /// Both motors at zero stops the rumble.
    /// </remarks>
    public void Rumble(int slot, double low, double high)
    {
        if (_unavailable)
        {
            return;
        }

        try
        {
            var vibration = new XInputVibration
            {
                Left = (ushort)(Math.Clamp(low, 0, 1) * 65535),
                Right = (ushort)(Math.Clamp(high, 0, 1) * 65535),
            };
            XInputSetState((uint)slot, ref vibration);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Unlike Read, nothing is logged here, but the flag also makes Read return null from
            // then on.
            _unavailable = true;
        }
    }

    private static bool Has(in XInputGamepad g, ushort button) => (g.Buttons & button) != 0;

    private static (double X, double Y) Stick(short x, short y, double deadZone)
    {
        // Widened to double first, because two squared shorts can sum to 2^31, past int's range.
        var magnitude = Math.Sqrt(((double)x) * x + ((double)y) * y);
        if (magnitude <= deadZone)
        {
            return (0, 0);
        }

        // A diagonal can reach about 46341, past StickMax, hence the cap at 1. With the left dead
        // zone, a magnitude of 20000 gives (20000 - 7849) / (32767 - 7849), about 0.49.
        var travel = Math.Min(1, (magnitude - deadZone) / (StickMax - deadZone));
        return (x / magnitude * travel, y / magnitude * travel);
    }

    /// <summary>
    /// Only what's past the threshold is rescaled to 0..1: 142 gives 112 / 225, about 0.5, and 255
    /// gives 1.
    /// </summary>
    private static double Trigger(byte value) => value <= TriggerThreshold ? 0 : (value - TriggerThreshold) / (TriggerMax - TriggerThreshold);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern int XInputGetState(uint slot, out XInputStateData state);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern int XInputSetState(uint slot, ref XInputVibration vibration);

    /// <summary>
    /// Sequential layouts mirror the native structs, so field order and sizes must match what the
    /// DLL reads and writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputStateData
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputVibration
    {
        public ushort Left;
        public ushort Right;
    }
}
