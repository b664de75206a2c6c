using System.Windows.Input;

namespace MartianMortars.Input;

/// <summary>Which keys do what. Stored as what you've changed from the defaults, not the whole table.</summary>
public sealed class KeyBindings
{
    public static readonly KeyAction[] OnePlayer = [
        KeyAction.WalkLeft, KeyAction.WalkRight, KeyAction.AngleLeft, KeyAction.AngleRight,
        KeyAction.PowerUp, KeyAction.PowerDown, KeyAction.Fire
    ];

    public static readonly KeyAction[] PlayerOne = [
        KeyAction.P1WalkLeft, KeyAction.P1WalkRight, KeyAction.P1AngleLeft, KeyAction.P1AngleRight,
        KeyAction.P1PowerUp, KeyAction.P1PowerDown, KeyAction.P1Fire
    ];

    public static readonly KeyAction[] PlayerTwo = [
        KeyAction.P2WalkLeft, KeyAction.P2WalkRight, KeyAction.P2AngleLeft, KeyAction.P2AngleRight,
        KeyAction.P2PowerUp, KeyAction.P2PowerDown, KeyAction.P2Fire
    ];

    /// Every action's own keys. Space fires as well as Enter.
    private static readonly Dictionary<KeyAction, Key[]> Defaults = new()
    {
        [KeyAction.WalkLeft] = [Key.A], [KeyAction.WalkRight] = [Key.D],
        [KeyAction.AngleLeft] = [Key.Left], [KeyAction.AngleRight] = [Key.Right],
        [KeyAction.PowerUp] = [Key.Up, Key.W], [KeyAction.PowerDown] = [Key.Down, Key.S],
        [KeyAction.Fire] = [Key.Space, Key.Enter],

        [KeyAction.P1WalkLeft] = [Key.A], [KeyAction.P1WalkRight] = [Key.D],
        [KeyAction.P1AngleLeft] = [Key.Q], [KeyAction.P1AngleRight] = [Key.E],
        [KeyAction.P1PowerUp] = [Key.W], [KeyAction.P1PowerDown] = [Key.S], [KeyAction.P1Fire] = [Key.Space],

        [KeyAction.P2WalkLeft] = [Key.Left], [KeyAction.P2WalkRight] = [Key.Right],
        [KeyAction.P2AngleLeft] = [Key.OemComma], [KeyAction.P2AngleRight] = [Key.OemPeriod],
        [KeyAction.P2PowerUp] = [Key.Up], [KeyAction.P2PowerDown] = [Key.Down], [KeyAction.P2Fire] = [Key.Enter]
    };

    /// Keys the game keeps for itself, with what they do.
    private static readonly Dictionary<Key, string> Fixed = new()
    {
        [Key.Escape] = "cancel", [Key.P] = "the menu", [Key.M] = "mute", [Key.T] = "on-screen controls",
        [Key.F1] = "help", [Key.F2] = "new game", [Key.F11] = "full screen",
        [Key.LeftShift] = "the ×5 step", [Key.RightShift] = "the ×5 step"
    };

    /// Keys you've changed. Everything else still has its default keys.
    public Dictionary<KeyAction, Key[]> Changed { get; set; } = [];

    /// Nothing changed.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDefault => Changed.Count == 0;

    public IReadOnlyList<Key> For(KeyAction action) =>
        Changed.TryGetValue(action, out var keys) && keys.Length > 0 ? keys : Defaults[action];

    /// The first action that one of these keys belongs to.
    public KeyAction? ActionFor(Key key, bool twoPlayers)
    {
        // The first match wins, so in two-player games Player One's actions take precedence over
        // Player Two's.
        foreach (KeyAction action in twoPlayers ? PlayerOne.Concat(PlayerTwo) : OnePlayer)
            if (For(action).Contains(key))
                return action;
        return null;
    }

    /// Reads the keys themselves.
    public bool IsHeld(KeyAction action) => For(action).Any(Keyboard.IsKeyDown);

    /// Why there's no point offering a key as a new binding, if there's one.
    public static string? WhyNot(Key key) =>
        key is Key.None or Key.LWin or Key.RWin or Key.Apps or Key.ImeProcessed or Key.System or Key.DeadCharProcessed ? $"{Name(key)} can't be used."
        : Fixed.TryGetValue(key, out var kept) ? $"{Name(key)} is kept for {kept}." : null;

    /// Points an action at one key and gives whatever it took the other one straight back, so nothing is left unable to do anything.
    public void Set(KeyAction action, Key key)
    {
        // This copy is taken first so it can be handed over. For example, with Fire on Space and
        // WalkLeft on A only, Set(Fire, A) leaves WalkLeft on Space.
        Key[] was = [.. For(action)];
        // Clashes are only looked for in the action's own group. In two-player games both players
        // count as one group, so they can't share a key.
        foreach (KeyAction other in (OnePlayer.Contains(action) ? OnePlayer : PlayerOne.Concat(PlayerTwo)))
            if (other != action && For(other).Contains(key))
            {
                Key[] took = [.. For(other).Where(k => k != key)];
                // An action that has other keys just loses this one. One left with none gets the
                // old keys instead.
                Changed[other] = took.Length > 0 ? took : was;
            }
        // This replaces every key the action had, so a default pair like Up and W becomes a single
        // key.
        Changed[action] = [key];
    }

    public void Reset() => Changed.Clear();

    /// Readable names: "Right Ctrl", "[" and "Num 4", not the NumPad4 and
    /// OemOpenBrackets that Key.ToString() comes up with.
    public static string Name(Key key) => key switch
    {
        Key.LeftCtrl => "Left Ctrl", Key.RightCtrl => "Right Ctrl",
        Key.OemComma => ",", Key.OemPeriod => ".", Key.OemQuestion => "/",
        Key.OemSemicolon => ";", Key.OemQuotes => "'",
        Key.OemOpenBrackets => "[", Key.OemCloseBrackets => "]",
        Key.OemPipe => @"\", Key.OemMinus => "-", Key.OemPlus => "=",
        Key.OemTilde => "`",
        >= Key.D0 and <= Key.D9 => (key - Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "Num " + (key - Key.NumPad0),
        Key.Left => "←", Key.Right => "→", Key.Up => "↑", Key.Down => "↓",
        Key.Enter => "Enter", Key.Back => "Backspace", Key.PageUp => "Page Up",
        Key.PageDown => "Page Down", Key.CapsLock => "Caps Lock",
        _ => key.ToString()
    };

    public string Names(KeyAction action) =>
        string.Join(" or ", For(action).Select(Name));

    /// Two keys as one control: arrows run together ("←→"), anything else gets a space between.
    public string Pair(KeyAction first, KeyAction second)
    {
        // For always yields at least one key, because empty changes fall back to defaults and
        // every default has a key.
        var a = Name(For(first)[0]);
        var b = Name(For(second)[0]);
        // Only the arrows here are named by a single non-ASCII character, which is how they are
        // told apart and run together.
        return a.Length == 1 && b.Length == 1 && a[0] > 127 && b[0] > 127 ? a + b : a + " " + b;
    }

    /// Its first key.
    public string First(KeyAction action) => Name(For(action)[0]);
}
