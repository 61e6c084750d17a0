using System;
using FentaTec.Core.Numerics;
using FentaTec.Rendering.Temporal;

namespace FentaTec.Rendering;

/// <summary>
/// The fixed vector layout shared between FentaTec.Shaders and CPU parameter
/// composition.
/// </summary>
public static class LampShadowParameters
{
    /// <summary>
    /// Traced at full resolution.
    /// </summary>
    public const int ResolutionDivisor = 1;

    /// <summary>Light extent is the projected texel scaled; 1.0 is the exact texel step, 0 disables.</summary>
    public const float JitterScale = 1f;

    /// <summary>rotation(16) + unprojection(4) + size(4) + camera(3) + frame(1) + sun xyz + luminance.</summary>
    public const int TraceHeaderFloats = 32;

    /// <summary>The trace header followed by the lamp table; the option words at [35..39]
    /// are written over the start of the table.</summary>
    public const int TraceFloats = 2_600;

    /// <summary>
    /// surface rotations(32) + depth math and sizes(16) + parallax(4) + history/options.
    /// </summary>
    public const int TemporalFloats = 56;

    /// <summary>rotation(16) + unprojection(4) + size(4) + camera + frame index + filter.</summary>
    public const int SpatialFloats = 28;

    /// <summary>
    /// Offset after <see cref="TraceHeaderFloats"/> of the raw-noise flag.
    /// </summary>
    private const int RawNoiseSlot = 3;

    /// <summary>
    /// Trace words 37–38 hold the low / high halves of the cutout records.
    /// </summary>
    private const int CutoutRecordsLow = 5;

    /// <summary>Trace word 39 holds the minimum visible value.</summary>
    private const int MinimumVisibleSlot = 7;

    /// <summary>
    /// Divides the frame size by ResolutionDivisor and never returns less than 1, so a zero or
    /// negative size still yields a one-texel trace. At divisor 1, a size of 1920 stays 1920.
    /// </summary>
    public static int TracedSize(int frame) => Math.Max(1, frame / ResolutionDivisor);

    public static void WriteTrace(
        Span<float> data,
        int width,
        int height,
        in Matrix3f viewToWorld,
        Vector3f camera,
        in DepthUnprojection unprojection,
        int frameIndex,
        ReadOnlySpan<float> lamps,
        ulong cutoutRecords = 0,
        float minimumVisible = 0f,
        Vector3f sunDirection = default,
        float sunLuminance = 0f,
        bool rawNoise = false)
    {
        // Each block must be exactly its declared size. A shorter or longer span throws instead of
        // being partly filled.
        Require(data, TraceFloats);
        // Clearing first means every slot this method does not write reads as zero, such as the
        // unused tail of a short lamp table.
        data.Clear();
        TemporalParameters.WriteRotation(data, 0, in viewToWorld);
        data[16] = unprojection.XScale;
        data[17] = unprojection.YScale;
        data[18] = unprojection.Near;
        data[19] = unprojection.Far;
        WriteSize(data, 20, width, height);
        data[24] = camera.X;
        data[25] = camera.Y;
        data[26] = camera.Z;
        data[27] = frameIndex;
        data[28] = sunDirection.X;
        data[29] = sunDirection.Y;
        data[30] = sunDirection.Z;
        // Negative sun luminance is clamped to 0, so the trace never subtracts sun light.
        data[31] = MathF.Max(sunLuminance, 0f);
        // The lamp table is cut off at TraceFloats - TraceHeaderFloats = 2568 floats. The copy
        // must come before the option writes below, because those words fall inside the table
        // region and would otherwise be overwritten by lamp data.
        lamps.Slice(0, Math.Min(lamps.Length, data.Length - TraceHeaderFloats)).CopyTo(data[TraceHeaderFloats..]);
        // The 64-bit cutout mask is split into two 32-bit words stored by bit pattern, not by
        // value. 0x0000000100000002 becomes low word 2 and high word 1. A reader must reinterpret
        // the bits, because converting the float would garble them.
        data[TraceHeaderFloats + 5] = BitConverter.UInt32BitsToSingle((uint)cutoutRecords);
        // A negative minimum is clamped to 0. This slot and the raw-noise slot replace table
        // floats 7 and 3, while table floats 0–2 and 4 keep lamp data.
        data[TraceHeaderFloats + MinimumVisibleSlot] = MathF.Max(minimumVisible, 0f);
        data[TraceHeaderFloats + 6] = BitConverter.UInt32BitsToSingle((uint)(cutoutRecords >> 32));
        data[TraceHeaderFloats + RawNoiseSlot] = rawNoise ? 1f : 0f;
    }

    public static void WriteTemporal(
        Span<float> data,
        in TemporalFrameState state,
        bool hasHistory,
        bool accumulate,
        bool velocityValid = false,
        bool lightingChanged = false)
    {
        Require(data, TemporalFloats);
        // Word 55 is never written, so clearing leaves it at zero.
        data.Clear();

        TemporalParameters.WriteRotation(data, 0, state.ViewToWorld);
        // For a pure rotation the transpose is the inverse, so this slot holds the previous
        // frame's world-to-view rotation rather than view-to-world.
        TemporalParameters.WriteRotation(data, 16, state.PreviousViewToWorld.Transposed());

        data[32] = state.Unprojection.XScale;
        data[33] = state.Unprojection.YScale;
        data[34] = state.Unprojection.Near;
        data[35] = state.Unprojection.Far;
        data[36] = state.PreviousUnprojection.XScale;
        data[37] = state.PreviousUnprojection.YScale;
        data[38] = state.PreviousUnprojection.Near;
        data[39] = state.PreviousUnprojection.Far;

        WriteSize(data, 40, state.Width, state.Height);
        data[44] = state.CameraDelta.X;
        data[45] = state.CameraDelta.Y;
        data[46] = state.CameraDelta.Z;
        data[47] = hasHistory ? 1 : 0;

        data[48] = state.JitterX;
        data[49] = state.JitterY;
        data[50] = state.PreviousJitterX;
        data[51] = state.PreviousJitterY;
        data[52] = accumulate ? 1 : 0;
        data[53] = velocityValid ? 1 : 0;
        data[54] = lightingChanged ? 1 : 0;
    }

    public static void WriteSpatial(
        Span<float> data,
        int width,
        int height,
        in Matrix3f viewToWorld,
        in DepthUnprojection unprojection,
        float jitterX,
        float jitterY,
        int frameIndex,
        bool filter)
    {
        Require(data, SpatialFloats);
        data.Clear();
        TemporalParameters.WriteRotation(data, 0, viewToWorld);
        data[16] = unprojection.XScale;
        data[17] = unprojection.YScale;
        data[18] = unprojection.Near;
        data[19] = unprojection.Far;
        WriteSize(data, 20, width, height);
        data[24] = jitterX;
        data[25] = jitterY;
        data[26] = frameIndex;
        data[27] = filter ? 1 : 0;
    }

    private static void WriteSize(Span<float> data, int at, int width, int height)
    {
        data[at] = width;
        data[at + 1] = height;
        // A zero or negative dimension stores a reciprocal of 0 instead of dividing by zero. A
        // width of 1920 stores 1/1920.
        data[at + 2] = width > 0 ? 1f / width : 0f;
        data[at + 3] = height > 0 ? 1f / height : 0f;
    }

    private static void Require(Span<float> data, int floats)
    {
        if (data.Length != floats)
            throw new ArgumentException($"The block is exactly {floats} floats.", nameof(data));
    }
}
