/*
 * Handles per-frame HUD and scoreboard work for the host. UpdateScoreboard decides each frame
 * whether the scoreboard is up, switches the mouse pointer in and out, and runs a two-click
 * confirmation before kicking a player. ScoreboardHand reads that same pointer and pending-removal
 * state to build the board's controls. ResolveFrameHud works out the HUD visibility flags, ticks
 * the interaction prompt and finds binocular targets, writing them into the FrameView; HudFrame
 * packages frame data for the mission HUD overlay and creates that overlay on first use.
 * GuestMissionMessages refills a reused list, and DrawModHudOverlays draws the registered overlays
 * inside one batch.
 */
using System.IO.Compression;
using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Time;
using FentaTec.Frontend;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Hosting;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Host.Diagnostics;
using FentaTec.Host.Multiplayer;
using FentaTec.Host.Services;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Rhi;
using FentaTec.UI.Text;


namespace FentaTec.Host;

public sealed partial class GameHost : IDisposable
{
    private void UpdateScoreboard()
    {
        // Session-only; and never while a menu has the cursor.
        _scoreboardUp = TickObserver is ISessionScoreboard && !_menuFlow.MenuMode && ScoreboardHeld();

        // When the board goes down, the cursor is re-locked only if pointer mode had been switched
        // on. The pending removal is cleared so that reopening the board needs two fresh clicks.
        if (!_scoreboardUp)
        {
            if (_scoreboardPointer)
            {
                _scoreboardPointer = false;
                _window.CursorLocked = true;
            }
            _confirmingRemoval = null;
            return;
        }

        // The first click of a hold switches the pointer in and is swallowed, so
        // opening the board never fires a weapon.
        if (!_scoreboardPointer)
        {
            // Either button arms pointer mode. The method returns whether or not a click arrived,
            // so until one does the board shows without a pointer.
            if (_window.Input.Mouse.WasPressed(MouseButton.Left) || _window.Input.Mouse.WasPressed(MouseButton.Right))
            {
                _scoreboardPointer = true;
                _window.CursorLocked = false;
                _window.Input.Captured = true;
            }
            return;
        }

        // Kicking is offered only in a hosted session and only on a left click.
        if (TickObserver is HostedSession session && _window.Input.Mouse.WasPressed(MouseButton.Left))
        {
            var presenter = _remasteredHud;
            if (presenter is not null)
            {
                var x = _window.Input.Mouse.X;
                var y = _window.Input.Mouse.Y;
                // Each button is (entity, x, y, width, height), with inclusive edges; a button at
                // (100, 50, 20, 10) is hit by x=110, y=55. The cast to a nullable tuple makes
                // FirstOrDefault return null on a miss instead of a zeroed tuple.
                var button = presenter.ScoreboardRemoveButtons.Cast<(int, float, float, float, float)?>().FirstOrDefault(
                    b => x >= b!.Value.Item2 && x <= b!.Value.Item2 + b!.Value.Item4 && y >= b!.Value.Item3 && y <= b!.Value.Item3 + b!.Value.Item5);
                // A miss clears the pending removal. A first click on an entity arms it, and a
                // click on a different entity re-arms to that one. Only a second click on the same
                // entity goes on to kick.
                if (button is null)
                    _confirmingRemoval = null;
                else if (_confirmingRemoval != button.Value.Item1)
                    _confirmingRemoval = button.Value.Item1;
                else
                {
                    var line = session.CurrentScoreboard?.Lines.FirstOrDefault(l => l.Entity == button.Value.Item1);
                    // The kick goes by player name. If no scoreboard line matches or its name is
                    // empty, the entity stays armed.
                    if (line is not null && !string.IsNullOrEmpty(line.Value.Name))
                    {
                        session.Kick(line.Value.Name);
                        _confirmingRemoval = null;
                    }
                }
            }
        }

        // Input is marked captured every frame while pointer mode is active, not only on clicks.
        _window.Input.Captured = true;
    }

    /// <summary>
    /// Null while pointer mode is off, so the board gets no interactive controls. Only hosted
    /// sessions get removable entities, and only those with ids above zero.
    /// </summary>
    private ScoreboardControls ScoreboardHand(Scoreboard board) => !_scoreboardPointer
        ? null
        : new ScoreboardControls(
            TickObserver is HostedSession
                ? board.Lines.Where(l => l.Entity > 0).Select(l => l.Entity).ToHashSet()
                : new HashSet<int>(),
            _window.Input.Mouse.X,
            _window.Input.Mouse.Y,
            _confirmingRemoval);

    /// <summary>True while the profile's bound scoreboard key is held.</summary>
    // Empty PROFILE.CFG name means SUBSYS.C's init fallback instead.
    private bool ScoreboardHeld()
    {
        var bound = _configuration.Active;
        if (PlayerProfileInputBindings.BoundKeyName(bound, "Scoreboard") is null)
            bound = null;
        return PlayerProfileInputBindings.IsDown(bound, _window.Input, "Scoreboard");
    }

    // Frame-loop stores: the presenters own the full HUD view; GameHost supplies raw state.
    private void ResolveFrameHud(ref FrameView view)
    {
        var sight = view.Sight;
        var smooth = view.SmoothPresentation;
        var blend = view.TickBlend;
        var eye = view.Eye;

        // Presentation-only RemasterHUD draw switch; simulation remains byte-stable.
        var remasterHud = RemasteredHudPresentation.UsesRemasteredHud(HudCVars.RemasteredHud.Value);
        var remasteredOptics = RemasteredOpticsUp();
        var tacticalMessages = RemasteredHudPresentation.UsesTacticalMessages(remasterHud, HudCVars.TacticalMessages.Value);
        // Every condition must hold. A null Viewpoint or a scene that is playing hides the player
        // HUD.
        var showPlayerHud = _playerMode
            && !_computerOpen
            && !_entry.IsCameraActive
            && _mission.Scenes?.IsPlaying != true
            && Viewpoint?.IsDeathViewActive != true
            && !_demoWatched.HasValue
            && (Viewpoint?.HasPlayerHud ?? false);
        var showFirstPersonHud = showPlayerHud && (Viewpoint?.HasFirstPersonHud ?? false);
        var showViewModel = showFirstPersonHud && (Viewpoint?.ShowsViewModel ?? true);
        var worldInteractionPrompt = InteractionPromptPresentation.UsesWorldPrompt(
            remasterHud,
            HudCVars.InteractionPrompt.Value);
        var now = _loop.TimeSource.Milliseconds;
        // The frame gap is clamped to 0–0.1 s. A 250 ms stall yields 0.1, and a clock that steps
        // backwards yields 0.
        var deltaSeconds = Math.Clamp(
            (now - _lastInteractionPromptMilliseconds) / 1000f, 0f, 0.1f);
        _lastInteractionPromptMilliseconds = now;
        // The prompt is updated every frame, with null when it is hidden. It samples at the tick
        // blend only under smooth presentation, otherwise at 1.
        _interactionPrompt.Update(
            worldInteractionPrompt && showPlayerHud
                ? Viewpoint?.InteractionPrompt(smooth ? blend : 1f)
                : null,
            deltaSeconds);

        // The zoom fraction is 0 when there is no viewpoint.
        var binocularRangeZoom = Viewpoint?.BinocularZoomIn(sight.TanX) ?? 0f;
        // This interpolates linearly between the two CVars: a range of 100, a zoomed range of 300
        // and a zoom of 0.5 give 200. Without remastered optics the range is infinite, so distance
        // removes no targets.
        var binocularRangeMetres = remasteredOptics
            ? HudCVars.BinocularRange.Value
            + (HudCVars.BinocularRangeZoomed.Value - HudCVars.BinocularRange.Value) * binocularRangeZoom
            : float.PositiveInfinity;
        // BINO.C's mission-binocular target cages: soldiers nearer than the
        // current binocular range.
        IReadOnlyList<EnemyOverlayBox> binocularTargets = (showFirstPersonHud && (Viewpoint?.IsBinocularsOpen ?? false) || TitleBinocularsOpen)
            && _soldiers is { } hostedMissionSoldiers
            ? hostedMissionSoldiers.BinocularTargets(
                eye,
                view.HorizontalTangent,
                _window.Width,
                _window.Height,
                _loop.Clock.Now,
                binocularRangeMetres,
                _loop.Clock.TickCount)
            : Array.Empty<EnemyOverlayBox>();

        // The results go back through the ref parameter for later frame stages.
        view.RemasterHud = remasterHud;
        view.RemasteredOptics = remasteredOptics;
        view.TacticalMessages = tacticalMessages;
        view.ShowPlayerHud = showPlayerHud;
        view.ShowFirstPersonHud = showFirstPersonHud;
        view.ShowViewModel = showViewModel;
        view.WorldInteractionPrompt = worldInteractionPrompt;
        view.BinocularTargets = binocularTargets;
    }

    private MissionHudFrame HudFrame(
        bool remasterHud,
        bool remasteredOptics,
        bool showFirstPersonHud,
        bool showPlayerHud,
        bool tacticalMessages,
        bool worldInteractionPrompt,
        IReadOnlyList<EnemyOverlayBox> binocularTargets,
        float? binocularRangeMetres)
    {
        // The overlay is created on the first call and reused after that.
        if (_hudOverlay is null)
        {
            var request = new MissionPresentationRequest(_device, _hosted, _logger);
            _hudOverlay = _presentation.Presenters.Create<MissionPresentationRequest, FentaTec.Presentation.IMissionHudOverlay>(ref request);
        }

        // There are two scales. The first passes the options value through as it is, while the
        // last treats 0 as unset.
        return new MissionHudFrame(
            _window.Width,
            _window.Height,
            SafeWindowWidth,
            SafeWindowHeight,
            UiScale.Resolve(_options.UiScale, _window.Width, _window.Height),
            _loop.Clock.TickCount,
            _binocularOptics.Seconds,
            RemasterHud: remasterHud,
            RemasteredOptics: remasteredOptics,
            ShowFirstPersonHud: showFirstPersonHud,
            ShowPlayerHud: showPlayerHud,
            TacticalMessages: tacticalMessages,
            WorldInteractionPrompt: worldInteractionPrompt,
            BinocularTargets: binocularTargets,
            BinocularRangeMetres: binocularRangeMetres,
            _hud,
            _remasteredHud,
            // The retail HUD scale falls back to its CVar when the options leave it unset.
            UiScale.Resolve(
                _options.UiScale != 0
                    ? _options.UiScale
                    : HudCVars.RetailHudScale.Value,
                _window.Width,
                _window.Height));
    }

    private List<StatusMessageDisplay> GuestMissionMessages()
    {
        // The same list instance is cleared and returned on each call. Its contents are valid only
        // until the next call.
        _guestMessages.Clear();

        // A guest player without an own mission player reads the active
        // mission's displayed messages.
        if (!_mission.HasOwnPlayer && _mission.Progress is { } products)
            _guestMessages.AddRange(products.DisplayedMessages);
        return _guestMessages;
    }

    private void DrawModHudOverlays(FrameLoopState state, in FrameView view)
    {
        // Nothing is drawn when no overlays are registered, outside player mode, while the
        // computer is open, or while a scene plays.
        if (_hudOverlays.Count == 0
            || !_playerMode
            || _computerOpen
            || _mission.Scenes?.IsPlaying == true)
            return;

        // Without a shell type body the overlays have no type to draw with, so the method returns.
        var type = _shellType?.Body;
        if (type is null)
            return;

        // The projection uses the safe window size, while the painter's layout and the frame use
        // the full window size.
        _device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        var painter = state.Batch.Create(
            new LayoutContext(_window.Width, _window.Height),
            backdrop: null);
        var frame = new HudOverlayFrame(
            painter,
            type,
            _window.Width,
            _window.Height,
            view.Eye,
            view.Projection,
            _loop.Clock.TickCount);
        // Overlays run in list order and share one frame passed by ref.
        foreach (var overlay in _hudOverlays)
            overlay.Draw(ref frame);
        // The batch is ended only after every overlay has drawn into it.
        state.Batch.End();
    }
}
