using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration.Presets;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Host.Configuration;
using FentaTec.Platform;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI.Layout;
using GameplayCVars = FentaTec.Game.GameplayCVars;

namespace FentaTec.Host.Services;

/// <summary>The debug overlays: ragdoll bone marks, the sun gizmo, the debug panel with the crosshair target readout, and the
/// performance panel. Forms and formats a few lines when a panel is visible; the renderer batches and blends. Also logs the loaded
/// world's description once.</summary>
internal sealed class DebugOverlays : IHostService, IDisposable
{
    private IGraphicsDevice _device;
    private IGameWindow _window;
    private HostOptions _options;
    private IFentaTecLogger _logger;
    private IDebugOverlaysHost _host;
    private long _perfAllocBytes;
    private long _perfAllocTicks;
    private double _perfAllocRate;
    private readonly List<BoneDebugMark> _boneMarks = new();
    private readonly List<ScreenMark> _screenMarks = new();
    private const double BoneMarkRangeMetres = 30;

    /// <summary>World units per metre.</summary>
    private const double UnitsPerMetre = 4096;

    public DebugOverlays(IGraphicsDevice device, IGameWindow window, HostOptions options, IFentaTecLogger logger, IDebugOverlaysHost host)
    {
        _device = device;
        _window = window;
        _options = options;
        _logger = logger;
        _host = host;
    }

    /// <inheritdoc />
    public string Name => "Debug overlays";

    /// <summary>Projects the bone marks of the bodies within range onto the screen and draws them.</summary>
    private void DrawBoneMarks(FrameLoopState state, Camera3D eye, float tanX, ISoldierBodies soldiers, DebugOverlayRenderer overlay)
    {
        // The list is reused every frame to avoid allocating; it must be cleared before
        // collecting.
        _boneMarks.Clear();
        // A RagdollDebug value above 1 asks for the more detailed set of marks; 1 alone gives the
        // basic set.
        soldiers.CollectBoneMarks(eye.Position, BoneMarkRangeMetres,
            GameplayCVars.RagdollDebug.Value > 1, _boneMarks);
        // A non-positive tangent would flip or blow up the projection, so nothing is drawn then.
        if (_boneMarks.Count == 0 || tanX <= 0)
        {
            return;
        }

        Matrix3f orientation = eye.Orientation;
        Vector3f right = orientation.Row1, up = orientation.Row2, forward = orientation.Row3;
        // These hold the full window size, not half; cx and cy below are the real half-extents.
        float halfW = _window.Width, halfH = _window.Height;
        // The vertical tangent comes from the horizontal one and the aspect ratio. Example: tanX 1
        // on 1600x900 gives tanY 0.5625. The Max guards a zero-width window.
        float tanY = tanX * halfH / MathF.Max(1, halfW);
        float cx = halfW * 0.5f, cy = halfH * 0.5f;
        _screenMarks.Clear();
        Bgra32 bone = Bgra32.FromRgba(255, 170, 40, 80);
        Bgra32 labelColour = Bgra32.FromRgba(60, 230, 255, 230);
        // Segments first, so the labelled marks draw on top of them.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (var mark in _boneMarks)
            {
                // A mark with no label is a bone segment; one with a label is text drawn from its
                // two projected points.
                bool segments = mark.Label == null;
                // Pass 0 takes only segments and pass 1 only labelled marks, so labels are added
                // last and draw over the segments.
                if (segments != (pass == 0) || !Project(mark.From, out UiVec2 a, out double depthA) || !Project(mark.To, out UiVec2 b, out double depthB))
                {
                    continue;
                }

                _screenMarks.Add(segments
                    ? new ScreenMark(a, b, GlyphHeight(depthA), GlyphHeight(depthB), bone, null)
                    : new ScreenMark(a, b, 0, 0, labelColour, mark.Label));

                // A glyph's on-screen size in pixels: the mark's radius over its depth, scaled
                // like an x offset. Example: radius 0.1 at depth 5 with tanX 1 and cx 640 gives
                // 12.8 pixels.
                float GlyphHeight(double depth) => (float)(mark.Radius / depth / tanX * cx);
            }
        }

        _device.Set2DProjection(_host.SafeWindowWidth, _host.SafeWindowHeight);
        state.Batch.Begin();
        overlay.DrawScreenMarks(state.Batch, _screenMarks, _window.Width, _window.Height);
        state.Batch.End();

        // The eye's basis projected to a screen point, or false behind the camera/off the near plane.
        bool Project(Vector3d at, out UiVec2 screen, out double depth)
        {
            double dx = at.X - eye.Position.X, dy = at.Y - eye.Position.Y, dz = at.Z - eye.Position.Z;
            double sx = dx * right.X + dy * right.Y + dz * right.Z;
            double sy = dx * up.X + dy * up.Y + dz * up.Z;
            depth = dx * forward.X + dy * forward.Y + dz * forward.Z;
            // Divides by the depth, clamped to at least 0.001 so a point on or behind the eye
            // never divides by zero. Example: a point 10 right and 20 ahead with tanX 0.5 on a
            // 1280-wide window lands at 640 + 10/20/0.5*640 = 1280, the right edge. Y is
            // subtracted because screen rows grow downward.
            screen = new UiVec2(cx + (float)(sx / Math.Max(depth, 0.001) / tanX * cx), cy - (float)(sy / Math.Max(depth, 0.001) / tanY * cy));
            // Points 0.05 or nearer in depth are rejected even though a screen position was still
            // computed, so a segment with either end too close or behind is dropped whole.
            return depth > 0.05;
        }
    }

    /// <inheritdoc />
    public void Draw(FrameLoopState state, Camera3D eye, bool cameraIndoors, float horizontalTangent)
    {
        // Nothing is drawn, and the world is not logged, until both a world presenter and a camera
        // exist.
        if (_host.World is not IWorldPresenter world || _host.Camera is not { } camera)
        {
            return;
        }

        ObjectCollisionIndex? solids = _host.Solids;
        ISoldierBodies? soldiers = _host.Soldiers;
        float overlayHeight = 0;
        // Bone marks (the ragdoll CVAR): segments and labelled marks of the nearby bodies.
        if (GameplayCVars.RagdollDebug.Value > 0 && soldiers != null && _host.Overlay is { IsReady: true } boneOverlay)
        {
            _device.BeginStageTiming(RenderStage.UserInterface);
            DrawBoneMarks(state, eye, horizontalTangent, soldiers, boneOverlay);
            _device.EndStageTiming();
        }

        // The sun gizmo, while it is active.
        if (_host.SunGizmo.Active)
        {
            _device.BeginStageTiming(RenderStage.UserInterface);
            state.Batch.Begin();
            _host.SunGizmo.Draw(state.Batch);
            state.Batch.End();
            _device.EndStageTiming();
        }

        if (state.ShowDebug && _host.Overlay is { IsReady: true } debugOverlay)
        {
            _device.BeginStageTiming(RenderStage.UserInterface);
            // The eye position is in metres; the collision index and soldier picks work in world
            // units, so it is scaled by 4096 here.
            Vector3d units = eye.Position * UnitsPerMetre;
            Matrix3f orientation = eye.Orientation;
            Vector3d forward = new Vector3d(orientation.M31, orientation.M32, orientation.M33);
            // The crosshair ray reaches 300 metres along the eye's forward row.
            Vector3d end = new Vector3d(units.X + forward.X * 300 * UnitsPerMetre, units.Y + forward.Y * 300 * UnitsPerMetre,
                units.Z + forward.Z * 300 * UnitsPerMetre);
            string target = "target: (nothing / terrain / sky)";
            string? mesh = null;
            double bestDistance = double.MaxValue;

            // What the crosshair ray hits first: the object's name, distance, position, material and texture.
            if (solids != null && solids.TryIdentify(units, end, out string objectAtCrosshair, out WorldPlacement? identifiedObject, out WorldRayHit hitMetres))
            {
                // The distance is compared with the soldier pick's distance, so both must be in
                // the same units.
                bestDistance = hitMetres.Distance;
                string material = identifiedObject != null && RenderSurfaceProbe.TryFindTexture(identifiedObject, units,
                    new Vector3d(end.X - units.X, end.Y - units.Y, end.Z - units.Z), out string hitTexture, out _) ? hitTexture : "?";
                target = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"target: OBJECT {objectAtCrosshair} @ {hitMetres.Distance / UnitsPerMetre:F1}m " +
                                                     $"({hitMetres.Position.X:F0}, {hitMetres.Position.Y:F0}, {hitMetres.Position.Z:F0}) mat={hitMetres.Material} tex={material}");
            }

            // A soldier replaces the object readout only when it is nearer than the object hit;
            // bestDistance stays at MaxValue when nothing was hit, so any soldier wins then.
            if (soldiers != null && soldiers.TryPick(units, forward, 300 * UnitsPerMetre, out string? soldierMesh, out double soldierDistance,
                out Vector3d soldierFeet, out int zone) && soldierDistance < bestDistance)
            {
                // The floor beneath the soldier's feet, and how far the feet are above it.
                string floor = "?";
                if (solids != null)
                {
                    // The floor probe runs from half a metre above the feet (2048 units) to ten
                    // metres below (40960 units), so a floor slightly above the feet is still
                    // found.
                    Vector3d feetStart = new Vector3d(soldierFeet.X, soldierFeet.Y, soldierFeet.Z + 2048), feetEnd = new Vector3d(soldierFeet.X, soldierFeet.Y, soldierFeet.Z - 40960);
                    if (solids.TryIdentify(feetStart, feetEnd, out string onObject, out WorldRayHit underneath))
                    {
                        // Δ is how far the feet sit above the floor, converted to metres.
                        floor = FormattableString.Invariant($"{underneath.Position.Z:F0} ({onObject} mat{underneath.Material}) Δ={(soldierFeet.Z - underneath.Position.Z) / UnitsPerMetre:F2}m");
                    }
                }

                string soldierName = ModelNameRegistry.DescribeModel(soldierMesh);
                target = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"target: SOLDIER {soldierName} zone={HumanDamage.ZoneName(zone)} " +
                                                     $"feetZ={soldierFeet.Z:F0} floorZ={floor}");
            }

            // Detection info for the soldier under the crosshair, judged from the viewpoint's eye in player mode and from the camera
            // otherwise.
            Vector3d eyeForAudibility = _host.PlayerMode && _host.Viewpoint?.EyeUnits is { } viewpointEyeUnits ? viewpointEyeUnits : camera.Position * UnitsPerMetre;
            if (soldiers != null && soldiers.TryDetectionInfo(units, forward, 300 * UnitsPerMetre, eyeForAudibility, out string detectionLine))
            {
                mesh = detectionLine;
            }

            // Player mode prints the viewpoint's own lines; without them, and in free cam, the camera pose is printed.
            List<string> lines;
            // Only player mode asks the viewpoint for lines. A null result falls through to the
            // free-cam layout even in player mode.
            IReadOnlyList<string>? viewpointLines = _host.PlayerMode ? _host.Viewpoint?.DebugLines() : null;
            if (viewpointLines != null)
            {
                lines = new List<string>(viewpointLines.Count + 1);
                foreach (string line in viewpointLines)
                {
                    lines.Add(line);
                }

                lines.Add(target);
                Vector3d eyeMetres = eye.Position * UnitsPerMetre;
                // Both sides here are in units despite the local's name. The extra line appears
                // only when the viewpoint's eye is unknown or more than one unit away from the
                // render eye.
                if (_host.Viewpoint!.EyeUnits is not { } viewpointEye || (viewpointEye - eyeMetres).Length > 1)
                {
                    // The eye in units, when the viewpoint's own eye is unknown or elsewhere.
                    lines.Add(FormattableString.Invariant($"view units ({eyeMetres.X:F0}, {eyeMetres.Y:F0}, {eyeMetres.Z:F0})"));
                }

                if (world.Visibility?.DescribeView() is { } measuredLine)
                {
                    lines.Add(measuredLine);
                }
            }
            else
            {
                lines = new List<string>
                {
                    "mode: FREE CAM",
                    FormattableString.Invariant($"pos units ({camera.Position.X * UnitsPerMetre:F0}, {camera.Position.Y * UnitsPerMetre:F0}, {camera.Position.Z * UnitsPerMetre:F0})"),
                    FormattableString.Invariant($"pos m     ({camera.Position.X:F2}, {camera.Position.Y:F2}, {camera.Position.Z:F2})"),
                    FormattableString.Invariant($"yaw {camera.Yaw * 180f / MathF.PI:F1}  pitch {camera.Pitch * 180f / MathF.PI:F1}"),
                    target
                };
                if (world.Visibility?.DescribeView() is { } measuredLine)
                {
                    lines.Add(measuredLine);
                }
            }

            if (mesh != null)
            {
                lines.Add(mesh);
            }

            // The lamp under the crosshair, if any.
            string? aimedLamp = _host.DescribeAimedLamp();
            if (aimedLamp != null)
            {
                lines.Add(aimedLamp);
            }

            _device.Set2DProjection(_host.SafeWindowWidth, _host.SafeWindowHeight);
            state.Batch.Begin();
            // The returned height is kept so the perf panel can stack below the debug panel; it
            // stays 0 when this panel is not drawn.
            overlayHeight = debugOverlay.Draw(state.Batch, lines, _window.Width, _window.Height);
            // Crosshair: a white cross at screen centre, drawn after the panel.
            float centreX = _window.Width * 0.5f, centreY = _window.Height * 0.5f;
            // Two 18x2 pixel bars centred on the screen form the cross.
            Bar(centreX - 9, centreY - 1, centreX + 9, centreY + 1);
            Bar(centreX - 1, centreY - 9, centreX + 1, centreY + 9);
            state.Batch.End();
            _device.EndStageTiming();
        }

        // The perf panel is skipped in benchmark runs, even when the CVAR is on.
        if (FrameCVars.PerformanceLog.Value && !_options.IsBenchmark && _host.Overlay is { IsReady: true } perfOverlay)
        {
            _device.BeginStageTiming(RenderStage.UserInterface);
            IReadOnlyList<RenderStageTiming> stages = _device.StageTimings();
            GpuFrameTiming gpu = _device.GpuTiming();
            FramePerformanceStatistics frame = state.FramePerformance.Statistics();
            GraphicsPreset preset = GraphicsPresetRegistry.Default.Current;
            // Every row states its unit. The stage rows show average, p95 and peak milliseconds, followed by the stage's budget
            // (marked OVER when the average exceeds it) where one is defined.
            List<string> perfLines = new()
            {
                FormattableString.Invariant($"{preset}  {_window.Width}x{_window.Height}  vsync {(_device.VSyncEnabled ? "on" : "off")}  indoor {(cameraIndoors ? "yes" : "no")}"),
                FormattableString.Invariant($"shadow   {ShadowModeLabel()}"),
                FormattableString.Invariant($"texture  {TextureModeLabel()}"),
                FormattableString.Invariant($"fps {frame.FramesPerSecond:0.0}  frame {frame.AverageMilliseconds:0.00} ms  1% {frame.OnePercentLowFramesPerSecond:0.0}"),
                MeasuredFrameLine(_device, gpu),
                "gpu ms   avg    p95   peak  budget"
            };
            foreach (RenderStageTiming stage in stages)
            {
                if (!stage.Active)
                {
                    perfLines.Add($"{stage.Stage,-24} off");
                    continue;
                }

                // A stage is marked OVER when its average milliseconds exceed its budget; stages
                // with no budget get no column.
                string budget = RenderBudget.For(stage.Stage) is { } limit
                    ? FormattableString.Invariant($" /{limit:0.0}{(stage.Milliseconds > limit ? " OVER" : string.Empty)}")
                    : string.Empty;
                perfLines.Add(FormattableString.Invariant($"{stage.Stage,-24} {stage.Milliseconds,5:0.00} {stage.P95Milliseconds,6:0.00} {stage.PeakMilliseconds,6:0.00}{budget}"));
            }

            // Until the GPU has samples, its total row shows "measuring..." and no figures.
            perfLines.Add(gpu.SampleCount > 0
                ? FormattableString.Invariant($"{"gpu total",-24} {gpu.Milliseconds,5:0.00} {gpu.P95Milliseconds,6:0.00} {gpu.PeakMilliseconds,6:0.00}")
                : "measuring...");
            // Per-pass breakdown below the stage rows, capped by the pass-count CVAR.
            int passLimit = FrameCVars.PerformanceLogPasses.Value;
            // A value of 0 or below hides the per-pass rows; otherwise at most that many are
            // shown.
            if (passLimit > 0)
            {
                IReadOnlyList<RenderPassTiming> passes = _device.PassTimings();
                for (int i = 0; i < passes.Count && i < passLimit; i++)
                {
                    RenderPassTiming pass = passes[i];
                    perfLines.Add(FormattableString.Invariant($"  {pass.Label,-22} {pass.Milliseconds,5:0.00}        {pass.PeakMilliseconds,6:0.00}"));
                }
            }

            long allocated = GC.GetTotalAllocatedBytes();
            long timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // A zero tick count means no earlier sample, so the first visible frame only seeds the
            // baseline and shows no rate.
            if (_perfAllocTicks != 0)
            {
                double elapsed = (double)(timestamp - _perfAllocTicks) / System.Diagnostics.Stopwatch.Frequency;
                // Intervals under 0.1 ms are skipped so a tiny elapsed time can't produce a huge
                // rate.
                if (elapsed > 0.0001)
                {
                    double instant = (allocated - _perfAllocBytes) / elapsed / (1024.0 * 1024.0);
                    // Exponential smoothing with a 0.1 weight. Example: a rate of 100 MB/s and a
                    // sample of 200 gives 110.
                    _perfAllocRate = _perfAllocRate * 0.9 + instant * 0.1;
                }
            }

            _perfAllocBytes = allocated;
            _perfAllocTicks = timestamp;
            // CPU time is estimated as frame time minus GPU time, clamped at 0 when the GPU figure
            // is the larger.
            double cpuMilliseconds = Math.Max(0, frame.AverageMilliseconds - gpu.Milliseconds);
            perfLines.Add(FormattableString.Invariant($"cpu {cpuMilliseconds,5:0.00} ms   alloc {_perfAllocRate,6:0} MB/s   gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}"));
            _device.Set2DProjection(_host.SafeWindowWidth, _host.SafeWindowHeight);
            state.Batch.Begin();
            // One gap between whatever the debug panel occupies (0 when it's hidden) and the perf panel, so the two never touch.
            float stackBelow = overlayHeight > 0 ? overlayHeight + DebugOverlayRenderer.PanelGapPixels(_window.Width, _window.Height) : 0;
            perfOverlay.DrawTopRight(state.Batch, perfLines, _window.Width, _window.Height, stackBelow);
            state.Batch.End();
            _device.EndStageTiming();
        }

        // Log the loaded world's (and the terrain's) description once.
        if (!state.ReportedWorld)
        {
            // The flag is set before logging, so a failure while describing the world is never
            // retried.
            state.ReportedWorld = true;
            var worldDetails = new List<string>();
            world.Describe(worldDetails);
            _logger.Information("World", $"{string.Join("; ", worldDetails)}, from {camera.Position}.");
            if (_host.Terrain is { } terrain)
            {
                var terrainDetails = new List<string>();
                terrain.Describe(terrainDetails);
                _logger.Information("Terrain", string.Join("; ", terrainDetails));
            }
        }

        static Bgra32 White() => new Bgra32(255, 255, 255, 220);

        // A solid white quad in the sprite batch.
        void Bar(float x0, float y0, float x1, float y1)
        {
            Vertex2D topLeft = new Vertex2D(x0, y0, 0, 0, White());
            Vertex2D topRight = new Vertex2D(x1, y0, 1, 0, White());
            Vertex2D bottomRight = new Vertex2D(x1, y1, 1, 1, White());
            Vertex2D bottomLeft = new Vertex2D(x0, y1, 0, 1, White());
            state.Batch.DrawQuad(TextureHandle.None, ref topLeft, ref topRight, ref bottomRight, ref bottomLeft, BlendMode.AlphaBlend);
        }
    }

    /// <summary>The measured GPU frame next to the summed stage timings and the difference between them, or the sum alone when the
    /// frame is not measured.</summary>
    private static string MeasuredFrameLine(IGraphicsDevice frameDevice, GpuFrameTiming summed)
    {
        GpuFrameTiming measured = frameDevice.GpuMeasuredTiming();
        // A zero or negative measured time means the frame was not measured. "Lost" is the
        // measured time minus the summed stage times.
        return measured.Milliseconds <= 0
            ? FormattableString.Invariant($"gpu      {summed.Milliseconds:0.00} ms summed   (frame not measured)")
            : FormattableString.Invariant($"gpu      {measured.Milliseconds:0.00} measured   {summed.Milliseconds:0.00} summed   lost {measured.Milliseconds - summed.Milliseconds:0.00}");
    }

    /// <summary>Where the textures come from, for the perf panel: how many overrides are in use and from how many layers, and the
    /// material-detail state with the keys that change them.</summary>
    private string TextureModeLabel()
    {
        // A layer counts when it is enabled and won at least one resource.
        int layersWon = System.Linq.Enumerable.Count(_host.Overrides.Layers, layer => layer.Enabled && layer.Wins > 0);
        // With no override content at all, the panel reads "original" whatever the CVAR says.
        string overrides = _host.Overrides.Count == 0
            ? "original (no content)"
            : MaterialCVars.OverridesEnabled.Value
                ? $"{_host.Resources.OverriddenCount} override(s) from {layersWon} layer(s) [F8 for the originals]"
                : $"original [F8 for the {_host.Overrides.Count} override(s)]";
        // A detail value of 0 or below overrides the enable toggle.
        string detail = MaterialCVars.MaterialDetail.Value <= 0
            ? "no detail (r_material_detail is 0)"
            : MaterialCVars.MaterialDetailEnabled.Value
                ? $"detail {MaterialCVars.MaterialDetail.Value:0.##} [F9 off]"
                : $"detail off [F9 back to {MaterialCVars.MaterialDetail.Value:0.##}]";
        return overrides + ", " + detail;
    }

    /// <summary>The shadow readout for the perf panel: off, the cascaded map, or ray-queried sun shadows, with the keys that switch
    /// between them.</summary>
    private string ShadowModeLabel()
    {
        // Shadows read "off" when any of the three is off, since they depend on the offscreen
        // scene and deferred lighting.
        if (ShadowCVars.Shadows.Value <= 0 || !FrameCVars.OffscreenScene.Value || !LightingCVars.Deferred.Value)
        {
            return "off (r_shadows 0)";
        }

        var capabilities = _device.Capabilities;
        if (!capabilities.SupportsRayQuery)
        {
            return FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value} (no ray tracing on this backend)");
        }

        // With ray query supported but hardware tracing off, the cascaded map is still used.
        if (!RayTracingCVars.HardwareRayTracing.Value)
        {
            return FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value}  [F6 traces everything]");
        }

        return RayTracingCVars.TracedSunShadows.Value
            ? FormattableString.Invariant($"ray query, sun disc {ShadowCVars.SunAngle.Value:0.0} deg  [F7 back to the map, F6 back to software]")
            : FormattableString.Invariant($"cascaded map, {ShadowCVars.ShadowCascades.Value} cascades at {ShadowCVars.Shadows.Value}  [F7 traces the sun; rest of the frame is traced]");
    }

    public void Dispose()
    {
    }

}
