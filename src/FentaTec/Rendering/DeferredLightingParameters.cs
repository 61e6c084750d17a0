using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The lighting shader's two uniform blocks, laid out as the shaders read them. The client fills
/// them and the adapter copies them into its constant buffers, so HUD, weather, or postmaterial
/// lighting reaches the scene with no change of shader.
/// </summary>
public static class DeferredLightingParameters
{
    /// <summary>The combine and screen-GI blocks together, in floats.</summary>
    public const int GiFloats = 164;

    /// <summary>The per-light block, in floats.</summary>
    public const int LightFloats = 24;

    /// <summary>The cascades there are, however many are live.</summary>
    public const int Cascades = 4;

    /// <summary>Where the beam starts in the combine block.</summary>
    public const int FlashlightOffset = 140;

    /// <summary>Fills the combine and screen-GI block.</summary>
    public static void WriteGi(Span<float> block, in DeferredLightingState state,
        ReadOnlySpan<float> cascadeSplits, ReadOnlySpan<Matrix4f> cascadeMatrices)
    {
        // The shaders read fixed offsets, so any other length would shift every field after a
        // short block or leave stale floats past it.
        if (block.Length != GiFloats)
        {
            throw new ArgumentException($"The GI block is {GiFloats} floats, not {block.Length}.", nameof(block));
        }

        // Clearing first leaves the unwritten slots zero, such as the padding at 31, 35, 39 to 42,
        // 131 and 135.
        block.Clear();
        block[0] = state.Unprojection.XScale;
        block[1] = state.Unprojection.YScale;
        block[2] = state.Unprojection.Near;
        block[3] = state.Unprojection.Far;
        block[4] = state.ProbeOrigin.X;
        block[5] = state.ProbeOrigin.Y;
        block[6] = state.ProbeOrigin.Z;
        block[7] = state.ProbeEnabled ? 1f : 0f;
        block[8] = state.ProbeInverseCount.X;
        block[9] = state.ProbeInverseCount.Y;
        block[10] = state.ProbeInverseCount.Z;
        block[11] = state.ProbeSpacing;
        // Half the spacing is stored beside it so the shader need not halve it per pixel; a
        // spacing of 4 gives 2.
        block[12] = state.ProbeSpacing * 0.5f;
        block[13] = Math.Clamp(state.ProbeBlend, 0f, 1f);
        block[14] = MathF.Max(state.LightScale, 0f);
        block[15] = state.SunShadowTraced ? 1f : 0f;
        float skyIntensity = MathF.Max(state.SkyIntensity, 0f);
        // Sky colour is premultiplied by its intensity, floored at zero; a colour of (0.5, 0.6, 1)
        // at intensity 2 is written as (1, 1.2, 2).
        block[16] = state.SkyColour.X * skyIntensity;
        block[17] = state.SkyColour.Y * skyIntensity;
        block[18] = state.SkyColour.Z * skyIntensity;
        // The filter radius is floored at one texel so the shadow kernel never shrinks below a
        // single tap.
        block[19] = MathF.Max(state.ShadowFilterRadius, 1f);
        block[20] = state.CameraPosition.X;
        block[21] = state.CameraPosition.Y;
        block[22] = state.CameraPosition.Z;
        block[23] = MathF.Max(state.ContactShadowReach, 0f);
        block[24] = MathF.Max(state.ScreenGiStrength, 0f);
        // Full resolution is reported only while screen GI is on, so a zero or negative strength
        // never asks for the costlier path.
        block[25] = state.ScreenGiStrength > 0f && state.ScreenGiFullResolution ? 1f : 0f;
        block[26] = state.OcclusionEnabled ? 1f : 0f;
        block[27] = state.ViewHeightKm;

        // The view's rotation, transposed: column-major, so column i is the i-th column of it.
        Matrix3f toWorld = state.ViewToWorld;
        // Each column takes four floats, the fourth left zero by the clear, matching a
        // std140-style vec4 stride for a 3x3 matrix.
        block[28] = toWorld.M11; block[29] = toWorld.M21; block[30] = toWorld.M31;
        block[32] = toWorld.M12; block[33] = toWorld.M22; block[34] = toWorld.M32;
        block[36] = toWorld.M13; block[37] = toWorld.M23; block[38] = toWorld.M33;
        block[43] = 1f; // the sun's shadow, always a map

        for (int i = 0; i < Cascades; i++)
        {
            // Splits past the live count, or past what the caller supplied, are zeroed so a short
            // span cannot throw.
            block[44 + i] = i < state.CascadeCount && i < cascadeSplits.Length ? cascadeSplits[i] : 0f;
        }

        // A zero count while shadows are not ready makes the shader sample no cascade at all.
        block[48] = state.ShadowsReady ? state.CascadeCount : 0f;
        block[49] = state.DepthBias;
        block[50] = state.NormalBias;
        block[51] = state.ShadowTexelSize;

        for (int i = 0; i < Cascades; i++)
        {
            // Unused cascades get the identity so the block holds a well-formed matrix in all four
            // slots, 16 floats each from 52 to 115.
            Matrix4f matrix = i < state.CascadeCount && i < cascadeMatrices.Length ? cascadeMatrices[i] : Matrix4f.Identity;
            matrix.CopyColumnMajorTo(block.Slice(52 + i * 16, 16));
        }

        // Weather's wet surfaces and puddles.
        block[116] = MathF.Max(state.Wetness.Amount, 0f);
        block[117] = Math.Clamp(state.Wetness.PuddleCoverage, 0f, 1f);
        block[118] = Math.Clamp(state.Wetness.RippleStrength, 0f, 1f);
        block[119] = state.Wetness.Seconds;
        // Puddle and ripple sizes have a small floor so the shader never divides by a zero or
        // negative size.
        block[120] = MathF.Max(state.Wetness.PuddleSizeMetres, 0.05f);
        block[121] = MathF.Max(state.Wetness.RippleSizeMetres, 0.02f);
        block[122] = Math.Clamp(state.Wetness.WindRippleStrength, 0f, 1f);
        block[123] = state.HasShelterMap ? 1f : 0f;
        // Without a shelter map every shelter field comes from the empty transform, so stale
        // values never reach the shader.
        ShelterMapTransform shelter = state.HasShelterMap ? state.Shelter : ShelterMapTransform.None;

        block[124] = shelter.OriginX;
        block[125] = shelter.OriginY;
        // The reciprocal is stored so the shader multiplies; a 0.5 m cell gives 2, and a
        // non-positive cell gives 0 rather than infinity.
        block[126] = shelter.CellMetres > 0f ? 1f / shelter.CellMetres : 0f;
        block[127] = shelter.LowestZ;
        block[128] = shelter.HeightScale;
        // Headroom the surface can see over, and reach past it, in metres.
        block[129] = shelter.HeadroomMetres;
        block[130] = shelter.ReachMetres;
        // The field's size, so the head-height eased gather in the lighting clamps its own texel
        // offsets inside it like every other texel read there.
        block[132] = shelter.Width;
        block[133] = shelter.Height;
        // How much of the cube colour the floor skips (03-29); the term off them remains.
        block[134] = Math.Clamp(state.ReflectionCeiling, 0f, 1f);

        // 03-06: the same global volumetric fog the object and particle shaders use,
        // so the indoor light shafts thin with distance.
        block[136] = state.Fog.B;
        // Fog values go in as the caller supplies them, unclamped.
        block[137] = state.Fog.O;
        block[138] = state.Fog.Scale;
        block[139] = state.Fog.InverseSlices;

        // The flashlight fills the last 24 floats, 140 to 163, which is why the combine block is
        // 164 floats.
        Span<float> beam = block.Slice(FlashlightOffset, LightFloats);
        FlashlightLight flashlight = state.Flashlight;
        FlashlightBlock.Write(beam, in flashlight, state.FlashlightShadowed);
    }

    /// <summary>Fills the per-light block.</summary>
    public static void WriteLight(Span<float> block, in Vector3f sunDirection, float model,
        in Vector3f sunColour, float lightScale, in Vector3f ambient, float debugView = 0f,
        float paintedSky = 0f, bool bakesWhole = true, in NightSky night = default,
        float bakedShare = 0f, float paintedSkyScale = 0f, bool paintedSkyFogged = true)
    {
        // The per-light block has fixed offsets, so only exactly 24 floats are accepted.
        if (block.Length != LightFloats)
        {
            throw new ArgumentException($"The light block is {LightFloats} floats, not {block.Length}.", nameof(block));
        }

        // Clearing makes any slot a later edit forgets read as zero, not the previous light's
        // value.
        block.Clear();
        block[0] = sunDirection.X; block[1] = sunDirection.Y; block[2] = sunDirection.Z;
        block[3] = model;
        block[4] = sunColour.X; block[5] = sunColour.Y; block[6] = sunColour.Z;
        block[7] = lightScale;
        block[8] = ambient.X; block[9] = ambient.Y; block[10] = ambient.Z;
        block[11] = debugView;
        // The sky's share of the sun, held back for the painted sky shading behind
        // the geometry a coverage mask says it is visible through.
        block[12] = Math.Clamp(paintedSky, 0f, 1f);
        // The share the baked ambience stands for (05-32): the sun and sky fraction that would be
        // added on past the bake are held back when there is one, so they are not counted twice.
        block[13] = MathF.Max(bakedShare, 0f);
        // Booleans cross as 1 or 0, since the block holds only floats.
        block[14] = bakesWhole ? 1f : 0f;
        // The share-1 colour of that painted sky: its peak, and on the world's overcast its
        // lifted floor, so the same term stands off the grey as well as the blue (05-26).
        block[15] = MathF.Max(paintedSkyScale, 0f);
        // The night sky behind the geometry, shaded with the painted sky's reach (05-30):
        // the moon's own direction, its disc's radiance, the stars, the cloud share held back,
        // and the time of day for the drift.
        block[16] = night.MoonDirection.X;
        // The moon direction is written as given; it is not normalised here.
        block[17] = night.MoonDirection.Y;
        block[18] = night.MoonDirection.Z;
        block[19] = MathF.Max(night.MoonRadiance, 0f);
        block[20] = MathF.Max(night.StarRadiance, 0f);
        block[21] = Math.Clamp(night.CloudCover, 0f, 1f);
        // The seconds into the hour, so the drifting clouds behind night's stars do not lose
        // phase while the float stores bigger steps between whole numbers of seconds.
        block[22] = night.Seconds % 3600f;
        // Whether a fogged painted sky answers the shadow term on its own, and so the
        // fog pass owes it nothing; reported the other way, the pass fogs it once (05-34).
        block[23] = paintedSkyFogged ? 0f : 1f;
    }
}

/// <summary>
/// One dynamic light, in the lighting pass's final lighting space: view space, with the world the
/// renderer composed its (possibly stereo) view matrix from.
/// </summary>
public readonly record struct DeferredLocalLight(Vector3f ViewPosition, float Radius,
    Vector3f Colour, float Intensity, Vector3f ViewDirection = default,
    /// <summary>
    /// How far the light source spreads, in world units, so a close surface picks a broad
    /// highlight rather than a pinpoint one (03-26); a whole-screen pass has no per-pixel depth
    /// to work that out from, so the client states it.
    /// </summary>
    float SourceRadius = 0f,
    /// <summary>
    /// The source's long axis, in view space, for an elongated light; a zeroed axis is a
    /// roundish source (04-27).
    /// </summary>
    Vector3f ViewAxis = default,
    /// <summary>
    /// How far that source stretches along the axis, in world units.
    /// </summary>
    float HalfWidth = 0f)
{
    /// <summary>The most extra lights one eye sees; further ones are left out.</summary>
    public const int Maximum = 160;
}
