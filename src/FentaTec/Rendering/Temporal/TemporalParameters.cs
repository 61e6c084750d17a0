using System;
using FentaTec.Core.Configuration;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Temporal;

/// <summary>
/// Byte-exact layouts of the temporal reconstruction blocks.
/// <para>
/// A GPU block upload is a byte copy. If a shader's declaration disagrees with the
/// offsets written here, every pass reads misaligned state. Every field is therefore a
/// lane of a vec4, so every backend reads the same floats at the same offsets.
/// </para>
/// </summary>
public static class TemporalParameters
{
    /// <summary>
    /// Two padded rotations, then unprojection, size, camera delta, previous
    /// unprojection and the current and previous jitter.
    /// </summary>
    public const int ReprojectionFloats = 2 * 16 + 5 * SizeFloats;

    /// <summary>One vec4: the (<c>Size</c>, <c>InvSize</c>) pair.</summary>
    public const int SizeFloats = 4;

    /// <summary>Relative depth difference tolerated by the thin-geometry test.</summary>
    public const float RelativeDepthTolerance = 0.02f;

    /// <summary>
    /// Size/InvSize, Unprojection, then tolerance, relaxation and the two input flags.
    /// </summary>
    public const int ThinGeometryFloats = SizeFloats + SizeFloats + SizeFloats;

    /// <summary>
    /// Size/InvSize/Exposure/ShadingBlend/HasParallax/Relaxation.
    /// </summary>
    public const int RejectShadingFloats = SizeFloats + SizeFloats;

    /// <summary>Size/InvSize/Exposure/HasRejection.</summary>
    public const int SpatialAntiAliasingFloats = SizeFloats + SizeFloats;

    /// <summary>
    /// Size/HistorySize/Enabled/MaxSamples/Scale/Jitter/Rejection/SpatialAntiAliasing/
    /// ShadingRejection/Exposure/Pad(2)/ResolveScale.
    /// </summary>
    public const int UpdateHistoryFloats = SizeFloats + SizeFloats + SizeFloats + SizeFloats + SizeFloats;

    /// <summary>Size/HistorySize/PixelScale/DebugView/Sharpen/Exposure/Pad(3).</summary>
    public const int ResolveHistoryFloats = SizeFloats + SizeFloats + SizeFloats + SizeFloats;

    /// <summary>
    /// Layout of the reprojection block, shared by every pass that reprojects.
    /// </summary>
    public static void WriteReprojection(Span<float> block, in TemporalFrameState state)
    {
        // ReprojectionFloats is 2 * 16 + 5 * 4 = 52, so the last written index is 51; any other
        // length would shift every field the shader reads.
        if (block.Length != ReprojectionFloats)
        {
            throw new ArgumentException(
                $"The reprojection block is exactly {ReprojectionFloats} floats.",
                nameof(block));
        }
        // Clearing first leaves every lane this method does not write at zero.
        block.Clear();

        // CurrentViewToWorld.
        WriteRotation(block, 0, state.ViewToWorld);

        // PreviousWorldToView: the transpose of the previous view-to-world rotation is
        // its inverse.
        WriteRotation(block, 16, state.PreviousViewToWorld.Transposed());

        // Offset 32 follows the two 16-float rotation blocks; each group of four below fills one
        // vec4.
        block[32] = state.Unprojection.XScale;
        block[33] = state.Unprojection.YScale;
        block[34] = state.Unprojection.Near;
        block[35] = state.Unprojection.Far;
        block[36] = state.Width;
        block[37] = state.Height;
        block[38] = state.InverseWidth;
        block[39] = state.InverseHeight;
        block[40] = state.CameraDelta.X;
        block[41] = state.CameraDelta.Y;
        block[42] = state.CameraDelta.Z;
        // The camera delta is a vec3, so its fourth lane is padding and stays zero.
        block[43] = 0f;

        // The previous frame's unprojection, then the current and previous jitter.
        block[44] = state.PreviousUnprojection.XScale;
        block[45] = state.PreviousUnprojection.YScale;
        block[46] = state.PreviousUnprojection.Near;
        block[47] = state.PreviousUnprojection.Far;
        block[48] = state.JitterX;
        block[49] = state.JitterY;
        block[50] = state.PreviousJitterX;
        block[51] = state.PreviousJitterY;
    }

    /// <summary>The shared vec4 (<c>Size</c>, <c>InvSize</c>) pair.</summary>
    public static void WriteSize(Span<float> block, int width, int height)
    {
        // Sizes are written as floats, and the reciprocals divide by at least 1, so a zero width
        // yields an inverse of 1 rather than infinity.
        block[0] = width;
        block[1] = height;
        block[2] = 1f / Math.Max(1, width);
        block[3] = 1f / Math.Max(1, height);
    }

    /// <summary>
    /// Writes the thin-geometry block: size, unprojection, then tolerance, relaxation and the two
    /// input flags, 12 floats in all.
    /// </summary>
    public static void WriteThinGeometry(Span<float> block, in TemporalFrameState state, in TemporalResolveSettings settings, bool hasRejection, bool hasVelocity)
    {
        WriteSize(block, state.Width, state.Height);
        block[4] = state.Unprojection.XScale;
        block[5] = state.Unprojection.YScale;
        block[6] = state.Unprojection.Near;
        block[7] = state.Unprojection.Far;
        block[8] = RelativeDepthTolerance;
        // Relaxation is clamped to 0..1 here and in the shading block, so both passes see the same
        // value.
        block[9] = Math.Clamp(settings.ThinRelaxation, 0f, 1f);
        block[10] = hasRejection ? 1f : 0f;
        block[11] = hasVelocity ? 1f : 0f;
    }

    /// <summary>
    /// Layout of <c>RejectShadingBlock</c>.
    /// </summary>
    public static void WriteRejectShading(Span<float> block, in TemporalFrameState state, in TemporalResolveSettings settings, bool hasParallax)
    {
        WriteSize(block, state.Width, state.Height);
        // Exposure is floored at 0.0001 in every block, which keeps a zero or negative exposure
        // from reaching the shader.
        block[4] = MathF.Max(settings.Exposure, 0.0001f);
        block[5] = settings.ShadingBlend;
        block[6] = hasParallax ? 1f : 0f;
        block[7] = Math.Clamp(settings.ThinRelaxation, 0f, 1f);
    }

    /// <summary>
    /// Layout of <c>SpatialAntiAliasingBlock</c>.
    /// </summary>
    public static void WriteSpatialAntiAliasing(Span<float> block, in TemporalFrameState state, in TemporalResolveSettings settings, bool hasRejection)
    {
        WriteSize(block, state.Width, state.Height);
        block[4] = MathF.Max(settings.Exposure, 0.0001f);
        block[5] = hasRejection ? 1f : 0f;
        // The last two lanes pad the vec4 and are always zero.
        block[6] = 0f;
        block[7] = 0f;
    }

    /// <summary>
    /// Layout of <c>UpdateHistoryBlock</c>.
    /// </summary>
    public static void WriteUpdateHistory(Span<float> block, in TemporalFrameState state, in TemporalResolveSettings settings, int outputWidth, int outputHeight, TemporalHistoryInputs bound)
    {
        // History dimensions are an integer multiple of the render size; with the default scale of
        // 2, a 960x540 render gives 1920x1080.
        var historyWidth = state.Width * settings.EffectiveHistoryScale;
        var historyHeight = state.Height * settings.EffectiveHistoryScale;

        WriteSize(block, state.Width, state.Height);
        // The history size and its inverse fill the second vec4, lanes 4 to 7.
        WriteSize(block.Slice(SizeFloats), historyWidth, historyHeight);
        block[8] = settings.Enabled ? 1f : 0f;
        block[9] = settings.MaxSamples;
        block[10] = settings.EffectiveHistoryScale;
        block[11] = state.JitterX;
        block[12] = state.JitterY;
        block[13] = bound.HasFlag(TemporalHistoryInputs.Rejection) ? 1f : 0f;
        block[14] = bound.HasFlag(TemporalHistoryInputs.SpatialAntiAliasing) ? 1f : 0f;
        block[15] = bound.HasFlag(TemporalHistoryInputs.ShadingRejection) ? 1f : 0f;
        block[16] = MathF.Max(settings.Exposure, 0.0001f);
        block[17] = 0f;
        block[18] = 0f;
        // Only the horizontal ratio of history to output is sent; for example, a 1920-wide history
        // on a 1920-wide output gives 1.
        block[19] = (float)historyWidth / Math.Max(1, outputWidth);
    }

    /// <summary>Layout of <c>ResolveHistoryBlock</c>.</summary>
    public static void WriteResolveHistory(Span<float> block, in TemporalResolveSettings settings, int historyWidth, int historyHeight, int outputWidth, int outputHeight)
    {
        WriteSize(block, outputWidth, outputHeight);
        WriteSize(block.Slice(SizeFloats), historyWidth, historyHeight);
        // Both ratios guard the output size with Math.Max(1, ...) so a zero output size cannot
        // divide by zero.
        block[8] = (float)historyWidth / Math.Max(1, outputWidth);
        block[9] = (float)historyHeight / Math.Max(1, outputHeight);
        block[10] = settings.DebugView;
        block[11] = Math.Clamp(settings.Sharpen, 0f, 1f);
        block[12] = MathF.Max(settings.Exposure, 0.0001f);
        block[13] = 0f;
        block[14] = 0f;
        block[15] = 0f;
    }

    /// <summary>
    /// Writes one mat3 as a column-major 4x4 block: each column as its own vec4 with
    /// w = 0, then a fourth column of (0, 0, 0, 1).
    /// </summary>
    public static void WriteRotation(Span<float> block, int offset, in Matrix3f m)
    {
        // Column-major: Columns[0] = (M11,M21,M31), Columns[1] = (M12,M22,M32).
        block[offset + 0] = m.M11;
        // Each 3x3 column becomes a vec4 with w = 0, which matches a mat4 in std140-style
        // column-major storage.
        block[offset + 1] = m.M21;
        block[offset + 2] = m.M31;
        block[offset + 3] = 0f;
        block[offset + 4] = m.M12;
        block[offset + 5] = m.M22;
        block[offset + 6] = m.M32;
        block[offset + 7] = 0f;

        // Columns[2] and Columns[3] padded to vec4.
        block[offset + 8] = m.M13;
        block[offset + 9] = m.M23;
        block[offset + 10] = m.M33;
        block[offset + 11] = 0f;
        // The fourth column is (0, 0, 0, 1), so the block reads as an affine 4x4 with no
        // translation.
        block[offset + 12] = 0f;
        block[offset + 13] = 0f;
        block[offset + 14] = 0f;
        block[offset + 15] = 1f;
    }
}
