/*
 * Turns touch-screen input into the same keyboard and mouse state the rest of the host reads, and
 * holds several smaller per-frame helpers that sit beside it. Each frame ApplyTouchControls builds
 * the set of keys and buttons touch wants, then compares it with what touch pressed last frame, so
 * that only changes are sent and keys held on a real keyboard are not released. The weapon wheel
 * is split in two: SteerWeaponWheel opens, steers or closes it from raw look input and marks the
 * frame as steered, and FinishWeaponWheel cancels an unsteered wheel and turns its openness into
 * slowed game and audio time. Other helpers play hit sounds from shot-tally changes, push weather
 * settings, build and release the shelter height texture, draw modal toggle rows and react to
 * window resizes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Game.Config;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Host.Audio;
using GarnoVik.Input;
using GarnoVik.Platform;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Hud.Remastered;
using GarnoVik.Presentation.Hud.Remastered.Touch;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Kit;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Starts when the class is first used and runs for the life of the process.
    /// </summary>
    private static readonly Stopwatch HostUptime = Stopwatch.StartNew();
    private static readonly GarnoVik.Core.Graphics.Bgra32 SkipInk = GarnoVik.Core.Graphics.Bgra32.FromRgb(236, 235, 230);
    private static readonly GarnoVik.Core.Graphics.Bgra32 SkipShadow = GarnoVik.Core.Graphics.Bgra32.FromRgba(0, 0, 0, 160);
    private static readonly GarnoVik.Core.Graphics.Bgra32 SkipTrack = GarnoVik.Core.Graphics.Bgra32.FromRgba(236, 235, 230, 70);

    /// <summary>
    /// Only the exact value "1" turns this on; any other value, or the variable being unset, leaves
    /// it off.
    /// </summary>
    private static readonly bool LogStageTimes = Environment.GetEnvironmentVariable("GarnoVik_STAGE_TIMES") is "1";

    private static readonly GarnoVik.Core.Graphics.Bgra32 CardWhite = UiPalette.Text;
    private static readonly GarnoVik.Core.Graphics.Bgra32 CardAccent = UiPalette.Accent;
    private static readonly GarnoVik.Core.Graphics.Bgra32 CardMuted = UiPalette.TextSecondary;
    private static readonly GarnoVik.Core.Graphics.Bgra32 CardDim = UiPalette.TextMuted;
    /// <summary>
    /// Indexed in turn to show zero to three trailing dots.
    /// </summary>
    private static readonly string[] LoadingCaptions = ["LOADING", "LOADING.", "LOADING..", "LOADING..."];

    /// <summary>
    /// In Customize mode the layout is still updated so that buttons can be dragged, but no input
    /// is produced. In Computer mode held buttons become bound actions. In Gameplay mode the stick,
    /// the look area and the pause button are handled as well.
    /// </summary>
    private void ApplyTouchControls(FrameLoopState state)
    {
        // The stick holds a direction past a lower threshold than it takes to start it.
        bool Hold(bool held, float along) => along > (held ? 0.22f : GiExposureWarmupRate);

        InputState input = this._window.Input;
        if (!input.Touch.InUse || this._window.Width <= 0 || this._window.Height <= 0)
        {
            return;
        }

        TouchControlMode mode = this.CurrentTouchMode();
        this._touchControls.Update(input.Touch, mode, new LayoutContext(this._window.Width, this._window.Height, null, default, 1f, 1f));
        if (mode == TouchControlMode.Customize)
        {
            return;
        }

        // The wanted sets are rebuilt from nothing each frame. The diff further down compares them
        // with _touchKeys and _touchButtons, which hold what touch pressed last frame.
        this._touchKeysWanted.Clear();
        this._touchButtonsWanted.Clear();
        PlayerProfile? profile = this._configuration.Active;

        if (mode == TouchControlMode.Computer)
        {
            foreach (TouchButton button in this._touchControls.Held)
            {
                string? action = this.TouchAction(button);
                if (action != null)
                {
                    this.Want(profile, action);
                }
            }
        }

        if (mode == TouchControlMode.Gameplay)
        {
            foreach (TouchButton button in this._touchControls.Held)
            {
                if (button == TouchButton.Pause)
                {
                    // Pausing needs every gate to pass: no menu, computer or failure screen
                    // already up, no cutscene playing, menus allowed, and a shell and a mission
                    // present. Otherwise the press does nothing.
                    if (!this._menuFlow.PauseMenu && !this._computerOpen && !this._session.FailedMenu
                        && this._mission.Cutscenes?.IsPlaying != true && this._mission.MenusEnabled
                        && state.Shell is not null && this._session.Mission is not null)
                    {
                        this._menuFlow.MenuMode = true;
                        this._menuFlow.PauseMenu = true;
                        state.Shell.OpenPauseMenu();
                        this.HostedPlayer?.HoldStill();
                        this._window.CursorLocked = false;
                        this._logger.Information("Menu", "Paused via touch button.");
                    }
                }
                else
                {
                    string? action = this.TouchAction(button);
                    if (action != null)
                    {
                        this.Want(profile, action);
                    }
                }
            }

            UiVec2 stick = this._touchControls.Stick;
            // Tuple order is up, down, left, right, with negative Y meaning up. For example, if up
            // is already held and stick.Y is -0.3, then along is 0.3, which is above 0.22, so up
            // stays held.
            this._touchStickHeld = (
                Hold(this._touchStickHeld.Item1, -stick.Y),
                Hold(this._touchStickHeld.Item2, stick.Y),
                Hold(this._touchStickHeld.Item3, -stick.X),
                Hold(this._touchStickHeld.Item4, stick.X));
            if (this._touchStickHeld.Item1)
            {
                this.Want(profile, "MoveUp");
            }
            if (this._touchStickHeld.Item2)
            {
                this.Want(profile, "MoveDown");
            }
            if (this._touchStickHeld.Item3)
            {
                this.Want(profile, "MoveLeft");
            }
            if (this._touchStickHeld.Item4)
            {
                this.Want(profile, "MoveRight");
            }

            UiVec2 look = this._touchControls.Look;
            // Look drag is fed in as relative mouse motion, so it turns the camera the same way a
            // mouse would.
            if (look.X != 0f || look.Y != 0f)
            {
                input.Mouse.AddMotion(look.X, look.Y);
            }
        }

        // While a finger acts as the pointer, the cursor follows it and the left button is wanted.
        // Lifting the finger releases the button through the diff below.
        if (this._touchControls.Pointer is { } pointer)
        {
            input.Mouse.SetPosition(pointer.At.X, pointer.At.Y);
            if (mode == TouchControlMode.Computer && this.TacticalComputer is null && this._mapComputer?.Pointer is { } computer)
            {
                this.SteerComputerPointer(input, pointer, computer, profile);
            }
            this._touchButtonsWanted.Add(MouseButton.Left);
        }

        // Only releases keys that touch itself pressed last frame, so a key held on a physical
        // keyboard is left alone.
        foreach (KeyCode key in this._touchKeys)
        {
            if (!this._touchKeysWanted.Contains(key))
            {
                input.Keyboard.SetKey(key, false);
            }
        }
        foreach (KeyCode key in this._touchKeysWanted)
        {
            if (!this._touchKeys.Contains(key))
            {
                input.Keyboard.SetKey(key, true);
            }
        }
        foreach (MouseButton button in this._touchButtons)
        {
            if (!this._touchButtonsWanted.Contains(button))
            {
                input.Mouse.SetButton(button, false);
            }
        }
        foreach (MouseButton button in this._touchButtonsWanted)
        {
            if (!this._touchButtons.Contains(button))
            {
                input.Mouse.SetButton(button, true);
            }
        }

        // Remembers this frame's wanted state as the baseline for the next frame's diff.
        this._touchKeys.Clear();
        this._touchKeys.UnionWith(this._touchKeysWanted);
        this._touchButtons.Clear();
        this._touchButtons.UnionWith(this._touchButtonsWanted);
    }

    /// <summary>
    /// Moves the map computer's pointer by feeding mouse counts instead of setting a position. The
    /// counts are scaled so the pointer lands under the finger whatever the sensitivity.
    /// </summary>
    private void SteerComputerPointer(InputState input, TouchPointer finger, ComputerPointer computer, PlayerProfile? profile)
    {
        // UI scale is floored at 1. Sensitivity is floored at 0.05, and 0.4 is used when there is
        // no profile. With a computer 255 units wide and sensitivity 0.4, countsPerUnit is 510 /
        // 102 = 5.
        float scale = Math.Max(1, UiScale.Resolve(this._options.UiScale, this._window.Width, this._window.Height));
        float sensitivity = MathF.Max(0.05f, profile?.MouseSensitivity ?? 0.4f);
        float countsPerUnit = 510f / (MathF.Max(1f, computer.Width) * sensitivity);
        // While dragging, only the finger's movement since last frame is passed on, as relative
        // motion.
        if (computer.Dragging)
        {
            input.Mouse.AddMotion(finger.Delta.X / scale * countsPerUnit, finger.Delta.Y / scale * countsPerUnit);
            return;
        }

        // Otherwise the finger's absolute position is turned into counts from the computer's
        // origin, and motion is added to close the gap to the counts already applied. For example,
        // with the finger at x 300, scale 2, computer.X 100 and 5 counts per unit, the target is
        // 250; if _computerCountsX is 200, the motion added is 50.
        float targetX = (finger.At.X / scale - computer.X) * countsPerUnit;
        float targetY = (finger.At.Y / scale - computer.Y) * countsPerUnit;
        input.Mouse.AddMotion(targetX - this._computerCountsX, targetY - this._computerCountsY);
    }

    /// <summary>
    /// Looks up what the profile binds to an action. A mouse binding goes into the wanted buttons
    /// and a key binding into the wanted keys. Actions with no binding are ignored.
    /// </summary>
    private void Want(PlayerProfile? profile, string action)
    {
        KeyCode key = default;
        MouseButton? button = default;
        if (!PlayerProfileInputBindings.TryBoundControl(profile, action, ref key, ref button))
        {
            return;
        }

        if (button is { } mouseButton)
        {
            this._touchButtonsWanted.Add(mouseButton);
            return;
        }

        this._touchKeysWanted.Add(key);
    }

    private void DrawTouchControls(FrameLoopState state)
    {
        // Draws when touch is in use or while customizing, and only in the three modes that show
        // on-screen controls.
        if ((!this._window.Input.Touch.InUse && !TouchControls.IsCustomizing)
            || this._touchControls.Mode is not (TouchControlMode.Gameplay or TouchControlMode.Computer or TouchControlMode.Customize))
        {
            return;
        }

        // Theme, icons and model come from the HUD overlay first, then the title HUD. If neither
        // provides them, nulls are passed to the renderer.
        ITouchHudSource? source = this._hudOverlay as ITouchHudSource ?? this._titleHud as ITouchHudSource;
        this._device.Set2DProjection(SafeWindowWidth, SafeWindowHeight);
        state.Batch.Begin();
        TouchControlsRenderer.Draw(
            state.Batch,
            new LayoutContext(this._window.Width, this._window.Height, null, default, 1f, 1f),
            this._touchControls,
            source?.Theme,
            source?.Icons,
            source?.Model,
            this._shellType?.Heading);
        state.Batch.End();
    }

    /// <summary>
    /// Prefers the title player; the hosted player is used only when the title player does not
    /// offer a wheel.
    /// </summary>
    private IWeaponWheelPlayer? WheelPlayer => this.TitlePlayer as IWeaponWheelPlayer ?? this.HostedPlayer as IWeaponWheelPlayer;

    private bool WheelHoldsInput => this.WheelPlayer?.Wheel.IsOpen ?? false;

    /// <summary>
    /// Returns true only on frames when the wheel takes the raw look input. On the release frame it
    /// closes the wheel and returns false.
    /// </summary>
    private bool SteerWeaponWheel(float rawX, float rawY)
    {
        if (!HudCVars.RemasteredHud.Value || this._mission.IsPlayerDead || this.WheelPlayer is not { } player)
        {
            return false;
        }

        WeaponWheel wheel = player.Wheel;
        bool held = PlayerProfileInputBindings.IsDown(this._configuration.Active, this._window.Input, PlayerInputBindings.ConfigName(PlayerAction.WeaponWheel));
        // A closed wheel opens only while the wheel binding is held and there is at least one
        // choice, starting at the current one.
        if (!wheel.IsOpen)
        {
            if (!held)
            {
                return false;
            }

            (IReadOnlyList<string> choices, int current) = player.WheelChoices();
            if (choices.Count == 0)
            {
                return false;
            }

            wheel.Open(choices.Count, current);
        }
        else if (!held)
        {
            // On release, the closed index is checked against the choices fetched again, so an
            // out-of-range index picks nothing and plays no sound.
            int chosen = wheel.Close();
            IReadOnlyList<string> choices = player.WheelChoices().Item1;
            if (chosen >= 0 && chosen < choices.Count)
            {
                player.ChooseFromWheel(choices[chosen]);
                this.PlayWheelSound("remaster.wheel.choose", 0.8f);
            }
            return false;
        }

        // Marks the wheel as steered this frame. FinishWeaponWheel reads this flag and cancels a
        // wheel that was left open without steering.
        this._wheelSteered = true;
        if (wheel.Steer(rawX, rawY))
        {
            this.PlayWheelSound("remaster.wheel.tick", 0.55f);
        }
        return true;
    }

    private void FinishWeaponWheel(float elapsed)
    {
        WeaponWheel? wheel = this.WheelPlayer?.Wheel;
        // Catches frames when SteerWeaponWheel returned early, for example with the remastered HUD
        // off or the player dead, so an open wheel is cancelled instead of left hanging.
        if (wheel is not null && wheel.IsOpen && !this._wheelSteered)
        {
            wheel.Cancel();
        }
        this._wheelSteered = false;
        wheel?.Animate(elapsed);

        // An open wheel slows the world; the time it takes out is carried to the next frame.
        float openness = this._options.Lockstep ? 0f : wheel?.Openness ?? 0f;
        // Lockstep forces openness to zero, so time is never warped there. Example: fully open,
        // with elapsed 0.016, gives 16 × 0.8 = 12.8 ms lost plus carry. 12 ms goes to the clock
        // and 0.8 is carried over. The carry is dropped once the wheel is fully closed.
        float timeScale = 1f - 0.8f * openness;
        float lostMilliseconds = elapsed * 1000f * (1f - timeScale) + this._wheelTimeCarry;
        int wholeMilliseconds = (int)lostMilliseconds;
        this._wheelTimeCarry = openness > 0f ? lostMilliseconds - wholeMilliseconds : 0f;
        this._loop.Clock.TimeAdjustMilliseconds = wholeMilliseconds;
        // Audio is slowed less than game time, down to 0.6 when fully open, against 0.2 for time.
        this._audioOut.Device.SetTimeWarp(1f - 0.39999998f * openness, openness);
    }

    /// <summary>
    /// Also used for hit sounds, so the fixed playback values here apply to both.
    /// </summary>
    private void PlayWheelSound(string name, float gain)
    {
        this._audioOut.Sounds?.PlayExternal(name, null, gain, 180, 1f, 2f, 60f);
    }

    /// <summary>
    /// Plays sounds when the player's shot tally shows new hits or kills since the last frame.
    /// </summary>
    private void PlayHitSounds()
    {
        ShotTally? tally = (this.TitlePlayer as IShotTallySource)?.PlayerShots ?? (this._hosted as IShotTallySource)?.PlayerShots;
        if (tally is null)
        {
            this._heardTally = null;
            return;
        }

        // A new tally object only sets the baseline, so counts gathered before it was seen never
        // trigger sounds.
        if (!ReferenceEquals(tally, this._heardTally))
        {
            this._heardTally = tally;
            this._heardHits = tally.Hits;
            this._heardKills = tally.Kills;
            return;
        }

        if (HudCVars.HitSounds.Value && HudCVars.Crosshair.Value)
        {
            this.PlayHitPools(HitSounds.Current, tally);
        }
        // The baseline is moved on even when sounds are off, so turning them on later does not
        // replay old hits.
        this._heardHits = tally.Hits;
        this._heardKills = tally.Kills;
    }

    private void PlayHitPools(HitSoundFolder folder, ShotTally tally)
    {
        // A kill outranks a hit, and a headshot kill uses its own pool. Each impact pool then adds
        // one random sound of its own.
        bool killed = tally.Kills > this._heardKills;
        if (!killed && tally.Hits <= this._heardHits)
        {
            return;
        }

        this.PlayOneOf(killed ? (tally.LastKillHead ? folder.HeadshotKill : folder.Kill) : folder.Hit);
        foreach (IReadOnlyList<string> pool in folder.Impacts)
        {
            this.PlayOneOf(pool);
        }
    }

    private void PlayOneOf(IReadOnlyList<string> pool)
    {
        // An empty pool plays nothing.
        if (pool.Count > 0)
        {
            this.PlayWheelSound(pool[Random.Shared.Next(pool.Count)], 1f);
        }
    }

    private void ApplyWeatherSettings()
    {
        // Rain and snow get the same settings; each decides for itself what the chosen kind means
        // for it.
        WeatherKind kind = this._conditions.WeatherStyle(WeatherCVars.WeatherStyle.Value);
        bool force = WeatherCVars.WeatherForce.Value || this._conditions.ForcesWeather;
        this._rain?.ApplySettings(WeatherCVars.WeatherEnabled.Value, kind, WeatherCVars.WeatherSpeed.Value, force);
        this._snow?.ApplySettings(WeatherCVars.WeatherEnabled.Value, kind, WeatherCVars.WeatherSpeed.Value, force);

        StormRenderer? storm = this._storm;
        if (storm is not null)
        {
            bool rains = this._rain?.IsWeatherEnabled ?? false;
            // The storm can only be enabled when the rain renderer reports weather enabled and the
            // storm setting is on.
            storm.Enabled = rains && WeatherCVars.Storm.Value;
            storm.Configure(storm.Settings with { Intensity = WeatherCVars.StormIntensity.Value, FallSpeedScale = WeatherCVars.WeatherSpeed.Value });
            this._logger.Information("Storm", FormattableString.Invariant(
                $"enabled={storm.Enabled} active={storm.IsActive} rains={rains} r_storm={WeatherCVars.Storm.Value} r_weather_enabled={WeatherCVars.WeatherEnabled.Value} kind={kind} force={force} campaign={this._conditions.Weather}/{this._conditions.TimeOfDay} intensity={WeatherCVars.StormIntensity.Value}"));
        }
    }

    private bool IsCameraInsideBuilding(Vector3d position) => this._shelterField.IsUnderCover(position);

    /// <summary>
    /// Rebuilds the shelter height field for a newly loaded level and uploads it as a texture for
    /// the device to sample.
    /// </summary>
    private void BuildShelterField(WorldScene scene, LoadedMission loaded)
    {
        // Clears the previous field first, so its texture is destroyed before a new one is made.
        this.ReleaseShelterField();
        long started = this._loop.TimeSource.Milliseconds;
        this._shelterField = ShelterHeightField.Build(
            scene.Placements,
            0.5,
            this._titleRuntime.Formats.Collision,
            name => loaded.TryGetModel(name, out MefModel? model) ? model : null);
        // With an empty field nothing is uploaded, and the device keeps the empty shelter map set
        // by ReleaseShelterField.
        if (this._shelterField.IsEmpty)
        {
            this._logger.Information("Shelter", "the level places nothing solid; nothing is sheltered");
            return;
        }

        GarnoVik.Core.Graphics.Bgra32[] encoded = this._shelterField.Encode(out float heightStep);
        // Point filtering and clamping keep each texel tied to exactly one cell, with no blending
        // between neighbouring heights.
        TextureDescription description = new(this._shelterField.Width, this._shelterField.Depth, 1, TextureFilter.Point, TextureAddressMode.Clamp)
        {
            HoldsData = true,
        };
        this._shelterMap = this._device.CreateTexture(ref description, encoded);

        // The transform carries the same origin, cell size, dimensions, lowest height and height
        // step used to encode the texture, so the sampled values can be turned back into heights.
        ShelterMapTransform transform = new(
            (float)this._shelterField.OriginX,
            (float)this._shelterField.OriginY,
            (float)this._shelterField.CellMetres,
            this._shelterField.Width,
            this._shelterField.Depth,
            this._shelterField.LowestZ,
            heightStep,
            0.75f,
            100f);
        this._giRoofTransform = transform;
        this._terrainHeightsGivenTo = null;
        this._device.SetShelterMap(this._shelterMap, ref transform);
        this._logger.Information("Shelter", FormattableString.Invariant(
            $"{this._shelterField.Width}x{this._shelterField.Depth} at {this._shelterField.CellMetres:0.00} m, z {this._shelterField.LowestZ:0.0}..{this._shelterField.HighestZ:0.0}, built in {this._loop.TimeSource.Milliseconds - started} ms"));
    }

    private void ReleaseShelterField()
    {
        // Unbinds the map from the device before destroying the texture, so the device is never
        // left pointing at a freed handle.
        this._giRoofTransform = ShelterMapTransform.None;
        this.ReleaseTerrainRaster();
        this._shelterField = ShelterHeightField.Empty;
        ShelterMapTransform none = ShelterMapTransform.None;
        this._device.SetShelterMap(TextureHandle.None, ref none);
        if (this._shelterMap.IsValid)
        {
            this._device.DestroyTexture(this._shelterMap);
            this._shelterMap = TextureHandle.None;
        }
    }

    /// <summary>
    /// Draws one row of a modal: a title and subtitle on the left, and an ON/OFF button at the
    /// row's right edge.
    /// </summary>
    private void DrawToggleRow(ref ModalPaint paint, ref ModalRows rows, int index, string title, string subtitle, bool active, string activeText = "ON", string inactiveText = "OFF")
    {
        // Rows stack from contentY. For example, index 2 with a row height of 40 starts 80 below
        // contentY.
        float rowY = rows.contentY + index * rows.rowHeight;
        float textX = rows.modalX + 20f * paint.scale;
        // Text needs the shell's fonts and is skipped without them. The button box is drawn either
        // way.
        if (this._shellType is { } type)
        {
            paint.painter.DrawText(type.Heading, title.AsSpan(), new UiVec2(textX, rowY + 4f * paint.scale), 15f * paint.scale, GarnoVik.Core.Graphics.Bgra32.White, UiBlend.Alpha);
            paint.painter.DrawText(type.Mono, subtitle.AsSpan(), new UiVec2(textX, rowY + 25f * paint.scale), 11f * paint.scale, GarnoVik.Core.Graphics.Bgra32.FromRgb(140, 185, 140), UiBlend.Alpha);
        }

        UiRect button = new(rows.btnX, rowY + 4f * paint.scale, rows.btnW, rows.btnH);
        if (active)
        {
            paint.painter.FillRect(button, GarnoVik.Core.Graphics.Bgra32.FromRgb((byte)LoadingPresentIntervalMilliseconds, 160, (byte)EntryTimeSettleFrames), UiBlend.Alpha);
            paint.painter.StrokeRect(button, 1.5f * paint.scale, GarnoVik.Core.Graphics.Bgra32.FromRgb(120, 255, 140), UiBlend.Alpha);
            if (this._shellType is { } activeType)
            {
                paint.painter.DrawText(activeType.Mono, ("[ " + activeText + " ]").AsSpan(), new UiVec2(rows.btnX + 26f * paint.scale, rowY + 13f * paint.scale), 14f * paint.scale, GarnoVik.Core.Graphics.Bgra32.White, UiBlend.Alpha);
            }
        }
        else
        {
            paint.painter.FillRect(button, GarnoVik.Core.Graphics.Bgra32.FromRgba(25, 35, 25, 200), UiBlend.Alpha);
            paint.painter.StrokeRect(button, 1f * paint.scale, GarnoVik.Core.Graphics.Bgra32.FromRgb((byte)EntryTimeSettleFrames, 90, 65), UiBlend.Alpha);
            if (this._shellType is { } inactiveType)
            {
                paint.painter.DrawText(inactiveType.Mono, ("[ " + inactiveText + " ]").AsSpan(), new UiVec2(rows.btnX + 23f * paint.scale, rowY + 13f * paint.scale), 14f * paint.scale, GarnoVik.Core.Graphics.Bgra32.FromRgb(110, 140, 115), UiBlend.Alpha);
            }
        }
    }

    private void App_SwapBatchOption(object middle, GarnoVik.Platform.WindowResizedEventArgs args) => HandleWindowResizer(args.Width, args.Height);

    /// <summary>
    /// Ignores sizes of zero or less. Otherwise it changes the display mode only when it differs,
    /// then resets the viewport and the 2D projection.
    /// </summary>
    private void HandleWindowResizer(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        this._logger.Information("Desktop", $"Framebuffer resize event: {width}x{height}.");

        // Skip the no-op: SizeChanged often arrives with the pixel dimensions already in effect.
        DisplayMode mode = this._device.CurrentMode;
        if (mode.Width != width || mode.Height != height)
        {
            mode.Width = width;
            mode.Height = height;
            this._device.SetMode(ref mode);
        }
        // Viewport = client size; projection = same, for a 1:1 pixel mapping. (Viewport lives on the
        // IDisplayDevice display surface; SetProjection on IDraw2DDevice.)
        Viewport viewport = new Viewport(0, 0, width, height);
        this._device.SetViewport(ref viewport);
        this._device.Set2DProjection(width, height);
    }
 
    private string GetGlInfoRenderer() => this._device.Capabilities.Renderer;
    /// <summary>
    /// Keeps only the first two values of each display mode, as width and height.
    /// </summary>
    private IEnumerable<(int Width, int Height)> GetSwapBatchContext() => this._window.GetDisplayModes().Select(mode => (mode.Item1, mode.Item2));
 
    private void ApplyResolution(int w, int h)
    {
        // In borderless fullscreen the window is exactly the desktop's, so a chosen resolution is
        // not applied to it; only windowed and exclusive modes switch.
        if (this._window.Mode is WindowMode.Borderless)
        {
            this._logger.Information("Config", $"Resolution {w}x{h} was chosen but the window is borderless fullscreen, whose size " +
                "is the desktop's. Run with -window or -fullscreen for it to take effect.");
            return;
        }

        this._window.Resize(w, h);
        this._logger.Information("Config", $"Resolution set to {w}x{h}.");
    }
 
    private void SetDayNightAxis(int axis, float delta) => this._timeOfDay.DayNight.RotateAxis(axis, delta);

    /// <summary>
    /// Appends the milliseconds since the previous mark, after the stage name and separated by
    /// commas, then starts a new lap. For example, with a lap start of 120 and now at 350, it
    /// appends ", name 230".
    /// </summary>
    private static void MarkLoadStage(string stage, ref HandoverAccumulator accum)
    {
        long now = accum.Handover.ElapsedMilliseconds;
        accum.Stages.Append(CultureInfo.InvariantCulture, $"{(accum.Stages.Length == 0 ? "" : ", ")}{stage} {now - accum.LapStart}");
        accum.LapStart = now;
    }

    private FixedFunctionSun? GetAmbientSun() => this._world?.Shading.Sun;
    /// <summary>
    /// Only the Low graphics preset gets a model LOD policy; all other presets get null.
    /// </summary>
    private ModelLodPolicy? _modelLodPolicy() => GraphicsPresetRegistry.Default.Current != GraphicsPreset.Low ? null : this._modelLod;

    // The colour-lookup table belongs to the level being decoded next, else the one already on screen.
    private void _resolveColourLut()
    {
        // Takes the first mission id found: the session's mission, then the menu backdrop's, then
        // the configured start mission.
        int mission = this._session.Mission?.Id ?? this._menuBackdrop.MissionId ?? this._options.StartMission;
        this.ApplyColourLookup(mission);
    }
}
