/*
 * Drives the in-game chat box and the map and tactical computers, and adds buy sounds and two
 * camera console commands. OpenChat resets the typing state, and each frame UpdateChatEntry turns
 * keyboard input into edits of _chatEntry; a null _chatEntry means the box is closed. HearChat
 * appends received lines to _coopChat. ChatShown, ChatEntryShown and TellPlatformAboutChat read
 * that shared state for the HUD and the window. MissionComputer builds the computer presenters
 * when a mission loads, and UpdatePlayerDevices opens, flies and closes them each frame.
 */
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;
using FentaTec.Input;
using FentaTec.Host.Multiplayer;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud.Remastered.Touch;

namespace FentaTec.Host;

// The co-op chat. Enter sends, Escape closes, Tab switches between all and the team, and the
// arrows page the last lines you typed.
public sealed partial class GameHost
{
    /// <summary>
    /// Plays the buy sound only when the scoreboard's OwnHandedOver count rises past the last value
    /// seen. For example, seen 2 and now 3 plays once, and 3 again stays silent.
    /// </summary>
    private void UpdateBuySounds()
    {
        if (TickObserver is not ISessionScoreboard scoreboard)
        {
            // Forgetting the count means that when a scoreboard returns, its current total becomes
            // the new baseline instead of sounding.
            _buysHeard = null;
            return;
        }
        int handedOver = scoreboard.OwnHandedOver;
        if (_buysHeard is int heard && handedOver > heard)
            _audioOut.Sounds?.PlayDefinition(BuySound, null, 1f, 180, 1f, null);
        _buysHeard = handedOver;
    }
    private void RegisterCameraCommands(ConsoleSystem console)
    {
        console.Commands.Add("campos", "Prints where the camera is, spelled as the -campos, -yaw and -pitch a capture takes.", context =>
        {
            var eye = _inspectorEye;
            // Row3 is taken as the look direction. Pitch is the arcsine of its Z, clamped so
            // rounding past ±1 cannot give NaN. Yaw is atan2(X, Y), so facing +X gives yaw 1.5708
            // and pitch 0.
            var forward = eye.Orientation.Row3;
            float pitch = System.MathF.Asin(System.Math.Clamp(forward.Z, -1f, 1f));
            float yaw = System.MathF.Atan2(forward.X, forward.Y);
            // Invariant culture keeps the decimal point a dot, so the commas only separate
            // coordinates and the text can be pasted back as arguments.
            string where = string.Create(CultureInfo.InvariantCulture,
                $"-campos {eye.Position.X:0.##},{eye.Position.Y:0.##},{eye.Position.Z:0.##} -yaw {yaw:0.####} -pitch {pitch:0.####}");
            context.Print(where);
            FentaTec.Core.Diagnostics.FentaTecLoggerExtensions.Information(_logger, "Camera", where);
            string? visibility = _world?.Visibility?.DescribeView();
            if (visibility is not null)
            {
                context.Print(visibility);
                FentaTec.Core.Diagnostics.FentaTecLoggerExtensions.Information(_logger, "Camera", visibility);
            }
        }, "", CommandOptions.None);
        console.Commands.Add("setpos", "Stands the player at a place: setpos <x> <y> <z> [yaw], in the metres campos prints.", context =>
        {
            var invariant = CultureInfo.InvariantCulture;
            // Any missing player, missing placement or unparsable coordinate among the first three
            // arguments ends the command with the usage line.
            if (TitlePlayer is not { } player || _titleFeatures?.Placement is not { } placement
                || !double.TryParse(context[0], NumberStyles.Float, invariant, out double x)
                || !double.TryParse(context[1], NumberStyles.Float, invariant, out double y)
                || !double.TryParse(context[2], NumberStyles.Float, invariant, out double z))
            {
                context.Print("setpos <x> <y> <z> [yaw] needs a walking player and three numbers.");
                return;
            }
            // The yaw argument is optional. Without it the player's heading is kept, or 0 when
            // there is no heading.
            float yaw = float.TryParse(context[3], NumberStyles.Float, invariant, out float given)
                ? given : player.Heading.GetValueOrDefault();
            // Coordinates are taken in metres and scaled by TitleUnitsPerMetre before placement. A
            // failed TryPlace leaves the player where they were and says so.
            string said = !placement.TryPlace(new Vector3d(x, y, z) * TitleUnitsPerMetre, yaw)
                ? "Nothing to stand on there."
                : string.Create(invariant, $"Standing at {x:0.##},{y:0.##},{z:0.##}.");
            context.Print(said);
            FentaTec.Core.Diagnostics.FentaTecLoggerExtensions.Information(_logger, "Camera", said);
        }, "", CommandOptions.None);
    }
    private void OpenChat(bool team)
    {
        // Opening does nothing without a talk channel or a mission, or while a menu is up.
        if (Talk is null || _session.Mission is null || _menuFlow.MenuMode) return;
        _chatEntry = string.Empty;
        _chatCaret = 0;
        _chatTeam = team;
        _chatScroll = 0;
        // -1 means no line from the sent history is being recalled.
        _chatRecall = -1;
        _chatSeed = string.Empty;
        // The key that opened the chat may also have queued a character; this flag makes the next
        // update swallow it.
        _chatJustOpened = true;
        // The caret holds its shape while you type; stamping it with the clock the blink is
        // read against is what keeps it.
        _chatTypedAt = _loop.TimeSource.Milliseconds;
    }
    private void UpdateChatEntry(ISessionTalk talk)
    {
        string? entry = _chatEntry;
        if (entry is null) return;

        var keyboard = _window.Input.Keyboard;
        bool ctrl = keyboard.IsDown(KeyCode.LeftCtrl) || keyboard.IsDown(KeyCode.RightCtrl);

        float wheel = _window.Input.Mouse.WheelDelta;
        int before = entry.Length;
        // The caret is clamped because the stored caret may be past the end of the entry.
        int caret = System.Math.Clamp(_chatCaret, 0, entry.Length);

        // A whole line handed over by the keyboard replaces the entry, cut to 120 characters, with
        // the caret at its end.
        if (keyboard.TryTakeLine(out string? line)) { entry = Cut(line); caret = entry.Length; }
        while (keyboard.TryDequeueCharacter(out char ch))
            if (!_chatJustOpened && !char.IsControl(ch)) entry = Insert(entry, ref caret, ch.ToString());
        _chatJustOpened = false;

        // A menu that opened in the meantime closes the chat like Escape would.
        bool sent = false, closed = _menuFlow.MenuMode;
        while (keyboard.TryDequeuePress(out KeyCode key))
            switch (key)
            {
                case KeyCode.Enter: case KeyCode.NumpadEnter: sent = true; break;
                case KeyCode.Escape: closed = true; break;
                case KeyCode.Tab: _chatTeam = !_chatTeam; break;
                case KeyCode.Home: caret = 0; break;
                case KeyCode.End: caret = entry.Length; break;
                case KeyCode.Up when _chatSent.Count > 0:
                    // The first Up jumps to the newest sent line and each later Up goes one older,
                    // stopping at the oldest. With three lines the index goes -1, 2, 1, 0, 0.
                    _chatRecall = _chatRecall < 0 ? _chatSent.Count - 1 : System.Math.Max(0, _chatRecall - 1);
                    entry = _chatSent[_chatRecall]; caret = entry.Length;
                    break;
                case KeyCode.Down when _chatRecall >= 0:
                    // Down walks back toward the newest. Stepping past it returns to -1 and an
                    // empty entry.
                    _chatRecall = _chatRecall + 1 < _chatSent.Count ? _chatRecall + 1 : -1;
                    entry = _chatRecall < 0 ? string.Empty : _chatSent[_chatRecall]; caret = entry.Length;
                    break;
                // Scroll counts lines back from the newest. It is clamped further down, so
                // overshooting here is harmless.
                case KeyCode.PageUp: _chatScroll += 4; break;
                case KeyCode.PageDown: _chatScroll -= 4; break;
                case KeyCode.V when ctrl: entry = Insert(entry, ref caret, _window.ClipboardText ?? string.Empty); break;
            }

        // The delete keys and the arrows repeat while they are held; everything else stays a
        // press, as a repeated Enter would say the line twice. A stall counts as a quarter
        // second at most.
        double clock = _loop.TimeSource.Milliseconds;
        // NaN marks the first update, which counts no time. A 400 ms stall counts as 0.25 s.
        float elapsed = double.IsNaN(_chatKeysAt) ? 0
            : (float)System.Math.Clamp((clock - _chatKeysAt) / 1000d, 0, 0.25);
        _chatKeysAt = clock;
        if (_chatBackspace.Poll(keyboard, KeyCode.Backspace, elapsed) && caret > 0)
        {
            // Ctrl removes back to the start of the previous word, along with the spaces before
            // the caret. For "go north " with the caret at 9, WordStart gives 3 and the entry
            // becomes "go ".
            int start = ctrl ? WordStart(entry, caret) : caret - 1;
            entry = entry.Remove(start, caret - start); caret = start;
        }
        if (_chatDelete.Poll(keyboard, KeyCode.Delete, elapsed) && caret < entry.Length)
        {
            // Ctrl deletes forward through any spaces and then the next word.
            int end = ctrl ? WordEnd(entry, caret) : caret + 1;
            entry = entry.Remove(caret, end - caret);
        }
        if (_chatLeft.Poll(keyboard, KeyCode.Left, elapsed))
            caret = ctrl ? WordStart(entry, caret) : System.Math.Max(0, caret - 1);
        if (_chatRight.Poll(keyboard, KeyCode.Right, elapsed))
            caret = ctrl ? WordEnd(entry, caret) : System.Math.Min(entry.Length, caret + 1);
        // The wheel moves one line per frame whatever its magnitude.
        if (wheel != 0) _chatScroll += wheel > 0 ? 1 : -1;

        // Scroll stays between 0, the newest line, and the oldest heard line.
        _chatScroll = System.Math.Clamp(_chatScroll, 0, System.Math.Max(0, _coopChat.Count - 1));
        _chatCaret = caret;
        // Any edit restamps the typing time, so the caret stays solid while typing.
        if (entry.Length != before || entry != _chatEntry) _chatTypedAt = _loop.TimeSource.Milliseconds;

        // Sending and closing both end entry. A line that is only spaces is closed without being
        // said.
        _chatEntry = sent | closed ? null : entry;
        if (sent && entry.Trim().Length > 0)
        {
            talk.Say(entry.Trim(), _chatTeam);
            // Removing first moves a repeated line to the newest place instead of storing it
            // twice.
            _chatSent.Remove(entry.Trim());
            _chatSent.Add(entry.Trim());
            // Only the last ChatRecallLines sent lines are kept; the oldest goes first.
            if (_chatSent.Count > ChatRecallLines) _chatSent.RemoveAt(0);
        }
        // The input is marked captured on every update while the box is being handled.
        _window.Input.Captured = true;
    }
    private void TellPlatformAboutChat()
    {
        _touchControls.ChatShown = Talk is not null && _session.Mission is not null;
        // The platform text line gets the seed while the chat is open and null when it closes.
        _window.SetTextLine(_chatEntry is not null ? _chatSeed ?? string.Empty : null);
        FentaTec.Presentation.Hud.Remastered.Touch.TouchButtonSpot? text =
            (_touchControls.ChatShown && _window.Input.Touch.InUse) && !_touchEditor.IsOpen
                ? _touchControls.Layout.FirstOrDefault(s => s.Button == TouchButton.Chat)
                : null;
        // The trigger is the square around the chat touch button. A centre of (100,50) with radius
        // 20 gives (80,30,40,40). It is cleared when touch is unused, the editor is open, or the
        // button is hidden or has no radius.
        _window.SetTextTrigger(text is { Radius: > 0, Hidden: false } t
            ? (t.Centre.X - t.Radius, t.Centre.Y - t.Radius, t.Radius * 2, t.Radius * 2)
            : null);
    }
    private void HearChat(FentaTec.Game.Multiplayer.ChatLine line,
        System.Collections.Generic.IReadOnlyList<FentaTec.Game.Multiplayer.ScoreboardLine> lines)
    {
        // A speaker missing from the scoreboard yields the default line, whose empty name falls
        // back to "Player".
        var speaker = lines.FirstOrDefault(l => l.Entity == line.Entity);
        string name = line.Kind == FentaTec.Game.Multiplayer.ChatKind.Server
            ? string.Empty : speaker.Name is { Length: > 0 } known ? known : "Player";
        // A line is marked dead only for a known, named player who is not alive. Server lines are
        // never marked and carry no name.
        _coopChat.Add(new ChatHeard(name, line.Text, line.Kind, speaker.Team,
            line.Kind != FentaTec.Game.Multiplayer.ChatKind.Server && speaker.Name is { Length: > 0 } && !speaker.IsAlive,
            _loop.TimeSource.Milliseconds));
        // History holds at most ChatHistoryLines lines, dropping the oldest.
        if (_coopChat.Count > ChatHistoryLines) _coopChat.RemoveAt(0);
        // Being paged back through, what arrived goes on being underneath you and not at
        // the side you are reading.
        if (_chatScroll > 0) _chatScroll++;
    }
    private System.Collections.Generic.List<FentaTec.Presentation.HudChatLine> ChatShown(int now)
    {
        // The local team is -1 when the local player has no named scoreboard line.
        int? self = (TickObserver as ISessionScoreboard)?.LocalEntity;
        var mine = (TickObserver as ISessionScoreboard)?.CurrentScoreboard
            ?.Lines.FirstOrDefault(l => l.Entity == self);
        int team = mine is { Name.Length: > 0 } m ? m.Team : -1;
        bool teams = FentaTec.Game.Multiplayer.Modes.GameModes.HasTeams(
            (TickObserver as ISessionScoreboard)?.Mode);

        bool reading = _chatEntry is not null;
        var shown = new System.Collections.Generic.List<FentaTec.Presentation.HudChatLine>(
            reading ? _coopChat.Count : 7);
        // While typing, the whole history shows; otherwise only the last seven lines do.
        for (int i = reading ? 0 : System.Math.Max(0, _coopChat.Count - 7); i < _coopChat.Count; i++)
        {
            var heard = _coopChat[i];
            float alpha = reading ? 1f
                : System.Math.Clamp((ChatLineMilliseconds - (now - heard.At)) / 1500f, 0f, 1f);
            if (alpha <= 0) continue;
            // The flag is set for player lines once the local team is known. In team modes the
            // line's team must also differ from the local team, and the speaker's name must differ
            // from the local player's.
            bool ours = heard.Kind != FentaTec.Game.Multiplayer.ChatKind.Server && team >= 0
                && (!teams || heard.Team != team) && heard.Name != mine.GetValueOrDefault().Name;
            shown.Add(new FentaTec.Presentation.HudChatLine(heard.Name, heard.Text, alpha, heard.Kind, ours, heard.Dead));
        }
        return shown;
    }
    private FentaTec.Presentation.HudChatEntry? ChatEntryShown(int now)
    {
        string? entry = _chatEntry;
        // The caret shows while the number of whole blink periods since the last edit is even, so
        // it starts visible after each keystroke.
        return entry is null ? null
            : new FentaTec.Presentation.HudChatEntry(
                entry, System.Math.Clamp(_chatCaret, 0, entry.Length), _chatTeam, _chatScroll,
                (now - _chatTypedAt) / CaretBlinkMilliseconds % 2 == 0,
                _window.Input.Touch.InUse, _window.TextEntryInset);
    }
    private static string Cut(string line) => line.Length <= 120 ? line : line[..120];

    /// <summary>Puts <paramref name="text"/> in at the caret and moves the caret past it; the line stays within its length.</summary>
    private static string Insert(string entry, ref int caret, string text)
    {
        // Inserting mid-line can push the tail past 120 characters, which is cut. The caret is
        // held inside the result: a 118-character entry with 5 pasted at the end becomes 120, with
        // the caret at 120.
        string joined = Cut(entry[..caret] + text + entry[caret..]);
        caret = System.Math.Min(caret + text.Length, joined.Length);
        return joined;
    }
    /// <summary>
    /// Only spaces separate words. Spaces before the caret are skipped first, then the word itself.
    /// </summary>
    private static int WordStart(string text, int caret)
    {
        int at = caret;
        while (at > 0 && text[at - 1] == ' ') at--;
        while (at > 0 && text[at - 1] != ' ') at--;
        return at;
    }
    private static int WordEnd(string text, int caret)
    {
        int at = caret;
        while (at < text.Length && text[at] == ' ') at++;
        while (at < text.Length && text[at] != ' ') at++;
        return at;
    }
    private FentaTec.Presentation.ITacticalComputerPresenter? TacticalComputer =>
        FentaTec.Rendering.HudCVars.TacticalComputer.Value && _tacticalComputer is { IsReady: true } computer
            ? computer : null;
    private bool ComputerMapClear =>
        _computerOpen && !_computerFlight.IsFlying && TacticalComputer is { MapAvailable: true };
    private bool MapComputerAvailable()
    {
        var level = _session.LevelRoot;
        // With no level loaded, the map is treated as available.
        if (level is null) return true;
        // The gate is rebuilt only when the level root object changes, so it keeps its state
        // across frames of one level.
        if (_mapGate is null || !ReferenceEquals(_mapGate.LevelRoot, level))
            _mapGate = new FentaTec.Game.Player.MapComputerGate(level, _loop.Variables, _mission.Expressions);
        return _mapGate.MapAvailable;
    }
    /// <summary>
    /// Each presenter that fails to load is disposed and left null, so every later use tests for
    /// null. The tactical computer is built from a map request without the hosted argument. Any
    /// previous message renderer is disposed before its replacement.
    /// </summary>
    private void MissionComputer(MissionBuild build)
    {
        var loaded = build.Loaded;
        var level = build.LevelRoot;
        var text = build.MissionText;
        var highlights = new FentaTec.Presentation.ComputerHighlightRequest(level, _loop.Variables, _mission.Expressions);
        _computerHighlights = _presentation.Presenters.Create<FentaTec.Presentation.ComputerHighlightRequest,
            FentaTec.Presentation.IComputerHighlightCatalogue>(ref highlights);
        var map = new FentaTec.Presentation.MapComputerPresentationRequest(_device, _resources, _logger, text.Get, _hosted);
        _mapComputer = _presentation.Presenters.Create<FentaTec.Presentation.MapComputerPresentationRequest,
            FentaTec.Presentation.IMapComputerPresenter>(ref map);
        if (_mapComputer is not null && !_mapComputer.Load(_fileSystem))
        {
            _mapComputer.Dispose();
            _mapComputer = null;
        }
        _mapComputerDevice = new FentaTec.Presentation.Rendering.MapComputerDeviceRenderer(_device, _resources, _logger);
        if (!_mapComputerDevice.Load(loaded))
        {
            _mapComputerDevice.Dispose();
            _mapComputerDevice = null;
        }
        map = new FentaTec.Presentation.MapComputerPresentationRequest(_device, _resources, _logger, text.Get, null);
        _tacticalComputer = _presentation.Presenters.Create<FentaTec.Presentation.MapComputerPresentationRequest,
            FentaTec.Presentation.ITacticalComputerPresenter>(ref map);
        if (_tacticalComputer is not null && !_tacticalComputer.Load())
        {
            _tacticalComputer.Dispose();
            _tacticalComputer = null;
        }
        if (_tacticalComputer is not null)
            _tacticalComputer.PlaySound = name => _audioOut.Sounds?.PlayDefinition(name, null, 1f, 180, 1f, null);
        _messages?.Dispose();
        _messages = new FentaTec.Presentation.Rendering.StatusMessageRenderer(_device, _logger);
        if (!_messages.Load())
        {
            _messages.Dispose();
            _messages = null;
        }
        EndStage("objectives, highlights and the map computer");
    }
    private bool TitleUsesMissionComputer =>
        !_mission.HasOwnPlayer && TitlePlayer is not null && TacticalComputer is not null && ComputerObjectives is not null;
    private FentaTec.Game.World.IComputerObjectives? ComputerObjectives =>
        _mission.Progress ?? TitleComputer?.ComputerObjectives;
    private FentaTec.Game.Player.ITitlePlayerComputer? TitleComputer =>
        _mission.Progress is not null ? null : TitlePlayer as FentaTec.Game.Player.ITitlePlayerComputer;
    /// <summary>
    /// A title player computer decides map availability; otherwise the level's gate does.
    /// </summary>
    private bool ComputerMapOffered() => TitleComputer?.ComputerMapAvailable ?? MapComputerAvailable();
    private System.Collections.Generic.IReadOnlyList<Vector3d> ComputerContacts() =>
        TitleComputer?.ComputerMapContacts ?? _soldiers?.MapContacts() ?? System.Array.Empty<Vector3d>();
    private System.Collections.Generic.IEnumerable<FentaTec.Game.World.ComputerMapHighlight> ComputerHighlights() =>
        TitleComputer?.ComputerMapHighlights ?? _computerHighlights?.Visible()
            ?? System.Array.Empty<FentaTec.Game.World.ComputerMapHighlight>();
    private ComputerSubjectView? ComputerSubject()
    {
        // A mission without its own player offers a subject only when the title uses the mission
        // computer and player mode is on.
        if (TitlePlayer is not { } player || !_mission.HasOwnPlayer && (!TitleUsesMissionComputer || !_playerMode))
            return null;
        return new ComputerSubjectView(player.Position, TitleCamera(player));
    }
    private Vector3d? ComputerBodyUnits => ComputerSubject()?.BodyUnits;
    private bool ComputerKeyPressed() =>
        FentaTec.Game.Config.PlayerProfileInputBindings.WasPressed(_configuration.Active, _window.Input,
            FentaTec.Game.Player.PlayerInputBindings.ConfigName(FentaTec.Game.Player.PlayerAction.MapComputer));
    private void UpdatePlayerDevices(FrameLoopState state)
    {
        // The flashlight switch is updated even while a menu or the console is open; all else
        // stops there.
        UpdateFlashlightSwitch(_menuFlow.MenuMode, state.Console.IsOpen);
        if (_menuFlow.MenuMode || state.Console.IsOpen) return;
        if (ComputerSubject() is not { } subject) return;
        if (TacticalComputer is null && _mapComputer is not { IsReady: true }) return;

        // The scripted open fires once, at the configured frame, when no entry camera or scene is
        // playing. _computerCamFired latches it.
        bool camFired = _options.ComputerCamFrame > 0 && !_computerCamFired
            && _loop.Clock.FrameCount >= _options.ComputerCamFrame && !_entry.IsCameraActive
            && _mission.Scenes is not { IsPlaying: true };
        if (camFired) _computerCamFired = true;
        bool toggle = ComputerKeyPressed() | camFired;
        // A pending quit request is consumed only when a tactical computer exists.
        bool quit = _computerQuit && TacticalComputer is not null;
        bool leave = _computerOpen && TacticalComputer is not null
            && (quit || _window.Input.Keyboard.WasPressed(KeyCode.Escape));
        if (quit) _computerQuit = false;
        bool offered = ComputerMapOffered();

        if (TacticalComputer is { } computer)
        {
            int now = _loop.TimeSource.Milliseconds;
            // Elapsed seconds since the previous pass are stored back into the loop state and
            // never go negative.
            float elapsed = System.Math.Clamp((now - state.LastComputerMilliseconds) / 1000f, 0f, NearPlane);
            state.LastComputerMilliseconds = now;
            var camera = subject.Camera;
            var body = CameraPose.FromCamera(ref camera);
            float aspect = (float)_window.Width / System.Math.Max(1, _window.Height);
            float bodyFov = VerticalFieldOfView(aspect, WidescreenLens.HorizontalTangent(1f, aspect));
            computer.MapAvailable = offered;
            computer.Saves = ComputerSaves;
            // When the map is not offered, the vantage is the body pose itself, so the flight does
            // not move the view.
            var vantage = offered ? computer.Vantage() : body;
            float vantageFov = offered ? computer.FieldOfView : bodyFov;
            bool cutscene = _entry.IsCameraActive || _mission.Scenes is { IsPlaying: true };

            // Opening is refused during a cutscene. Once open, the same toggle, Escape or a quit
            // closes it, but only when the flight allows closing.
            if (!_computerOpen & toggle && !cutscene)
            {
                _computerOpen = true;
                computer.Open(subject.BodyUnits);
                _mission.SetPlayerComputerOpen(true);
                _computerFlight.BeginOpen(ref body, bodyFov, ref vantage, vantageFov);
                _window.CursorVisible = false;
                _window.CursorLocked = false;
            }
            else if (_computerOpen && (toggle | leave) && _computerFlight.CanClose)
                _computerFlight.BeginClose(ref vantage, vantageFov, ref body, bodyFov);

            if (_computerOpen)
            {
                _computerFlight.Update(elapsed, ref body, ref vantage, vantageFov);
                if (_computerFlight.IsInteractive)
                    computer.Update(_window.Input, elapsed, subject.BodyUnits, _window.Width, _window.Height);
                // When the closing flight is done, the computer is reset and the mission is told
                // it is closed.
                if (_computerFlight.Phase == MapComputerPhase.Done)
                {
                    _computerOpen = false;
                    _computerFlight.Reset();
                    _mission.SetPlayerComputerOpen(false);
                }
                _window.Input.Captured = true;
            }
        }
        else if (_mapComputer is { IsReady: true } map && _mission.HasOwnPlayer)
        {
            map.MapAvailable = offered;
            GatherComputerInput();
            // A scripted open holds the computer key for four frames on the map computer path.
            if (camFired) _computerCamKeyFrames = 4;
            PressComputerCamKey();
            if (_computerOpen) _window.Input.Captured = true;
        }
    }
}
