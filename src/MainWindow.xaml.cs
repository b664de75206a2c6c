/*
 * Runs the game window. A handler on CompositionTarget.Rendering advances the engine, renderer,
 * sounds, music, pad rumble and HUD each frame, using a capped time step. Stage builds a fresh
 * engine, renderer and music director for a mode. StartMatch adds sounds, a tracker, a damage
 * handler and sometimes a coach, then runs an opening countdown before play begins. Keyboard,
 * mouse, on-screen buttons and pads all pass through the CanPlay gate before they reach the
 * engine. The flags _inMatch, _paused, _over and _opening are shared by every handler, and
 * StartMatch, EndMatch, Pause and Resume keep them in step with SoundBoard.IsPaused and the
 * visible panel.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using MartianMortars.Audio;
using MartianMortars.Controls;
using MartianMortars.Game;
using MartianMortars.Input;
using MartianMortars.Licensing;
using MartianMortars.Rendering;

namespace MartianMortars;

/// <summary>The game's window: the world, the HUD over it, and the menu and panels over that.</summary>
public partial class MainWindow : Window
{
    /// <summary>How long a match's opening moment, naming the two sides, lasts.</summary>
    private const double OpeningSeconds = 2.5;

    /// <summary>
    /// How long a pad keeps shaking after a hit before UpdateRumble sends it a stop.
    /// </summary>
    private const double RumbleSeconds = 0.3;

    /// <summary>How far a pad's left stick leans before it walks.</summary>
    private const double StickWalk = 0.3;

    /// <summary>Degrees and power points a second at full stick.</summary>
    private const double PadTurnRate = 60, PadPowerRate = 50;

    /// <summary>
    /// Field initialisers run before the constructor body, so _settings is already loaded when the
    /// constructor reads it. _trial is saved in OnClosed.
    /// </summary>
    private readonly PlayerRecord _record = PlayerRecord.Load();
    private readonly TrialAllowance _trial = TrialAllowance.Load();
    private readonly GameSettings _settings = GameSettings.Load();
    private readonly SoundBoard _board = new();
    /// <summary>
    /// Assigned in the constructor because it needs _settings.CheckForUpdates and
    /// _settings.UpdateUrl.
    /// </summary>
    private readonly UpdateCheck _updates;
    private readonly IPadSource _pads = new XInputPads();
    /// <summary>
    /// Time since the window was built. _lastFrame starts at zero, so the first frame's gap is
    /// capped to 0.1 s in OnFrame.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _lastFrame;

    private GameMode _mode = new();
    /// <summary>
    /// The null! fields are filled by the Stage call in the constructor, before OnFrame is hooked
    /// up.
    /// </summary>
    private GameEngine _game = null!;
    private GameRenderer _renderer = null!;
    private MusicDirector _director = null!;
    /// <summary>
    /// These stay null outside a match. StartMatch sets them and EndMatch clears them. _coach is
    /// set only for the lesson.
    /// </summary>
    private GameSounds? _sounds;
    private MatchTracker? _tracker;
    private Coach? _coach;
    /// <summary>
    /// Distance the human has walked during the coach's Walk step. It is reset to 0 on every other
    /// step.
    /// </summary>
    private double _walked;

    /// <summary>A match is under way, though it may be paused or over.</summary>
    private bool _inMatch;
    private bool _paused, _over, _dragging;
    /// <summary>
    /// Seconds left of the opening banner. Play and the trial clock wait while this is above zero.
    /// </summary>
    private double _opening;
    /// <summary>
    /// Keys and pads each record, per human index, whether they started a walk. A release then
    /// calls StopWalking once instead of every frame.
    /// </summary>
    private readonly bool[] _keyWalking = new bool[2], _padWalking = new bool[2];
    /// <summary>
    /// The previous pad state per slot. Start, fire and B act only on the frame they go down, not
    /// while they are held.
    /// </summary>
    private readonly PadState?[] _lastPad = new PadState?[2];
    /// <summary>
    /// Seconds of rumble left per pad slot.
    /// </summary>
    private readonly double[] _rumbleLeft = new double[2];

    public MainWindow()
    {
        InitializeComponent();
        // Skins is set before Stage so the renderer and PaintMeters use the chosen colours.
        GameRenderer.Skins = _settings.Skins();
        _updates = new UpdateCheck(_settings.CheckForUpdates, _settings.UpdateUrl);
        // The handler is attached before Start, so a change raised during Start still reaches
        // ShowUpdate.
        _updates.Changed += ShowUpdate;
        _updates.Start();
        // The title menu shows over a world that waits for a match.
        Stage(new GameMode());
        _board.Music.Play(MusicThemes.Title);
        ShowMenu();
        // The frame handler is hooked last, after Stage has set _game, _renderer and _director.
        CompositionTarget.Rendering += OnFrame;
    }

    internal SoundBoard Board => _board;
    internal GameSettings Settings => _settings;
    internal UpdateCheck Updates => _updates;
    internal TrialAllowance Trial => _trial;

    /// <summary>
    /// Every play input checks this, so input is ignored while paused, after the result, outside a
    /// match or during the opening.
    /// </summary>
    private bool CanPlay => _inMatch && !_paused && !_over && _opening <= 0;
    private int Humans => _game.TwoPlayer ? 2 : 1;

    /// <summary>The keys of the player at <paramref name="index"/>, in the order of <see cref="KeyBindings.OnePlayer"/>.</summary>
    private KeyAction[] ActionsOf(int index) =>
        !_game.TwoPlayer ? KeyBindings.OnePlayer : index == 0 ? KeyBindings.PlayerOne : KeyBindings.PlayerTwo;

    /// <summary>A new world for <paramref name="mode"/>, drawn and scored, with nothing played yet.</summary>
    private void Stage(GameMode mode)
    {
        // The old engine, renderer and director are replaced, and the meters are repainted from
        // the current Skins.
        _mode = mode;
        _game = new GameEngine(cpu: mode.Cpu, twoPlayer: mode.TwoPlayer);
        _renderer = new GameRenderer(World, _game, WorldTheme.Mars) { MotionScale = _settings.MotionScale() };
        _director = new MusicDirector(_game, _board.Music);
        PaintMeters();
    }

    private void StartMatch(GameMode mode)
    {
        // With the trial used up, no match starts. EndMatch returns to the title menu, where
        // ShowMenu disables the play buttons.
        if (_trial.Spent)
        {
            EndMatch();
            return;
        }
        // Stops any pad still shaking from the previous match before the new world is built.
        StopRumble();
        Stage(mode);
        _sounds = new GameSounds(_game, _board);
        _tracker = new MatchTracker(_game, mode.Rival);
        // Stage makes a new engine for each match, so this handler is attached once per engine.
        _game.PlayerDamaged += OnPlayerDamaged;
        _coach = null;
        // The lesson runs only when no games are on record and the mode is one-player.
        if (_record.Games == 0 && !mode.TwoPlayer)
        {
            // The very first battle is a lesson, played in practice.
            _game.Practice = true;
            _coach = new Coach(_settings.FireOnRelease);
            // Uses _coach?. because the lesson can end, setting _coach to null, while this engine
            // still raises ShotFired.
            _game.ShotFired += _ => _coach?.ShotFired();
        }
        _inMatch = true;
        // Clears the state left by a paused, finished or dragged previous match.
        _paused = _over = _dragging = false;
        _board.IsPaused = false;
        _opening = OpeningSeconds;
        // A rival match plays that rival's theme by index, two players play their own theme, and a
        // quick match keeps the title theme.
        _board.Music.Play(mode.Rival is int r ? MusicThemes.Rivals[r] : mode.TwoPlayer ? MusicThemes.TwoPlayers : MusicThemes.Title);

        OpeningTitle.Text = $"{_game.Players[0].Name}  vs  {_game.Players[1].Name}";
        OpeningLine.Text = mode.Rival is int i
            ? $"{Campaign.Rivals[i].Name}, {Campaign.Rivals[i].Title}: “{Campaign.Rivals[i].Taunt}”"
            : mode.TwoPlayer ? "Two players, one planet" : "Get ready";
        // Passing null hides every panel so the world and the banner show.
        Show(null);
        Opening.Visibility = Visibility.Visible;
        Hud.Visibility = Visibility.Visible;
        ShowCoach();
    }

    /// <summary>Leaves the match: the world stays behind the title menu.</summary>
    private void EndMatch()
    {
        // The world is kept: OnFrame keeps updating the renderer and the director in attract mode.
        // _over is left as it is and is reset by StartMatch.
        _inMatch = _paused = false;
        _board.IsPaused = false;
        _sounds = null;
        _tracker = null;
        _coach = null;
        _renderer.ShowAim = false;
        // Drops the drag so World gives up its mouse capture.
        EndDrag();
        StopRumble();
        Hud.Visibility = Opening.Visibility = CoachPanel.Visibility = Visibility.Collapsed;
        _board.Music.Play(MusicThemes.Title);
        ShowMenu();
    }

    private void Pause()
    {
        // ShowMenu sees _inMatch and _paused and offers Resume.
        _paused = true;
        _board.IsPaused = true;
        EndDrag();
        ShowMenu();
    }

    private void Resume()
    {
        _paused = false;
        _board.IsPaused = false;
        Show(null);
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        // Example: a 0.5 s stall counts as 0.1 s, so one late frame can't jump the simulation. A
        // zero gap skips the frame and leaves _lastFrame as it was.
        double dt = Math.Min(0.1, (now - _lastFrame).TotalSeconds);
        if (dt <= 0) return;
        _lastFrame = now;

        // Pads are read even while paused, so Start can resume.
        if (_inMatch) ReadPads(dt);
        if (_inMatch && !_paused && !_over)
        {
            // During the opening the engine is not updated. Example: 2.5 s at 60 frames a second
            // is about 150 frames. When the counter drops to zero or below, the banner hides and
            // aiming is shown.
            if (_opening > 0)
            {
                _opening -= dt;
                if (_opening <= 0)
                {
                    Opening.Visibility = Visibility.Collapsed;
                    _renderer.ShowAim = true;
                }
            }
            else
            {
                ReadHeldKeys();
                // The human's X is taken before the update so UpdateCoach can measure how far they
                // walked this frame.
                double humanX = _game.Human.X;
                _game.Update(dt);
                // The trial is charged only for frames of active play.
                _trial.AddPlay(dt);
                UpdateCoach(dt, humanX);
                // A trial running out mid-match ends it. Otherwise game over shows the result, and
                // the _over it sets keeps this branch from running again.
                if (_trial.Spent) EndMatch();
                else if (_game.Phase == GamePhase.GameOver) ShowResult();
            }
        }
        // These run every frame, in or out of a match. The director hears whether it is in attract
        // mode or waiting through the opening.
        _renderer.Update(now.TotalSeconds);
        _sounds?.Update();
        _director.Update(attract: !_inMatch, waiting: _inMatch && _opening > 0);
        UpdateRumble(dt);
        if (_inMatch) UpdateHud(dt);
    }

    // --- Keys and mouse ------------------------------------------------------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Assumed handled. It is cleared below when the key is not a game action, so it can go
        // elsewhere.
        e.Handled = true;
        switch (key)
        {
            case Key.Escape: Cancel(); return;
            case Key.P:
                // P toggles pause only in a match that isn't over.
                if (_inMatch && !_over)
                {
                    if (_paused) Resume();
                    else Pause();
                }
                return;
            case Key.M:
                _board.IsMuted = !_board.IsMuted;
                // Mute is saved to disk at once.
                _board.SaveSettings();
                return;
            case Key.T:
                OnScreenControls.Visibility = OnScreenControls.IsVisible ? Visibility.Collapsed : Visibility.Visible;
                return;
            case Key.F1:
                if (Help.IsVisible) ShowMenu();
                else ShowHelp();
                return;
            // F2 restarts the current mode from anywhere, and StartMatch still refuses once the
            // trial is spent.
            case Key.F2: StartMatch(_mode); return;
            case Key.F11: ToggleFullScreen(); return;
        }

        // Other keys count only when play is possible and the key is bound to an action.
        if (!CanPlay || _settings.Keys.ActionFor(key, _game.TwoPlayer) is not { } action)
        {
            e.Handled = false;
            return;
        }
        // In two players an action from the PlayerTwo set belongs to Players[1]. Otherwise it
        // belongs to Players[0].
        int index = _game.TwoPlayer && KeyBindings.PlayerTwo.Contains(action) ? 1 : 0;
        // The action is mapped by its position to the one-player role. Walk roles at positions 0
        // and 1 reach Act and do nothing there, because ReadHeldKeys does the walking.
        var role = KeyBindings.OnePlayer[Array.IndexOf(ActionsOf(index), action)];
        // Auto-repeat is ignored for fire only, so holding fire shoots once while angle and power
        // keep stepping.
        if (role == KeyAction.Fire && e.IsRepeat) return;
        // Shift makes the step 5 instead of 1.
        Act(_game.Players[index], role, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 1);
    }

    /// <summary>Does one press of an angle, power or fire key (or its on-screen button) for <paramref name="p"/>.</summary>
    private void Act(Player p, KeyAction role, double step)
    {
        switch (role)
        {
            // Angle changes are scaled by Facing. AngleLeft adds Facing×step, so with Facing −1
            // and Shift the angle changes by −5.
            case KeyAction.AngleLeft: _game.AdjustAim(p, p.Facing * step, 0); break;
            case KeyAction.AngleRight: _game.AdjustAim(p, -p.Facing * step, 0); break;
            case KeyAction.PowerUp: _game.AdjustAim(p, 0, step); break;
            case KeyAction.PowerDown: _game.AdjustAim(p, 0, -step); break;
            case KeyAction.Fire: _game.FireShot(p); break;
        }
    }

    /// <summary>The walk keys walk while they are held, and stop the walk when they are let go.</summary>
    private void ReadHeldKeys()
    {
        for (int i = 0; i < Humans; i++)
        {
            var actions = ActionsOf(i);
            var p = _game.Players[i];
            // Example: left held gives −1, right gives +1, and both held cancel to 0.
            int direction = (_settings.Keys.IsHeld(actions[0]) ? -1 : 0) + (_settings.Keys.IsHeld(actions[1]) ? 1 : 0);
            HoldWalk(p, direction, ref _keyWalking[i]);
        }
    }

    /// <summary>Walks <paramref name="p"/> that way while a direction is held, and stops it once let go.</summary>
    private void HoldWalk(Player p, int direction, ref bool walking)
    {
        if (direction != 0)
        {
            // The target is set to the player's walking limit on that side, and it is set again
            // every frame while held.
            _game.SetWalkTarget(p, direction < 0 ? p.MinX : p.MaxX);
            walking = true;
        }
        else if (walking)
        {
            // Only the first frame after the release sends StopWalking.
            _game.StopWalking(p);
            walking = false;
        }
    }

    /// <summary>Escape: an open panel closes, else a drag is dropped, else a queued shot is called off.</summary>
    private void Cancel()
    {
        // Help, Rivals and Career close to the menu. The menu and result panels are left as they
        // are.
        if (Help.IsVisible || Rivals.IsVisible || Career.IsVisible) ShowMenu();
        else if (_dragging)
        {
            EndDrag();
            _coach?.DragCancelled();
        }
        else if (_inMatch)
        {
            // Calls off the queued shots of every human player.
            for (int i = 0; i < Humans; i++) _game.CancelQueuedFire(_game.Players[i]);
        }
    }

    private void OnControl(object sender, RoutedEventArgs e)
    {
        if (!CanPlay) return;
        // Each button's Tag must name a KeyAction member, or Enum.Parse throws.
        var role = Enum.Parse<KeyAction>((string)((FrameworkElement)sender).Tag);
        var human = _game.Human;
        // Each click of an on-screen walk button moves the target 12 units from where the human
        // stands now.
        if (role is KeyAction.WalkLeft or KeyAction.WalkRight)
            _game.SetWalkTarget(human.X + (role == KeyAction.WalkLeft ? -12 : 12));
        else
            Act(human, role, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 1);
    }

    private void OnWorldPressed(object sender, MouseButtonEventArgs e)
    {
        // A drag starts only when the engine lets the human act. Mouse capture keeps moves and the
        // release coming when the pointer leaves World.
        if (!CanPlay || !_game.CanHumanAct) return;
        _dragging = true;
        World.CaptureMouse();
        _game.AimAt(e.GetPosition(World));
        _coach?.DragStarted();
    }

    private void OnWorldMoved(object sender, MouseEventArgs e)
    {
        if (_dragging && CanPlay) _game.AimAt(e.GetPosition(World));
    }

    private void OnWorldReleased(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        EndDrag();
        // The release fires only with FireOnRelease set and play possible. The coach hears about
        // the release either way.
        if (_settings.FireOnRelease && CanPlay) _game.FireHumanShot();
        _coach?.DragEnded();
    }

    private void OnWorldWalk(object sender, MouseButtonEventArgs e)
    {
        // Sets the human's walk target to the clicked X.
        if (CanPlay) _game.SetWalkTarget(e.GetPosition(World).X);
    }

    private void EndDrag()
    {
        _dragging = false;
        World.ReleaseMouseCapture();
    }

    private void ToggleFullScreen()
    {
        // Not borderless means full screen is being entered: borderless and maximised. Otherwise
        // the bordered, normal window comes back.
        bool full = WindowStyle != WindowStyle.None;
        WindowStyle = full ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = full ? WindowState.Maximized : WindowState.Normal;
    }

    // --- Gamepads --------------------------------------------------------------

    /// <summary>Slot 0 drives Players[0] and, in two players, slot 1 drives Players[1].</summary>
    private void ReadPads(double dt)
    {
        for (int slot = 0; slot < Humans; slot++)
        {
            // With no pad in the slot, it is skipped and its last state is kept.
            if (_pads.Read(slot) is not { } pad) continue;
            // With no earlier reading, an all-released default is used, so a button held at the
            // first read counts as a press.
            var was = _lastPad[slot] ?? default;
            _lastPad[slot] = pad;
            // Start works even when play is blocked. It resumes or pauses, but never pauses a
            // finished match.
            if (pad.Start && !was.Start)
            {
                if (_paused) Resume();
                else if (!_over) Pause();
                continue;
            }
            if (!CanPlay) continue;

            var p = _game.Players[slot];
            // Example: LeftX −0.5 is past −0.3, so the player walks left. The d-pad does the same.
            int walk = pad.LeftX < -StickWalk || pad.DpadLeft ? -1 : pad.LeftX > StickWalk || pad.DpadRight ? 1 : 0;
            HoldWalk(p, walk, ref _padWalking[slot]);

            // Right stick Y plus the d-pad, so a full stick with DpadUp gives 2.
            double power = pad.RightY + (pad.DpadUp ? 1 : 0) - (pad.DpadDown ? 1 : 0);
            if (pad.RightX != 0 || power != 0)
                _game.AdjustAim(p, -p.Facing * pad.RightX * PadTurnRate * dt, power * PadPowerRate * dt);
            // Fires only on the frame A goes down or the trigger first passes 0.5.
            if ((pad.A || pad.RightTrigger > 0.5) && !(was.A || was.RightTrigger > 0.5)) _game.FireShot(p);
            if (pad.B && !was.B) _game.CancelQueuedFire(p);
        }
    }

    /// <summary>A hit shakes the pad of the one hit, in proportion to the damage, for a moment.</summary>
    private void OnPlayerDamaged(Player p, double damage)
    {
        // Computer players have no pad to shake.
        if (p.IsComputer) return;
        int slot = p == _game.Players[0] ? 0 : 1;
        // Example: half of MaxDamage gives 0.5, with the second motor value at 0.3. Damage above
        // the maximum is capped at 1.
        double strength = Math.Min(1, damage / GameEngine.MaxDamage);
        _pads.Rumble(slot, strength, strength * 0.6);
        _rumbleLeft[slot] = RumbleSeconds;
    }

    private void UpdateRumble(double dt)
    {
        for (int slot = 0; slot < _rumbleLeft.Length; slot++)
        {
            // Counts each active slot down and sends a single stop when it crosses zero.
            if (_rumbleLeft[slot] <= 0) continue;
            _rumbleLeft[slot] -= dt;
            if (_rumbleLeft[slot] <= 0) _pads.Rumble(slot, 0, 0);
        }
    }

    private void StopRumble()
    {
        for (int slot = 0; slot < _rumbleLeft.Length; slot++)
        {
            // Only slots still shaking get a stop call.
            if (_rumbleLeft[slot] <= 0) continue;
            _rumbleLeft[slot] = 0;
            _pads.Rumble(slot, 0, 0);
        }
    }

    // --- The lesson ------------------------------------------------------------

    private void UpdateCoach(double dt, double humanXBefore)
    {
        if (_coach is null) return;
        // Example: X going from 100 to 103 adds 3 during the Walk step.
        _walked = _coach.Step == CoachStep.Walk ? _walked + Math.Abs(_game.Human.X - humanXBefore) : 0;
        _coach.Update(_game.Shells.Count, _walked, dt);
        if (_coach.Step == CoachStep.Done)
        {
            // The lesson is over: the real match begins.
            _coach = null;
            // When the lesson finishes, the engine leaves practice and the tracker restarts.
            _game.EndPractice();
            _tracker?.Restart();
        }
        // Called every frame, so the panel hides once _coach is null.
        ShowCoach();
    }

    private void ShowCoach()
    {
        CoachPanel.Visibility = _coach is null ? Visibility.Collapsed : Visibility.Visible;
        if (_coach is null) return;
        var k = _settings.Keys;
        // The default arm covers Walk and any other step.
        CoachText.Text = _coach.Step switch
        {
            CoachStep.Point => "Press and drag away from your mortar to aim.",
            CoachStep.Release => "Let go to fire.",
            CoachStep.Aim => $"Fine-tune with {k.Pair(KeyAction.AngleLeft, KeyAction.AngleRight)} and " +
                             $"{k.Pair(KeyAction.PowerUp, KeyAction.PowerDown)}, then fire with {k.First(KeyAction.Fire)}.",
            CoachStep.Fire => $"Press {k.First(KeyAction.Fire)} to fire.",
            CoachStep.Watch => "Watch where it lands.",
            _ => $"Walk with {k.Pair(KeyAction.WalkLeft, KeyAction.WalkRight)}.",
        };
    }

    private void OnSkipLesson(object sender, RoutedEventArgs e) => _coach?.Skip();

    // --- HUD -------------------------------------------------------------------

    private void PaintMeters()
    {
        // The meters are painted from Skins, so they follow colour changes made in ApplySettings.
        LeftHealth.Fill = new SolidColorBrush(GameRenderer.Skins[0]);
        RightHealth.Fill = new SolidColorBrush(GameRenderer.Skins[1]);
    }

    private void UpdateHud(double dt)
    {
        ShowSide(_game.Players[0], LeftName, LeftHealth, LeftStatus, dt);
        ShowSide(_game.Players[1], RightName, RightHealth, RightStatus, dt);
        // Example: a Wind of −3.4 shows as "Wind ← 3".
        WindText.Text = _game.Wind == 0 ? "No wind" : $"Wind {(_game.Wind < 0 ? "←" : "→")} {Math.Abs(_game.Wind):0}";
        TrialText.Text = $"Free trial: {_trial.MinutesLeft} min left today";
    }

    private void ShowSide(Player p, TextBlock name, Meter health, TextBlock status, double dt)
    {
        name.Text = p.Name;
        // The meter gets the health fraction and dt.
        health.Track(p.Health / Player.MaxHealth, dt);
        var parts = new List<string>
        {
            p.IsLoaded ? "Loaded" : $"Reloading {p.ReloadLeft:0.0} s" + (_game.IsFireQueued(p) ? " (shot queued)" : "")
        };
        if (p.HeavyShells > 0) parts.Add($"Heavy ×{p.HeavyShells}");
        if (p.RapidFireLeft > 0) parts.Add($"Rapid {p.RapidFireLeft:0} s");
        if (p.HasDome) parts.Add($"Dome {p.DomeHitsLeft}/{Player.DomeStrength}");
        status.Text = string.Join("  ·  ", parts);
    }

    // --- Panels ----------------------------------------------------------------

    /// <summary>Shows one panel over the world, or none.</summary>
    private void Show(Border? panel)
    {
        // The same five panels are set each time, so at most one is visible.
        foreach (var p in new[] { Menu, Result, Help, Rivals, Career })
            p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMenu()
    {
        // Resume is offered only while a match is paused.
        ResumeButton.Visibility = _inMatch && _paused ? Visibility.Visible : Visibility.Collapsed;
        bool spent = _trial.Spent;
        // A spent trial disables every button that starts a match.
        QuickButton.IsEnabled = CampaignButton.IsEnabled = TwoPlayersButton.IsEnabled = !spent;
        TrialNote.Text = spent
            ? "Today's free minutes are used up. More come tomorrow."
            : $"Free trial: {_trial.MinutesLeft} minutes of play left today.";
        Show(Menu);
    }

    private void ShowResult()
    {
        // _over stops OnFrame's play branch, so the result is built once.
        _over = true;
        _renderer.ShowAim = false;
        EndDrag();
        // Every path here comes through OnFrame during a match, after StartMatch has set _tracker.
        var result = _tracker!.Result();
        // The result goes into the record, and the honours it newly earned come back.
        var earned = _record.Add(result);
        var winner = _game.Winner;
        ResultTitle.Text = winner is null ? "A draw"
            : winner == _game.Human && !_game.TwoPlayer ? "You win!" : $"{winner.Name} wins";
        var lines = new List<string>();
        bool offerNext = false;
        if (result.Rival is int rival && result.Outcome == MatchOutcome.Win)
        {
            lines.Add($"{Campaign.MedalFor(result.HealthLeft)} medal against {Campaign.Rivals[rival].Name}");
            int next = Campaign.NextRival(_record);
            // The next rival is offered only after a campaign win, if it differs from the one just
            // beaten and is playable.
            offerNext = next != rival && IsPlayable(next);
        }
        lines.AddRange(earned.Select(a => "New honour: " + a.Title));
        ResultDetail.Text = string.Join("\n", lines);
        NextRivalButton.Visibility = offerNext ? Visibility.Visible : Visibility.Collapsed;
        Show(Result);
    }

    /// <summary>A rival can be fought once the one before is beaten, and only the first few in the free trial.</summary>
    private bool IsPlayable(int rival) => Campaign.IsUnlocked(_record, rival) && rival < Campaign.TrialRivals;

    private void ShowHelp()
    {
        // Opening help pauses a running match.
        if (_inMatch && !_over && !_paused) Pause();
        var k = _settings.Keys;
        var lines = new List<string>();
        // Uses positions 0 to 6 of an action array: walk pair, angle pair, power pair, fire.
        void Keys(string who, KeyAction[] a) => lines.Add(
            $"{who}walk {k.Pair(a[0], a[1])}   angle {k.Pair(a[2], a[3])}   power {k.Pair(a[4], a[5])}   fire {k.Names(a[6])}");
        if (_mode.TwoPlayer)
        {
            Keys("Player 1: ", KeyBindings.PlayerOne);
            Keys("Player 2: ", KeyBindings.PlayerTwo);
        }
        else Keys("Keys: ", KeyBindings.OnePlayer);
        lines.Add("Mouse: press and drag to aim, let go to fire; the right button walks there. Shift: steps of 5.");
        lines.Add("Esc cancel · P menu · M mute · T on-screen controls · F1 help · F2 new game · F11 full screen");
        lines.Add("");
        // Writes one line for each power-up kind. The default arm covers heavy shells and any
        // other kind.
        foreach (var kind in Enum.GetValues<PowerUpKind>())
        {
            var (glyph, _, label) = GameRenderer.Describe(kind);
            lines.Add($"{glyph} {label}: " + kind switch
            {
                PowerUpKind.Repair => $"+{Player.RepairAmount:0} health",
                PowerUpKind.Dome => $"a fresh dome, good for {Player.DomeStrength} hits",
                PowerUpKind.RapidFire => $"reloads {Player.RapidFireFactor}× faster for {Player.RapidFireDuration:0} s",
                _ => $"{Player.HeavyShellCount} heavy shells, with a wider, harder blast",
            });
        }
        HelpText.Text = string.Join("\n", lines);
        Show(Help);
    }

    private void ShowRivals()
    {
        RivalList.Children.Clear();
        for (int i = 0; i < Campaign.Rivals.Count; i++)
        {
            var rival = Campaign.Rivals[i];
            bool open = IsPlayable(i);
            // A best medal shows only when the record has an entry above zero for that rival.
            string medal = i < _record.RivalBestHealth.Count && _record.RivalBestHealth[i] > 0
                ? $"  ·  best: {Campaign.MedalFor(_record.RivalBestHealth[i])}" : "";
            string locked = open ? "" : i >= Campaign.TrialRivals ? "  ·  locked in the free trial" : "  ·  locked";
            var button = new Button
            {
                IsEnabled = open,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new TextBlock { Text = $"{rival.Name}, {rival.Title}{medal}{locked}\n{rival.Blurb}", TextWrapping = TextWrapping.Wrap },
            };
            // A copy is taken because the for variable is shared across iterations, and each
            // lambda needs its own index.
            int index = i;
            button.Click += (_, _) => StartMatch(new GameMode(Rival: index));
            RivalList.Children.Add(button);
        }
        Show(Rivals);
    }

    private void ShowCareer()
    {
        var r = _record;
        CareerFigures.Text = string.Join("\n",
            $"Games {r.Games}   Wins {r.Wins}   Losses {r.Losses}   Draws {r.Draws}",
            $"Streak {r.Streak}   Best streak {r.BestStreak}",
            $"Shots fired {r.ShotsFired}   Shots landed {r.ShotsLanded}",
            $"Damage done {r.DamageDone:0}   Longest hit {r.LongestHit:0}   Biggest hit {r.BiggestHit:0}",
            $"Capsules {r.Capsules}   Fastest win {(r.FastestWin is { } t ? $"{t:0} s" : "none yet")}",
            $"Two-player games {r.TwoPlayerGames}");
        // ★ marks an honour earned and ☆ one not yet earned.
        HonourList.Text = string.Join("\n", Achievement.All.Select(a =>
            $"{(r.Achievements.Contains(a.Id) ? "★" : "☆")} {a.Title}: {a.Description}"));
        Show(Career);
    }

    private void ShowUpdate()
    {
        // The note stays hidden unless an update is available.
        bool available = _updates.State == UpdateCheck.Status.Available;
        UpdateNote.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available) return;
        UpdateText.Text = $"Martian Mortars {_updates.Newest} is out: ";
        UpdateLink.NavigateUri = new Uri(_updates.PageUrl);
    }

    private void OnOpenLink(object sender, RequestNavigateEventArgs e) => OpenLink(e);

    /// <summary>Opens a link in the browser.</summary>
    internal static void OpenLink(RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system open the address with its default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>What the settings window changed, put into the running game and kept.</summary>
    internal void ApplySettings()
    {
        // Skins is set first, because RefreshColours and PaintMeters read it.
        GameRenderer.Skins = _settings.Skins();
        _renderer.RefreshColours();
        _renderer.MotionScale = _settings.MotionScale();
        PaintMeters();
        if (_coach is not null) _coach.FiresOnRelease = _settings.FireOnRelease;
        _settings.Save();
    }

    private void OnResume(object sender, RoutedEventArgs e) => Resume();
    private void OnQuickMatch(object sender, RoutedEventArgs e) => StartMatch(new GameMode());
    private void OnCampaign(object sender, RoutedEventArgs e) => ShowRivals();
    private void OnTwoPlayers(object sender, RoutedEventArgs e) => StartMatch(new GameMode(TwoPlayer: true));
    private void OnCareer(object sender, RoutedEventArgs e) => ShowCareer();
    /// <summary>
    /// Modal: the settings window must close before this window takes input again.
    /// </summary>
    private void OnSettings(object sender, RoutedEventArgs e) => new SettingsWindow(this, SettingsTab.Sound).ShowDialog();
    private void OnQuit(object sender, RoutedEventArgs e) => Close();
    private void OnNextRival(object sender, RoutedEventArgs e) => StartMatch(new GameMode(Rival: Campaign.NextRival(_record)));
    private void OnAgain(object sender, RoutedEventArgs e) => StartMatch(_mode);
    /// <summary>
    /// After game over this leaves the match. Otherwise only the menu shows, and the match stays as
    /// it was.
    /// </summary>
    private void OnBackToMenu(object sender, RoutedEventArgs e)
    {
        if (_over) EndMatch();
        else ShowMenu();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unhooks the frame handler first so no frame runs after the sound board is disposed.
        CompositionTarget.Rendering -= OnFrame;
        _updates.Stop();
        StopRumble();
        _trial.Save();
        _board.Dispose();
    }
}
