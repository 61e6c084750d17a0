namespace GarnoVik.Host;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using GarnoVik.Platform;
using GarnoVik.Rendering;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Coordinates;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Geometry;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.IO;
using GarnoVik.Core.Numerics;
using GarnoVik.Core.Titles;
using GarnoVik.Engine.Assets;
using GarnoVik.Engine.Audio;
using GarnoVik.Engine.Flow;
using GarnoVik.Engine.Resources;
using GarnoVik.Formats.Mission;
using GarnoVik.Formats.Textures;
using GarnoVik.Game.Config;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Game.World.Particles;
using GarnoVik.Game.World.Scripting;
using GarnoVik.Input;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Audio;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Formats;
using GarnoVik.Presentation.Hud.Remastered.Touch;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Presentation.Resources;
using GarnoVik.Host.Titles;
using GarnoVik.Host.Configuration;
using GarnoVik.Host.Diagnostics;
using GarnoVik.Host.Services;
using GarnoVik.Game.World.Simulation;
using GarnoVik.Scripting.Strings;

/// <summary>Runs one retail title and its systems.</summary>
public sealed partial class GameHost : IDisposable
{
    /// <summary>The game list: one entry for every supported title, with its data root when it resolves.</summary>
    private IReadOnlyList<GameProfile> TitleCatalogue()
        => GameProfileResolver.BuildCatalogue(ActiveTitle, _gamePath, binaryPath: null, saveFolder: null,
            rootOf: title => _titles.TryResolve(title, out var binding) ? binding.DataRoot : null);

    /// <summary>Re-applies the override folder to the registered resources. When any resource changed, the world's textures are reloaded, the ground too where its atlas decodes, and the lighting's cached surface colours are discarded.</summary>
    private int ApplyOverrideChange(out string report)
    {
        // Only a non-zero count of swapped resources triggers reloads; zero leaves world, ground
        // and lighting untouched.
        var changed = _resources.ReapplyOverrides();
        var overrides = _resources.OverriddenCount;
        report = $"{changed} registered resource(s) swapped, {overrides} now standing in.";
        if (changed > 0)
        {
            _world?.ReloadTextures();
            report += ReloadTerrainTiles() ? " Textures and ground reloaded." : " Textures reloaded.";
            // Lighting caches surface colours taken from textures, so after any swap they are
            // discarded to be sampled again.
            _gi.DiscardSurfaceCache();
        }

        return changed;
    }

    /// <summary>Re-reads the terrain atlas and swaps its tiles in; false when there is no terrain, mission or atlas, or the atlas does not decode.</summary>
    private bool ReloadTerrainTiles()
    {
        // The ground atlas is read from the mission's terrain base path with a ".tex" suffix; a
        // missing terrain, mission or file means there is no ground to reload.
        if (_terrain is null || _session.Mission is not { } mission
            || _resources.TryLoad(mission.TerrainBasePath + ".tex", out var tex) is false)
        {
            return false;
        }

        try
        {
            _terrain.ReloadTiles(TexAtlasFile.Read(tex));
            return true;
        }
        catch (TextureFormatException exception)
        {
            // A bad atlas only logs a warning and leaves the current tiles in place, so one broken
            // override does not stop the reload of the other textures.
            _logger.Warning("Overrides", $"The ground atlas did not decode: {exception.Message}");
            return false;
        }
    }

    /// <summary>The active title's gameplay component: the standing player's when there is one, else the fly-through's.</summary>
    private ITitleGameplay Gameplay => _standingGameplay ?? _gameplay;

    /// <summary>The active title's standing player, when there is one.</summary>
    private ITitlePlayer? TitlePlayer => _titleFeatures?.Player;

    private ITitleWorldModelPresenter? TitleWorldModelPresenter => _titleArms as ITitleWorldModelPresenter;

    /// <summary>Accumulates one render frame's mouse delta and wheel motion beside the keys pressed this frame, so the presses are kept for the next fixed step.</summary>
    private void GatherTitleInput()
    {
        // Mouse motion and wheel are summed here and cleared only once a fixed step has consumed
        // them, so frames rendered between ticks lose no motion.
        _titleMouseX += _window.Input.Mouse.DeltaX;
        _titleMouseY += _window.Input.Mouse.DeltaY;
        _titleWheel += _window.Input.Mouse.WheelDelta;
        if (_titleFeatures?.Look is { } look)
        {
            // Live look follows every render frame only when smooth presentation is on and the
            // loop is not in lockstep; otherwise any look gathered so far is reset so no stale
            // smoothing carries over.
            var titleLive = FrameCVars.SmoothPresentation.Value && !_options.Lockstep;
            if (titleLive)
            {
                var titleProfile = _configuration.Active;
                look.GatherLook(_window.Input.Mouse.DeltaX, _window.Input.Mouse.DeltaY,
                    titleProfile?.MouseSensitivity ?? 0.4f, titleProfile?.InvertMouse ?? false);
            }
            else
            {
                look.ResetLook();
            }
        }
        foreach (var (_, action) in PlayerInputBindings.All)
        {
            // Presses are edges seen in one render frame; OR-ing them into the pending set keeps a
            // tap that starts and ends between two fixed steps.
            if (PlayerProfileInputBindings.WasPressed(_configuration.Active, _window.Input, PlayerInputBindings.ConfigName(action)))
            {
                _titlePressed |= action;
            }
        }
        if (Gameplay is { } titleGameplay)
        {
            // Title-specific bindings are sampled as edges here; their held state is sampled
            // again, without edges, when the player is stepped.
            _titleExtraPressed |= TitleInputBindings.Sample(_configuration.Active, _window.Input,
                titleGameplay.InputBindings, edges: true);
        }
    }

    /// <summary>Drives the active title's standing player one fixed step with the gathered input and measures its cost. False when no title player exists; true without stepping while the player was already ticked, the free camera is active or a cutscene plays.</summary>
    private bool TickTitlePlayer()
    {
        // Stepping the title player consumes the input gathered since the last step, so every
        // return before the step leaves the accumulated mouse, wheel and presses in place for a
        // later tick.
        if (TitlePlayer is not { } player)
        {
            return false;
        }

        // True here still tells the caller a title player owns this step, so no other player or
        // camera is driven; only the stepping itself is skipped.
        if (_mission.PlayerTicked || !_playerMode || _mission.Cutscenes?.IsPlaying is true)
        {
            return true;
        }

        // Set before stepping so a second call within the same fixed step returns early and the
        // player is never ticked twice.
        _mission.PlayerTicked = true;
        var actions = (PlayerAction)0;
        foreach (var (_, bindingAction) in PlayerInputBindings.All)
        {
            if (PlayerProfileInputBindings.IsDown(_configuration.Active, _window.Input, PlayerInputBindings.ConfigName(bindingAction)))
            {
                actions |= bindingAction;
            }
        }

        // Actions held by the title_hold console command act as if their keys were down on every
        // step until cleared with "none".
        actions |= _titleScriptHeld;

        // While the wheel or the mission computer takes the mouse, the player must not walk, turn
        // or fire from the same input, so held actions, pending presses and mouse motion are all
        // dropped for this step.
        var mouseSurface = WheelHoldsInput || (_computerOpen && TitleUsesMissionComputer);
        if (mouseSurface)
        {
            actions = (PlayerAction)0;
            _titlePressed = (PlayerAction)0;
            _titleExtraPressed = 0UL;
            _titleMouseX = 0.0f;
            _titleMouseY = 0.0f;
        }

        var titleProfile = _configuration.Active;
        var titleGameplay = Gameplay;
        // The bindings a script rebound; their stock meanings must not fire too.
        var replaced = titleGameplay is not null
            ? TitleInputBindings.ReplacedActions(titleGameplay.InputBindings)
            : (PlayerAction)0;
        // With the mission computer in use, its key must not also toggle night vision.
        if (TitleUsesMissionComputer)
        {
            replaced |= PlayerAction.NightVision;
        }

        // The cost measured below covers the player step and the presentation capture together, in
        // milliseconds; title_presentation reports the mean over all measured ticks and the worst
        // single tick.
        var costStart = Stopwatch.GetTimestamp();
        player.Tick(new TitlePlayerInput(_titleMouseX, _titleMouseY,
            actions & ~replaced, _titlePressed & ~replaced,
            titleProfile?.MouseSensitivity ?? 0.4f, titleProfile?.InvertMouse ?? false,
            TitleBreakKey(), FrameCVars.SmoothPresentation.Value && !_options.Lockstep,
            !mouseSurface && titleGameplay is not null
                ? (ulong)TitleInputBindings.Sample(titleProfile, _window.Input, titleGameplay.InputBindings,
                    edges: false)
                : 0UL, _titleExtraPressed, SampleRawKeys()));
        // The presentation snapshot is captured right after the step so that render frames blend
        // between consecutive ticks.
        _titlePresentation.CaptureTick(_titleFeatures);
        var costMilliseconds =
            Stopwatch.GetElapsedTime(costStart).TotalMilliseconds;
        _titleTickMilliseconds += costMilliseconds;
        _titleTickMaximumMilliseconds = Math.Max(_titleTickMaximumMilliseconds, costMilliseconds);
        _titleMeasuredTicks++;

        // Clearing only after a completed step keeps input from several render frames summed into
        // one tick; e.g. three frames with DeltaX 2, 3 and 1 reach the player as a mouse motion of
        // 6.
        _titleMouseX = 0.0f;
        _titleMouseY = 0.0f;
        _titleWheel = 0.0f;
        _titlePressed = (PlayerAction)0;
        _titleExtraPressed = 0UL;
        return true;
    }

    /// <summary>The fixed keys a title's screens read this step: mouse buttons, wheel direction, arrow keys, Enter, Home and Control, together with the keys a console command holds.</summary>
    private TitleRawKeys SampleRawKeys()
    {
        var keyboard = _window.Input.Keyboard;
        var mouse = _window.Input.Mouse;
        // Starts from the keys a console command holds, so the real keys below can only add to
        // them.
        var result = _titleScriptRaw;
        if (mouse.IsDown(MouseButton.Left)) result |= TitleRawKeys.MouseLeft;
        if (mouse.IsDown(MouseButton.Right)) result |= TitleRawKeys.MouseRight;
        // The wheel only sets a direction from the motion summed since the last step; a zero total
        // sets neither bit.
        if (_titleWheel > 0.0f) result |= TitleRawKeys.WheelUp;
        if (_titleWheel < 0.0f) result |= TitleRawKeys.WheelDown;
        if (keyboard.IsDown(KeyCode.Up)) result |= TitleRawKeys.Up;
        if (keyboard.IsDown(KeyCode.Down)) result |= TitleRawKeys.Down;
        if (keyboard.IsDown(KeyCode.Left)) result |= TitleRawKeys.Left;
        if (keyboard.IsDown(KeyCode.Right)) result |= TitleRawKeys.Right;
        if (keyboard.IsDown(KeyCode.Return)) result |= TitleRawKeys.Enter;
        if (keyboard.IsDown(KeyCode.Home)) result |= TitleRawKeys.Home;
        if (keyboard.IsDown(KeyCode.LeftControl) || keyboard.IsDown(KeyCode.RightControl)) result |= TitleRawKeys.Control;
        return result;
    }

    /// <summary>Restores, in every profile, the default of each title binding that was left without a key.</summary>
    private void RestoreTitleInputBindings()
    {
        if (Gameplay is not { } gameplay)
            return;
        foreach (var profile in _configuration.Profiles)
            TitleInputBindings.RestoreMissing(profile, gameplay.InputBindings);
    }

    /// <summary>Previews the title player's look with the pending mouse motion while smoothing is on and the player walks freely; otherwise the look is reset and no preview is shown.</summary>
    private void PresentTitleLook(bool smooth)
    {
        var profile = _configuration.Active;
        // Previewing is limited to walking, with the computer, the entry fly-in and the failed
        // menu all closed, since the mouse drives the player only then.
        var extrapolate = smooth && _playerMode && !_computerOpen && !_entry.IsCameraActive && !_session.FailedMenu;
        if (!extrapolate)
        {
            _titleFeatures?.Look?.ResetLook();
        }

        // The preview applies pending mouse motion that the next tick has not consumed yet; null
        // clears any earlier preview.
        _titlePresentation.SetLookPreview(
            extrapolate && _titleFeatures?.Look is { } look && look.CanPreviewLook
                ? look.PreviewLook(_titleMouseX, _titleMouseY,
                    profile?.MouseSensitivity ?? 0.4f, profile?.InvertMouse ?? false)
                : null);
    }

    /// <summary>
    /// Cutscenes are broken when they are disabled, when the skip is held, or when the environment
    /// variable GarnoVik_BREAK_CUTSCENE is exactly "1".
    /// </summary>
    private bool TitleBreakKey()
        => !_options.PlayCutscenes || _cutsceneSkip.Breaking
        || string.Equals(Environment.GetEnvironmentVariable("GarnoVik_BREAK_CUTSCENE"), "1", StringComparison.Ordinal);

    /// <summary>Registers the title player's console commands.</summary>
    private void RegisterTitlePlayerCommands(ConsoleSystem console)
    {
        console.Commands.Add("menu_action", "Runs an expression through the retail menus, as an entry's script runs.",
            context =>
            {
                if (_retailMenus is not { } retailMenus) { context.Print("The retail menus are not running."); return; }
                retailMenus.RunAction(string.Join(' ', context.Arguments));
            }, "<expression...>");
        console.Commands.Add("title_ai", "Reports title guards' AI startup, script, graph and animation state.",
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
            });
        console.Commands.Add("title_presentation",
            "Reports the active build, title camera smoothing gates and measured title tick cost.", context =>
        {
            context.Print("Game directory: " + AppContext.BaseDirectory
                + "; process: " + Environment.ProcessPath);
            if (TitlePlayer is not { } player)
            {
                context.Print("No title player is active; the host player or fly camera supplies the view.");
                return;
            }

            context.Print($"r_smooth={FrameCVars.SmoothPresentation.Value}, "
                + $"lockstep={_options.Lockstep}, "
                + $"walking={_playerMode}, computer={_computerOpen}, entry={_entry.IsCameraActive}, "
                + $"hostCutscene={_mission.Cutscenes?.IsPlaying is true}, "
                + $"titleCutscene={player.IsCutscenePlaying}, "
                + $"canPreview={_titleFeatures?.Look is { CanPreviewLook: true }}, "
                + $"lastGameplayLiveLook={_titleLastLiveLook}, "
                + $"lastGameplayCameraMatches={_titleLastCameraMatches}");
            context.Print(FormattableString.Invariant(
                $"blend={_titlePresentationBlend:F4}, pendingMouse=({_titleMouseX:F3},{_titleMouseY:F3}), "
                + $"ticks={_loop.Clock.TickCount}, renders={_loop.Clock.FrameCount}, "
                + $"titleTickMs mean={_titleTickMilliseconds / Math.Max(1, _titleMeasuredTicks):F3} "
                + $"max={_titleTickMaximumMilliseconds:F3} samples={_titleMeasuredTicks}"));
            _pacing.Report("title_presentation");
        });
        console.Commands.Add("title_hold",
            "Holds the title player's controls as if their keys were down: action names (Fire, Reload, MoveUp, ...), the fixed keys a title's screens read (Up, Enter, MouseLeft, WheelUp, ...) or none. Not in the original.",
            context =>
            {
                var held = (PlayerAction)0;
                var raw = (TitleRawKeys)0;
                // Each argument is tried first as a player action, then as a fixed key; "none"
                // adds nothing, so "none" on its own releases everything.
                for (var argument = 0; argument < context.Count; argument++)
                {
                    if (string.Equals(context[argument], "none", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (Enum.TryParse(context[argument], ignoreCase: true, out PlayerAction action))
                    {
                        held |= action;
                    }
                    else if (Enum.TryParse(context[argument], ignoreCase: true, out TitleRawKeys key))
                    {
                        raw |= key;
                    }
                    else
                    {
                        // One unknown name rejects the whole command and keeps the earlier holds
                        // unchanged.
                        context.Warn($"'{context[argument]}' is neither a player action nor a fixed key.");
                        return;
                    }
                }

                _titleScriptHeld = held;
                _titleScriptRaw = raw;
                context.Print($"Title player holds {held}, keys {raw}.");
            }, "<action ...|none>");
    }

    /// <summary>Draws the title player's first-person weapon; nothing while the player is not walking, the mission computer is open, an entry fly-in or a cutscene is running, or no first-person view is presented.</summary>
    private void DrawTitleFirstPerson(in Camera3D eye)
    {
        if (_titleFeatures?.FirstPerson is null
            || _titleArms is not { } arms
            || !_playerMode || _computerOpen || _entry.IsCameraActive
            || _mission.Cutscenes?.IsPlaying is true
            || _titlePresentation.FirstPerson(_titlePresentationBlend) is not { } visual)
        {
            return;
        }

        // The weapon gets its own depth range and projection, built from its own field of view, so
        // it draws over the world without clipping into nearby walls.
        ViewModelDepth.Begin(_device);
        _device.SetFirstPersonGeometry(true);
        arms.Draw(visual, eye, ViewModelProjection.Create(visual.ObjectFieldOfView, FarPlane));
        _device.SetFirstPersonGeometry(false);
    }

    private void DrawTitleWorldModels(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is not { } module || TitleWorldModelPresenter is not { } presenter)
        {
            return;
        }

        // Model level of detail is applied only under the Medium graphics preset; null turns it
        // off.
        presenter.Lod = GraphicsPresetRegistry.Default.Current == GraphicsPreset.Medium ? _modelLod : null;
        // Level-of-detail bias is held still during the title's cutscenes.
        presenter.LodBiasHeld = TitlePlayer?.IsCutscenePlaying is true;
        presenter.DrawWorld(module.WorldModels, eye, projection, _titlePresentationBlend);
        presenter.DrawWorldSprites(module.WorldSprites, eye, projection);
    }

    private void DrawTitleParticles(in Camera3D eye, in Matrix4f projection, float blend)
    {
        if (_titleFeatures?.WorldModels?.Explosions is { } explosions && TitleWorldModelPresenter is { } smokePresenter)
        {
            smokePresenter.DrawExplosions(explosions, eye, projection, blend);
        }

        if (_titleFeatures?.WorldModels?.Particles is { } particles && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawParticles(particles, eye, projection, blend);
        }
    }

    /// <summary>Draws the muzzle flashes of the title's world models.</summary>
    private void DrawTitleMuzzleFlashes(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is not null && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawWorldMuzzleFlashes(eye, projection);
        }
    }

    private void DrawTitleGroundDecals(in Camera3D eye, in Matrix4f projection)
    {
        if (_titleFeatures?.WorldModels is { } module && TitleWorldModelPresenter is { } presenter)
        {
            presenter.DrawGroundDecals(module.GroundDecals, eye, projection);
        }
    }

    /// <summary>The camera standing at the player's eyes, in metres, with the player's view orientation.</summary>
    private static Camera3D TitleCamera(ITitlePlayer player)
    {
        var eye = player.EyePosition;
        // Title units are divided into metres per axis; the camera's Z is up, matching the yaw and
        // pitch taken from it when flying.
        return new Camera3D(new Vector3d(eye.X / TitleUnitsPerMetre, eye.Y / TitleUnitsPerMetre, eye.Z / TitleUnitsPerMetre), player.ViewOrientation);
    }

    /// <summary>Switches between the fly camera and the title's walking player, carrying the pose across (fly: the player's eye seeds the camera; walk: the camera's spot and heading are handed to <see cref="ITitlePlayerPlacement.TryPlace"/>).</summary>
    private void ToggleTitlePlayer()
    {
        if (TitlePlayer is not { } player || _camera is null)
        {
            return;
        }

        // Flipped first, then restored to flying when the player cannot be placed at the camera's
        // spot.
        _playerMode = !_playerMode;
        if (!_playerMode)
        {
            var eye = TitleCamera(player);
            var forward = eye.Orientation.Row3;
            // Yaw is measured from +Y towards +X in the horizontal plane; pitch comes from the
            // vertical part, clamped to [-1, 1] so rounding cannot push Asin outside its domain
            // and give NaN.
            var yaw = MathF.Atan2(forward.X, forward.Y);
            var pitch = MathF.Asin(Math.Clamp(forward.Z, -1.0f, 1.0f));
            _camera.MoveTo(eye.Position, yaw, pitch);
        }
        else if (_titleFeatures?.Placement is { } placement)
        {
            if (placement.TryPlace(_camera.Position * TitleUnitsPerMetre, _camera.Yaw))
            {
                // After a successful placement the presentation is reset and the blend set to 1,
                // so the first frame shows the new pose and never blends from the old one.
                _titlePresentation.Reset(_titleFeatures);
                _titlePresentationBlend = 1.0f;
            }
            else
            {
                _playerMode = false;
                _logger.Warning("Player", "Cannot stand here; staying with the free camera.");
            }
        }

        // Input gathered in one mode is dropped so it does not move the view right after the
        // switch.
        _titleMouseX = 0.0f;
        _titleMouseY = 0.0f;
        _titlePressed = (PlayerAction)0;
        _titleExtraPressed = 0UL;
        _titleFeatures?.Look?.ResetLook();
        _logger.Information("Player", _playerMode ? "Walking." : "Flying.");
    }

    /// <summary>The touch button's game action - null for buttons without one.</summary>
    private static string? TouchAction(TouchButton button) => button switch
    {
        TouchButton.Fire => nameof(PlayerAction.Fire),
        TouchButton.AlternateFire => nameof(PlayerAction.AlternateFire),
        TouchButton.Reload => nameof(PlayerAction.Reload),
        TouchButton.Jump => nameof(PlayerAction.Jump),
        TouchButton.Crouch => nameof(PlayerAction.Crouch),
        TouchButton.Activate => nameof(PlayerAction.Activate),
        TouchButton.SwitchWeapon => nameof(PlayerAction.NextWeapon),
        TouchButton.Peek => nameof(PlayerAction.Peek),
        TouchButton.Computer => nameof(PlayerAction.MapComputer),
        TouchButton.Binoculars => nameof(PlayerAction.Binoculars),
        TouchButton.ZoomIn => nameof(PlayerAction.ZoomIn),
        TouchButton.ZoomOut => nameof(PlayerAction.ZoomOut),
        TouchButton.Menu => nameof(PlayerAction.MapComputer),
        _ => null,
    };

    /// <summary>The touch layout's mode this frame: the layout editor while customizing, none during cutscenes outside the menus, the computer's while it is open, gameplay while walking, else navigation.</summary>
    private TouchControlMode CurrentTouchMode()
    {
        if (TouchControls.IsCustomizing)
            return TouchControlMode.Layout;
        // While the menus are up they keep their own touch mode even during a cutscene; outside
        // the menus no touch controls show.
        if (!_menuFlow.MenuMode && (_mission.Cutscenes?.IsPlaying is true || TitlePlayer?.IsCutscenePlaying is true))
            return TouchControlMode.None;
        if (_computerOpen && !_menuFlow.MenuMode)
            return TouchControlMode.Computer;
        return _playerMode && !_menuFlow.MenuMode && !_computerOpen && !_session.FailedMenu
            ? TouchControlMode.Gameplay
            : TouchControlMode.Navigation;
    }
}
