/*
 * Finishes the frame's 3D scene and then draws every screen overlay on top of it in a fixed order,
 * so later blocks cover earlier ones. The order runs from the title HUD, weapon HUD, binoculars
 * and mod overlays, through the map or tactical computer, world prompts and the multiplayer layers
 * (scoreboard, revives, match screen, net graph, combat, kill feed, talk, name tags), to mission
 * messages, touch controls and the cutscene skip. Nearly every block sets the 2D projection and
 * opens and closes the shared batch itself, so blocks can be moved or removed independently. In
 * "sd" mode, ModePointMarks adds bomb and bomb-site marks to the talk overlay's marks. Stage
 * timing for the user interface covers everything except the debug overlays drawn last.
 */
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Multiplayer;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;


namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Built from the user settings directory each time it is read, as &lt;user&gt;/cache/mp;
    /// nothing is cached in a field.
    /// </summary>
    public static string SessionFileCache => Path.Combine(SettingsPaths.GetUserDirectory(), "cache", "mp");

    /// <summary>
    /// `captured` says whether the scene went into an offscreen capture that still has to be ended
    /// and resolved here; `binocularRangeMetres` is null when there is no range to show.
    /// </summary>
    private void DrawScreenOverlays(FrameLoopState state, bool captured, in FrameView view, float? binocularRangeMetres, bool cameraIndoors)
    {
        // Copied to a local because `view` is an `in` parameter and ResolveScene needs the
        // settings by `ref`.
        PostProcessSettings post = view.PostProcess;
        bool remasteredHud = view.RemasterHud;
        bool remasteredOptics = view.RemasteredOptics;
        bool showFirstPersonHud = view.ShowFirstPersonHud;
        IReadOnlyList<EnemyOverlayBox> binocularTargets = view.BinocularTargets;
        bool tacticalMessages = view.TacticalMessages;
        bool showPlayerHud = view.ShowPlayerHud;
        bool smooth = view.SmoothPresentation;
        float tickBlend = view.TickBlend;
        bool worldPrompt = view.WorldInteractionPrompt;
        Camera3D eye = view.Eye;
        float horizontalTangent = view.HorizontalTangent;
        float aspectRatio = view.AspectRatio;
        // Rewritten every frame and set to 0 when there is no match HUD, so a value from an
        // earlier match does not carry over.
        HudBlastRisk.Share = CurrentMatchHud()?.BlastRisk ?? 0f;
        // The two branches are exclusive: an uncaptured frame just closes the open timing stage,
        // while a captured frame ends its pass and capture first.
        if (!captured)
        {
            _device.EndStageTiming();
        }

        if (captured)
        {
            _device.EndPass();
            _device.EndSceneCapture();
            // Mod post passes are updated before the resolve, so the resolve sees this frame's
            // list.
            UpdateModPostPasses();
            _device.ResolveScene(ref post);
            EndStageIfSlow("the resolve (tone map, bloom, depth of field, temporal)");
        }

        // This stage stays open until just before the debug overlays, so their cost is not counted
        // as user interface.
        _device.BeginStageTiming(RenderStage.UserInterface);
        ITitlePlayer? hudTitlePlayer = TitlePlayer;
        // The title HUD needs player mode, a closed computer, no active entry camera and no
        // playing scene; a missing Viewpoint counts as showing the view model.
        if (hudTitlePlayer is not null && _titleHud is { } hudPresenter && _playerMode && !_computerOpen && !_entry.IsCameraActive
            && _mission.Scenes?.IsPlaying != true
            && (Viewpoint?.ShowsViewModel ?? true))
        {
            // The projection is set from the safe window size before each batch, since 3D drawing
            // between blocks, such as the held device, changes device state.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            hudPresenter.ShowMissionMessages(GuestMissionMessages());
            // The draw receives the raw window size and the UI scale, not the safe size used for
            // the projection.
            hudPresenter.Draw(state.Batch, hudTitlePlayer, _window.Width, _window.Height, _options.UiScale);
            state.Batch.End();
        }

        // One frame record is built and passed by reference to every _hudOverlay call, so all of
        // them read the same HUD state.
        MissionHudFrame hudFrame = HudFrame(remasteredHud, remasteredOptics, showFirstPersonHud, showPlayerHud, tacticalMessages, worldPrompt, binocularTargets, binocularRangeMetres);
        _hudOverlay?.DrawWeaponHud(state.Batch, ref hudFrame);
        // The binoculars are drawn between the weapon HUD and the retail status, so the status
        // appears over them.
        DrawRemasteredBinoculars(state, in view, binocularRangeMetres);
        _hudOverlay?.DrawRetailStatus(state.Batch, ref hudFrame);
        DrawModHudOverlays(state, in view);
        if (CutsceneFrameShown is { } shownCutsceneFrame)
        {
            CutsceneFramingRenderer.Draw(_device, state.Batch, shownCutsceneFrame, _window.Width, _window.Height, _hud, _loop.Clock.TickCount);
        }

        // The map computer is used only when no TacticalComputer exists; otherwise the tactical
        // branch below handles an open computer.
        if (_computerOpen && TacticalComputer is null && _mapComputer is { IsReady: true } computer)
        {
            // The scene is reassigned every frame before anything else is drawn for the computer.
            computer.Scene = _scene;
            // BEHIND THE DEVICE, before the held device is drawn.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            computer.DrawBehindDevice(state.Batch, _window.Width, _window.Height);
            state.Batch.End();

            // THE HELD DEVICE, from the walking eye.
            if (computer.ShowsDevice && _mapComputerDevice is { IsReady: true } mapDevice && _playerMode)
            {
                // While the death view is active, the held device is skipped but both 2D layers
                // still draw.
                if (Viewpoint?.IsDeathViewActive != true)
                {
                    Camera3D? walk = Viewpoint?.WalkingEye(smooth, tickBlend);
                    if (walk is { } walkEye)
                    {
                        // Built only from constant arguments and FarPlane, so it does not follow
                        // the window's aspect ratio.
                        Matrix4f projection = ViewModelProjection.Create(1f, FarPlane, 4f / 3f);
                        mapDevice.DrawHeld(ref walkEye, ref projection, _world?.Shading.Sun);
                        // Depth testing and writing are switched back on after the held draw, so
                        // later 3D or debug drawing does not inherit the state DrawHeld left.
                        _device.SetDepthState(DepthState.TestAndWrite);
                    }
                }
            }

            // IN FRONT OF THE DEVICE.
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            computer.DrawInFrontOfDevice(state.Batch, _window.Width, _window.Height);
            state.Batch.End();
        }
        else if (_computerOpen && TacticalComputer is { } tacticalComputer && ComputerObjectives is { } computerObjectives
            && ComputerBodyUnits is { } bodyUnits)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            // Stays 0 when there is no computer subject.
            float subjectYaw = 0f;
            if (ComputerSubject() is { } subject)
            {
                Camera3D subjectCamera = subject.Camera;
                subjectYaw = CameraPose.FromCamera(ref subjectCamera).Yaw;
            }

            // An unbound map-computer key gives an empty close label rather than null.
            ComputerFrame frame = new ComputerFrame(_window.Width, _window.Height, _options.UiScale, _computerFlight.ChromeOpacity, _computerFlight.Display, subjectYaw)
            {
                CloseKey = PlayerProfileInputBindings.BoundKeyName(_configuration.Active, PlayerInputBindings.ConfigName(PlayerAction.MapComputer)) ?? string.Empty,
                PixelDensity = _window.PixelDensity,
                Touch = _window.Input.Touch.InUse,
            };
            // The tactical computer receives the batch without a Begin or End here.
            tacticalComputer.Draw(state.Batch, computerObjectives, bodyUnits, ComputerContacts(), ComputerHighlights(), ref frame);
        }

        _hudOverlay?.DrawWashes(state.Batch, ref hudFrame);
        _hudOverlay?.DrawRemasteredHud(state.Batch, ref hudFrame);
        // The prompt is drawn only when world prompts are enabled, a prompt is visible and the
        // remastered HUD is ready.
        if (worldPrompt && _interactionPrompt.Visible is { } prompt && _remasteredHud is { IsReady: true } worldPresenter)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // The anchor is stored in title units and is divided by TitleUnitsPerMetre to get the
            // metres the presenter projects through `eye`.
            InteractionPromptView promptView = new InteractionPromptView(prompt.AnchorUnits / TitleUnitsPerMetre, _interactionPrompt.Opacity, _interactionPrompt.Pop,
                InteractionPromptPresentation.BadgeLabel(PlayerProfileInputBindings.BoundKeyName(_configuration.Active, PlayerInputBindings.ConfigName(PlayerAction.Activate))),
                InteractionPromptPresentation.Title(ref prompt), InteractionPromptPresentation.Detail(ref prompt),
                InteractionPromptPresentation.RingProgress(ref prompt));
            worldPresenter.DrawInteractionPrompt(state.Batch, ref promptView, ref eye, horizontalTangent, aspectRatio, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // Computed once and used in three places: it shows the board even when it is not toggled
        // up, and it is passed to both DrawScoreboard and DrawMapVote so their layouts agree.
        bool voteBeside = VoteBesideBoard();
        if (TickObserver is ISessionScoreboard scoreboardSource
            && scoreboardSource.CurrentScoreboard is { } board
            && _remasteredHud is { IsReady: true } hudReady && (_scoreboardUp || voteBeside))
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // The hand argument is only built when the board was toggled up; a board shown only
            // for the vote gets null.
            hudReady.DrawScoreboard(state.Batch, board, scoreboardSource.LocalEntity, scoreboardSource.RoomCode,
                MissionPlaceName(scoreboardSource.Place), SafeWindowWidth, SafeWindowHeight, _scoreboardUp ? ScoreboardHand(board) : null, scoreboardSource.Relayed,
                scoreboardSource.Mode, voteBeside);
            state.Batch.End();
        }

        // REVIVE MARKERS over the downed, with how far along the revive is.
        if (_remasteredHud is { IsReady: true } ownerPresenter
            && _soldiers?.ReviveMarkers() is { Count: > 0 } marks)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            // All markers share one batch.
            foreach (ReviveMarker mark in marks)
            {
                // Progress is a fraction formatted with the invariant culture, so 0.42 gives
                // "Reviving 42%, stay close"; a progress of 0 or less shows the instruction
                // instead.
                InteractionPromptView reviveView = new InteractionPromptView(mark.AnchorMetres, 1f, 1f, "+", $"Revive {mark.Name}",
                    mark.Progress > 0f ? string.Create(CultureInfo.InvariantCulture, $"Reviving {mark.Progress * 100f:0}%, stay close") : "Stand beside them for 5 seconds",
                    mark.Progress);
                ownerPresenter.DrawInteractionPrompt(state.Batch, ref reviveView, ref eye, horizontalTangent, aspectRatio, SafeWindowWidth, SafeWindowHeight);
            }

            state.Batch.End();
        }

        // THE COUNT OVER YOUR OWN BODY, on the floor where a life was spent.
        if (TickObserver is ISessionScoreboard own && own.OwnRevive is { } own2
            && _remasteredHud is { IsReady: true } ownRevive)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            ownRevive.DrawDowned(state.Batch, own2, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // THE MATCH SCREEN: the match HUD or banner, with the map vote, the buy menu and the team menu.
        if (TickObserver is ISessionScoreboard clockSource
            && _remasteredHud is { IsReady: true } hudId
            && ((object?)CurrentMatchHud() ?? clockSource.Banner) is { } band)
        {
            // The warning appears only when the mode layout has at least one bounds entry and the
            // title player stands outside all of them.
            string? boundsWarning = TickObserver is ISessionMode mode
                && mode.Layout is { Bounds.Length: > 0 } zoned
                && TitlePlayer is { } onWalk && !zoned.InBounds(onWalk.Position)
                ? "RETURN TO THE MATCH" : null;
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            if (band is MatchHud mp)
            {
                // An unbound Activate key is shown as "E".
                hudId.DrawMatchHud(state.Batch, mp, boundsWarning, PlayerProfileInputBindings.BoundKeyName(_configuration.Active, PlayerInputBindings.ConfigName(PlayerAction.Activate)) ?? "E", SafeWindowWidth, SafeWindowHeight, BuyKeyName());
                if (mp.MapVote is { } vote)
                {
                    hudId.DrawMapVote(state.Batch, vote, mp.Clock, (_window.Input.Mouse.X, _window.Input.Mouse.Y), SafeWindowWidth, SafeWindowHeight, voteBeside);
                }

                // The buy menu needs the toggle plus either both a buy clock and money, or a free
                // loadout; a free loadout passes null money, and the null flag is passed along to
                // the menu.
                if (_buyMenuUp && ((mp.BuyClock is not null && mp.Money is not null) || mp.FreeLoadout))
                {
                    hudId.DrawBuyMenu(state.Batch, BuyItems, mp.FreeLoadout ? null : mp.Money, mp.BuyClock, (_window.Input.Mouse.X, _window.Input.Mouse.Y), SafeWindowWidth, SafeWindowHeight);
                }

                if (_teamMenuUp && mp.Teams is { } teams)
                {
                    hudId.DrawTeamMenu(state.Batch, teams, mp.Title, TeamKeyName(), (_window.Input.Mouse.X, _window.Input.Mouse.Y), SafeWindowWidth, SafeWindowHeight);
                }
            }
            else if (band is MatchBanner banner)
            {
                hudId.DrawMatchBanner(state.Batch, banner, boundsWarning, SafeWindowWidth, SafeWindowHeight);
            }

            state.Batch.End();
        }

        DrawControlsHelp(state);
        if (Spectated() is { } pov && _remasteredHud is { IsReady: true } spectating)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            spectating.DrawSpectating(state.Batch, pov, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // THE NET GRAPH, when its cvar is on.
        if (NetCVars.NetGraph.Value && TickObserver is ISessionScoreboard graphSource
            && graphSource.NetGraph is { Count: > 0 } points
            && _remasteredHud is { IsReady: true } linkHud)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            linkHud.DrawNetGraph(state.Batch, points, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // COMBAT, as seen from the player's eye.
        if (TickObserver is ISessionScoreboard combatSource && TitlePlayer is { } combatPlayer
            && _remasteredHud is { IsReady: true } combatHud
            && combatSource.Combat(combatPlayer.EyePosition, combatPlayer.ViewOrientation) is { } combat)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            combatHud.DrawCombat(state.Batch, combat, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // THE KILL FEED.
        if (TickObserver is ISessionScoreboard feedSource && feedSource.KillFeed is { Count: > 0 } feed
            && _remasteredHud is { IsReady: true } feedHud)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            feedHud.DrawKillFeed(state.Batch, feed, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // THE LINK AND THE TALK: what was said, your own line, who is talking, and the room's marks.
        string? poorLink = TickObserver is ISessionScoreboard linkScoreboard && linkScoreboard.PoorConnection ? "Poor connection to the host" : null;
        // Empty when there is no scoreboard source or no current scoreboard, so the name lookup
        // below still works.
        ScoreboardLine[] talkLines = TickObserver is ISessionScoreboard talkScoreboard ? talkScoreboard.CurrentScoreboard?.Lines.ToArray() ?? [] : [];
        // A negative talker id is the local player, shown as "You"; other ids take their name from
        // the scoreboard lines, and a null name becomes "Teammate".
        string[] talkers = Talking().Select(e => e >= 0 ? talkLines.FirstOrDefault(l => l.Entity == e).Name ?? "Teammate" : "You").ToArray();
        if (_remasteredHud is { IsReady: true } linkPresenter && Talk is not null)
        {
            (IReadOnlyList<HudChatLine> heard, HudChatEntry chatShown, IReadOnlyList<HudMark> pointMarks) = CoopTalkShown();
            IReadOnlyList<HudMark> marksNow = ModePointMarks(pointMarks);
            // The batch is opened only when there is something to show: heard lines, marks, an
            // open chat entry, a poor-link notice or talkers.
            if (heard.Count > 0 || marksNow.Count > 0 || _chatEntry is not null || poorLink is not null || talkers.Length > 0)
            {
                _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
                state.Batch.Begin();
                linkPresenter.DrawCoopTalk(state.Batch, heard, chatShown, poorLink, talkers, marksNow,
                    ref eye, horizontalTangent, aspectRatio, SafeWindowWidth, SafeWindowHeight);
                state.Batch.End();
            }
        }

        // THE WORLD'S NAME TAGS.
        if (_remasteredHud is { IsReady: true } tagPresenter
            && _soldiers?.NameTags() is { Count: > 0 } tags)
        {
            _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
            state.Batch.Begin();
            tagPresenter.DrawNameTags(state.Batch, tags, ref eye, horizontalTangent, aspectRatio, SafeWindowWidth, SafeWindowHeight);
            state.Batch.End();
        }

        // Mission messages appear here only while scenes play; otherwise the title HUD shows them
        // through ShowMissionMessages.
        if (_mission.Scenes?.IsPlaying ?? false)
        {
            IMissionObjectives? missionProgress = _mission.Progress;
            if (missionProgress is not null)
            {
                _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
                state.Batch.Begin();
                if (_hud is { IsReady: true } statusHud)
                {
                    // The scale grows with window height but never drops below 1: a height of 1080
                    // gives 1080 / 480 × 0.87 ≈ 1.96, and 480 gives 0.87, which is clamped to 1.
                    statusHud.DrawStatusMessages(state.Batch, missionProgress.DisplayedMessages, _window.Width, _window.Height, MathF.Max(1f, _window.Height / 480f * 0.87f));
                }
                else if (_messages is { IsReady: true } messages)
                {
                    // This is the fallback when the status HUD is not ready.
                    messages.Draw(state.Batch, missionProgress.DisplayedMessages, _window.Width, _window.Height, 0f);
                }

                state.Batch.End();
            }
        }

        DrawTouchControls(state);
        DrawCutsceneSkip(state);
        // This closes the user interface stage opened above.
        _device.EndStageTiming();
        _debugOverlays.Draw(state, eye, cameraIndoors, horizontalTangent);
    }

    /// <summary>
    /// Returns the talk overlay's marks, plus bomb and site marks when the session mode is "sd" and
    /// has a layout.
    /// </summary>
    private IReadOnlyList<HudMark> ModePointMarks(IReadOnlyList<HudMark> marks)
    {
        // Outside "sd", or without a layout, the same list instance is returned untouched.
        if (TickObserver is not ISessionMode { Mode: "sd" } session || session.Layout is not { } layout)
        {
            return marks;
        }

        // The input is copied so the caller's list is never changed.
        List<HudMark> shown = marks.ToList();
        // A bomb position in the mode report wins: only that mark is added, one metre up, and the
        // site marks are skipped.
        if ((TickObserver as ISessionScoreboard)?.ModeReport?.BombAt is { } bombAt)
        {
            shown.Add(new HudMark(bombAt / TitleUnitsPerMetre + new Vector3d(0d, 0d, 1d), "BOMB", 1f));
            return shown;
        }

        // Otherwise the match HUD's bomb mark is used, half a metre up, and the sites are still
        // listed.
        if (CurrentMatchHud()?.BombMarkAt is { } bombMark)
        {
            shown.Add(new HudMark(bombMark / TitleUnitsPerMetre + new Vector3d(0d, 0d, 0.5), "BOMB", 1f));
        }

        foreach (MpPoint point in layout.Points)
        {
            if (point.Kind == MpPointKind.BombSite)
            {
                // The three position components are read as X, Y, Z, converted from title units to
                // metres and raised 2.5 metres, labelled with the point's Id.
                Vector3d pointMetres = new Vector3d(point.Position[0], point.Position[1], point.Position[2]) / TitleUnitsPerMetre;
                shown.Add(new HudMark(pointMetres + new Vector3d(0d, 0d, 2.5), $"SITE {point.Id}", 1f));
            }
        }

        return shown;
    }
}
