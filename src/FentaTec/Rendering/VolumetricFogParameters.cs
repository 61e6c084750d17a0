using System;
using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Temporal;

namespace FentaTec.Rendering;

/// <summary>
/// The CPU side of the volumetric fog <c>FrameData</c> block: turns the API-neutral
/// <see cref="VolumetricFogFrame"/> value into the block the fog shaders share.
///
/// <see cref="FentaTec.Rendering.Temporal.TemporalParameters"/> is the precedent for
/// this: the layout lives once instead of being re-typed per pass.
///
/// Keep it isolated and unit-testable, like its siblings: GPU-state binding stays
/// in <see cref="FogPass"/>.
/// </summary>
public static class VolumetricFogParameters
{
    /// <summary>The screen-space edge of one froxel tile, in pixels.</summary>
    public const int TilePixels = 16;

    /// <summary>The fewest depth slices per frame; caller-facing.</summary>
    public const int MinSlices = 16;

    /// <summary>The maximum slices per frame; caller-facing.</summary>
    public const int MaxSlices = 128;

    /// <summary>
    /// How much of the previous integration survives each frame.
    /// </summary>
    public const float HistoryWeight = 0.9f;

    /// <summary>
    /// A camera move beyond this, in metres, drops the stale history.
    /// </summary>
    public const float TeleportMetres = 8f;

    /// <summary>
    /// The shadow-compare bias, in metres.
    /// </summary>
    public const float ShadowBias = 0.0008f;

    /// <summary>The <c>FrameData</c> block volumetric fog and skyfog share, as floats.</summary>
    public const int Floats = 2208;

    /// <summary>
    /// The deferred flashlight's float offset within the <see cref="Floats"/> block.
    /// </summary>
    public const int FlashlightOffset = 1508;

    private const int ExtensionFloats = 36;
    private const float SunAngularRadiusSine = 0.00467f;
    private const float DustReachMetres = 45f;

    /// <summary>The number of slices per doubling of the slice spacing.</summary>
    public const float DepthDistributionScale = 32f;

    /// <summary>The offset added to the near distance where the slice distribution starts.</summary>
    public const double NearOffsetMetres = 0.095;

    private static readonly Vector3f[] JitterOffsets = BuildJitterOffsets(8);

    private static Vector3f[] BuildJitterOffsets(int count)
    {
        var offsets = new Vector3f[count];
        // Indices start at 1, because index 0 would give a zero offset in every axis.
        for (var i = 0; i < count; i++)
        {
            // Halton(2,3,5) samples inside one froxel, cycled frame by frame.
            offsets[i] = new Vector3f(Halton(i + 1, 2), Halton(i + 1, 3), Halton(i + 1, 5));
        }

        return offsets;
    }

    private static float Halton(int index, int radix)
    {
        var result = 0f;
        var f = 1f / radix;
        // Radical inverse: index 2 in radix 2 gives 0.25, and index 1 in radix 3 gives 1/3. The
        // result stays in [0, 1), so the jitter stays inside one froxel.
        while (index > 0) { result += (index % radix) * f; index /= radix; f /= radix; }
        return result;
    }

    private static void Vector4(Span<float> data, int at, float x, float y, float z, float w)
    {
        data[at] = x; data[at + 1] = y; data[at + 2] = z; data[at + 3] = w;
    }

    // Grid dimensions, ceiling-dividing so the edges are covered.
    public static (int Tiles, int Tiles2, int Slices) Grid(int width, int height, int slices) =>
        (Math.Max(1, (width + TilePixels - 1) / TilePixels),
         Math.Max(1, (height + TilePixels - 1) / TilePixels),
         Math.Clamp(slices, MinSlices, MaxSlices));

    /// <summary>
    /// The adaptive slice sampler's distance breakpoints: a log-spaced depth
    /// distribution between the offset near distance and the far distance.
    /// </summary>
    public static FogSliceDistribution SliceDistribution(float near, float far, int slices)
    {
        var sliceCount = Math.Max(1, slices);
        // The near distance is floored at 0.01 before the offset is added, so a zero near plane
        // still starts at 0.105 metres and b never divides by zero.
        var referenceStart = Math.Max(near, 0.01) + NearOffsetMetres;
        // The far end is kept at least 1 metre past the start, so the denominator of o is never
        // zero or negative.
        var referenceEnd = Math.Max((double)far, referenceStart + 1.0);
        var scale = (double)DepthDistributionScale;
        // With 32 slices per doubling, 64 slices give a ratio of 4 and 128 slices give 16.
        var spacingRatio = Math.Pow(2.0, sliceCount / scale);

        // Example: near 0.1 gives a start of 0.195; with far 500 and 64 slices, o = (500 - 0.78) /
        // 499.805, which is about 0.9988.
        var o = (referenceEnd - referenceStart * spacingRatio) / (referenceEnd - referenceStart);
        return new FogSliceDistribution(
            (float)((1.0 - o) / referenceStart),
            (float)o,
            (float)scale,
            1f / sliceCount);
    }

    /// <summary>
    /// Fills the whole fog block for one frame and returns the slice distribution
    /// it published.
    /// </summary>
    public static FogSliceDistribution Write(
        Span<float> data,
        in VolumetricFogFrame fog,
        in VolumetricFogCamera camera,
        (int Tiles, int Tiles2, int Slices) grid,
        ReadOnlySpan<Matrix4f> cascadeMatrices,
        ReadOnlySpan<float> cascadeSplits,
        int cascadeCount,
        in ShelterMapTransform shelter,
        long frameIndex,
        bool hasHistory)
    {
        // The length must match exactly: the last lamp direction ends at float 2208, so a shorter
        // span would overrun and a longer one would leave a tail the shaders never see.
        if (data.Length != Floats)
            throw new ArgumentException($"The fog block is exactly {Floats} floats.", nameof(data));

        // Everything not written below must read as zero: skipped fog volumes, an absent occlusion
        // field and unused cascade splits all rely on zero meaning "off".
        data.Clear();
        var s = fog.Settings;
        // The fog distance is floored at 1 metre, so a zero or negative setting still gives a
        // valid far plane for the slice distribution.
        var distribution = SliceDistribution(camera.Unprojection.Near, Math.Max(s.Distance, 1f), grid.Slices);

        // World <- view.
        TemporalParameters.WriteRotation(data, 0, camera.ViewToWorld);

        // View <- world of the PREVIOUS frame: rotation transpose is the inverse.
        TemporalParameters.WriteRotation(data, 16, camera.PreviousViewToWorld.Transposed());

        // All four cascade slots are always written. Slots past cascadeCount get identity matrices
        // and zero splits, so the shader reads a fixed layout.
        for (var c = 0; c < 4; c++)
        {
            var m = c < cascadeCount ? cascadeMatrices[c] : Matrix4f.Identity;
            m.CopyColumnMajorTo(data.Slice(32 + c * 16, 16));
        }

        for (var c = 0; c < 4; c++)
            data[96 + c] = c < cascadeCount ? cascadeSplits[c] : 0f;

        Vector4(data, 100, grid.Tiles, grid.Tiles2, grid.Slices, HistoryWeight);
        Vector4(
            data,
            104,
            camera.Unprojection.XScale,
            camera.Unprojection.YScale,
            camera.Unprojection.Near,
            camera.Unprojection.Far);

        // The LAST frame's unprojection - the reprojection frame.
        Vector4(
            data,
            108,
            camera.PreviousUnprojection.XScale,
            camera.PreviousUnprojection.YScale,
            camera.PreviousUnprojection.Near,
            camera.PreviousUnprojection.Far);

        // One adaptive slice distribution, shared by every sampler.
        Vector4(data, 112, distribution.B, distribution.O, distribution.Scale, distribution.InverseSlices);
        // The height falloff is sent inverted and floored at 0.01, which keeps the reciprocal
        // finite. Anisotropy is held inside ±0.95 so the phase function never reaches ±1.
        Vector4(data, 116, Math.Max(s.Density, 0f), 1f / Math.Max(s.HeightFalloff, 0.01f), fog.BaseHeight, Math.Clamp(s.Anisotropy, -0.95f, 0.95f));
        Vector4(data, 120, Math.Clamp(s.UniformFraction, 0f, 1f), Math.Clamp(s.MultipleScattering, 0f, 1f), Math.Max(s.SunIntensity, 0f), Math.Max(s.AmbientIntensity, 0f));
        Vector4(data, 124, s.ScatteringAlbedo.X, s.ScatteringAlbedo.Y, s.ScatteringAlbedo.Z, cascadeCount);
        Vector4(data, 128, fog.SunDirection.X, fog.SunDirection.Y, fog.SunDirection.Z, 0f);
        Vector4(data, 132, fog.SunColour.X, fog.SunColour.Y, fog.SunColour.Z, ShadowBias);
        Vector4(data, 136, fog.Ambient.X, fog.Ambient.Y, fog.Ambient.Z, fog.SkyValid ? 1f : 0f);

        // Capped at 160 to match the fixed lamp arrays, and at the lamps actually supplied, so the
        // loops below never index past either.
        var lampCount = Math.Clamp(fog.LampCount, 0, Math.Min(160, fog.Lamps.Length));

        Vector4(data, 140, camera.CameraDelta.X, camera.CameraDelta.Y, camera.CameraDelta.Z, lampCount);
        var jitter = JitterOffsets[(int)(frameIndex % JitterOffsets.Length)];
        Vector4(data, 144, jitter.X, jitter.Y, jitter.Z, hasHistory ? 1f : 0f);

        // The camera's world position.
        Vector4(data, 148, (float)camera.CameraWorld.X, (float)camera.CameraWorld.Y, (float)camera.CameraWorld.Z, 0f);

        // A non-positive cell size sends 0 in place of its reciprocal instead of infinity.
        Vector4(data, 152, shelter.OriginX, shelter.OriginY, shelter.CellMetres > 0f ? 1f / shelter.CellMetres : 0f, shelter.LowestZ);
        Vector4(data, 156, shelter.HeightScale, shelter.HeadroomMetres, shelter.ReachMetres, shelter.IsPresent ? 1f : 0f);
        data[160 + 0] = shelter.Width;
        data[160 + 1] = shelter.Height;

        // Up to eight participating media: meaningless entries are left zeroed
        // (which IS the off state), and anything beyond the capacity is dropped.
        var volumeCentres = 164;
        // The volume centres take floats 164 to 195 and the extents take 196 to 227.
        var volumeExtents = volumeCentres + (8 * 4);
        ReadOnlySpan<LocalFogVolume> volumes = fog.Volumes.Span;
        for (var i = 0; i < 8 && i < volumes.Length; i++)
        {
            var volume = volumes[i];
            if (!volume.IsMeaningful)
                continue;

            Vector4(data, volumeCentres + (i * 4), volume.Centre.X, volume.Centre.Y, volume.Centre.Z, volume.Shape == FogVolumeShape.Sphere ? 1f : 0f);
            Vector4(data, volumeExtents + (i * 4), volume.Extent.X, volume.Extent.Y, volume.Extent.Z, volume.DensityScale);
        }

        // Up to 160 lamps: position and radius, then colour and intensity.
        var lampOriginIntensity = volumeExtents + (8 * 4);
        // The lamp positions take floats 228 to 867 and the colours take 868 to 1507. This is why
        // the flashlight sits at 1508.
        var lampColourHalo = lampOriginIntensity + (160 * 4);
        ReadOnlySpan<DeferredLocalLight> lamps = fog.Lamps.Span;
        for (var i = 0; i < lampCount; i++)
        {
            var lamp = lamps[i];
            Vector4(data, lampOriginIntensity + (i * 4), lamp.ViewPosition.X, lamp.ViewPosition.Y, lamp.ViewPosition.Z, lamp.Radius);
            Vector4(data, lampColourHalo + (i * 4), lamp.Colour.X, lamp.Colour.Y, lamp.Colour.Z, lamp.Intensity);
        }

        var flashlight = FlashlightOffset;
        FlashlightBlock.Write(data.Slice(flashlight, 24), fog.Flashlight, false);

        // Back-scatter, the time source and the sun trace flag, then the dust
        // levels (outdoors / interior) with their reach and the volume noise.
        var deferral = flashlight + 24;
        // deferral is 1532 (1508 + 24 flashlight floats). The 36 extension floats from here end at
        // 1568.
        Vector4(data, deferral + 0, Math.Clamp(fog.BackScatter, -0.95f, 0.95f), Math.Clamp(fog.BackScatterWeight, 0f, 1f), fog.Seconds, fog.SunTraced ? 1f : 0f);
        Vector4(data, deferral + 4, MathF.Max(s.Dust, 0f), DustReachMetres, MathF.Max(s.DustIndoor, 0f), Math.Clamp(fog.Noise, 0f, 1f));

        // The counted hit records, bit-cast into the float block as two 32-bit halves.
        Vector4(
            data,
            deferral + 8,
            BitConverter.Int32BitsToSingle(unchecked((int)fog.HitRecords)),
            BitConverter.Int32BitsToSingle(unchecked((int)(fog.HitRecords >> 32))),
            SunAngularRadiusSine,
            0f);

        // The lamp-occlusion field: the level count and resolution, then four
        // per-level corners camera-relative with their voxel sizes, and the
        // per-level ranges.
        if (fog.Field is { Levels: > 0 } field)
        {
            // Only four levels fit in the block, so any extra levels are dropped.
            var count = Math.Min(field.Levels, 4);
            Vector4(data, deferral + 12, count, field.Resolution, 0f, 0f);
            for (var i = 0; i < 4; i++)
            {
                var corner = field.CornerOf(i);
                Vector4(
                    data,
                    deferral + 16 + (i * 4),
                    (float)(corner.X - camera.CameraWorld.X),
                    (float)(corner.Y - camera.CameraWorld.Y),
                    (float)(corner.Z - camera.CameraWorld.Z),
                    i < field.VoxelSizes.Count ? field.VoxelSizes[i] : 1f);
                // A level with no voxel size or range listed falls back to 1.
                data[deferral + 32 + i] = i < field.Ranges.Count ? field.Ranges[i] : 1f;
            }
        }

        // The lamps' view directions and source radii close the block.
        var lampDirectionRadius = deferral + ExtensionFloats;
        // Floats 1568 to 2207 hold these directions. They finish the 2208-float block exactly, at
        // 1568 + 160 × 4.
        for (var i = 0; i < lampCount; i++)
        {
            var lamp = lamps[i];
            Vector4(data, lampDirectionRadius + (i * 4), lamp.ViewDirection.X, lamp.ViewDirection.Y, lamp.ViewDirection.Z, lamp.SourceRadius);
        }

        return distribution;
    }
}
