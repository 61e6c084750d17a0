namespace FentaTec.Rendering;

/// <summary>The flashlight block's arithmetic, separated from the snapshot and the uniform buffer.</summary>
public static class FlashlightBlock
{
    /// <summary>floats in the block.</summary>
    public const int Floats = 24;

    /// <summary>The narrowest the outer cone may be, in degrees.</summary>
    private const float MinimumDegrees = 0.5f;

    /// <summary>
    /// Fills the block, or clears it where the light is off.
    /// </summary>
    public static void Write(
        Span<float> block, in FlashlightLight light, bool shadowMask)
    {
        if (block.Length != Floats)
        {
            throw new ArgumentException(
                $"The flashlight is {Floats} floats, not {block.Length}.", nameof(block));
        }

        // Clearing first means a block for a light that is off is all zeros, and no earlier values
        // are left behind.
        block.Clear();

        if (!light.IsOn)
        {
            return;
        }

        // The limits keep the tangents finite. The inner cone never exceeds the outer, and the
        // spill never falls inside it, so the ratios below are at most 1 and at least 1.
        float outer = Math.Clamp(light.OuterDegrees,
                MinimumDegrees, 80f);
        float inner = Math.Clamp(light.InnerDegrees,
            0.25f, outer);
        float spill = Math.Clamp(light.SpillDegrees,
            outer, 85f);
        float angleScale = MathF.Tan(outer * (MathF.PI / 180f));
        float innerScale = MathF.Tan(inner * (MathF.PI / 180f));
        float spillScale = MathF.Tan(spill * (MathF.PI / 180f));

        block[0] = light.ViewPosition.X;
        block[1] = light.ViewPosition.Y;
        block[2] = light.ViewPosition.Z;
        block[3] = light.Range;

        // A zero axis falls back to +Z so the shader never divides by zero.
        var (axisX, axisY, axisZ) = Normalise(
            light.ViewAxis.X, light.ViewAxis.Y, light.ViewAxis.Z,
            0f, 0f, 1f);
        block[4] = axisX;
        block[5] = axisY;
        block[6] = axisZ;
        block[7] = MathF.Cos(spill * (MathF.PI / 180f));

        // View-space up: the flat it is tilted about (roll).
        var (upX, upY, upZ) = Normalise(
            light.ViewUp.X, light.ViewUp.Y, light.ViewUp.Z,
            0f, 1f, 0f);
        block[8] = upX;
        block[9] = upY;
        block[10] = upZ;

        block[11] = MathF.Max(light.LensRadius, 0f);

        float intensity = MathF.Max(light.Intensity, 0f);
        block[12] = light.Colour.X * intensity;
        block[13] = light.Colour.Y * intensity;
        block[14] = light.Colour.Z * intensity;

        float nearCore = MathF.Max(light.NearCore, 0.01f);
        // Stored squared, with at least 0.01, so the shader can compare it against squared
        // distances without a square root.
        block[15] = nearCore * nearCore;

        block[16] = angleScale;
        // Inner and spill are stored relative to the outer cone's tangent: the inner ratio is at
        // most 1, the spill ratio at least 1.
        block[17] = innerScale / angleScale;
        block[18] = spillScale / angleScale;
        block[19] = Math.Clamp(light.SpillLevel, 0f, 1f);
        block[20] = shadowMask ? 1f : 0f;
        block[21] = MathF.Max(light.Volumetric, 0f);
        block[22] = Math.Clamp(light.Throw, 0f, 2f);

        // How much of the beam shows as dust.
        block[23] = MathF.Max(light.Dust, 0f);
    }

    /// <summary>Normalises a vector, or returns the fallback where it has no length.</summary>
    private static (float, float, float) Normalise(
        float x, float y, float z,
        float fx, float fy, float fz)
    {
        float length = MathF.Sqrt(x * x + y * y + z * z);
        return length > 1e-6f ? (x / length, y / length, z / length) : (fx, fy, fz);
    }
}
