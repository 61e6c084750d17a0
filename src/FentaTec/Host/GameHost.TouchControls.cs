using System.Runtime.CompilerServices;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Logging;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Formats.Animation;
using FentaTec.Game;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Audio;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Input;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Widgets;

namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>One match command's keyboard key when its hold is unbound, or no key when it has no keyboard fallback.</summary>
    private static KeyCode? TouchFallbackKey(string action) => action switch
    {
        "Scoreboard" => KeyCode.Tab,
        "BuyMenu" => KeyCode.B,
        "DropWeapon" => KeyCode.G,
        _ => null,
    };

    /// <summary>What the current match offers the cap: the scoreboard, the buy button while buying is possible, the team key
    /// while a team match is underway, and chat in versus modes.</summary>
    private TouchMatchButtons CurrentMatchButtons()
    {
        ISessionScoreboard? scoreboard = TickObserver as ISessionScoreboard;
        if (scoreboard == null) return TouchMatchButtons.None; // A solo map: no match, nothing bought, no team.

        TouchMatchButtons options = TouchMatchButtons.Scoreboard;
        MatchHud? hud = CurrentMatchHud();
        // Buying is offered during a buy clock or when the loadout is free.
        if (hud is { } && (hud.BuyClock != null || hud.FreeLoadout))
            options |= TouchMatchButtons.Buy; // Alive in a buy clock, or free to rearm.

        if (hud is { Teams: not null } && hud.Result == null && hud.Phase != MatchPhase.Final)
            options |= TouchMatchButtons.Team;

        if (TickObserver is ISessionMode named && ArenaLevel.IsVersus(named.Mode))
            options |= TouchMatchButtons.Chat;

        return options;
    }

    /// <summary>Which set of touch controls the current screen calls for.</summary>
    private TouchControlMode CurrentTouchMode()
    {
        if (_touchEditor.IsOpen) return TouchControlMode.Edit;

        // Listen is chosen ahead of menus, so a cutscene over an open menu still gets the
        // cutscene's controls.
        if (!_menuFlow.MenuMode && (_mission.Scenes?.IsPlaying == true || TitlePlayer?.IsCutscenePlaying == true))
            return TouchControlMode.Cutscene; // A cutscene is playing: its controls read nothing.

        bool menu = _computerOpen || _buyMenuUp || _teamMenuUp;
        if (!_menuFlow.MenuMode && menu) return TouchControlMode.Pointer; // A computer, the buy menu or the team menu takes the pointer.

        return _playerMode && !_menuFlow.MenuMode && !_computerOpen && !_session.FailedMenu
            ? TouchControlMode.Play : TouchControlMode.None;
    }

    /// <summary>Turns the cap's state into input this frame: joystick to the profile's movement bindings,
    /// buttons to the profile's commands, and the pointer to look and the mouse.</summary>
    private void ApplyTouchControls()
    {
        // The mouse emulation runs whether or not the touch device is in use.
        InputState emulated = _window.Input;
        EmulateTouch(emulated);

        // Motion sensors run only while touch is in use and gyro aim isn't off.
        _window.SetMotionSensors(emulated.Touch.InUse && TouchCVars.Gyro.Value != GyroAim.Off);

        bool cap = emulated.Touch.InUse || _touchEditor.IsOpen;
        HudLayoutOverrides.Current = cap ? _touchHudLayout : null;
        // Layout overrides are set before this return, so leaving touch clears them even when the
        // window has no size.
        if (!cap || _window.Width <= 0 || _window.Height <= 0) return;
        FollowTouchLayout();

        var context = new LayoutContext(_window.Width, _window.Height);

        if (_touchEditor.IsOpen)
            UpdateTouchLayoutEditor(emulated, context);

        TouchControlMode mode = CurrentTouchMode();
        _touchControls.MatchButtons = CurrentMatchButtons();
        _touchControls.SavesShown = MissionSaveGames != null;
        _touchControls.LookScale = TouchCVars.LookSensitivity.Value;
        _touchControls.Update(emulated.Touch, mode, context);
        _touchKeysWanted.Clear();
        _touchButtonsWanted.Clear();
        _touchWheelsWanted.Clear();

        PlayerProfile? profile = _configuration.Active;

        // Quick save and quick load fire on the press, not while held.
        bool save = mode == TouchControlMode.Play && _touchControls.Held.Contains(TouchButton.QuickSave);
        bool load = mode == TouchControlMode.Play && _touchControls.Held.Contains(TouchButton.QuickLoad);
        // The press edge decides which one fires: a fresh save press gives true, otherwise the
        // fresh press was load and gives false.
        if ((save && !_touchSaveHeld) || (load && !_touchLoadHeld))
            QuickSaveOrLoad(save && !_touchSaveHeld);
        // Stored after the check so a button held across frames fires only once.
        _touchSaveHeld = save;
        _touchLoadHeld = load;
        if (mode == TouchControlMode.Pointer)
        {
            // A menu over the world: the back button is Escape unless a computer is open, the rest are the profile's commands.
            foreach (TouchButton held in _touchControls.Held)
            {
                // With a computer open, Back goes through the profile's commands instead of
                // Escape.
                if (held == TouchButton.Close && !_computerOpen) _touchKeysWanted.Add(KeyCode.Escape);
                else if (TouchAction(held) is { } action) Want(profile, action);
            }
        }
        // The chat button opens the chat line once per press.
        bool chat = mode == TouchControlMode.Play && _touchControls.Held.Contains(TouchButton.Chat);
        if (chat && !_touchChatHeld && _chatEntry == null) OpenChat(false);
        _touchChatHeld = chat;
        if (mode == TouchControlMode.Play)
        {
            foreach (TouchButton held in _touchControls.Held)
            {
                // Escape is the keyboard key whatever the profile's binds say.
                if (held == TouchButton.Pause) _touchKeysWanted.Add(KeyCode.Escape);
                // The team button sends the team menu's own key.
                else if (held == TouchButton.Team
                    && DevTools.BindKeyNames.TryParse(TeamMenuCVars.Key.Value, out KeyCode teamKey))
                    _touchKeysWanted.Add(teamKey);
                // The rest are the profile's bindings for the same commands the keys and the gamepad reach.
                else if (TouchAction(held) is { } action) Want(profile, action);
            }

            UiVec2 move = _touchControls.Stick;
            // Hysteresis per direction: a stick axis engages above 0.35 and lets go only below
            // 0.22, so a thumb resting near the edge doesn't flicker the key. Up and Left read the
            // negated axis, so screen-down Y is positive.
            _touchStickHeld = (Hold(_touchStickHeld.Up, -move.Y), Hold(_touchStickHeld.Down, move.Y),
                Hold(_touchStickHeld.Left, -move.X), Hold(_touchStickHeld.Right, move.X));
            if (_touchStickHeld.Up) Want(profile, "MoveUp");
            if (_touchStickHeld.Down) Want(profile, "MoveDown");
            if (_touchStickHeld.Left) Want(profile, "MoveLeft");
            if (_touchStickHeld.Right) Want(profile, "MoveRight");

            // Look folds into the mouse motion: one input, whichever device reaches it.
            UiVec2 look = _touchControls.Look;
            // Zero look is skipped so an idle frame adds no motion.
            if (look.X != 0 || look.Y != 0) emulated.Mouse.AddMotion(look.X, look.Y);

            // The phone's orientation is another look input, added at the same point.
            ApplyGyro(emulated.Motion, profile);
        }

        // The pointer and its click are the mouse's, in every mode the cap draws.
        if (_touchControls.Pointer is { } finger)
        {
            emulated.Mouse.SetPosition(finger.At.X, finger.At.Y);

            // An open map computer has a pointer of its own: the finger steers it.
            if (mode == TouchControlMode.Pointer && _computerOpen && TacticalComputer == null
                && _mapComputer?.Pointer is { } computer)
                SteerComputerPointer(emulated, finger, computer, profile);

            // Owned every cap frame so lifting the finger releases it.
            _touchButtonsWanted.Add(MouseButton.Left);
        }

        // Only keys whose state changed are touched: a key the cap held last frame and no longer
        // wants is released, and a newly wanted key is pressed. Keys the cap never owned are left
        // alone, so a real keyboard press isn't overridden.
        foreach (KeyCode key in _touchKeys)
            if (!_touchKeysWanted.Contains(key)) emulated.Keyboard.SetKey(key, false);
        foreach (KeyCode key in _touchKeysWanted)
            if (!_touchKeys.Contains(key)) emulated.Keyboard.SetKey(key, true);
        // Same ownership rule for mouse buttons: the cap releases only what it pressed itself.
        foreach (MouseButton button in _touchButtons)
            if (!_touchButtonsWanted.Contains(button)) emulated.Mouse.SetButton(button, false);
        foreach (MouseButton button in _touchButtonsWanted)
            if (!_touchButtons.Contains(button)) emulated.Mouse.SetButton(button, true);

        // A wheel binding turns once when it is first wanted.
        foreach (int choices in _touchWheelsWanted)
            if (!_touchWheels.Contains(choices)) emulated.Mouse.AddWheel(choices);
        // The owned sets are replaced after the diff, never before, or the diff above would
        // compare against this frame and never release anything.
        _touchWheels.Clear();
        _touchWheels.UnionWith(_touchWheelsWanted);
        _touchKeys.Clear();
        _touchKeys.UnionWith(_touchKeysWanted);
        _touchButtons.Clear();
        _touchButtons.UnionWith(_touchButtonsWanted);

        // A direction engages past a threshold and releases below a lower one.
        static bool Hold(bool held, float along) => along > (held ? 0.22f : 0.35f);
    }

    /// <summary>The gyro's motion, through its sensitivity and invert, turned into the motion the mouse's look reads.</summary>
    private void ApplyGyro(MotionState motion, PlayerProfile? profile)
    {
        // No motion, gyro aim off, or aim-only gyro while not sighted.
        GyroAim source = TouchCVars.Gyro.Value;
        if ((motion.Yaw == 0 && motion.Pitch == 0) || source == GyroAim.Off || (source == GyroAim.Scope && !Sighted())) return;

        // The gyro's sensitivity is expressed in radians and divided by the mouse's radians per
        // count, so a turn of the phone arrives as mouse counts the look code converts back at the
        // same rate.
        float radians = TouchCVars.GyroSensitivity.Value / MouseLookSettings.FromProfile(profile).RadiansPerCount;
        // Either invert setting flips the pitch, and both together cancel out.
        bool reversed = TouchCVars.GyroInvert.Value != (profile?.InvertMouse == true);
        float pitch = -motion.Pitch * radians;
        _window.Input.Mouse.AddMotion(motion.Yaw * radians, reversed ? -pitch : pitch);
    }

    /// <summary>Whether the view is zoomed in through a sight.</summary>
    private bool Sighted()
    {
        if (TitlePlayer is { } title) return title.FieldOfViewScale < 0.98f;
        return Viewpoint?.SightZoom(1)?.TanX < 0.98f;
    }

    /// <summary>The computer's own pointer, moved to where the cap's finger wants it, through the profile's mouse the way the mouse does.</summary>
    private void SteerComputerPointer(InputState input, TouchPointer finger, ComputerPointer computer, PlayerProfile? profile)
    {
        float scale = Math.Max(1, UiScale.Resolve(_options.UiScale, _window.Width, _window.Height));
        float sensitivity = MathF.Max(0.05f, profile?.MouseSensitivity ?? 0.4f);
        // Mouse counts per computer pixel scale inversely with the computer's width and the
        // profile's sensitivity. A 510-pixel computer at sensitivity 1 gives one count per pixel;
        // sensitivity is floored at 0.05 so this never divides by zero.
        float countsPerPixel = 510f / (MathF.Max(1, computer.Width) * sensitivity);

        // While dragging, the computer runs off relative motion: the finger's delta in the computer's own pixels.
        if (computer.Dragging)
        {
            input.Mouse.AddMotion(finger.Delta.X / scale * countsPerPixel, finger.Delta.Y / scale * countsPerPixel);
            return;
        }

        // Otherwise the pointer is brought to the finger's position.
        float x = (finger.At.X / scale - computer.X) * countsPerPixel;
        float y = (finger.At.Y / scale - computer.Y) * countsPerPixel;
        // The target is an absolute position in counts, so the motion added is only the gap from
        // where the computer pointer already stands.
        input.Mouse.AddMotion(x - _computerCountsX, y - _computerCountsY);
    }

    /// <summary>Adds one touch command to the frame's input, through the profile the other controls reach them with: the cap is
    /// another controller for the same commands.</summary>
    private void Want(PlayerProfile? profile, string action)
    {
        KeyCode key = default;
        MouseButton? button = default;
        if (PlayerProfileInputBindings.TryBoundControl(profile, action, out key, out button))
        {
            if (button is { } pressed) _touchButtonsWanted.Add(pressed); else _touchKeysWanted.Add(key);
            return;
        }

        // A command bound to the mouse wheel turns the same wheel.
        if (PlayerProfileInputBindings.TryBoundWheel(profile, action, out int spins))
        {
            _touchWheelsWanted.Add(spins);
            return;
        }

        // The fallback applies only when the command has no key, button or wheel binding.
        if (TouchFallbackKey(action) is { } fallback) _touchKeysWanted.Add(fallback);
    }

    /// <summary>Draws the cap for this frame, or the layout editor while it is open, themed by the HUD that offers a touch source.</summary>
    private void DrawTouchControls(FrameLoopState state)
    {
        ITouchHudSource? source = (_hudOverlay as ITouchHudSource)
            ?? (_titleHud as ITouchHudSource);

        // The icon atlas is created on first use and kept.
        if (_window.Input.Touch.InUse || _touchEditor.IsOpen)
            TouchControlsRenderer.Icons = _touchIcons ??= new TouchIconAtlas(_device);

        if (_touchEditor.IsOpen)
        {
            DrawTouchLayoutEditor(state, source);
            return;
        }

        if (!_window.Input.Touch.InUse || _touchControls.Mode is not (TouchControlMode.Play or TouchControlMode.Pointer)) return;

        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();

        TouchControlsRenderer.Draw(state.Batch, new LayoutContext(_window.Width, _window.Height),
            _touchControls, source?.Theme, source?.Icons, source?.Model, _shellType?.Heading);
        state.Batch.End();
    }

    /// <summary>The editor is open over a level with no tick observer.</summary>
    private bool TouchEditorHoldsLevel => _touchEditor.IsOpen && TickObserver == null;

    /// <summary>Binds the cap's layout editor: a Save writes the layouts into the cvars and, where the host saves user files,
    /// the console's settings; closing it restores the cursor. Also registers the editor's console commands.</summary>
    private void RegisterTouchLayoutEditor(FrameLoopState state)
    {
        _touchEditor.Saved += (layouts, slot) =>
        {
            // Copies only as many lines as both sides hold; extra layouts from the editor are
            // dropped.
            for (int line = 0; line < TouchCVars.Layouts.Length && line < layouts.Count; line++)
                TouchCVars.Layouts[line].Value = layouts[line];
            // The editor's slot is zero-based; the cvar is one-based.
            TouchCVars.Layout.Value = slot + 1;
            if (_options.SavesUserFiles) state.Console.SaveSettings();
        };
        _touchEditor.Closed += () =>
        {
            _touchControls.Editing = false;
            _touchHudLayout.Editing = false;
            // Cleared so the next frame re-decodes the layout, picking up what the editor saved.
            _touchLayoutRead = default;
            _window.CursorLocked = true;
            _window.CursorVisible = false;
        };

        state.Console.System.Commands.Add("touch_edit",
            "Opens the touch layout editor over the mission being played: move, resize, fade, hide or add the touch controls and the display's readouts.",
            _ => OpenTouchLayoutEditor());
        state.Console.System.Commands.Add("touch_finger", "touch_finger <down|move|up> <x> <y> [id]: a scripted finger on the touch screen, in window pixels, read at the next frame. For captures.", arguments =>
        {
            if (arguments.Count >= 3 && float.TryParse(arguments[1], System.Globalization.CultureInfo.InvariantCulture, out float x)
                && float.TryParse(arguments[2], System.Globalization.CultureInfo.InvariantCulture, out float y))
            {
                // The finger id defaults to 1 when none is given or it doesn't parse; x and y use
                // the invariant culture so a decimal point reads the same everywhere.
                int finger = arguments.Count > 3 && int.TryParse(arguments[3], out int parsed) ? parsed : 1;
                _touchScript.Enqueue((arguments[0], x, y, finger));
            }
        });
    }

    /// <summary>Opens the editor on the saved layouts and the active slot, only while a mission is loaded and no menu is up.</summary>
    private bool OpenTouchLayoutEditor()
    {
        if (_session.Mission == null || _menuFlow.MenuMode || _touchEditor.IsOpen) return false;

        var layouts = new string[TouchCVars.Layouts.Length];
        for (int line = 0; line < layouts.Length; line++) layouts[line] = TouchCVars.Layouts[line].Value;
        // The editor takes a zero-based slot, one less than the cvar.
        _touchEditor.Open(layouts, TouchCVars.Layout.Value - 1);

        return true;
    }

    /// <summary>Reads the active layout slot from the cvars and, when it changed, decodes it into the cap and the HUD's layout.</summary>
    private void FollowTouchLayout()
    {
        if (_touchEditor.IsOpen) return;

        // The slot cvar is one-based and clamped into the range of stored layouts, so an
        // out-of-range value still picks a real layout.
        int slot = Math.Clamp(TouchCVars.Layout.Value, 1, TouchCVars.Layouts.Length);
        string text = TouchCVars.Layouts[slot - 1].Value;
        // Decoding runs only when the slot or its text differs from the last read; clearing this
        // record forces a re-read.
        if (_touchLayoutRead is { } read && read.Slot == slot && read.Text == text) return;

        _touchLayoutRead = (slot, text);
        TouchLayout decoded = TouchLayoutCodec.Decode(text);
        _touchControls.Arrangement = decoded;
        _touchHudLayout.Layout = decoded;
    }

    /// <summary>Feeds scripted fingers into the touch device, then lets the left mouse button stand in for one finger
    /// when touch emulation is on.</summary>
    private void EmulateTouch(InputState input)
    {
        // Scripted fingers from the console first.
        while (_touchScript.TryDequeue(out (string Id, float X, float Y, int Finger) contact))
        {
            // Unknown verbs are dropped without effect.
            switch (contact.Id)
            {
                case "down": input.Touch.Down(contact.Finger, contact.X, contact.Y); break;
                case "move": input.Touch.Move(contact.Finger, contact.X, contact.Y); break;
                case "up": input.Touch.Up(contact.Finger, contact.X, contact.Y); break;
            }
        }

        bool tapping = TouchCVars.Emulate.Value && input.Mouse.IsDown(MouseButton.Left);
        // The left button maps onto the touch device's finger lifecycle: a fresh press is Down, a
        // held press is Move, and a release is Up exactly once.
        if (tapping && !_touchEmulatedDown) input.Touch.Down(EmulatedFinger, input.Mouse.X, input.Mouse.Y);
        else if (tapping) input.Touch.Move(EmulatedFinger, input.Mouse.X, input.Mouse.Y);
        else if (_touchEmulatedDown) input.Touch.Up(EmulatedFinger, input.Mouse.X, input.Mouse.Y);
        _touchEmulatedDown = tapping;
    }

    /// <summary>Runs the editor for the frame and, while it stays open, frees the cursor and captures the input.</summary>
    private void UpdateTouchLayoutEditor(InputState input, LayoutContext context)
    {
        // A menu or the end of the mission closes the editor.
        if (_menuFlow.MenuMode || _session.Mission == null)
        {
            _touchEditor.Close();
            return;
        }

        if (input.Keyboard.WasPressed(KeyCode.Escape))
            _touchEditor.RequestExit();

        // The HUD's layout is edited too when a HUD offers a touch source.
        _touchEditor.Update(input.Touch, context, _touchControls,
            _hudOverlay is ITouchHudSource || _titleHud is ITouchHudSource
                ? _touchHudLayout : null);

        if (_touchEditor.IsOpen)
        {
            _window.CursorLocked = false;
            _window.CursorVisible = true;
            input.Captured = true;
        }
    }

    /// <summary>Draws the editor: the backdrop, the cap, then the editor's overlay.</summary>
    private void DrawTouchLayoutEditor(FrameLoopState state, ITouchHudSource? source)
    {
        var context = new LayoutContext(_window.Width, _window.Height);
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();

        TouchLayoutEditorRenderer.DrawBackdrop(state.Batch, context);
        TouchControlsRenderer.Draw(state.Batch, context, _touchControls,
            source?.Theme, source?.Icons, source?.Model, _shellType?.Heading);
        TouchLayoutEditorRenderer.DrawOverlay(state.Batch, context, _touchEditor, source?.Theme, _shellType?.Heading);
        state.Batch.End();
    }

    /// <summary>The player that has a weapon wheel, if any.</summary>
    private IWeaponWheelPlayer? WheelPlayer => TitlePlayer as IWeaponWheelPlayer;

    /// <summary>True while the wheel is open and owns the inputs.</summary>
    private bool WheelHoldsInput => WheelPlayer?.Wheel.IsOpen == true;

    /// <summary>The profile's hold through the weapon-wheel action: open, steer from the mouse, choose on release.
    ///
    /// While it steers, the pointer is consumed.</summary>
    private bool SteerWeaponWheel(float rawX, float rawY)
    {
        if (!HudCVars.RemasteredHud.Value || _mission.IsPlayerDead || WheelPlayer is not { } player) return false;

        var wheel = player.Wheel;
        bool held = PlayerProfileInputBindings.IsDown(_configuration.Active, _window.Input,
            PlayerInputBindings.ConfigName(PlayerAction.WeaponWheel));
        if (!wheel.IsOpen)
        {
            if (!held) return false;

            (IReadOnlyList<string> collected, int current) = player.WheelChoices();
            // An empty collection leaves the wheel shut and the pointer free.
            if (collected.Count == 0) return false; // Nothing to switch between.

            wheel.Open(collected.Count, current);
        }
        else if (!held)
        {
            int chosen = wheel.Close();
            IReadOnlyList<string> collected = player.WheelChoices().Choices;
            // The index is checked against the current choices because the collection can change
            // while the wheel is open.
            if (chosen >= 0 && chosen < collected.Count)
            {
                player.ChooseFromWheel(collected[chosen]);
                PlayWheelSound("remaster.wheel.choose", 0.8f);
            }

            return false;
        }

        _wheelSteered = true;
        if (wheel.Steer(rawX, rawY)) PlayWheelSound("remaster.wheel.tick", 0.55f);
        return true;
    }

    /// <summary>Animates the wheel and turns its openness into a slow-down of the game clock and a warp of the audio.</summary>
    private void FinishWeaponWheel(float elapsed)
    {
        WeaponWheel? wheel = WheelPlayer?.Wheel;
        // Steering marks the wheel as steered, so an open wheel is cancelled on a frame when
        // steering didn't run.
        if (wheel is { IsOpen: true } && !_wheelSteered)
            wheel.Cancel(); // An open wheel nobody steered this frame closes without a choice.

        _wheelSteered = false;
        wheel?.Animate(elapsed);

        // Lockstep runs never slow down.
        float openness = _options.Lockstep ? 0 : wheel?.Openness ?? 0;
        const float Slowdown = 0.8f;
        // The clock adjusts in whole milliseconds, so the fraction carries to the next frame.
        float ratio = 1 - Slowdown * openness;
        // The clock is pulled back by the share of the frame the wheel removes. With elapsed 0.016
        // s and a fully open wheel, ratio is 0.2, so 12.8 ms are taken; 12 go now and 0.8 carry
        // into the next frame.
        float wheelTime = elapsed * 1000 * (1 - ratio) + _wheelTimeCarry;
        int wheelTicks = (int)wheelTime;
        // The carry is dropped once the wheel is shut, so a leftover fraction never slows an
        // ordinary frame.
        _wheelTimeCarry = openness > 0 ? wheelTime - wheelTicks : 0;
        _loop!.Clock.TimeAdjustMilliseconds = wheelTicks;

        // The audio slows and muffles with the wheel, or with a blast's stun.
        _audioOut.Device.SetTimeWarp(1 - 0.39999998f * openness, MathF.Max(openness, _blastStun * 0.85f));
    }

    /// <summary>Plays a named sound effect at the given gain.</summary>
    private void PlayWheelSound(string name, float gain) =>
        _audioOut.Sounds?.PlayExternal(name, gain: gain);

    /// <summary>Plays hit and kill sounds for the player's new hits, and credits the hits to the match scoreboard.</summary>
    private void PlayHitSounds()
    {
        ShotTally? heard = (TitlePlayer as IShotTallySource)?.PlayerShots
            ?? (_hosted as IShotTallySource)?.PlayerShots;
        (TickObserver as ISessionScoreboard)?.CreditHits(heard);
        if (heard == null) { _heardTally = null; return; }

        // A fresh tally means a fresh mission: its counts are its own.
        if (!ReferenceEquals(heard, _heardTally))
        {
            _heardTally = heard;
            _heardHits = heard.Hits;
            _heardKills = heard.Kills;
            return;
        }

        if (HudCVars.SoundsHits)
            PlayHitPools(HitSounds.Current, heard);
        _heardHits = heard.Hits;
        _heardKills = heard.Kills;
    }

    /// <summary>One cue per frame with new hits: a kill beats a hit, a head kill uses its own pool, and every impact pool
    /// plays one sound too. An empty pool is silence.</summary>
    private void PlayHitPools(HitSoundFolder folder, ShotTally heard)
    {
        bool killed = heard.Kills > _heardKills;
        // Nothing plays unless kills or hits rose since the last frame.
        if (!killed && heard.Hits <= _heardHits) return;

        // Order of preference: a head kill's pool, then a kill's, then a hit's.
        PlayOneOf(killed ? heard.LastKillHead ? folder.HeadshotKill : folder.Kill : folder.Hit);
        foreach (IReadOnlyList<string> impacts in folder.Impacts)
            PlayOneOf(impacts);
    }

    /// <summary>Plays a random member of a pool at full gain.</summary>
    private void PlayOneOf(IReadOnlyList<string> pool)
    {
        if (pool.Count > 0) PlayWheelSound(pool[Random.Shared.Next(pool.Count)], 1f);
    }
}
