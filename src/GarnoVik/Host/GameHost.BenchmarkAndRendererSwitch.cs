/*
 * Paints the loading card and runs the host's diagnostics, settings checks and renderer switch.
 * The card draws, in one pass, a mission label, a fitted title and a wrapped description while the
 * load sequence is not yet a live scene, plus a status row and progress meter driven by the
 * warm-up state. Benchmark and exit logging read timings from the device and either write a JSON
 * snapshot or log per-stage and per-pass lines. A renderer switch is requested with the current
 * mission, conditions, hour and pose, and each update advances it. Once the switch hands back the
 * consumed request, the loop stores it and stops. A later loop started with a resume record
 * restores the conditions and hour and may hold the handed-over frame.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Engine.Titles;
using GarnoVik.Input;
using GarnoVik.Rendering;
using GarnoVik.Shaders;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Host;

public sealed partial class GameHost : IDisposable
{
    /// <summary>
    /// Every size and offset is multiplied by halfStep, the resolved UI scale, so the layout keeps
    /// its proportions at any window size. The mission label and title block are drawn only before
    /// the scene goes live; the status row and meter are drawn every call.
    /// </summary>
    private void PaintLoadingCard(UiPainter painter, float width, float height, float seconds)
    {
        // Without the shell's fonts there is nothing to draw with, so the card is skipped
        // entirely.
        if (_shellType is not { } type)
        {
            return;
        }

        UiFont body = type.Body;
        float halfStep = UiScale.Resolve(_options.UiScale, _window.Width, _window.Height);
        float loadingOffset = _loadSequence.CardSlide * halfStep;
        float marginX = width * 0.085f;
        float marginBottom = height * 0.1f;
        float titleSize = 112f * halfStep;
        float metaSize = 13f * halfStep;
        float bodySize = (13 + 7) * halfStep;
        // With height 1080 and halfStep 1, the status row starts at 1080 - 108 - 52 = 920.
        float statusTop = height - marginBottom - (52f * halfStep);
        float heading = height * 0.6f + loadingOffset;
        // The title's top sits one cap height (0.85 of its size) above heading, so its caps rest
        // on heading; at height 1080, scale 1 and no slide, heading is 648 and titleTop is about
        // 552.8.
        float titleTop = heading - titleSize * 0.85f;
        if (!_loadSequence.LiveScene)
        {
            // The number is padded to two digits with invariant culture, so mission 7 reads
            // "MISSION 07"; without loading info the label is just "MISSION".
            string mission = _loadingInfo is { } card ? FormattableString.Invariant($"MISSION {card.Number:00}") : "MISSION";
            float labelY = titleTop - 28f * halfStep - type.Mono.LineHeight(metaSize);
            UiVec2 missionEnd = painter.DrawLabel(
                type.Mono, mission, new UiVec2(marginX, labelY), metaSize, CardAccent, letterSpacingEm: 0.28f);
            // DrawLabel returns where the label ended, so the short rule starts 16 units after the
            // mission text and "DEPLOYING" starts 16 units after the 48-unit rule.
            float ruleX = missionEnd.X + 16f * halfStep;
            painter.FillRect(
                new UiRect(
                    ruleX,
                    labelY + type.Mono.LineHeight(metaSize) * 0.5f,
                    48f * halfStep,
                    MathF.Max(1f, halfStep)),
                UiPalette.AccentAt(WheelAudioPitch));
            painter.DrawLabel(
                type.Mono, "DEPLOYING", new UiVec2(ruleX + 64f * halfStep, labelY), metaSize, CardMuted,
                    letterSpacingEm: 0.28f);
        }

        if (!_loadSequence.LiveScene)
        {
            // The name comes from the loading info, then from the pending mission's localized name
            // or its raw name, and otherwise is empty.
            string name = _loadingInfo?.Name
                ?? (_loadingMission is { } pending ? _menuStrings?.Get(pending.Name) ?? pending.Name : string.Empty);
            string caps = name.ToUpperInvariant();
            // The title only shrinks to fit between the margins and never grows. At width 1920 the
            // space is about 1593.6, so a 2000-wide title scales by about 0.797. The Max(1) keeps
            // an empty title from dividing by zero.
            float titleScale = MathF.Min(1f, (width - marginX * 2f) / MathF.Max(1f, UiPainter.MeasureLabel(type.Display, caps, titleSize, 0.01f)));
            float titleFontSize = titleSize * titleScale;
            UiRect titleRect = new(marginX, titleTop, width, titleSize * 0.85f); // the caps' height, not the em box
            painter.DrawLabel(
                type.Display,
                caps,
                new UiVec2(marginX, UiRowStyle.CapsCenterY(type.Display, titleFontSize, titleRect)),
                titleFontSize,
                CardWhite,
                letterSpacingEm: 0.01f);
            // The accent rule's width is capped, then scaled by the card's progress value.
            float ruleWidth = MathF.Min(width * 0.18f, 300f * halfStep) * _loadSequence.Card;
            float ruleY = heading + 18f * halfStep;
            painter.FillRect(
                new UiRect(marginX, ruleY, ruleWidth, 2f * halfStep), CardAccent);
            // A description is drawn only when non-empty, wrapped to 36% of the width and at most
            // three lines.
            if (_loadingInfo is { Description.Length: > 0 } card)
            {
                float lineStep = body.LineHeight(bodySize) * 1.15f;
                float bodyY = ruleY + 24f * halfStep;
                foreach (string line in WrapLines(body, card.Description, bodySize, width * 0.36f, maxLines: 3))
                {
                    painter.DrawText(body, line, new UiVec2(marginX, bodyY), bodySize, UiPalette.TextBody);
                    bodyY += lineStep;
                }
            }
        }

        float markSize = 6f * halfStep;
        // The caption index advances 2.5 times a second and wraps after four: at 1.0 s it is 2, at
        // 1.7 s it is 0. LoadingCaptions therefore needs at least four entries.
        int phase = (int)(seconds * 2.5f) % 4;
        float captionSize = 12f * halfStep;
        painter.FillDiamond(
            new UiVec2(marginX + 3f * halfStep, statusTop + type.Mono.LineHeight(captionSize) * 0.5f),
            markSize, CardAccent);
        painter.DrawLabel(
            type.Mono,
            LoadingCaptions[phase],
            new UiVec2(marginX + 16f * halfStep, statusTop),
            captionSize,
            CardMuted,
            letterSpacingEm: 0.28f);
        // The meter is right-aligned to the right margin and is the narrower of 26% of the width
        // or 460 scaled units.
        float meterWidth = MathF.Min(width * 0.26f, 460f * halfStep);
        float meterRight = width - marginX;
        float meterX = meterRight - meterWidth;
        float meterHeight = 4f * halfStep;
        float meterY = statusTop + 14f * halfStep;
        // Clamping keeps both the fill and the percentage inside the meter even if the warm-up
        // reports out of range.
        float progress = Math.Clamp(_warmUp.Progress, 0f, 1f);
        string stage = _warmUp.IsActive ? _warmUp.Stage : "Preparing";
        float stageSize = 11f * halfStep;
        painter.DrawLabel(
            type.Mono,
            stage.ToUpperInvariant(),
            new UiVec2(meterX, statusTop - 8f * halfStep),
            stageSize,
            CardDim,
            letterSpacingEm: 0.22f);
        // The percentage is truncated, not rounded, so 0.996 shows 99%.
        string readout = string.Create(CultureInfo.InvariantCulture, $"{(int)(progress * 100f)}%");
        float readoutSize = 14f * halfStep;
        float readoutWidth = type.Mono.MeasureWidth(readout, readoutSize);
        // The readout is right-aligned to the meter's end by subtracting its measured width.
        painter.DrawText(type.Mono, readout, new UiVec2(meterRight - readoutWidth, statusTop - 10f * halfStep), readoutSize, CardWhite);
        // The dim track is drawn first so the accent fill covers it.
        painter.FillRect(new UiRect(meterX, meterY, meterWidth, meterHeight), UiPalette.White(0.10f));
        painter.FillRect(new UiRect(meterX, meterY, meterWidth * progress, meterHeight), CardAccent);
        // The sheen position cycles from 0 to 1.35 every 3 seconds (1.35 / 0.45). Its left edge
        // starts 14% before the meter and ends past its right end, so each sweep enters and leaves
        // fully.
        float sheenPosition = (seconds * 0.45f) % 1.35f;
        float sheenWidth = meterWidth * 0.14f;
        float sheenLeft = meterX + (meterWidth * (sheenPosition - 0.14f));
        float sheenRight = MathF.Min(sheenLeft + sheenWidth, meterX + meterWidth);
        sheenLeft = MathF.Max(sheenLeft, meterX);
        // The clipped strip has no width when the sheen lies wholly outside the meter, and then
        // nothing is drawn.
        if (sheenRight > sheenLeft)
        {
            painter.FillGradient(
                new UiRect(sheenLeft, meterY, sheenRight - sheenLeft, meterHeight),
                [new UiGradientStop(0f, UiPalette.White(0f)), new UiGradientStop(0.5f, UiPalette.White(0.55f)), new UiGradientStop(1f, UiPalette.White(0f))]);
        }
    }

    /// <summary>
    /// Greedy word wrap that returns at most maxLines lines. Splitting drops empty entries, so runs
    /// of spaces collapse to one, and empty or all-space text gives an empty list.
    /// </summary>
    private static List<string> WrapLines(UiFont font, string text, float size, float maxWidth, int maxLines)
    {
        List<string> lines = [];
        StringBuilder current = new();
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = current.Length == 0 ? word : current + " " + word;
            // A first word that is wider than maxWidth on its own is still taken whole, so a line
            // never comes back empty; such a line may overflow. Once maxLines - 1 lines are full,
            // every word joins the leftover text, the last line below, where it can be cut and
            // given an ellipsis. With maxLines 3, every word after two full lines joins it.
            if (font.MeasureWidth(candidate, size) <= maxWidth || current.Length == 0 || lines.Count == maxLines - 1)
            {
                current.Clear().Append(candidate);
                continue;
            }

            // The word did not fit, so the line so far is closed and the word starts the next one.
            lines.Add(current.ToString());
            current.Clear().Append(word);
        }

        // The leftover text becomes the last line only if there is still room for a line.
        if (current.Length > 0 && lines.Count < maxLines)
        {
            string text2 = current.ToString();
            // Only the final permitted line can be cut. Characters come off the end one at a time
            // until text plus ellipsis fits or one character is left. Trailing spaces are trimmed
            // before the ellipsis is added.
            if (lines.Count == maxLines - 1 && font.MeasureWidth(text2 + "…", size) > maxWidth)
            {
                while (text2.Length > 1 && font.MeasureWidth(text2 + "…", size) > maxWidth)
                {
                    text2 = text2[..^1];
                }

                text2 = text2.TrimEnd() + "…";
            }

            lines.Add(text2);
        }

        return lines;
    }

    /// <summary>Resolves the loaded title's <c>r_postprocess</c> passes into linked shaders for the post chain.</summary>
    private void LoadModPostPasses()
    {
        // Both pass lists and the device's post chain are emptied first, so loading again never
        // leaves passes from an earlier title.
        _modPasses.Clear();
        _modPassesRunning.Clear();
        _device.SetPostPasses([]);
        foreach (TitlePostPass pass in _titleRuntime?.PostPasses ?? [])
        {
            try
            {
                // If reading or registering a pass throws one of the listed exceptions, only that
                // pass is skipped with a warning; other exceptions propagate.
                ShaderModuleId shader = ShaderCatalog.Register(ExternalShaderModule.Read(pass.ShadersDirectory, pass.Module));
                _modPasses.Add((pass, shader));
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                _logger.Warning("Mods", $"The mod pass '{pass.Name}' is left out: {ex.Message}");
            }
        }

        if (_modPasses.Count > 0)
        {
            _logger.Information("Mods", $"{_modPasses.Count} mod pass(es) registered.");
        }
    }

    /// <summary>
    /// A numeric value is parsed with invariant culture; otherwise "true" or "false" (any case)
    /// gives 1 or 0. An unknown name or unparsable text gives 0. For example, "0.5" gives 0.5 and
    /// "True" gives 1.
    /// </summary>
    private static float SettingValue(string name) =>
        CVarRegistry.Default.TryGet(name, out ICVar? cvar) && cvar is not null
        && float.TryParse(cvar.ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
            ? parsed
            : bool.TryParse(cvar?.ValueText, out bool flag)
                ? flag ? 1f : 0f
                : 0f;

    /// <summary>
    /// Why <paramref name="variable" /> cannot run as configured.
    /// </summary>
    private string SettingUnavailable(string variable)
    {
        IReadOnlyDictionary<ReconstructionKind, string> support = _device.ReconstructionSupport;
        string dlss = support.GetValueOrDefault(ReconstructionKind.UpscalingOnly, string.Empty);
        string dlssg = support.GetValueOrDefault(ReconstructionKind.FrameGeneration, string.Empty);
        // Reconstruction is reported unavailable only when both the upscaling and frame generation
        // entries carry text, and then the upscaling text is returned. Otherwise the result is an
        // empty string.
        string dlssAvailable = dlss.Length > 0 && dlssg.Length > 0 ? dlss : string.Empty;
        return variable switch
        {
            "r_reconstruction" or "r_dlss_quality" => dlssAvailable,
            "r_frame_generation" => _device.FrameGenerationUnavailable,
            "r_low_latency" => _device.LowLatencyUnavailable,
            "r_scale" when _reconstructionActive != ReconstructionKind.Off => "DLSS chooses the render size while it runs; set it with DLSS Quality",
            _ => DisplaySettingUnavailable(variable),
        };
    }

    /// <summary>
    /// The latency mode the device is told to run. While frame generation is on, a level of
    /// <c>Off</c> is lifted to <c>On</c>.
    /// </summary>
    private static LowLatencyMode EffectiveLowLatency()
    {
        LowLatencyMode mode = ReconstructionCVars.LowLatency.Value;
        return ReconstructionCVars.FrameGeneration.Value != FrameGenerationMode.Off && mode == LowLatencyMode.Off ? LowLatencyMode.On : mode;
    }

    private void WriteBenchmarkSnapshot(FrameLoopState state)
    {
        // Without a benchmark path nothing is measured or written.
        if (_options.BenchmarkPath is not { } path)
        {
            return;
        }

        IReadOnlyList<RenderStageTiming> stages = _device.StageTimings();
        FramePerformanceStatistics stats = state.FramePerformance.Statistics();
        GpuFrameTiming gpu = _device.GpuTiming();
        // The allocation report runs only when a starting count was recorded. Frames are floored
        // at 1 to avoid dividing by zero. For example, 52428800 bytes over 1000 frames reads 50.0
        // MB and 51.2 KB/frame. The gc figures are collections per generation since the start.
        if (_benchmarkAllocStart > 0)
        {
            long allocated = GC.GetTotalAllocatedBytes() - _benchmarkAllocStart;
            int frames = Math.Max(1, stats.SampleCount);
            _logger.Warning(
                "Benchmark",
                $"Managed alloc over {frames} measured frames: {allocated / 1048576.0:0.0} MB, {allocated / (double)frames / 1024:0.0} KB/frame; gc {GC.CollectionCount(0) - _benchmarkGcStart.Item1}/{GC.CollectionCount(1) - _benchmarkGcStart.Item2}/{GC.CollectionCount(2) - _benchmarkGcStart.Item3}.");
        }

        GraphicsPreset tier = GraphicsPresetRegistry.Default.Current;
        RenderPerformanceSnapshot snapshot = new(
            tier.ToString(),
            _window.Width,
            _window.Height,
            _device.VSyncEnabled,
            stats.FramesPerSecond,
            stats.AverageMilliseconds,
            stats.OnePercentLowFramesPerSecond,
            stats.P95Milliseconds,
            stats.PeakMilliseconds,
            stats.SampleCount,
            gpu.Milliseconds,
            gpu.P95Milliseconds,
            _device.GpuMeasuredTiming().Milliseconds,
            [.. stages]);
        // The parent directory of the full path is created first. A path with no directory part
        // skips that step.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(snapshot, RenderPerformanceJsonContext.Default.RenderPerformanceSnapshot);
        // Any earlier snapshot at the same path is overwritten.
        File.WriteAllText(path, json);
        _logger.Information("Perf", $"Wrote benchmark snapshot to {Path.GetFullPath(path)}.");
    }

    /// <summary>Lists each stage's average next to its p95 and peak, then each pass and the slowest frames.</summary>
    private void LogStageTimingsAtExit()
    {
        // Logging happens only when the performance-log setting is on.
        if (!FrameCVars.PerformanceLog.Value)
        {
            return;
        }

        IReadOnlyList<RenderStageTiming> timings = _device.StageTimings();
        if (timings.Count == 0)
        {
            _logger.Information("Perf", "No stage timings were collected; the run was too short to resolve a query.");
            return;
        }

        // Counts active stages whose average exceeds their budget; unbudgeted stages are never
        // counted.
        int over = 0;
        foreach (RenderStageTiming timing in timings)
        {
            if (!timing.Active)
            {
                _logger.Information("Perf", $"{timing.Stage,-28} off");
                continue;
            }

            float? budget = RenderBudget.For(timing.Stage);
            bool breached = budget is { } limit && timing.Milliseconds > limit;
            over += breached ? 1 : 0;
            // A stage averaging 2.4 ms against a 2.0 ms budget is tagged "budget 2.0 ms  OVER".
            string tag = budget is { } grade ? $"  budget {grade:0.0} ms{(breached ? "  OVER" : string.Empty)}" : "  (unbudgeted)";
            _logger.Information(
                "Perf",
                $"{timing.Stage,-28} avg {timing.Milliseconds,6:0.000} ms  p95 {timing.P95Milliseconds,6:0.000} ms  peak {timing.PeakMilliseconds,6:0.000} ms{tag}");
        }

        foreach (RenderPassTiming pass in _device.PassTimings())
        {
            _logger.Information(
                "Perf",
                $"  pass {pass.Label,-32} avg {pass.Milliseconds,6:0.000} ms  peak {pass.PeakMilliseconds,7:0.000} ms  ran {pass.FramesRun} frame(s)  [{pass.Stage}]");
        }

        IReadOnlyList<RenderPassTiming> worst = _device.WorstFramePassTimings(0.01, out int worstFrames, out double usualMilliseconds);
        if (worstFrames > 0)
        {
            // Maps each pass label to its overall average so worst-frame times can be compared. A
            // repeated label keeps its last value, and a label missing here counts as 0, so its
            // difference equals its worst time.
            Dictionary<string, double> usual = [];
            foreach (RenderPassTiming pass in _device.PassTimings())
            {
                usual[pass.Label] = pass.Milliseconds;
            }

            _logger.Information("Perf", $"Slowest 1% ({worstFrames} frame(s)): summed GPU avg {usualMilliseconds:0.000} ms.");
            foreach (RenderPassTiming pass in worst)
            {
                double usualThisPass = usual.GetValueOrDefault(pass.Label);
                _logger.Information(
                    "Perf",
                    $"  worst {pass.Label,-32} {pass.Milliseconds,7:0.000} ms  (usually {usualThisPass,6:0.000}, {pass.Milliseconds - usualThisPass,7:0.000})  ran in {pass.FramesRun}/{worstFrames}");
            }
        }

        GpuFrameTiming gpu = _device.GpuTiming();
        _logger.Information(
            "Perf",
            $"GPU total avg {gpu.Milliseconds:0.000} ms  p95 {gpu.P95Milliseconds:0.000} ms  peak {gpu.PeakMilliseconds:0.000} ms of the {1000.0 / 60.0:0.00} ms a 60 Hz frame has; {over} stage(s) over budget.");
    }

    /// <summary>
    /// The state a frame reaches its buttons and axes through. A scripted override comes first;
    /// otherwise it is the window's own state, or an inert still state while the renderer switch
    /// holds or the wheel holds input.
    /// </summary>
    private InputState ViewInput
    {
        get
        {
            if (ScriptedViewInput is { } scripted)
            {
                return scripted;
            }

            return _switch.IsHolding || WheelHoldsInput ? _stillInput : _window.Input;
        }
    }

    /// <summary>co_camerapos input override; null lets ViewInput read the host window.</summary>
    internal InputState? ScriptedViewInput { get; set; }

    /// <summary>
    /// The request the switch consumed, while its loop is winding down: null on every loop a window
    /// closes into, which is the only other way a loop's Launch returns.
    /// </summary>
    public RendererSwitch? RendererSwitchRequest { get; private set; }

    /// <summary>Registers the console command that rebuilds the game on the next graphics API.</summary>
    private void RegisterRendererSwitchCommand(ConsoleSystem console)
    {
        // The command ignores its arguments and prints only when the request is accepted; while a
        // switch is pending it stays silent.
        console.Commands.Add(
            "r_switch_renderer",
            "Rebuilds the game over the next graphics API -- Direct3D 12, Vulkan, WebGPU -- in the same place.",
            _ =>
            {
                if (RequestRendererSwitch(target: null))
                {
                    _.Print("Switching renderer; the game will be back in a moment.");
                }
            });
    }

    /// <summary>
    /// Answers an explicit API choice: the Launcher's list, the Options pane, or the CVar itself.
    /// <c>Auto</c> needs nothing of this class.
    /// </summary>
    private void OnRendererSettingChanged()
    {
        if (_options.Renderer == RendererBackend.Auto)
        {
            return;
        }

        // A switch is requested only when the resolved choice differs from the backend this loop
        // runs.
        RendererBackend chosen = RendererBackends.Resolve(DisplayCVars.Renderer.Value);
        if (chosen != _options.Renderer)
        {
            RequestRendererSwitch(chosen);
        }
    }

    /// <summary>Captures the loop's scene and parks for a successor; false while one is already pending.</summary>
    private bool RequestRendererSwitch(RendererBackend? target)
    {
        // At most one switch is pending at a time; later requests are refused until it resolves.
        if (_switch.IsPending)
        {
            return false;
        }

        // Off a mission the id is 0, and the hour and pose come back as -1 and null. ReceiverLabel
        // is "settings" only for an explicit target with no mission.
        _switch.Request(new RendererSwitch(
            _session.Mission?.Id ?? 0,
            _conditions,
            SwitchedHour(),
            CurrentPose(),
            Frame: null,
            Target: target,
            ReceiverLabel: target is not null && _session.Mission is null ? "settings" : null));
        return true;
    }

    /// <summary>Each update sends the window's size, then reads its answer; the consumed value is the whole handoff.</summary>
    private void AdvanceRendererSwitch()
    {
        // Returns null until the switch is ready to hand over. Then the request is kept for the
        // caller and the loop is asked to stop.
        RendererSwitch? consumed = _switch.Advance(_window.Width, _window.Height);
        if (consumed is null)
        {
            return;
        }

        RendererSwitchRequest = consumed;
        _stopRequested = true;
    }

    /// <summary>The hour handed to the receiver; -1 off a mission.</summary>
    private float SwitchedHour()
    {
        if (_session.Mission is null)
        {
            return -1f;
        }

        // With the day/night cycle on, the live cycle hour is used; otherwise it is the fixed
        // time-of-day setting.
        return ExposureCVars.DayNightCycle.Value ? _timeOfDay.DayNight.TimeHours : ExposureCVars.TimeOfDay.Value;
    }

    /// <summary>The first person pose when one is running, the camera otherwise; null off a mission, which has neither to resume.</summary>
    private RendererSwitchPose? CurrentPose()
    {
        if (_session.Mission is null)
        {
            return null;
        }

        if (_playerMode && HostedPlayer is { } player)
        {
            // The player's position is divided by TitleUnitsPerMetre, while the camera position
            // below is passed unchanged.
            return new RendererSwitchPose(player.Body.Position / TitleUnitsPerMetre, player.Body.Yaw, player.Body.Pitch, ThirdPerson: false);
        }

        // On a mission with no player mode and no camera, there is no pose to hand over.
        return _camera is { } camera ? new RendererSwitchPose(camera.Position, camera.Yaw, camera.Pitch, ThirdPerson: true) : null;
    }

    /// <summary>
    /// A loop taken over from a switch: restores its conditions and hour, and holds the handed-over
    /// frame when there is one.
    /// </summary>
    private void ResumeConditions()
    {
        if (_options.Resume is not { } resume)
        {
            return;
        }

        _conditions = resume.Conditions;
        // A negative hour, such as the -1 sent off a mission, falls back to the conditions' start
        // hour.
        ExposureCVars.TimeOfDay.Value = resume.TimeHours >= 0 ? resume.TimeHours : resume.Conditions.StartHour;
        if (resume.Frame is { } frame)
        {
            // The frame is held at this loop's current window size.
            _switch.HoldResumeFrame(frame, _window.Width, _window.Height);
        }
    }
}
