/*
 * Joins the settings window's controls to the running game. The constructor copies the sound
 * board's and GameSettings' current values into the controls and only then sets _ready. Each
 * handler writes a control's change back and asks the main window to apply it. Rebinding a key
 * takes two steps: clicking a key button stores its action in _rebinding and redraws the rows, and
 * the next key press either binds that key or shows why it can't be used. The update section
 * follows the shared UpdateCheck through its Changed event, and the window leaves that event when
 * it closes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using BravoTra.Diagnostics;
using MartianMortars.Input;

namespace MartianMortars;

/// <summary>The settings window: one tab for each <see cref="SettingsTab"/>, working on the running game.</summary>
public partial class SettingsWindow : Window
{
    private readonly MainWindow _main;
    private readonly GameSettings _settings;
    private readonly UpdateCheck _updates;
    /// <summary>
    /// _ready stays false while the constructor fills the controls, so OnSoundChanged ignores the
    /// change events that those assignments raise.
    /// </summary>
    private readonly bool _ready;

    /// <summary>The action waiting for its new key, if one is.</summary>
    private KeyAction? _rebinding;

    internal SettingsWindow(MainWindow main, SettingsTab tab)
    {
        InitializeComponent();
        Owner = main;
        _main = main;
        _settings = main.Settings;
        _updates = main.Updates;
        // The tab index is cast from the SettingsTab value, so the enum's order must match the
        // order of the tabs.
        Tabs.SelectedIndex = (int)tab;

        EffectsVolume.Value = main.Board.Volume;
        MusicVolume.Value = main.Board.MusicVolume;
        Mute.IsChecked = main.Board.IsMuted;
        (_settings.Colours == PlayerColours.BlueYellow ? BlueYellow : GreenPurple).IsChecked = true;
        (_settings.Motion switch { ScreenMotion.Off => MotionOff, ScreenMotion.Reduced => MotionReduced, _ => MotionFull }).IsChecked = true;
        FireOnRelease.IsChecked = _settings.FireOnRelease;
        ShowKeys();
        CheckUpdates.IsChecked = _settings.CheckForUpdates;
        // ShowUpdates is joined here and left in OnClosed. It is also called once directly so the
        // status shows before any change arrives.
        _updates.Changed += ShowUpdates;
        ShowUpdates();
        LogPath.Text = AppLog.FilePath;
        AboutVersion.Text = $"Version {UpdateCheck.Running}";
        // The constructor reads the trial minutes once, so this line doesn't refresh while the
        // window stays open.
        AboutTrial.Text = $"Free trial: {main.Trial.MinutesLeft} minutes of play left today.";
        _ready = true;
    }

    private void OnSoundChanged(object sender, RoutedEventArgs e)
    {
        // All sound controls share this handler, so it writes all three values and saves the board
        // each time, whichever control changed.
        if (!_ready) return;
        var board = _main.Board;
        board.Volume = EffectsVolume.Value;
        board.MusicVolume = MusicVolume.Value;
        board.IsMuted = Mute.IsChecked == true;
        board.SaveSettings();
    }

    /// <summary>Hooked to Click, which only the player raises: the constructor setting IsChecked doesn't reach it.</summary>
    private void OnDisplayChanged(object sender, RoutedEventArgs e)
    {
        // Both radio groups are read together, so one handler serves every display choice. If no
        // motion button is checked, Full is used.
        _settings.Colours = BlueYellow.IsChecked == true ? PlayerColours.BlueYellow : PlayerColours.GreenPurple;
        _settings.Motion = MotionOff.IsChecked == true ? ScreenMotion.Off
            : MotionReduced.IsChecked == true ? ScreenMotion.Reduced : ScreenMotion.Full;
        _main.ApplySettings();
    }

    // --- Keys ------------------------------------------------------------------

    /// <summary>A row for every action, with its keys on a button that waits for a new one.</summary>
    private void ShowKeys()
    {
        // The grid is emptied and rebuilt on every call, so each button shows the current bindings
        // and which action is waiting.
        KeyRows.Children.Clear();
        KeyRows.RowDefinitions.Clear();
        var keys = _settings.Keys;
        // Rows follow the order one-player, then player one, then player two. An action listed in
        // more than one set gets a row in each.
        foreach (var action in KeyBindings.OnePlayer.Concat(KeyBindings.PlayerOne).Concat(KeyBindings.PlayerTwo))
        {
            int row = KeyRows.RowDefinitions.Count;
            KeyRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = Label(action), VerticalAlignment = VerticalAlignment.Center };
            var button = new Button
            {
                Content = _rebinding == action ? "Press a key…" : keys.Names(action),
                Margin = new Thickness(0, 2, 0, 2),
            };
            // A click only marks the action and redraws; the key itself arrives in OnKeyDown.
            // Clicking another button before pressing a key moves the wait to that action.
            button.Click += (_, _) =>
            {
                _rebinding = action;
                BindingNote.Text = "";
                ShowKeys();
            };
            Grid.SetRow(label, row);
            Grid.SetRow(button, row);
            Grid.SetColumn(button, 1);
            KeyRows.Children.Add(label);
            KeyRows.Children.Add(button);
        }
    }

    /// <summary>"P2AngleLeft" as "Player 2: angle left".</summary>
    private static string Label(KeyAction action)
    {
        var name = action.ToString();
        string who = name.StartsWith("P1") ? "Player 1: " : name.StartsWith("P2") ? "Player 2: " : "";
        var words = Regex.Replace(who.Length > 0 ? name[2..] : name, "(?<!^)([A-Z])", " $1").ToLowerInvariant();
        return who + char.ToUpperInvariant(words[0]) + words[1..];
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are ignored unless an action is waiting. Once one is, the press is marked handled
        // so it isn't taken as a command further along the route.
        if (_rebinding is not { } action) return;
        e.Handled = true;
        // When Alt is held, WPF reports Key.System and gives the real key in SystemKey, so that is
        // the key that gets bound.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A refused key leaves the action waiting and shows the reason, so the player can press
        // another key.
        if (KeyBindings.WhyNot(key) is { } reason)
        {
            BindingNote.Text = reason;
            return;
        }
        // The new binding is redrawn and applied at once, so the game uses the new key straight
        // away.
        _settings.Keys.Set(action, key);
        _rebinding = null;
        BindingNote.Text = "";
        ShowKeys();
        _main.ApplySettings();
    }

    private void OnResetKeys(object sender, RoutedEventArgs e)
    {
        // Resetting also ends any wait, so a pending rebind doesn't survive the reset.
        _settings.Keys.Reset();
        _rebinding = null;
        ShowKeys();
        _main.ApplySettings();
    }

    private void OnFireOnReleaseChanged(object sender, RoutedEventArgs e)
    {
        _settings.FireOnRelease = FireOnRelease.IsChecked == true;
        _main.ApplySettings();
    }

    // --- Updates ---------------------------------------------------------------

    private async void OnCheckUpdatesChanged(object sender, RoutedEventArgs e)
    {
        // The choice is stored and applied before the await, so it is kept even while checking is
        // being switched.
        _settings.CheckForUpdates = CheckUpdates.IsChecked == true;
        _main.ApplySettings();
        await _updates.SetEnabledAsync(_settings.CheckForUpdates);
    }

    private async void OnCheckNow(object sender, RoutedEventArgs e) => await _updates.CheckAsync(asked: true);

    private void ShowUpdates()
    {
        var u = _updates;
        // Any state not listed here reads as a failed check.
        var lines = new List<string> { u.State switch
        {
            UpdateCheck.Status.Off => "Checking is off.",
            UpdateCheck.Status.NotYet => "Not checked yet.",
            UpdateCheck.Status.Checking => "Checking…",
            UpdateCheck.Status.Latest => "This is the newest game.",
            UpdateCheck.Status.Available => $"Martian Mortars {u.Newest} is out.",
            _ => "The check didn't work.",
        } };
        // The newest version, the time of the last check and any problem are added only when they
        // are known.
        if (u.Newest is not null) lines.Add($"Newest published: {u.Newest}");
        if (u.CheckedAt is { } at) lines.Add($"Last checked: {at:g}");
        if (u.Problem.Length > 0) lines.Add($"Problem: {u.Problem}");
        UpdateState.Text = string.Join("\n", lines);

        // The link line shows only when an update is available, and PageUrl is turned into a Uri
        // only in that case.
        bool available = u.State == UpdateCheck.Status.Available;
        UpdateLinkLine.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available) return;
        UpdateLinkText.Text = u.PageUrl;
        UpdateLink.NavigateUri = new Uri(u.PageUrl);
    }

    private void OnOpenLink(object sender, RequestNavigateEventArgs e) => MainWindow.OpenLink(e);

    /// <summary>
    /// Leaving Changed here stops the shared UpdateCheck from calling into a closed window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) => _updates.Changed -= ShowUpdates;
}
