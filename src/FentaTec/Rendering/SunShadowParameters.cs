using System;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Temporal;

namespace FentaTec.Rendering;

/// <summary>
/// Packs the parameter blocks of the ray-traced sun shadow chain: the trace
/// pass that fires one shadow ray per pixel, and the atrous levels that
/// denoise it by depth, normal and penumbra. They read the depth and normal
/// prepasses, so they carry exactly what those read.
/// </summary>
public static class SunShadowParameters
{
    /// <summary>Float count of the trace block: the packed rotation, the
    /// unprojection, the size, the sun and window and frame index, and the
    /// address of the hardware record the trace writes.</summary>
    public const int TraceFloats = 40;

    /// <summary>Float count of one denoise level.</summary>
    public const int DenoiseFloats = 12;

    /// <summary>Float count of the accumulate pass: the reconstruction, the
    /// previous rotation and unprojection, and the history blend.</summary>
    public const int AccumulateFloats = 56;

    /// <summary>The length a shadow ray is traced to.</summary>
    public const float RayLength = 4000.0f;

    /// <summary>How close two depths must be to count as the same surface in
    /// the cross-bilateral test, as a fraction of the nearer of them, so a
    /// shadow is never smeared across a ledge or onto a background.</summary>
    public const float DepthTolerance = 0.02f;

    /// <summary>
    /// Packs the trace block: the view-to-world rotation, the depth
    /// unprojection, the size, the sun direction and the penumbra window, the
    /// camera in the world, and the frame index that decorrelates the noise.
    /// </summary>
    public static void WriteTrace(
        Span<float> data,
        int width,
        int height,
        in Matrix3f viewToWorld,
        Vector3f cameraPosition,
        Vector3f sunDirection,
        in DepthUnprojection unprojection,
        float sunAngleDegrees,
        float frameIndex,
        ulong recordAddress,
        float jitterX = 0.0f,
        float jitterY = 0.0f,
        bool rawNoise = false)
    {
        // The block size is fixed by the shader layout, so any other length is rejected rather
        // than partly written.
        Require(data, TraceFloats);
        // Clearing zeroes the padding slots, such as 38 and 39, that nothing writes.
        data.Clear();

        // The rotation fills floats 0 to 15, presumably as three padded rows.
        TemporalParameters.WriteRotation(data, 0, viewToWorld);

        data[16] = unprojection.XScale;
        data[17] = unprojection.YScale;
        data[18] = unprojection.Near;
        data[19] = unprojection.Far;

        WriteSize(data, 20, width, height);

        data[24] = sunDirection.X;
        data[25] = sunDirection.Y;
        data[26] = sunDirection.Z;
        data[27] = RayLength;

        data[28] = cameraPosition.X;
        data[29] = cameraPosition.Y;
        data[30] = cameraPosition.Z;

        // Sine of half the sun's angular size.
        data[31] = MathF.Sin(0.5f * float.DegreesToRadians(Math.Max(sunAngleDegrees, 0.0f)));

        data[32] = frameIndex;
        // The pixel-space jitter added to the pixel centre to reconstruct
        // the view ray.
        data[33] = jitterX;
        data[34] = jitterY;
        data[35] = rawNoise ? 1.0f : 0.0f;

        // The hardware record the trace writes. A 64-bit GPU address split
        // into two halves, because the block is floats.
        data[36] = BitConverter.UInt32BitsToSingle((uint)(recordAddress & 0xffffffffUL));
        data[37] = BitConverter.UInt32BitsToSingle((uint)(recordAddress >> 32));
    }

    /// <summary>
    /// Packs one atrous level: the buffer size, the unprojection and the sun
    /// angle that widen the tap with penumbra, and the ceiling the
    /// accumulation stops at.
    /// </summary>
    /// <param name="accumulationCeiling">The sample count the accumulation
    /// stops at.</param>
    public static void WriteDenoise(
        Span<float> data,
        int width,
        int height,
        in DepthUnprojection unprojection,
        float sunAngleDegrees,
        float accumulationCeiling)
    {
        Require(data, DenoiseFloats);
        data.Clear();

        WriteSize(data, 0, width, height);

        data[4] = unprojection.XScale;
        data[5] = unprojection.YScale;
        data[6] = unprojection.Near;
        data[7] = unprojection.Far;

        // Tangent of the half angle, which scales the penumbra width with distance. For example
        // 0.53 degrees gives about 0.00463.
        data[8] = MathF.Tan(0.5f * float.DegreesToRadians(Math.Max(sunAngleDegrees, 0.0f)));

        // The ceiling reaches the shader as a reciprocal, so it is applied
        // through a multiplication.
        data[9] = 1.0f / MathF.Max(accumulationCeiling, 1.0f);
    }

    /// <summary>
    /// Packs the temporal accumulation pass: the per-pixel rotation taking
    /// the current view-space ray to world space, the same rotation taking
    /// the previous frame's view-space ray to the world at the previous
    /// camera position, and the camera motion between the two.
    /// </summary>
    /// <param name="state">The current frame's state, whose motion is the
    /// delta and whose previous snapshot is the reconstruction.</param>
    /// <param name="frames">The resolve alpha's denominator, at least one.</param>
    /// <param name="hasHistory">False on the first frame and after a reset,
    /// where there is no previous frame to reproject and the current sample
    /// is accepted alone.</param>
    /// <param name="velocityValid">Whether <paramref name="state"/> carries
    /// a per-pixel velocity for this frame.</param>
    public static void WriteAccumulate(
        Span<float> data,
        in TemporalFrameState state,
        float frames,
        bool hasHistory,
        bool velocityValid = false)
    {
        Require(data, AccumulateFloats);
        data.Clear();

        TemporalParameters.WriteRotation(data, 0, state.ViewToWorld);

        // The previous rotation is stored transposed: the shader multiplies a
        // column vector by it, and the reprojection needs world to view.
        TemporalParameters.WriteRotation(data, 16, state.PreviousViewToWorld.Transposed());

        data[32] = state.Unprojection.XScale;
        data[33] = state.Unprojection.YScale;
        data[34] = state.Unprojection.Near;
        data[35] = state.Unprojection.Far;

        WriteSize(data, 36, state.Width, state.Height);

        data[40] = state.CameraDelta.X;
        data[41] = state.CameraDelta.Y;
        // Slot 43 stays zero as padding after the three-component delta.
        data[42] = state.CameraDelta.Z;

        data[44] = state.PreviousUnprojection.XScale;
        data[45] = state.PreviousUnprojection.YScale;
        data[46] = state.PreviousUnprojection.Near;
        data[47] = state.PreviousUnprojection.Far;

        // Clamped so that a zero or negative count can never reach the shader as the resolve
        // alpha's denominator.
        data[48] = Math.Max(1.0f, frames);
        data[49] = hasHistory ? 1.0f : 0.0f;
        data[50] = DepthTolerance;
        data[51] = velocityValid ? 1.0f : 0.0f;
        // The current and previous pixel-space jitters.
        data[52] = state.JitterX;
        data[53] = state.JitterY;
        data[54] = state.PreviousJitterX;
        data[55] = state.PreviousJitterY;
    }

    /// <summary>Writes the width, height and both inverses a fullscreen
    /// compute thread needs to find its texel.</summary>
    private static void WriteSize(Span<float> data, int at, int width, int height)
    {
        data[at] = width;
        data[at + 1] = height;
        // Clamped so that a zero size gives an inverse of 1 instead of infinity.
        data[at + 2] = 1.0f / Math.Max(1, width);
        data[at + 3] = 1.0f / Math.Max(1, height);
    }

    private static void Require(Span<float> data, int floats)
    {
        // Exact match, not at least: a larger span is refused too, so a mismatched block layout
        // shows up at once.
        if (data.Length != floats)
            throw new ArgumentException($"The block is exactly {floats} floats.", nameof(data));
    }
}
