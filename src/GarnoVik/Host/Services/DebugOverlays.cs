using GarnoVik.Core.Configuration.Presets;
using GarnoVik.Engine.Resources.ResourceOverrides;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Host.Configuration;
using GarnoVik.Platform;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using System.Diagnostics;

namespace GarnoVik.Host.Services;

/// The developer HUD: the F3 text panel (position, and the object or soldier you are aimed at),
/// the centre crosshair, the per-stage GPU timings with their frame budgets, the rolling CPU-side
/// frame figures, and the sun gizmo. Each is an independent toggle, so any combination can be on
/// at once. This service owns none of the state it shows except its own allocation sampling,
/// which it needs in order to rate the managed allocation it reads here.
internal sealed class DebugOverlays : IHostService, IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IGameWindow _window;
    private readonly HostOptions _options;
    private readonly IGarnoVikLogger _logger;
    private readonly IDebugOverlaysHost _host;

    /// The last allocation sample (total bytes and timestamp) and the smoothed managed
    /// allocation rate in MB/s shown on the performance panel.
    private long _perfAllocBytes;
    private long _perfAllocTicks;
    private double _perfAllocRate;

    public DebugOverlays(IGraphicsDevice device, IGameWindow window, HostOptions options, IGarnoVikLogger logger, IDebugOverlaysHost host)
    {
        _device = device;
        _window = window;
        _options = options;
        _logger = logger;
        _host = host;
    }

    public string Name => "Debug overlays";

    public void Draw(FrameLoopState state, Camera3D eye, bool cameraIndoors)
    {
        // Alpha 220 of 255, so the crosshair lets a little of the scene show through.
        Bgra32 White() => new((byte)255, (byte)255, (byte)255, (byte)220);

        // An axis-aligned white quad, drawn into the batch the caller has already begun.
        void Bar(float x0, float y0, float x1, float y1)
        {
            state.Batch.DrawQuad(TextureHandle.None,
                new Vertex2D(x0, y0, 0f, 0f, White()),
                new Vertex2D(x1, y0, 1f, 0f, White()),
                new Vertex2D(x1, y1, 1f, 1f, White()),
                new Vertex2D(x0, y1, 0f, 1f, White()),
                BlendMode.Alpha);
        }

        var wv = _host.World;
        var ps = _host.Camera;
        // Without a world and a camera nothing is drawn. The one-time world report is also held
        // back until both exist.
        if (wv is null || ps is null)
        {
            return;
        }

        var solids = _host.Solids;
        var soldiers = _host.Soldiers;

        // The sun gizmo is a debugging tool, so it draws independently of the F3 overlay.
        var shownSun = 0f;
        if (_host.SunGizmo.Active)
        {
            // The sun gizmo draws inside its own begin/end and timing scope, so it still works
            // when the F3 panel is off.
            _device.BeginStageTiming(RenderStage.Overlay);
            state.Batch.Begin();
            _host.SunGizmo.Draw(state.Batch);
            state.Batch.End();
            _device.EndStageTiming();
        }

        if (state.ShowDebug)
        {
            var overlay = _host.Overlay;
            if (overlay is { IsReady: true })
            {
                _device.BeginStageTiming(RenderStage.Overlay);

                // The eye pose is in metres; the probes below work in world units, 4096 to the
                // metre, and look 300 m along the view direction.
                var eye3 = new Vector3d(eye.Position.X * 4096d, eye.Position.Y * 4096d, eye.Position.Z * 4096d);
                var aim = eye.Orientation;
                // The third row of the orientation matrix is used as the forward direction for
                // every probe below.
                var aimDir = new Vector3d(aim.M31, aim.M32, aim.M33);
                // The probe reaches 300 m along the view, which is 300 × 4096 = 1,228,800 world
                // units from the eye.
                var endpoint = new Vector3d(eye3.X + aimDir.X * 300.0 * 4096, eye3.Y + aimDir.Y * 300.0 * 4096, eye3.Z + aimDir.Z * 300.0 * 4096);
                var target = "target: (nothing / terrain / sky)";
                string? detect = null;

                var ray = double.MaxValue;
                if (solids is not null && solids.TryIdentify(eye3, endpoint, out var aimedObject, out var aimed, out var aimedHit))
                {
                    ray = aimedHit.Distance;
                    // Names the texture at the hit as well as the material code.
                    var paint = aimed is not null && RenderSurfaceProbe.TryFindTexture(
                        aimed, eye3, new Vector3d(endpoint.X - eye3.X, endpoint.Y - eye3.Y, endpoint.Z - eye3.Z),
                        out var layer, out _) ? layer : "?";
                    target = OverlayLine($"target: OBJECT {aimedObject} @ {aimedHit.Distance / 4096d:F1}m " +
                             $"({aimedHit.Position.X:F0}, {aimedHit.Position.Y:F0}, {aimedHit.Position.Z:F0}) mat={aimedHit.Material} tex={paint}");
                }
                // A soldier replaces the object line only when it is nearer than the solid hit.
                // ray starts at double.MaxValue, so any soldier within range wins when no solid
                // was hit.
                if (soldiers is not null && soldiers.TryPick(eye3, aimDir, 300.0 * 4096, out var soldierModel, out var soldierRange, out var soldierFeet, out var soldierZone) && soldierRange < ray)
                {
                    // What is under the feet: the floor's height, its placement name and
                    // material, and how far above it the feet are.
                    var floor = "?";
                    if (solids is not null)
                    {
                        // The floor probe starts 0.5 m (2048 units) above the feet, so a floor the
                        // feet sit slightly inside is still found.
                        var stand = new Vector3d(soldierFeet.X, soldierFeet.Y, soldierFeet.Z + 0.5 * 4096);
                        // The probe ends 10 m (40960 units) below the feet. A soldier higher than
                        // that above the floor shows floorZ as "?".
                        var under = new Vector3d(soldierFeet.X, soldierFeet.Y, soldierFeet.Z - 10.0 * 4096);
                        if (solids.TryIdentify(stand, under, out var floorObject, out var floorHit))
                        {
                            floor = OverlayLine($"{floorHit.Position.Z:F0} ({floorObject} mat{floorHit.Material}) ?={(soldierFeet.Z - floorHit.Position.Z) / 4096d:F2}m");
                        }
                    }
                    var name = ModelNameRegistry.DescribeModel(soldierModel);
                    target = OverlayLine($"target: SOLDIER {name} zone={HumanDamage.ZoneName(soldierZone)} feetZ={soldierFeet.Z:F0} floorZ={floor}");
                }

                var ears = _host.PlayerMode ? _host.Viewpoint?.EyeUnits : null;
                // The detection check listens from the player's eye in player mode. With no
                // viewpoint, or in free cam, it falls back to the camera position.
                var hearer = ears ?? new Vector3d(ps.Position.X * 4096d, ps.Position.Y * 4096d, ps.Position.Z * 4096d);
                if (soldiers is not null && soldiers.TryDetectionInfo(eye3, aimDir, 300.0 * 4096, hearer, out var heard))
                {
                    detect = heard;
                }

                List<string> lines;
                var playerView = _host.PlayerMode ? _host.Viewpoint?.DebugLines() : null;
                if (playerView is not null)
                {
                    // The player's own lines replace the free-cam block. In player mode the
                    // altitude line is not added.
                    lines = [.. playerView, target];
                }
                else
                {
                    var eyeUnits = ps.Position;
                    lines =
                    [
                        "mode: FREE CAM",
                        FormattableString.Invariant($"pos units ({eyeUnits.X * 4096:F0}, {eyeUnits.Y * 4096:F0}, {eyeUnits.Z * 4096:F0})"),
                        FormattableString.Invariant($"pos m     ({eyeUnits.X:F2}, {eyeUnits.Y:F2}, {eyeUnits.Z:F2})"),
                        FormattableString.Invariant($"yaw {ps.Yaw * 180f / MathF.PI:F1}  pitch {ps.Pitch * 180f / MathF.PI:F1}"),
                        target,
                    ];
                    var altitude = wv.Visibility?.DescribeView();
                    if (altitude is not null)
                    {
                        lines.Add(altitude);
                    }
                }

                if (detect is not null)
                {
                    lines.Add(detect);
                }

                var lampLine = _host.DescribeAimedLamp();
                if (lampLine is not null)
                {
                    lines.Add(lampLine);
                }

                // The projection must be set before the batch begins, because the panel and the
                // crosshair are laid out in window pixels.
                _device.Set2DProjection(_host.SafeWindowWidth, _host.SafeWindowHeight);
                state.Batch.Begin();
                shownSun = overlay.Draw(state.Batch, lines, _window.Width, _window.Height);

                const float Half = 9f;
                var cx = _window.Width * 0.5f;
                var cy = _window.Height * 0.5f;
                // The crosshair is two bars, 18 by 2 pixels each, crossing at the window centre.
                Bar(cx - Half, cy - 1, cx + Half, cy + 1);
                Bar(cx - 1, cy - Half, cx + 1, cy + Half);
                state.Batch.End();
                _device.EndStageTiming();
            }
        }

        // F3's performance block: the per-stage GPU costs from the current device, the rolling
        // frame figures, and the CPU picture. Drawn top right, below the debug panel when that
        // one is shown.
        if (FrameCVars.PerformanceLog.Value && !_options.IsBenchmark)
        {
            var overlay = _host.Overlay;
            if (overlay is { IsReady: true })
            {
                _device.BeginStageTiming(RenderStage.Overlay);
                var stages = _device.StageTimings();
                var gpu = _device.GpuTiming();
                var frame = state.FramePerformance.Statistics();
                var preset = GraphicsPresetRegistry.Default.Current;

                List<string> lines =
                [
                    OverlayLine($"{preset}  {_window.Width}x{_window.Height}  vsync {(_device.VSyncEnabled ? "on" : "off")}  indoor {(cameraIndoors ? "yes" : "no")}"),
                    OverlayLine($"shadow   {ShadowModeLabel()}"),
                    OverlayLine($"texture  {TextureModeLabel()}"),
                    OverlayLine($"fps {frame.FramesPerSecond:0.0}  frame {frame.AverageMilliseconds:0.00} ms  1% {frame.OnePercentLowFramesPerSecond:0.0}"),
                    MeasuredFrameLine(_device, gpu),
                    "gpu ms   avg    p95   peak  budget",
                ];
                foreach (var stage in stages)
                {
                    if (!stage.Active)
                    {
                        lines.Add($"{stage.Stage,-24} off");
                        continue;
                    }

                    var budget = RenderBudget.For(stage.Stage);
                    // A stage with no budget is never marked OVER and gets no budget column.
                    var over = budget.HasValue && stage.Milliseconds > budget.Value;
                    var budgetText = budget.HasValue ? OverlayLine($" /{budget.Value:0.0}{(over ? " OVER" : string.Empty)}") : string.Empty;
                    lines.Add(OverlayLine($"{stage.Stage,-24} {stage.Milliseconds,5:0.00} {stage.P95Milliseconds,6:0.00} {stage.PeakMilliseconds,6:0.00}{budgetText}"));
                }

                // Until the GPU has returned at least one sample, a placeholder is shown instead
                // of zero totals.
                lines.Add(gpu.SampleCount > 0
                    ? OverlayLine($"{"gpu total",-24} {gpu.Milliseconds,5:0.00} {gpu.P95Milliseconds,6:0.00} {gpu.PeakMilliseconds,6:0.00}")
                    : "measuring...");

                // The coarse per-pass GPU figures, as many as the pass count asks for.
                var passCount = FrameCVars.PerformanceLogPasses.Value;
                if (passCount > 0)
                {
                    var passes = _device.PassTimings();
                    // The count is limited both by the setting and by the number of passes the
                    // device reports, so a large setting never indexes past the list.
                    for (var i = 0; i < passes.Count && i < passCount; i++)
                    {
                        var p = passes[i];
                        lines.Add(OverlayLine($"  {p.Label,-22} {p.Milliseconds,5:0.00}        {p.PeakMilliseconds,6:0.00}"));
                    }
                }

                // "cpu" is the frame's average time over the GPU work it submitted (never under 0:
                // it is a difference of averages), and "alloc" the managed heap's allocation rate,
                // smoothed so the displayed value is readable rather than a jittering digit.
                var allocBytes = GC.GetTotalAllocatedBytes(false);
                var allocNow = Stopwatch.GetTimestamp();
                // A zero timestamp means there is no earlier sample yet. The first pass only
                // records the baseline, and the rate stays at its previous value (0 at start).
                if (_perfAllocTicks != 0)
                {
                    var dt = (allocNow - _perfAllocTicks) / (double)Stopwatch.Frequency;
                    // Skips a sample whose interval is 0.1 ms or less. Dividing by a near-zero
                    // interval would give a huge instant rate that the smoothing would carry for
                    // many frames.
                    if (dt > 0.0001)
                    {
                        // Bytes allocated since the last sample, divided by the seconds elapsed,
                        // then scaled to MB with 1024 × 1024.
                        var instant = (allocBytes - _perfAllocBytes) / dt / (1024.0 * 1024.0);
                        // Exponential smoothing that keeps 90% of the old rate and takes 10% of
                        // the new sample. For example, from a rate of 0, a steady 50 MB/s shows as
                        // 5 after one frame and passes 45 after about 22 frames, so a single spike
                        // moves the figure only a tenth of its size.
                        _perfAllocRate = _perfAllocRate * 0.9 + instant * 0.1;
                    }
                }

                // The baseline is advanced on every pass, including a skipped one, so the next
                // delta covers only the frames since this one.
                _perfAllocBytes = allocBytes;
                _perfAllocTicks = allocNow;
                // Frame time and GPU time are averaged separately, so their difference can come
                // out negative. It is clamped to 0 for display.
                var cpuMilliseconds = Math.Max(0d, frame.AverageMilliseconds - gpu.Milliseconds);
                lines.Add(OverlayLine($"cpu {cpuMilliseconds,5:0.00} ms   alloc {_perfAllocRate,6:0} MB/s   gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}"));

                _device.Set2DProjection(_host.SafeWindowWidth, _host.SafeWindowHeight);
                state.Batch.Begin();
                // The performance panel moves down only when the F3 panel actually drew and
                // reported a height. If that panel is off or not ready, shownSun stays 0 and the
                // performance panel starts at the top.
                var outlineStack = shownSun > 0f ? shownSun + DebugOverlayRenderer.PanelGapPixels(_window.Width, _window.Height) : 0f;
                overlay.DrawTopRight(state.Batch, lines, _window.Width, _window.Height, outlineStack);
                state.Batch.End();
                _device.EndStageTiming();
            }
        }

        if (!state.ReportedWorld)
        {
            // The flag is set before logging, so the summary is written once per frame-loop state
            // even if describing the world throws.
            state.ReportedWorld = true;
            var parts = new List<string>();
            wv.Describe(parts);
            _logger.Information("World", $"{string.Join("; ", parts)}, from {ps.Position}.");
            var tp = _host.Terrain;
            if (tp is not null)
            {
                var terrain = new List<string>();
                tp.Describe(terrain);
                _logger.Information("Terrain", string.Join("; ", terrain));
            }
        }
    }

    /// The F3 block's timing line: the frame actually submitted, GPU-clock-measured, against
    /// the sum of the stages drawn, with the difference as the time lost between the stages.
    private static string MeasuredFrameLine(IGraphicsDevice frameDevice, GpuFrameTiming summed)
    {
        var measured = frameDevice.GpuMeasuredTiming();
        // A measured time of 0 is taken to mean the frame was not measured, and only the summed
        // stage time is shown.
        return measured.Milliseconds > 0
            ? FormattableString.Invariant($"gpu      {measured.Milliseconds:0.00} measured   {summed.Milliseconds:0.00} summed   lost {measured.Milliseconds - summed.Milliseconds:0.00}")
            : FormattableString.Invariant($"gpu      {summed.Milliseconds:0.00} ms summed   (frame not measured)");
    }

    /// "original (no content)": there are no overrides for F8 to turn on. Otherwise the count of
    /// overridden resources and of the enabled layers that supply them, or the originals when F8
    /// has switched them off. F9's material detail setting stays on the same line.
    private string TextureModeLabel()
    {
        // Only layers that are enabled and actually supply at least one resource are counted.
        var layers = _host.Overrides.Layers.Count(layer => layer.Enabled && layer.Wins > 0);
        var swap = _host.Overrides.Count == 0
            ? "original (no content)"
            : MaterialCVars.OverridesEnabled.Value
                ? $"{_host.Resources.OverriddenCount} override(s) from {layers} layer(s) [F8 for the originals]"
                : $"original [F8 for the {_host.Overrides.Count} override(s)]";

        // A detail value of 0 or less takes precedence over the F9 toggle, since there is no level
        // for F9 to switch back to.
        var detail = MaterialCVars.MaterialDetail.Value <= 0f
            ? "no detail (r_material_detail is 0)"
            : MaterialCVars.MaterialDetailEnabled.Value
                ? $"detail {MaterialCVars.MaterialDetail.Value:0.##} [F9 off]"
                : $"detail off [F9 back to {MaterialCVars.MaterialDetail.Value:0.##}]";

        return swap + ", " + detail;
    }

    /// <summary>
    /// Formats with the invariant culture, so decimal points stay dots whatever the system locale
    /// is.
    /// </summary>
    internal static string OverlayLine(FormattableString s) => FormattableString.Invariant(s);

    /// Names the shadow technique a frame is using: off, cascaded shadow maps (with the F6/F7
    /// keys that switch tracing on), or hardware ray queries with the sun disc angle.
    private string ShadowModeLabel()
    {
        // Any one of these three settings turns shadows off, and each is reported as "r_shadows
        // 0".
        if (ShadowCVars.Shadows.Value <= 0 || !FrameCVars.OffscreenScene.Value || !LightingCVars.Deferred.Value)
        {
            return "off (r_shadows 0)";
        }
        if (!_device.Capabilities.SupportsRayQuery)
        {
            return FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value} (no ray tracing on this backend)");
        }
        if (!RayTracingCVars.HardwareRayTracing.Value)
        {
            return FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value}  [F6 traces everything]");
        }
        if (!RayTracingCVars.TracedSunShadows.Value)
        {
            return FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value}  [F7 traces the sun; rest of the frame is traced]");
        }
        return FormattableString.Invariant($"ray query, sun disc {ShadowCVars.SunAngle.Value:0.0} deg  [F7 back to the map, F6 back to software]");
    }

    public void Dispose()
    {
    }
}
