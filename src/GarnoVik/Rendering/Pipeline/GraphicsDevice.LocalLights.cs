namespace GarnoVik.Rendering.Pipeline;

using System;
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Deferred;
using GarnoVik.Rendering.Pipeline.Passes;
using GarnoVik.Rendering.Rhi;
using GarnoVik.Shaders;
using GarnoVik.Core.Graphics;
using GarnoVik.Rendering.Pipeline.Textures;
using System.Buffers.Binary;
using GarnoVik.Rendering.Rhi.D3D12;
using GarnoVik.Rendering.Pipeline.Targets;
using System.Numerics;
using System.Runtime.InteropServices;
using GarnoVik.Rendering.Lod;
using GarnoVik.Rendering.Scene;
using GarnoVik.Rendering.Temporal;
using GarnoVik.Rendering.Pipeline.RayTracing;

public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Sets the occlusion field the lamp march reads when lamps are not traced; null turns the march off.
    /// </summary>
    public void SetLampOcclusionField(LampOcclusionField? field) { _lampField = field; }

    /// <summary>The current frame's window into the light arrays; never the whole scratch.</summary>
    private ReadOnlySpan<DeferredLocalLight> LocalLights => _localLights.AsSpan(0, _localLightCount);

    /// <summary>The frame index lamp noise advances by: a short cycle, or the full counter under raw lighting.</summary>
    private int LampFrameIndex => RawLighting ? (int)(_frameCounter & 0xFFFFFF) : (int)(_frameCounter % 64);

    /// <summary>Whether the lamp shadows are denoised.</summary>
    private static bool LampFilters => LocalLightCVars.LampDenoise.Value != 0;

    /// <summary>
    /// Replaces the frame's local lights, keeping at most 160 in the order given.
    /// </summary>
    public void SetLocalLights(ReadOnlySpan<DeferredLocalLight> lights)
    {
        ThrowIfDisposed();
        // Copies in place into the fixed scratch; lights past the ceiling are dropped.
        _localLightCount = Math.Min(lights.Length, 160);
        // Only the kept prefix is copied. Older entries past it stay in the scratch, but
        // LocalLights slices to the count.
        lights[.._localLightCount].CopyTo(_localLights);
    }

    /// <summary>
    /// The third argument is true when either tracing or marching will run.
    /// </summary>
    private DeferredLampState LampState() => new(
        _frameCounter,
        LocalLightCVars.LocalLightShadows.Value != 0,
        WillTraceLamps() || WillMarchLamps(),
        LocalLightCVars.LocalLightSource.Value);

    /// <summary>Whether the lamp shadows would be ray traced this frame.</summary>
    private bool WillTraceLamps() =>
        LocalLightCVars.LocalLightShadows.Value != 0 &&
        RayTracingCVars.HardwareRayTracing.Value &&
        RayTracingCVars.TracedLampShadows.Value &&
        _shading?.Variant == DeferredLighting.TracedVariant &&
        TracedWorld is { IsWorldReady: true, WorldScene: not null };

    /// <summary>Whether the lamp shadows would be marched through the occlusion field this frame.</summary>
    private bool WillMarchLamps() =>
        LocalLightCVars.LocalLightShadows.Value != 0 && !WillTraceLamps() &&
        _lampField is { Levels: > 0 } field &&
        _textures.Find(field.Clipmaps) != null;

    /// <summary>
    /// Records this frame's lamp shadows, traced through the geometry or marched through the
    /// occlusion field, and denoises them.
    /// </summary>
    private void RecordLampShadow(SceneTargetSet scene)
    {
        // Cleared first, so an early return or a throw during recording leaves BindLampShadow
        // binding no lamp visibility.
        _lampsTraced = false;
        bool rays = WillTraceLamps();
        // Tracing wins. Marching runs only when tracing is unavailable, matching WillMarchLamps.
        bool march = !rays && WillMarchLamps();
        if (march)
        {
            // The maps are created whenever marching is possible, even on a frame with no lights.
            EnsureLampMaps();
        }

        // With no lights, or neither path available, nothing is recorded and _lampsTraced stays
        // false.
        if (_localLightCount <= 0 || (!rays && !march))
        {
            return;
        }

        // Created once. Ensure resizes it to the scene, and ClearNew records into the current
        // encoder.
        _tracedLamps ??= new TracedLampShadow(_device, 2, _retired);
        _tracedLamps.Ensure(scene.Width, scene.Height);
        _tracedLamps.ClearNew(Encoder());
        DeferredLampBlock.Write(_lampBlock, LampState(), LocalLights);
        TemporalFrameState temporal = TemporalState(scene);
        // The visible threshold scales inversely with exposure. The 0.0001 floor keeps the divisor
        // positive. For example, exposure 0.5 doubles the threshold.
        float minimum = MinimumVisibleLampFraction / MathF.Max(_sceneExposure, 0.0001f);

        IRhiTextureView? sunVisibility = _sunTraced ? _tracedSun?.Mask : null;
        // The values the sun actually shades with: its colour times the lighting scale, weighted by
        // luminance. The trace's relative cut then measures a lamp against the sun as drawn.
        Vector3f sun = _lighting.WorldSunDirection(in _viewToWorld);
        Vector3f tint = _lighting.SunColour * _lighting.Scale;
        // These are the Rec. 709 luminance weights.
        float sunLuminance = 0.2126f * tint.X + 0.7152f * tint.Y + 0.0722f * tint.Z;
        // Counts down the frames a lamp map level change spans.
        bool changed = _lampLevelChangeFrames > 0;
        if (changed)
        {
            // The value is read before the decrement. A count of 3 marks three consecutive frames
            // as changed.
            _lampLevelChangeFrames--;
        }
        // The traced frame carries the scene and cutout masks. The marched frame carries no scene,
        // but instead the field clipmaps and block, lamp maps, sampler, bounce maps and coarse
        // block.
        TracedLampFrame frame = rays
            ? new TracedLampFrame(TracedWorld!.WorldScene, _cameraPosition, _lampBlock, LampFrameIndex,
                LampFilters, CutoutMasks: TracedWorld.CutoutMasks, HitRecords: TracedWorld.HitRecordHandle,
                SunVisibility: sunVisibility, MinimumVisibleFraction: minimum, SunDirection: sun,
                SunIntensity: sunLuminance, LampMapLevelChanged: changed, RawLighting: RawLighting)
            : new TracedLampFrame(null, _cameraPosition, _lampBlock, LampFrameIndex, LampFilters, null, 0,
                _textures.Resolve(_lampField!.Value.Clipmaps).View, WriteLampField(_lampField.Value), minimum,
                sunVisibility, sun, sunLuminance, _lampMapArray, _lampMapSampler, changed, _lampBounceMapArray,
                WriteLampCoarseBlock(), RawLighting);
        // Velocity is passed only when it was recorded this frame.
        IRhiTextureView? velocity = _velocityRecorded
            ? scene.View(SceneTargetId.Velocity)
            : null;
        // While profiling, each labelled stage gets its own timed compute pass, and opening one
        // closes the previous. The finally disposes the last pass even if recording throws.
        if (_profiler.Enabled)
        {
            IRhiComputePassEncoder? open = null;
            try
            {
                _tracedLamps.Record(null, FrameSlot, scene.View(SceneTargetId.Depth), scene.View(SceneTargetId.Normal),
                    frame, temporal, velocity,
                    label =>
                    {
                        open?.Dispose();
                        open = Encoder().BeginComputePass(
                            new RhiComputePassDescriptor(_profiler.Time(RenderStage.LampShadow, label), label));
                        return open;
                    });
            }
            finally
            {
                open?.Dispose();
            }
        }
        else
        {
            using IRhiComputePassEncoder pass = Encoder().BeginComputePass(
                new RhiComputePassDescriptor(label: "lampshadow"));
            _tracedLamps.Record(pass, FrameSlot, scene.View(SceneTargetId.Depth), scene.View(SceneTargetId.Normal),
                frame, temporal, velocity);
        }
        // Set only after recording returns, so shading binds the filtered result only from a
        // complete record.
        _lampsTraced = true;
    }

    /// <summary>Writes the clipped cascades the fallback march reads and returns their block.</summary>
    private float[] WriteLampField(in LampOcclusionField field)
    {
        // Levels are clamped to 0 through 4, while all four slots are always written.
        int levels = Math.Clamp(field.Levels, 0, 4);
        for (int slot = 0; slot < 4; slot++)
        {
            // Corners are stored relative to the camera.
            Vector3d corner = field.CornerOf(slot);
            // Slot s writes floats 4s to 4s+3 as corner xyz and voxel size, plus its range at
            // 16+s. For example, slot 2 uses floats 8 to 11 and 18.
            int at = slot * 4;
            // The subtraction happens in double before the cast, so the offset keeps float
            // precision far from the origin.
            _lampFieldBlock[at] = (float)(corner.X - _cameraPosition.X);
            _lampFieldBlock[at + 1] = (float)(corner.Y - _cameraPosition.Y);
            _lampFieldBlock[at + 2] = (float)(corner.Z - _cameraPosition.Z);
            // Sizes or ranges missing from the field default to 1.
            _lampFieldBlock[at + 3] = slot < field.VoxelSizes.Count ? field.VoxelSizes[slot] : 1f;
            _lampFieldBlock[16 + slot] = slot < field.Ranges.Count ? field.Ranges[slot] : 1f;
        }
        // Floats 20 to 22 hold integers as raw bit patterns, not converted values.
        _lampFieldBlock[20] = BitConverter.Int32BitsToSingle(levels);
        _lampFieldBlock[21] = BitConverter.Int32BitsToSingle(field.Resolution);
        _lampFieldBlock[22] = BitConverter.Int32BitsToSingle(_debugView switch
        {
            DebugView.LampFieldSelection => 1,
            DebugView.LampFieldResidency => 2,
            _ => 0,
        });
        _lampFieldBlock[23] = 0f;
        // The lamp map matrices and slot indices go into the same block, from float 24 on.
        WriteLampMaps(_lampFieldBlock);
        return _lampFieldBlock;
    }

    private void BindLampShadow()
    {
        // The filtered lamp visibility is bound only when lamps were recorded this frame.
        // Otherwise shading receives null.
        _shading?.BindLampVisibility(_lampsTraced ? _tracedLamps?.Filtered : null, TracedWorld?.TraceableScene);
    }

    /// <summary>
    /// Releases the lamp shadow resources.
    /// </summary>
    private void DisposeLampShadow()
    {
        _tracedLamps?.Dispose();
        // Nulled so the next recording creates a new instance.
        _tracedLamps = null;
    }
}
