using FentaTec.Core.Configuration;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Titles;
using FentaTec.Formats.Textures;
using FentaTec.Frontend;
using FentaTec.Frontend.Saves;
using FentaTec.Game.Config;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Host.Titles;
using FentaTec.Input;
using FentaTec.Net;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Hud.Remastered.Touch;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Kit;
using FentaTec.UI.Rhi;
using FentaTec.UI.Screens;
using FentaTec.UI.Widgets;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace FentaTec.Host;

/// <summary>
/// The running game: owns the platform, the frontend, the world and the render pipeline and wires
/// them together.
/// </summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// The missions the shell lists: the campaign's in progression order, then, when the side
    /// campaign catalogue is the one loaded, each side campaign's in its own order. Numbering
    /// starts at one within each campaign.
    /// </summary>
    private List<MissionInfo> ShellMissions()
    {
        List<MissionInfo> missions = [];
        int number = 1;

        foreach (MissionDescriptor mission in _missions.InProgressionOrder())
        {
            missions.Add(ShellMission(mission, number++, campaign: null));
        }

        // Side campaigns are listed only when the side catalogue is the one loaded as the current
        // missions. A side catalogue that is merely present contributes nothing, so the shell
        // never lists missions it cannot start.
        if (_sideCampaigns is { } side && ReferenceEquals(_missions, side))
        {
            foreach (TitleCampaign campaign in side.Campaigns)
            {
                // Numbering restarts for each side campaign. The second mission of any side
                // campaign is shown as 2, whatever came before it.
                number = 1;

                foreach (MissionDescriptor mission in side.InSideCampaignOrder(campaign))
                {
                    missions.Add(ShellMission(mission, number++, campaign.Name));
                }
            }
        }

        // The built list is kept as well as returned, so later lookups see the same numbering the
        // shell was given.
        _shellMissions = missions;

        return missions;
    }

    /// <summary>
    /// One campaign's mission, carrying the record the frontend lists it by; its name and
    /// description are looked up in the menu strings when they are loaded.
    /// </summary>
    private MissionInfo ShellMission(MissionDescriptor descriptor, int number, string? campaign)
    {
        // When no menu strings are loaded, or a key has no entry, the raw descriptor text is shown
        // instead.
        var name = _menuStrings?.Get(descriptor.Name) ?? descriptor.Name;
        var description = _menuStrings?.Get(descriptor.Description) ?? descriptor.Description;

        return new MissionInfo(descriptor.Id, number, name, description, descriptor.BriefingSprite, campaign);
    }

    /// <summary>
    /// The frontend's context: the widget UI's screens, the selectable titles, the title's
    /// missions, the settings registries, the configuration and the saves.
    /// </summary>
    private ShellContext BuildShellContext(IShellHost host, UiTheme theme, SaveSlotStore saves) => new(
        theme,
        host,
        new ScreenStack { Sounds = new ShellSounds(this) },
        TitleCatalogue(),
        ActiveTitle.Id,
        ShellMissions(),
        CVarRegistry.Default,
        GraphicsPresetRegistry.Default,
        _configuration,
        saves);

    /// <summary>
    /// Drops everything built for the current title so the next title builds its own. Forest, water
    /// and weather are disposed; the shadow pass and showcase camera are only released.
    /// </summary>
    private void ReleaseTitleScopedPresentation()
    {
        _forest?.Dispose();
        _forest = null;
        _water?.Dispose();
        _water = null;
        _retailWeather?.Dispose();
        _retailWeather = null;
        _shadowPass = null;
        _showcaseCamera = null;
    }

    /// <summary>
    /// The selectable titles, in catalogue order, each with the data root its binding resolved.
    /// </summary>
    private IReadOnlyList<GameProfile> TitleCatalogue() => GameProfileResolver.BuildCatalogue(
        ActiveTitle,
        _gamePath,
        environmentPath: null,
        fallbackPath: null,
        pathFor: title => _titles.TryResolve(title, out TitleBinding? binding) ? binding.DataRoot : null);

    /// <summary>Applies the freshly scanned overrides; the report the frontend shows.</summary>
    private int ApplyOverrideChange(out string report)
    {
        // Only when at least one registered resource actually changed are textures, ground and
        // lighting caches reloaded. A rescan that swaps nothing leaves them alone.
        int changed = _resources.ReapplyOverrides();
        report = $"{changed} registered resource(s) swapped, {_resources.OverriddenCount} now standing in.";

        if (changed > 0)
        {
            _world?.ReloadTextures();

            // The report says whether the ground was reloaded too, since that needs a terrain, a
            // mission and a decodable atlas.
            report += ReloadTerrainTiles() ? " Textures and ground reloaded." : " Textures reloaded.";
            // The lighting surface cache is built from the old textures, so it is discarded after
            // they are swapped.
            _gi.DiscardSurfaceCache();
        }

        return changed;
    }

    /// <summary>
    /// Re-reads the mission's ground tile atlas through the override index. False when there is
    /// no terrain or mission, no atlas behind it, or the file does not decode.
    /// </summary>
    private bool ReloadTerrainTiles()
    {
        if (_terrain is null || _session.Mission is not { } mission)
        {
            return false;
        }

        // The atlas path is the mission's terrain base path with ".tex" appended, resolved through
        // the override index.
        if (!_resources.TryLoad(mission.TerrainBasePath + ".tex", out ReadOnlyMemory<byte> bytes))
        {
            return false;
        }

        try
        {
            _terrain.ReloadTiles(TexAtlasFile.Read(bytes));

            return true;
        }
        catch (TextureFormatException ex)
        {
            _logger.Warning("Overrides", $"The ground atlas did not decode: {ex.Message}");

            return false;
        }
    }

    /// <summary>
    /// The running title's gameplay rules: the standing gameplay when one is set, else the hosted
    /// title's.
    /// </summary>
    private ITitleGameplay? Gameplay => _standingGameplay ?? _hosted;

    /// <summary>
    /// The running title's player module; null when the title has none.
    /// </summary>
    private ITitlePlayer? TitlePlayer => _titleFeatures?.Player;

    private ITitleWorldModelPresenter? TitleWorldModelPresenter => _titleArms as ITitleWorldModelPresenter;

    private void ForgetTitleInput()
    {
        _titleMouseX = 0f;
        _titleMouseY = 0f;
        _titlePressed = PlayerAction.None;
        _titleExtraPressed = 0;
    }

    /// <summary>
    /// The input the title player reads: a still state while a pause menu that does not pause the
    /// game or the touch editor stands, else the scripted view input when there is one, else the
    /// window's.
    /// </summary>
    private InputState TitleInput =>
        (_menuFlow.PauseMenu && !MenuPausesGame) || _touchEditor.IsOpen
            ? _stillInput
            : ScriptedViewInput ?? _window.Input;

    /// <summary>
    /// Gathers the input the running title player is sampled through: the active profile's own
    /// bindings, plus the title's own bindings when it has gameplay rules.
    /// </summary>
    private void GatherTitleInput()
    {
        // Mouse and wheel deltas accumulate over every rendered frame until a game tick consumes
        // them. With three frames per tick of 2, 3 and 1 pixels, the tick sees 6.
        _titleMouseX += TitleInput.Mouse.DeltaX;
        _titleMouseY += TitleInput.Mouse.DeltaY;
        _titleWheel += TitleInput.Mouse.WheelDelta;

        if (_titleFeatures?.Look is { } look)
        {
            // Look smoothing runs only with smooth presentation on and lockstep off. Otherwise any
            // partial look is discarded, so the tick alone moves the view.
            if (FrameCVars.SmoothPresentation.Value && !_options.Lockstep)
            {
                var profile = _configuration.Active;
                look.GatherLook(TitleInput.Mouse.DeltaX, TitleInput.Mouse.DeltaY,
                    profile?.MouseSensitivity ?? VoiceWallGain, profile?.InvertMouse ?? false);
            }
            else
            {
                look.ResetLook();
            }
        }

        foreach (var (_, action) in PlayerInputBindings.All)
        {
            if (PlayerProfileInputBindings.WasPressed(_configuration.Active, TitleInput, PlayerInputBindings.ConfigName(action)))
            {
                // Presses are ORed in and kept until the next title tick. A press landing on a
                // frame between ticks is not lost.
                _titlePressed |= action;
            }
        }

        if (Gameplay is { } gameplay)
        {
            _titleExtraPressed |= TitleInputBindings.Sample(_configuration.Active, TitleInput, gameplay.InputBindings, pressed: true);
        }
    }

    /// <summary>
    /// Ticks the running title's player module once per game tick while walking and no host
    /// cutscene plays, and measures how long the tick took.
    /// </summary>
    /// <returns>Whether the title controls the player this tick; false is the fly camera's tick.</returns>
    private bool TickTitlePlayer()
    {
        // Without a title player module the host's own player or the fly camera takes the tick.
        if (TitlePlayer is not { } player)
        {
            return false;
        }

        // The title still owns the player here, so true is returned, but no tick is made. This
        // covers a second call in the same game tick, flying, or a host cutscene playing.
        if (_mission.PlayerTicked
            || !_playerMode
            || (_mission.Scenes?.IsPlaying ?? false))
        {
            return true;
        }

        // Set before ticking, so anything re-entering this method in the same game tick returns
        // early.
        _mission.PlayerTicked = true;
        var inputCommands = PlayerAction.None;

        foreach (var (_, action) in PlayerInputBindings.All)
        {
            if (PlayerProfileInputBindings.IsDown(_configuration.Active, TitleInput, PlayerInputBindings.ConfigName(action)))
            {
                inputCommands |= action;
            }
        }

        // Controls held from the console land on the action flags too.
        inputCommands |= _titleScriptHeld;

        var wheelHeld = WheelHoldsInput || (_computerOpen && TitleUsesMissionComputer);

        if (wheelHeld)
        {
            // While the wheel or the title's mission computer holds the input, the title player
            // sees released controls and no pending look.
            inputCommands = PlayerAction.None;

            // Clearing the pending mouse totals is what gives the title player no look while the
            // wheel or computer holds the input.
            ForgetTitleInput();
        }

        var profile = _configuration.Active;
        var gameplay = Gameplay;

        // Actions the title's own bindings replace are not passed on as player commands.
        var replacedActions = gameplay is not null
            ? TitleInputBindings.ReplacedActions(gameplay.InputBindings)
            : PlayerAction.None;

        if (TitleUsesMissionComputer)
        {
            // A title with its own mission computer opens it itself, so the host's map-computer
            // action is never passed through.
            replacedActions |= PlayerAction.MapComputer;
        }

        var started = Stopwatch.GetTimestamp();
        // Replicated titles are ticked without the observer; every other title gets its before and
        // after hooks around the tick.
        var observer = _hosted is IReplicatedTitle ? null : TickObserver;
        observer?.BeforeTitleTick(player);

        var playerInput = new TitlePlayerInput(
            MouseX: _titleMouseX,
            MouseY: _titleMouseY,
            Held: inputCommands & ~replacedActions,
            Pressed: _titlePressed & ~replacedActions,
            MouseSensitivity: profile?.MouseSensitivity ?? VoiceWallGain,
            InvertMouse: profile?.InvertMouse ?? false,
            BreakCutscene: TitleBreakKey(),
            UnfilteredMouse: FrameCVars.SmoothPresentation.Value && !_options.Lockstep,
            TitleHeld: wheelHeld || gameplay is null
                ? 0ul
                : TitleInputBindings.Sample(profile, TitleInput, gameplay.InputBindings, pressed: false),
            TitlePressed: _titleExtraPressed,
            Raw: SampleRawKeys());

        player.Tick(playerInput);

        observer?.AfterTitleTick(player);

        // The presentation state is captured right after the tick, so frames between ticks
        // interpolate from this tick's result.
        _titlePresentation.CaptureTick(_titleFeatures);

        // Elapsed time covers the observer hooks and the tick. The mean and maximum are reported
        // by the title_presentation command.
        var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        _titleTickMilliseconds += elapsed;
        _titleTickMaximumMilliseconds = Math.Max(_titleTickMaximumMilliseconds, elapsed);
        _titleMeasuredTicks++;

        // Pending look and presses are cleared only after the tick consumed them.
        ForgetTitleInput();

        // The wheel total is cleared apart from the other input because SampleRawKeys reads it
        // during the tick. Clearing it earlier would lose WheelUp and WheelDown.
        _titleWheel = 0f;

        return true;
    }

    /// <summary>
    /// The fixed keys the title's screens read: the left and right mouse buttons, the wheel's
    /// direction this tick, the arrow keys, return, home and either control key, on top of any
    /// keys held from the console.
    /// </summary>
    private TitleRawKeys SampleRawKeys()
    {
        var keyboard = TitleInput.Keyboard;
        var mouse = TitleInput.Mouse;
        // Keys held from the console seed the set, so they stay down whatever the devices report.
        var keys = _titleScriptRaw;

        if (mouse.IsDown(MouseButton.Left))
        {
            keys |= TitleRawKeys.MouseLeft;
        }

        if (mouse.IsDown(MouseButton.Right))
        {
            keys |= TitleRawKeys.MouseRight;
        }

        // Only the wheel's direction this tick is reported, not how far it turned.
        if (_titleWheel > 0f)
        {
            keys |= TitleRawKeys.WheelUp;
        }

        if (_titleWheel < 0f)
        {
            keys |= TitleRawKeys.WheelDown;
        }

        if (keyboard.IsDown(KeyCode.Up))
        {
            keys |= TitleRawKeys.Up;
        }

        if (keyboard.IsDown(KeyCode.Down))
        {
            keys |= TitleRawKeys.Down;
        }

        if (keyboard.IsDown(KeyCode.Left))
        {
            keys |= TitleRawKeys.Left;
        }

        if (keyboard.IsDown(KeyCode.Right))
        {
            keys |= TitleRawKeys.Right;
        }

        if (keyboard.IsDown(KeyCode.Return))
        {
            keys |= TitleRawKeys.Enter;
        }

        if (keyboard.IsDown(KeyCode.Home))
        {
            // Home is reported under the Keypad7 flag.
            keys |= TitleRawKeys.Home;
        }

        if (keyboard.IsDown(KeyCode.LeftControl) || keyboard.IsDown(KeyCode.RightControl))
        {
            keys |= TitleRawKeys.Control;
        }

        return keys;
    }

    /// <summary>
    /// Restores any missing title binding in every profile from the title's extra bindings.
    /// </summary>
    private void RestoreTitleInputBindings()
    {
        var extras = ExtraBindings;

        foreach (var profile in _configuration.Profiles)
        {
            TitleInputBindings.RestoreMissing(profile, extras);
        }
    }

    /// <summary>
    /// Hands the look to the player module's preview while walking with nothing else owning the
    /// view, and resets the module's look when it does not own it.
    /// </summary>
    private void PresentTitleLook(bool smooth)
    {
        var profile = _configuration.Active;
        // The preview owns the look only when smoothing is on and the player walks. The mission
        // computer, the entry camera and the failed menu must all be closed.
        var owned = smooth && _playerMode && !_computerOpen && !_entry.IsCameraActive && !_session.FailedMenu;

        if (!owned)
        {
            _titleFeatures?.Look?.ResetLook();
        }

        // Without a look module that can preview, the preview is cleared and the last ticked view
        // is shown.
        _titlePresentation.SetLookPreview(owned && (_titleFeatures?.Look is { CanPreviewLook: true } look)
            ? look.PreviewLook(_titleMouseX, _titleMouseY,
                profile?.MouseSensitivity ?? VoiceWallGain, profile?.InvertMouse ?? false)
            : null);
    }

    /// <summary>
    /// Whether this tick's game-break request is honoured: when cutscenes are off, while a
    /// cutscene skip is breaking, or when the environment asks for it.
    /// </summary>
    private bool TitleBreakKey() =>
        !_options.PlayCutscenes
        || _cutsceneSkip.Breaking
        || string.Equals(Environment.GetEnvironmentVariable("FENTATEC_BREAK_CUTSCENE"), "1", StringComparison.Ordinal);

    private void RegisterTitlePlayerCommands(ConsoleSystem console)
    {
        console.Commands.Add("menu_action",
            "Runs an expression through the retail menus, as an entry's script runs.",
            context =>
            {
                var menus = _retailMenus;

                if (menus is null)
                {
                    context.Print("The retail menus are not running.");

                    return;
                }

                // The command is refused while the co-op cheat lock is held.
                if (PlayerCheatLock.IsHeld)
                {
                    context.Error("menu_action is off in co-op.");

                    return;
                }

                menus.RunAction(string.Join(' ', context.Arguments));
            },
            "<expression...>");

        console.Commands.Add("title_ai",
            "Reports title guards' AI startup, script, graph and animation state.",
            context =>
            {
                if (_titleFeatures?.Diagnostics is not { } diagnostics)
                {
                    context.Print("The active title player exposes no actor diagnostics.");

                    return;
                }

                foreach (var line in diagnostics.DescribeActors())
                {
                    context.Print(line);
                }
            },
            "");

        console.Commands.Add("title_presentation",
            "Reports the active build, title camera smoothing gates and measured title tick cost.",
            context =>
            {
                context.Print($"Game directory: {AppContext.BaseDirectory}; process: {Environment.ProcessPath}");

                var player = TitlePlayer;

                if (player is null)
                {
                    context.Print("No title player is active; the host player or fly camera supplies the view.");

                    return;
                }

                context.Print(
                    $"r_smooth={FrameCVars.SmoothPresentation.Value}, lockstep={_options.Lockstep}, " +
                    $"walking={_playerMode}, computer={_computerOpen}, entry={_entry.IsCameraActive}, " +
                    $"hostCutscene={_mission.Scenes?.IsPlaying ?? false}, titleCutscene={player.IsCutscenePlaying}, " +
                    $"canPreview={_titleFeatures?.Look is { CanPreviewLook: true }}, " +
                    $"lastGameplayLiveLook={_titleLastLiveLook}, lastGameplayCameraMatches={_titleLastCameraMatches}");
                context.Print(string.Create(CultureInfo.InvariantCulture,
                    $"blend={_titlePresentationBlend:F4}, pendingMouse=({_titleMouseX:F3},{_titleMouseY:F3}), " +
                    $"ticks={_loop.Clock.TickCount}, renders={_loop.Clock.FrameCount}, " +
                    $"titleTickMs mean={_titleTickMilliseconds / Math.Max(1, _titleMeasuredTicks):F3} max={_titleTickMaximumMilliseconds:F3} samples={_titleMeasuredTicks}"));
                _pacing.Report("title_presentation");
            },
            "");

        console.Commands.Add("title_hold",
            "Holds the title player's controls as if their keys were down: action names (Fire, Reload, MoveUp, ...), the fixed keys a title's screens read (Up, Enter, MouseLeft, WheelUp, ...) or none. Not in the original.",
            context =>
            {
                var held = PlayerAction.None;
                var raw = TitleRawKeys.None;

                // No arguments, or only "none", clear every console hold. An unknown word aborts
                // before anything is stored, leaving the previous holds in place.
                for (var index = 0; index < context.Count; index++)
                {
                    if (string.Equals(context[index], "none", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Player actions are tried first, so a name present in both enums is held as
                    // an action.
                    if (Enum.TryParse(context[index], ignoreCase: true, out PlayerAction action))
                    {
                        held |= action;
                    }
                    else if (Enum.TryParse(context[index], ignoreCase: true, out TitleRawKeys key))
                    {
                        raw |= key;
                    }
                    else
                    {
                        context.Warn($"'{context[index]}' is neither a player action nor a fixed key.");

                        return;
                    }
                }

                _titleScriptHeld = held;
                _titleScriptRaw = raw;
                context.Print($"Title player holds {held}, keys {raw}.");
            },
            "<action ...|none>");
    }

    /// <summary>
    /// Draws the title module's first-person arms while walking, outside the mission computer, the
    /// entry camera and host cutscenes.
    /// </summary>
    private void DrawTitleFirstPerson(in Camera3D eye)
    {
        if (_titleFeatures?.FirstPerson is not { } arms
            || _titleArms is not { } presenter
            || !_playerMode
            || _computerOpen
            || _entry.IsCameraActive
            || (_mission.Scenes?.IsPlaying ?? false)
            || _titlePresentation.FirstPerson(_titlePresentationBlend) is not { } view)
        {
            return;
        }

        // Arms get their own depth range and first-person geometry state. The flag is set back to
        // false after the draw so world geometry is not drawn in that state.
        ViewModelDepth.Begin(_device);
        _device.SetFirstPersonGeometry(true);

        presenter.Draw(
            view,
            eye,
            ViewModelProjection.Create(view.ObjectFieldOfView, FarPlane, (float)_window.Width / Math.Max(1, _window.Height)));

        _device.SetFirstPersonGeometry(false);
    }

    private void DrawTitleWorldModels(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is not { } modules || TitleWorldModelPresenter is not { } presenter)
        {
            return;
        }

        // The world presenter follows the active model detail level on every draw.
        presenter.Lod = ActiveModelLod();

        // Detail is biased down while the title plays a cutscene.
        presenter.LodBiasHeld = TitlePlayer?.IsCutscenePlaying == true;

        presenter.DrawWorld(modules.WorldModels, eye, projection, _titlePresentationBlend);
        presenter.DrawWorldSprites(modules.WorldSprites, eye, projection);
    }

    private void DrawTitleParticles(in Camera3D eye, in Matrix4f projection, float blend)
    {
        // Explosions and particles are each drawn only when the title exposes them.
        if (_titleFeatures?.WorldModels?.Explosions is { } explosions
            && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawExplosions(explosions, eye, projection, blend);
        }

        if (_titleFeatures?.WorldModels?.Particles is { } particles
            && TitleWorldModelPresenter is { } particlePresenter)
        {
            particlePresenter.DrawParticles(particles, eye, projection, blend);
        }
    }

    private void DrawTitleMuzzleFlashes(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is not null && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawWorldMuzzleFlashes(eye, projection);
        }
    }

    /// <summary>
    /// Craters and scorch marks on the ground.
    /// </summary>
    private void DrawTitleGroundDecals(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is { } modules && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawGroundDecals(modules.GroundDecals, eye, projection);
        }
    }

    private static Camera3D TitleCamera(ITitlePlayer player)
    {
        var eye = player.EyePosition;

        return new Camera3D(
            new Vector3d(eye.X / TitleUnitsPerMetre, eye.Y / TitleUnitsPerMetre, eye.Z / TitleUnitsPerMetre),
            player.ViewOrientation);
    }

    /// <summary>
    /// Switches between the free camera and the running title's player: walking places the player
    /// at the camera when the title can place it; flying moves the camera to the player's eye.
    /// </summary>
    private void ToggleTitlePlayer()
    {
        if (TitlePlayer is not { } player || _camera is null)
        {
            return;
        }

        _playerMode = !_playerMode;

        if (!_playerMode)
        {
            var eyeView = TitleCamera(player);
            // The third orientation row is the view's forward direction. Yaw is measured from +Y
            // towards +X: forward (1,0,0) gives yaw π/2, and (0,1,0) gives yaw 0.
            var forward = eyeView.Orientation.Row3;

            _camera.MoveTo(
                eyeView.Position,
                yaw: MathF.Atan2(forward.X, forward.Y),
                pitch: MathF.Asin(Math.Clamp(forward.Z, -1f, 1f)));
        }
        else if (_titleFeatures?.Placement is { } placement)
        {
            // The camera position is scaled back into title units before the title places its
            // player there.
            if (!placement.TryPlace(_camera.Position * TitleUnitsPerMetre, _camera.Yaw))
            {
                // No ground under the camera: stay with the free camera.
                _playerMode = false;
                _logger.Warning("Player", "Cannot stand here; staying with the free camera.");
            }
            else
            {
                // Presentation restarts from the placed player, with a blend of 1. The first
                // frames then show the new position instead of interpolating from the old one.
                _titlePresentation.Reset(_titleFeatures);
                _titlePresentationBlend = 1f;
            }
        }

        // Input gathered under the previous mode is dropped, so switching does not fire or turn
        // with stale presses or deltas.
        ForgetTitleInput();
        _titleFeatures?.Look?.ResetLook();
        _logger.Information("Player", _playerMode ? "Walking." : "Flying.");
    }

    /// <summary>
    /// The input a touch button presses each tick, named by its PlayerAction; null for buttons
    /// that press none.
    /// </summary>
    private static string? TouchAction(TouchButton button) => button switch
    {
        TouchButton.Fire => nameof(PlayerAction.Fire),
        TouchButton.Scope => nameof(PlayerAction.AlternateFire),
        TouchButton.Reload => nameof(PlayerAction.Reload),
        TouchButton.Jump => nameof(PlayerAction.Jump),
        TouchButton.Crouch => nameof(PlayerAction.Crouch),
        TouchButton.Use => nameof(PlayerAction.Activate),
        TouchButton.Weapon => nameof(PlayerAction.NextWeapon),
        TouchButton.Peek => nameof(PlayerAction.Peek),
        TouchButton.Binoculars => nameof(PlayerAction.Binoculars),
        TouchButton.ZoomIn => nameof(PlayerAction.ZoomIn),
        TouchButton.ZoomOut => nameof(PlayerAction.ZoomOut),
        TouchButton.Map => nameof(PlayerAction.MapComputer),
        TouchButton.Scoreboard => nameof(PlayerAction.Scoreboard),
        TouchButton.Buy => nameof(PlayerAction.BuyMenu),
        TouchButton.Drop => nameof(PlayerAction.DropWeapon),
        TouchButton.Flashlight => nameof(PlayerAction.Flashlight),
        TouchButton.WalkRun => nameof(PlayerAction.ToggleWalkRun),
        TouchButton.PreviousWeapon => nameof(PlayerAction.PreviousWeapon),
        TouchButton.WeaponWheel => nameof(PlayerAction.WeaponWheel),
        _ => null,
    };
}
