using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Resources;
using FentaTec.Engine.Titles;
using FentaTec.Frontend;
using FentaTec.Game.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Config;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.DevTools;
using FentaTec.Host.Menu;
using FentaTec.Host.Multiplayer;
using FentaTec.Net.Rooms;
using System.Linq;
using FentaTec.Host.Services;
using FentaTec.Engine.Flow;
using FentaTec.Game.Hosting;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Hud;
using FentaTec.Rendering;
using static System.Math;

namespace FentaTec.Host;

/// <summary>
/// Owns the window, the device, the loop, the console and the menu for one run, and exposes
/// the engine services those need.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>The factory the co-op rooms open their peers with; no rooms without one.</summary>
    public IRtcPeerFactory RoomPeers { get; set; }

    /// <summary>Opens a UDP transport on the given port.</summary>
    public Func<int, INetTransport> OpenUdp { get; set; }

    /// <summary>
    /// Holds the key bound to the camera view down through the scripted input while
    /// frames remain, and lets it go up on the last one.
    /// </summary>
    private void PressComputerCamKey()
    {
        // Once the frames run out, the scripted input is given up, but only if it is still this
        // one, so another source that took over is left in place.
        if (_computerCamKeyFrames <= 0)
        {
            if (_computerCamInput != null && ScriptedViewInput == _computerCamInput)
                ScriptedViewInput = null;
            _computerCamInput = null;
            return;
        }

        _computerCamKeyFrames--;
        // With no keyboard key bound to thermal vision, this frame is used up but nothing is
        // pressed.
        if (!InputBindingKeyNames.TryParseKeyboardKey(
                PlayerProfileInputBindings.BoundKeyName(_configuration.Active,
                    PlayerInputBindings.ConfigName(PlayerAction.MapComputer)),
                out KeyCode key))
            return;
        // One input state is reused across frames; BeginFrame starts a fresh frame on it before
        // the key is set.
        _computerCamInput ??= new FentaTec.Input.InputState();
        _computerCamInput.Keyboard.BeginFrame();
        // On the last frame the key is set up, which lets the bound action see it go down and then
        // up.
        _computerCamInput.Keyboard.SetKey(key, _computerCamKeyFrames > 0);
        ScriptedViewInput = _computerCamInput;
    }

    /// <summary>
    /// Gathers the mouse movement, buttons and wheel for the computer until it next takes them.
    /// </summary>
    private void GatherComputerInput()
    {
        FentaTec.Input.MouseState mouse = _window.Input.Mouse;
        _computerCountsX += mouse.DeltaX;
        _computerCountsY += mouse.DeltaY;
        // A click that goes down and up between two frames still shows through WasPressed, so it
        // is not lost.
        if (mouse.IsDown(MouseButton.Left) || mouse.WasPressed(MouseButton.Left))
            _computerButtons |= 1;
        if (mouse.IsDown(MouseButton.Right) || mouse.WasPressed(MouseButton.Right))
            _computerButtons |= 0x2;
        // Only the wheel's direction counts, so one frame gives at most one step, whatever its
        // delta.
        _computerWheel += Math.Sign(mouse.WheelDelta);
        // The press on the frame that opened the computer is ignored, so the key that opened it
        // does not also count as a map-key press.
        _computerMapKey |= _computerOpen && _loop.Clock.FrameCount != _computerOpenedFrame
                           && ComputerKeyPressed();
    }

    private ComputerPointerInput TakeComputerInput()
    {
        // Buttons are sent as they gathered since the last take; the wheel adds at most one step
        // per take, so a fast spin plays out over later takes instead of being lost.
        var buttons = _computerButtons;
        // 0x100 marks a wheel step up and 0x200 a step down, kept apart from the 1 and 0x2
        // mouse-button bits in the same mask.
        if (_computerWheel > 0) { buttons |= 0x100; _computerWheel--; }
        else if (_computerWheel < 0) { buttons |= 0x200; _computerWheel++; }
        // A map-key press and a quit request both reach the computer through the same flag.
        var input = new ComputerPointerInput(_computerCountsX, _computerCountsY, buttons,
                                             _computerMapKey || _computerQuit);
        // Everything is cleared after the take except the wheel, which keeps the steps not yet
        // sent.
        _computerMapKey = false;
        _computerQuit = false;
        _computerCountsX = 0f;
        _computerCountsY = 0f;
        _computerButtons = 0;
        return input;
    }

    private void MissionComputerChanged(bool open)
    {
        _computerOpen = open;
        _computerMapKey = false;
        _computerQuit = false;
        if (open) _computerOpenedFrame = _loop.Clock.FrameCount;
        _window.CursorVisible = false;
        _computerWheel = 0;
    }

    /// <summary>
    /// Whether the computer is the mission's own: no tactical computer, a ready map
    /// computer, and a mission with its own player.
    /// </summary>
    private bool UsesMissionComputer => TacticalComputer == null
                                        && _mapComputer is { IsReady: true }
                                        && _mission.HasOwnPlayer;

    /// <summary>The window's size in UI-scaled units, which the computer is drawn in.</summary>
    private (int Width, int Height) ComputerDisplaySize
    {
        get
        {
            var scale = Math.Max(1, UiScale.Resolve(_options.UiScale, _window.Width, _window.Height));
            return (_window.Width / scale, _window.Height / scale);
        }
    }

    /// <summary>The mission's save games; none in a session or while saving is locked.</summary>
    private ITitleSaveGames MissionSaveGames =>
        TickObserver != null || SaveGameLock.IsHeld
            ? null
            : TitlePlayer?.SaveGames ?? _hosted.SaveGames;

    /// <summary>The saves the computer offers, while the mission has any.</summary>
    private IComputerSaves ComputerSaves =>
        MissionSaveGames != null ? _computerSaves ??= new HostComputerSaves(this) : null;

    /// <summary>A save was read onto the level: leave the failed menu and forget the failure.</summary>
    private void SaveReadOntoLevel()
    {
        if (_session.FailedMenu)
            _resumeMission?.Invoke();
        _session.FailedMenu = false;
        _session.ClearFailure();
    }

    /// <summary>Runs the load or save the computer asked for and reports how it went.</summary>
    private void RunComputerSaves()
    {
        var saves = _computerSaves;
        if (saves == null || (saves.PendingLoad == 0 && saves.PendingSave == 0))
            return;

        var load = saves.PendingLoad;
        var save = saves.PendingSave;
        // Both requests are cleared before running, so a request that fails or finds no save games
        // is dropped rather than tried again on every frame.
        saves.PendingLoad = 0;
        saves.PendingSave = 0;

        var games = MissionSaveGames;
        if (games == null)
            return;

        string message = null;
        // Slots come in counted from 1, with 0 meaning none, so slot n is n - 1 for the save
        // games.
        if (load != 0)
            message = games.Load(load - 1) ? "Loading complete" : "Loading failed";
        // When a load and a save are both asked for, the load runs first and only the save's
        // message is shown.
        if (save != 0)
            message = games.Save(save - 1)
                ? "Saving complete"
                : games.SavesLeft == 0 ? "No saves are left for this mission" : "Saving failed";

        if (message != null)
        {
            _logger.Information("Saves", message + ".");
            _mission.Progress?.ShowTransientMessage(message, 2f, "");
        }
    }

    /// <summary>The controls help is up while its key is held in a scored session.</summary>
    private void UpdateControlsHelp()
    {
        if (TickObserver is not ISessionScoreboard || _menuFlow.MenuMode)
        {
            _controlsUp = false;
            _controlsHintSince = null;
            return;
        }

        // The hint's clock starts the first time a scored session is seen and is reset whenever
        // the help cannot show.
        _controlsHintSince ??= _loop.TimeSource.Milliseconds / 1000d;
        _controlsUp = !_window.Input.Touch.InUse && _chatEntry == null
                      && BindKeyNames.TryParse(ControlsHelpCVars.Key.Value, out KeyCode key)
                      && _window.Input.Keyboard.IsDown(key);
    }

    /// <summary>Draws the controls help, or else the hint of the key that shows it.</summary>
    private void DrawControlsHelp(FrameLoopState state)
    {
        if (TickObserver is not ISessionScoreboard || _remasteredHud is not { IsReady: true } hud
            || _window.Input.Touch.InUse || _menuFlow.MenuMode)
            return;

        // When the help key has no label, "H" is shown in its place.
        var holdKey = KeyLabel(ControlsHelpCVars.Key.Value) ?? "H";
        if (_controlsUp)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            hud.DrawControls(state.Batch, CurrentControlsHelp(state.Console.System.Binds, holdKey),
                SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
            return;
        }

        if (!ControlsHelpCVars.Hint.Value || _scoreboardUp || _buyMenuUp || _teamMenuUp
            || _mapVoteUp || _chatEntry != null)
            return;

        // The hint is bright for ControlsHintBrightSeconds after the session starts and dims to
        // 0.55 after that.
        var brightness = _loop.TimeSource.Milliseconds / 1000d - _controlsHintSince.GetValueOrDefault()
                         < ControlsHintBrightSeconds ? 1f : 0.55f;
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        hud.DrawControlsHint(state.Batch, holdKey, brightness, SafeWindowWidth, SafeWindowHeight);
        state.Batch.End();
    }

    /// <summary>The controls as they are bound now, in movement, combat and match sections.</summary>
    private ControlsHelp CurrentControlsHelp(IReadOnlyDictionary<string, string> binds, string holdKey)
    {
        var profile = _configuration.Active;
        var mode = (TickObserver as ISessionMode)?.Mode is { Length: > 0 } named ? named : string.Empty;
        var hud = CurrentMatchHud();

        var movement = new List<ControlsLine>();
        string[] moveKeys =
        [
            ActionKey(PlayerAction.MoveUp, null, binds, profile),
            ActionKey(PlayerAction.MoveLeft, null, binds, profile),
            ActionKey(PlayerAction.MoveDown, null, binds, profile),
            ActionKey(PlayerAction.MoveRight, null, binds, profile),
        ];
        // The Move line is shown only when all four directions are bound, so it never has a gap in
        // it.
        if (moveKeys.All(k => k != null))
            movement.Add(new ControlsLine([.. moveKeys.OfType<string>()], "Move"));
        AddControl(movement, ActionKey(PlayerAction.Jump, null, binds, profile), "Jump");
        AddControl(movement, ActionKey(PlayerAction.Crouch, null, binds, profile), "Crouch");
        AddControl(movement, ActionKey(PlayerAction.Peek, null, binds, profile), "Lean out");
        AddControl(movement, ActionKey(PlayerAction.ToggleWalkRun, null, binds, profile), "Walk / run");
        AddControl(movement, CommandKey("toggle g_thirdperson", binds, profile), "Third-person view");
        AddControl(movement, ActionKey(PlayerAction.Binoculars, null, binds, profile), "Binoculars");
        if (ActionKey(PlayerAction.ZoomIn, null, binds, profile) is { } zoomIn
            && ActionKey(PlayerAction.ZoomOut, null, binds, profile) is { } zoomOut)
            movement.Add(new ControlsLine([zoomIn, zoomOut], "Zoom in / out"));

        var combat = new List<ControlsLine>();
        AddControl(combat, ActionKey(PlayerAction.Fire, null, binds, profile), "Fire");
        AddControl(combat, ActionKey(PlayerAction.AlternateFire, null, binds, profile), "Aim / second fire");
        AddControl(combat, ActionKey(PlayerAction.Reload, null, binds, profile), "Reload");
        AddControl(combat, ActionKey(PlayerAction.NextWeapon, null, binds, profile), "Next weapon");
        AddControl(combat, ActionKey(PlayerAction.PreviousWeapon, null, binds, profile), "Previous weapon");
        AddControl(combat, ActionKey(PlayerAction.WeaponWheel, null, binds, profile), "Weapon wheel (hold)");
        if (ActionKey(PlayerAction.WeaponCategory1, null, binds, profile) is { } firstSlot
            && ActionKey(PlayerAction.WeaponCategory9, null, binds, profile) is { } lastSlot)
            combat.Add(new ControlsLine([firstSlot + "–" + lastSlot], "Weapon by slot"));
        AddControl(combat, ActionKey(PlayerAction.Activate, null, binds, profile), "Use: doors, switches, ladders");
        AddControl(combat, ActionKey(PlayerAction.Flashlight, null, binds, profile), "Flashlight");

        var match = new List<ControlsLine>();
        AddControl(match, ActionKey(PlayerAction.Scoreboard, "TAB", binds, profile), "Scoreboard (hold)");
        var versus = ArenaLevel.IsVersus(mode);
        // In a versus mode the shop line is always shown; otherwise it needs a match HUD with
        // money.
        if (hud is { Money: not null } || versus)
            AddControl(match, ActionKey(PlayerAction.BuyMenu, "G", binds, profile),
                hud is { FreeLoadout: true } ? "Loadout" : "Shop (in buy time)");
        if (versus)
            AddControl(match, ActionKey(PlayerAction.DropWeapon, "X", binds, profile), "Drop weapon / bomb");
        if (hud is { Teams: not null } || (versus && GameModes.HasTeams(mode)))
            AddControl(match, KeyLabel(TeamMenuCVars.Key.Value), "Team menu");
        AddControl(match, CommandKey("coop_chat", binds, profile), "Chat to everyone");
        AddControl(match, CommandKey("coop_chat team", binds, profile), "Chat to your team");
        if (CoopVoiceCVars.Mode.Value == 1)
            AddControl(match, KeyLabel(CoopVoiceCVars.Key.Value), "Push to talk");
        AddControl(match, CommandKey("coop_mark", binds, profile), "Mark a spot");

        // Every bind that runs coop_say is taken as a quick callout, and its keys are sorted by
        // ordinal order so the first and last give the range shown.
        var callouts = binds
            .Where(b => b.Value.TrimStart().StartsWith("coop_say ", StringComparison.OrdinalIgnoreCase))
            .Select(b => KeyLabel(b.Key))
            .OfType<string>()
            .Order(StringComparer.Ordinal)
            .ToArray();
        // With keys 7, 8 and 9 bound, this shows "7–9"; any keys in between that are not bound are
        // not shown.
        if (callouts.Length != 0)
            match.Add(new ControlsLine(
                [callouts.Length == 1 ? callouts[0] : callouts[0] + "–" + callouts[^1]], "Quick callouts"));

        return new ControlsHelp(
            [
                new ControlsSection("MOVEMENT", movement),
                new ControlsSection("COMBAT", combat),
                new ControlsSection("MATCH", match),
            ],
            holdKey,
            mode.Length > 0 ? GameModes.Title(mode) : string.Empty);
    }

    /// <summary>A "Mission n" place under the mission's own name, where it has one.</summary>
    private string MissionPlaceName(string place)
    {
        // "Mission 3" becomes the name of mission 3 when that mission has a name that is not
        // empty; anything else is kept as given.
        if (place.StartsWith("Mission ", StringComparison.Ordinal)
            && int.TryParse(place.AsSpan("Mission ".Length), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var id)
            && _missions.TryGet(id, out var mission)
            && mission is { Name: { Length: > 0 } name })
            return name;
        return place;
    }

    /// <summary>
    /// The key the controls help shows for a player action: the profile's first binding for it,
    /// else the key the host itself gives the action, when it gives one.
    /// </summary>
    private static string? ActionKey(PlayerAction action, string? hostKey, IReadOnlyDictionary<string, string> binds, PlayerProfile? profile)
    {
        string? bound = PlayerProfileInputBindings.BoundKeyName(profile, PlayerInputBindings.ConfigName(action));
        // The profile names a key it has taken away as unbound; the host's own key shows then.
        return bound is null || bound.Equals("Unbound", StringComparison.OrdinalIgnoreCase) ? hostKey : KeyLabel(bound);
    }

    /// <summary>
    /// The key the controls help shows for a console statement: the key it is bound to, else the
    /// profile's binding for the action the statement is listed under.
    /// </summary>
    private static string? CommandKey(string statement, IReadOnlyDictionary<string, string> binds, PlayerProfile? profile)
    {
        if (DefaultBinds.KeyOf(binds, statement) is { } key)
            return KeyLabel(key);
        foreach ((string listed, string action) in DefaultBinds.Listed)
        {
            if (string.Equals(listed, statement, StringComparison.OrdinalIgnoreCase)
                && PlayerProfileInputBindings.BoundKeyName(profile, action) is { } bound
                && !bound.Equals("Unbound", StringComparison.OrdinalIgnoreCase))
                return KeyLabel(bound);
        }
        return null;
    }

    /// <summary>A short label for a bound key name, as the controls help shows it.</summary>
    internal static string KeyLabel(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Labels are matched after spaces are removed and letters made upper case, so "page up"
        // and "PageUp" both become "PG UP".
        var key = name.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (key.StartsWith("MOUSEBUTTON", StringComparison.Ordinal)
            || key.StartsWith("MOUSE", StringComparison.Ordinal))
        {
            // Only the digits are kept, so "MOUSE1" and "MOUSEBUTTON1" both become "LMB".
            var digits = new string(key.Where(char.IsAsciiDigit).ToArray());
            switch (digits)
            {
                case "1": return "LMB";
                case "2": return "RMB";
                case "3": return "MMB";
                // A mouse name with no digits is taken as a wheel direction when it has UP or DOWN
                // in it; otherwise it falls through to "MOUSE " with nothing after it.
                case "" when key.Contains("UP", StringComparison.Ordinal): return "WHEEL UP";
                case "" when key.Contains("DOWN", StringComparison.Ordinal): return "WHEEL DOWN";
            }
            return string.Create(CultureInfo.InvariantCulture, $"MOUSE {digits}");
        }

        var label = key switch
        {
            "SPACE" or "SPACEBAR" => "SPACE",
            "ENTER" or "RETURN" => "ENTER",
            "NUMPADENTER" => "NUM ENTER",
            "LCONTROL" or "RCONTROL" or "LEFTCONTROL" or "RIGHTCONTROL" or "CONTROL" => "CTRL",
            "SHIFT" or "RSHIFT" or "LSHIFT" or "LEFTSHIFT" or "RIGHTSHIFT" => "SHIFT",
            "RIGHTALT" or "LEFTALT" or "ALT" or "LALT" or "RALT" => "ALT",
            "BACKSPACE" => "BKSP",
            "ESCAPE" => "ESC",
            "PRIOR" or "PAGEUP" => "PG UP",
            "PAGEDOWN" or "NEXT" => "PG DN",
            "CAPSLOCK" or "CAPITAL" => "CAPS",
            "UPARROW" or "UP" => "↑",
            "DOWNARROW" or "DOWN" => "↓",
            "LEFTARROW" or "LEFT" => "←",
            "RIGHT" or "RIGHTARROW" => "→",
            _ => key,
        };
        // "NUMPAD5" becomes "NUM 5"; a bare "NUMPAD" is left as it is.
        if (label.StartsWith("NUMPAD", StringComparison.Ordinal) && label.Length > "NUMPAD".Length)
            label = "NUM " + label.Substring("NUMPAD".Length);
        // Number-row names such as "D7" become "7".
        if (label.Length == 2 && label[0] == 'D' && char.IsAsciiDigit(label[1]))
            label = label.Substring(1);
        return label;
    }

    /// <summary>
    /// Follows a joined room: opens the room-closed page once when the room ends, and
    /// goes into the mission the room's host travels to once no load is running.
    /// </summary>
    private void FollowSession(FrameLoopState state)
    {
        if (TickObserver is not ISessionFollower follower)
        {
            _roomClosedShown = false;
            _followInto = null;
            return;
        }

        if (follower.Ended is { } reason)
        {
            // The room-closed page opens only once for each end, and only over a running mission
            // with a shell to show it in.
            if (!_roomClosedShown && _session.Mission != null && state.Shell is { } shell)
            {
                _roomClosedShown = true;
                _logger.Information(
                    "Coop", $"The room is gone ({reason}); opening the room-closed page.");
                var code = follower.RoomCode;
                OpenOverMission(
                    shell,
                    page => page.OpenRoomClosed(reason, code));
            }
            return;
        }

        var travel = follower.TakeTravel();
        if (travel != null && int.TryParse(travel, NumberStyles.Integer,
                                           CultureInfo.InvariantCulture, out var target))
            _followInto = target;                 // remembered: a travel that
                                                      // lands mid-load follows
                                                      // once the screen is gone

        if (_followInto is int into && !_loadSequence.IsActive)
        {
            _followInto = null;
            _logger.Information(
                "Coop", $"Following the room's host into mission {into}.");
            GoIntoMission(state, into);
        }
    }

    /// <summary>
    /// Goes into a mission: from the menu behind the cinematic loading screen where it is
    /// available, else straight from the menu; outside the menu the mission starts once
    /// it can be read.
    /// </summary>
    private void GoIntoMission(FrameLoopState state, int missionId)
    {
        // A load that is already running wins, and the call does nothing.
        if (_loadSequence.IsActive)
            return;

        // Over this mission's own backdrop the entry shot carries the showcase camera to its player
        // start; the backdrop is promoted into the mission on the way (UpdateEntryShot).
        if (_menuFlow.OverShowcase && _menuBackdrop.Preview is { } shown && shown.MissionId == missionId
            && _showcaseCamera is { } showcase && PlayerSpawn.TryFindGameplay(shown.LevelRoot, out var spawn))
        {
            _menuFlow.MenuMode = false;
            state.LastEntryMilliseconds = _loop.TimeSource.Milliseconds;
            _entry.Begin(Presentation.Cameras.CameraPose.FromCamera(showcase.Update(0f)), spawn.Position, shown.Scene.GroundHeight);
            return;
        }

        if (CinematicLoadAvailable && _menuFlow.MenuMode)
        {
            BeginCinematicLoad(missionId, EnterMission);
            return;
        }

        if (_menuFlow.MenuMode)
        {
            EnterMission();
            return;
        }

        StartMissionWhenReadable(missionId);

        // This runs either at once or when the cinematic load finishes, and it leaves the menu
        // before the mission starts.
        void EnterMission()
        {
            state.Shell?.ClosePauseMenu();
            _menuFlow.MenuMode = false;
            _menuFlow.PauseMenu = false;
            ApplyGameplayMotionBlur();
            StartMissionWhenReadable(missionId);
        }
    }

    /// <summary>The co-op rooms over this host's title, profile and look preview; none without peers.</summary>
    private CoopRooms CreateCoop()
    {
        var peers = RoomPeers;
        if (peers == null)
            return null;

        return new CoopRooms(
            peers,
            () => _titleRuntime.Title.Id,
            () => _configuration.Active?.Name is { Length: > 0 } name ? name : "Jones",
            () => _configuration.Active?.Difficulty ?? 1,
            () => MultiplayerProtocol.ContentFingerprint(
                _titleRuntime.Title.Id,
                _titleRuntime.Mods.Select(m => m.Id + "@" + m.Version)),
            observer => TickObserver = observer,
            PreviewLook,
            TurnLook,
            typeof(GameHost).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion ?? "dev",
            _logger)
        {
            OpenUdp = OpenUdp,
            ReloadTables = ReloadTitleTables,
            Arenas = HasArena,
            GamePath = () => _gamePath,
            BookPath = OpenUdp == null ? null : SettingsPaths.GetFilePath("servers.json"),
        };
    }

    /// <summary>The look (skin) the menu's preview shows; null ends the preview.</summary>
    internal void PreviewLook(string skinId) => _previewLook = skinId;

    /// <summary>Turns the preview body by the given angle.</summary>
    internal void TurnLook(float radians) => _previewTurn = (_previewTurn + radians) % (2f * MathF.PI);

    /// <summary>
    /// Keeps the look preview on the menu's showcase while no mission runs: its soldier
    /// bodies are made for the previewed mission and ticked in fixed steps.
    /// </summary>
    private void UpdateLookPreview()
    {
        var elapsed = _loop.TimeSource.Milliseconds;
        // The clock is read on every call, even with no preview, so an idle stretch is not counted
        // when the preview comes back.
        var δt = Clamp((elapsed - _previewClock) / 1000f, 0f, 0.1f);     // a stalled frame owes a tenth of a second at most
        _previewClock = elapsed;

        var preview = _menuFlow.OverShowcase && _session.Mission == null
            ? _menuBackdrop.Preview : null;
        if (_previewLook is null || preview is null)
        {
            EndLookPreview();
            return;
        }

        // The bodies are built for one preview's mission and resources, so when the preview
        // changes they are thrown away and built again.
        if (!ReferenceEquals(_previewFor, preview))
        {
            EndLookPreview();
            _previewFor = preview;
            _previewBodies = _presentation.Presenters
                .Create<SoldierPresentationRequest, ISoldierBodies>(
                    new SoldierPresentationRequest(
                        _device, preview.Resources, _logger, _mission.MagicObjects, _detailMaps));
            _previewBodies?.Load(preview.Mission, preview.LevelRoot,
                preview.Mission.Terrain is { IsUsable: true } terrain ? terrain : null,
                preview.Solids.Caster());
            if (_previewBodies != null)
                _previewBodies.BorrowLevel = level => Borrow(preview.Mission, preview.Resources, level);
        }
        var bodies = _previewBodies;
        if (bodies is null)
            return;

        _previewElapsed += δt;
        // The body ticks at a fixed rate; at a step of 0.05 s, 0.12 s makes two ticks and leaves
        // 0.02 s over for the next frame.
        while (_previewElapsed >= PreviewTickSeconds)
        {
            bodies.TickPreviewBody();
            _previewElapsed -= PreviewTickSeconds;
        }
    }

    /// <summary>
    /// Stands the preview body in front of <paramref name="eye"/> in the look's model,
    /// turned by the player's turn, and starts its frame.
    /// </summary>
    private void PlaceLook(in Camera3D eye)
    {
        if (_previewLook is null || _previewFor is not { } preview
            || _previewBodies is not { } bodies)
            return;

        var (position, heading) = StandLook(in eye);
        bodies.ShowPreviewBody(preview.Mission,
            PlayerSkins.Of(_previewLook).Model, position, heading + _previewTurn,
            PreviewGun(preview));
        // What is left over, as a fraction of one tick, lets the frame be drawn between ticks.
        bodies.BeginFrame(_previewElapsed / PreviewTickSeconds, true);
    }

    /// <summary>The preview going (screen/mission change, overlay up, decision made).</summary>
    private void EndLookPreview()
    {
        _previewBodies?.Dispose();
        _previewBodies = null;
        _previewFor = null;
        // The leftover time and the turn are reset, so the next preview starts fresh and faces
        // forward.
        _previewElapsed = 0f;
        _previewTurn = 0f;
        _previewBorrowed.Clear();
    }

    // The other levels a preview has borrowed looks from, by level number; a null entry is a level
    // that could not be read, so it is not tried again for the same preview.
    private readonly Dictionary<int, LoadedMission?> _previewBorrowed = new();

    /// <summary>
    /// The level a look that the previewed mission does not model is built against: the previewed
    /// mission itself for its own number, else that level's packs, opened once through the
    /// preview's resources; null for a level not in the list or whose packs cannot be read.
    /// </summary>
    private LoadedMission? Borrow(LoadedMission mission, FentaTec.Engine.Resources.ResourceRegistry resources, int level)
    {
        if (mission.Descriptor.Id == level)
            return mission;
        if (_previewBorrowed.TryGetValue(level, out LoadedMission? kept))
            return kept;

        LoadedMission? borrowed = null;
        if (_missions.TryGet(level, out MissionDescriptor descriptor))
        {
            try
            {
                // Only the packs are wanted (the models and their animations), not the level's
                // scene or terrain.
                List<LoadedPack> packs = descriptor.PacksToOpen
                    .Select(pack => LoadedPack.Open(pack.Directory, pack.Name, resources, _logger, _titleRuntime.Formats))
                    .ToList();
                borrowed = new LoadedMission(descriptor, packs[0], packs[^1], [], Packs: packs);
            }
            catch (EngineFatalException exception)
            {
                _logger.Warning("Menu", $"Level {level}'s looks could not be borrowed: {exception.Message}");
            }
        }
        _previewBorrowed[level] = borrowed;
        return borrowed;
    }
}
