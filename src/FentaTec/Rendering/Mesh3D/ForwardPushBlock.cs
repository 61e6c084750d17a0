using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Mesh3D;

// The 128-byte vertex push block of the forward geometry pass, packed bit-compatibly with
// forward_mesh_base.vert — the renderer loads this layout straight into its push-constant buffer.
public static class ForwardPushBlock
{
    /// <summary>
    /// 32 floats of 4 bytes give the 128-byte block; Write rejects any span of another length.
    /// </summary>
    public const int Floats = 32;

    /// <summary>
    /// Write every field. Explicit, because the renderer's push-constant buffer is reused —
    /// a field left unwritten for one mesh kind would carry the previous kind's value into the
    /// next.
    /// </summary>
    public static void Write(Span<float> block, in ForwardDrawState state, in Matrix4f modelView, BlendMode blend, bool hasLightmap)
    {
        if (block.Length != Floats)
        {
            throw new ArgumentException($"The forward push block is exactly {Floats} floats.", nameof(block));
        }

        // Slots no branch writes, such as 27 on a rig or terrain draw, must read zero rather than
        // the previous draw's value.
        block.Clear();

        Matrix4f clip = state.Projection * modelView;
        clip.CopyColumnMajorTo(block.Slice(0, 16));

        // The marker is written first because the rig test below reads it back from slot 16.
        block[16] = ForwardDrawMarker.For(blend, state.FirstPerson, state.Lighting.Model);

        bool litRig = ForwardDrawMarker.IsStudioRig(block[16]);

        // The 0.001 floor keeps a zero or negative exposure from dividing by zero; exposure 0
        // gives a factor of 1000.
        float rigUnexposure = 1f / MathF.Max(state.Exposure, 0.001f);

        // In a linear scene the lightmap scale is raised to 2.2 and unexposed, e.g. scale 2 at
        // exposure 1 gives about 4.59; negative scales clamp to 0 first.
        block[17] = litRig
            ? rigUnexposure
            : state.LinearScene
                ? MathF.Pow(MathF.Max(state.LightmapScale, 0f), 2.2f) * rigUnexposure
                : state.LightmapScale;
        block[18] = state.PoseBlend;

        float lampLuminance = Luminance(state.LampLight);
        // Only rigs read slot 19, so other draws get zero there.
        block[19] = litRig ? state.Lighting.AmbientColour.Length + lampLuminance : 0f;

        if (state.DetailFade.Active && !litRig)
        {
            WriteTerrain(block, in state, in modelView, blend);
        }
        else
        {
            WriteRotation(block, in state, in modelView, blend, litRig, hasLightmap);
        }
    }

    private static void WriteTerrain(Span<float> block, in ForwardDrawState state, in Matrix4f modelView, BlendMode blend)
    {
        block[20] = state.DetailFade.Scale;
        block[21] = state.DetailFade.Offset;
        block[22] = state.DetailFade.Slope;
        block[23] = state.DetailFade.Mode;

        // Dot products of the rotation columns with the translation column, one per output slot.
        block[24] = modelView.M11 * modelView.M14 + modelView.M21 * modelView.M24 + modelView.M31 * modelView.M34;
        block[25] = modelView.M12 * modelView.M14 + modelView.M22 * modelView.M24 + modelView.M32 * modelView.M34;
        block[26] = modelView.M13 * modelView.M14 + modelView.M23 * modelView.M24 + modelView.M33 * modelView.M34;
        block[27] = 0f;

        WriteFog(block, in state, blend);
    }

    private static void WriteRotation(
        Span<float> block, in ForwardDrawState state, in Matrix4f modelView, BlendMode blend,
        bool litRig, bool hasLightmap)
    {
        // A lit-rig chunk gets its model->view rotation, each row closed by a sun-plus-lamp colour channel.
        if (litRig)
        {
            block[20] = modelView.M11;
            block[21] = modelView.M12;
            block[22] = modelView.M13;
            block[23] = state.Lighting.SunColour.X + state.LampLight.X;
            block[24] = modelView.M21;
            block[25] = modelView.M22;
            block[26] = modelView.M23;
            block[27] = state.Lighting.SunColour.Y + state.LampLight.Y;
            block[28] = modelView.M31;
            block[29] = modelView.M32;
            block[30] = modelView.M33;
            block[31] = state.Lighting.SunColour.Z + state.LampLight.Z;
            return;
        }

        // A sun direction under 1e-8 squared length counts as no sun.
        bool hasSunLight = Vector3f.Dot(state.VertexSun, state.VertexSun) > 1e-8f;
        block[20] = state.VertexSun.X;
        block[21] = state.VertexSun.Y;
        block[22] = state.VertexSun.Z;
        // Minus one flags the material-weighted half-scene fog target to the shader.
        block[23] = state.FogTarget == FogTarget.MaterialWeightedHalfScene ? -1f : 0f;

        // A lightmap or a sun lights the object fully; otherwise the model ambient applies.
        Vector3f ambient = hasLightmap || hasSunLight ? Vector3f.One : state.ModelAmbient;
        block[24] = ambient.X;
        block[25] = ambient.Y;
        block[26] = ambient.Z;
        block[27] = 0f;

        WriteFog(block, in state, blend);
        WriteObjectFog(block, in state);
    }

    // Fog colour for the blend mode; additive blending carries no fog density.
    private static void WriteFog(Span<float> block, in ForwardDrawState state, BlendMode blend)
    {
        Vector3f fog = state.Fog.ColourFor(blend, state.FogTarget);
        block[28] = fog.X;
        block[29] = fog.Y;
        block[30] = fog.Z;
        // Additive draws get zero density, which also makes WriteObjectFog leave them untouched.
        block[31] = blend == BlendMode.AddColour ? 0f : state.Fog.DensityPerMetre;
    }

    // Replaces the exponential fog over the object's near..far range by a linear fit through its endpoints.
    private static void WriteObjectFog(Span<float> block, in ForwardDrawState state)
    {
        // This reads the density WriteFog has just stored, so WriteFog must run first.
        float density = block[31];
        float near = state.ObjectFogNear;
        float far = state.ObjectFogFar;

        // The negated comparisons also return on NaN density or range, and an empty or inverted
        // range keeps the exponential fog.
        if (!(density > 0f) || !(far > near))
        {
            return;
        }

        float keep0 = MathF.Exp(-density * near);
        float keep1 = MathF.Exp(-density * far);
        // Example: density 0.01, near 10, far 110 give keep 0.905 and 0.333, so the slope is
        // 0.00572 per metre.
        float view = (keep0 - keep1) / (far - near);

        if (!(view > 0f))
        {
            return;
        }

        // Slot 27 holds the intercept so keep0 - view * d matches the exponential at near and far;
        // in the example it is about 0.962.
        block[27] = keep0 + view * near;
        block[31] = view;
    }

    /// <summary>
    /// Rec. 709 luminance weights for linear RGB.
    /// </summary>
    private static float Luminance(Vector3f colour) =>
        (colour.X * 0.212639f) + (colour.Y * 0.715169f) + (colour.Z * 0.072192f);
}
