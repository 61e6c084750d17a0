using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Mesh3D;

/// <summary>
/// Everything that shapes one geometry-G-buffer draw beyond its mesh data: the per-frame
/// state (projection, view-to-world) plus the surface material and fade inputs carried by
/// the mesh.
/// </summary>
public readonly record struct GBufferDrawState(
    Matrix4f Projection,
    Matrix3f ViewToWorld,
    SurfaceMaterial Material,
    float LightmapScale = 1f,
    float PoseBlend = 0f,
    float AlphaHashSeed = 0f,
    DetailFade DetailFade = default,
    Vector3f TerrainCameraOffset = default,
    bool GroundDetail = false,
    bool PaintedSky = false,
    float Exposure = 1f);

// The 128-byte vertex push block of the geometry G-buffer pass, packed bit-compatibly with
// gbuffer_mesh.vert — the renderer loads this layout straight into its push-constant buffer.
public static class GBufferPushBlock
{
    /// <summary>
    /// 32 floats of 4 bytes give the 128-byte block of gbuffer_mesh.vert.
    /// </summary>
    public const int Floats = 32;
    /// <summary>
    /// Slot 19 carries these modes to the shader; 0 means none of them applies.
    /// </summary>
    public const float GroundDetailMode = 3f;
    public const float GroundBakeMode = 4f;
    public const float MatteMode = -1f;
    public const float AuthoredDetailMode = -2f;

    /// <summary>
    /// Write every field, detail fade included, so no value of a previous draw is left behind.
    /// </summary>
    public static void Write(Span<float> block, in GBufferDrawState state, in Matrix4f modelView, BlendMode blend)
    {
        if (block.Length != Floats)
        {
            throw new ArgumentException($"The G-buffer push block is exactly {Floats} floats.", nameof(block));
        }

        // The renderer's push block is one reused buffer, so it is cleared before every draw.
        block.Clear();

        Matrix4f clip = state.Projection * modelView;
        clip.CopyColumnMajorTo(block.Slice(0, 16));

        // The rotation part of modelView, carried into world space.
        Matrix3f modelView3 = new(
            modelView.M11, modelView.M12, modelView.M13,
            modelView.M21, modelView.M22, modelView.M23,
            modelView.M31, modelView.M32, modelView.M33);
        // Terrain is detected by this product being the identity, not by a flag.
        Matrix3f modelToWorld = state.ViewToWorld * modelView3;

        // Terrain reuses the rotation slots for fade inputs; slots 24 to 26 keep the zero from the
        // clear.
        if (state.DetailFade.Active && IsIdentity(modelToWorld))
        {
            block[16] = state.DetailFade.Scale;
            block[17] = state.DetailFade.Offset;
            block[18] = state.DetailFade.Slope;
            block[19] = state.DetailFade.Mode;
            block[20] = state.TerrainCameraOffset.X;
            block[21] = state.TerrainCameraOffset.Y;
            block[22] = state.TerrainCameraOffset.Z;
            block[27] = state.AlphaHashSeed;
        }
        else
        {
            block[16] = modelToWorld.M11;
            block[17] = modelToWorld.M21;
            block[18] = modelToWorld.M31;
            // Earlier tests win: a Modulate2X draw is ground bake even when it is also ground
            // detail, authored or matte.
            block[19] = blend == BlendMode.Modulate2X ? GroundBakeMode
                : state.GroundDetail ? GroundDetailMode
                : state.Material.AuthoredDetail ? AuthoredDetailMode
                : state.Material.Matte ? MatteMode : 0f;
            block[20] = modelToWorld.M12;
            block[21] = modelToWorld.M22;
            block[22] = modelToWorld.M32;
            block[24] = modelToWorld.M13;
            block[25] = modelToWorld.M23;
            block[26] = modelToWorld.M33;
            block[27] = state.AlphaHashSeed;
        }
        block[23] = state.PoseBlend;
        // A glass surface takes the default material's roughness.
        block[28] = state.Material.Glass ? SurfaceMaterial.Default.Roughness : state.Material.Roughness;
        block[29] = state.Material.Metallic;
        // A painted sky's emission is divided by the exposure.
        block[30] = state.PaintedSky && state.Material.Emissive > 0f && state.Exposure > 0f
            ? state.Material.Emissive / state.Exposure : state.Material.Emissive;
        // Unlike the forward pass, this scale goes to the shader unchanged.
        block[31] = state.LightmapScale;
    }

    /// <summary>The model->camera translation — what terrain detail fades on, since the terrain never rotates.</summary>
    public static Vector3f TerrainCameraOffset(in Matrix4f modelView, in Matrix3f viewToWorld) => new(
        viewToWorld.M11 * modelView.M14 + viewToWorld.M12 * modelView.M24 + viewToWorld.M13 * modelView.M34,
        viewToWorld.M21 * modelView.M14 + viewToWorld.M22 * modelView.M24 + viewToWorld.M23 * modelView.M34,
        viewToWorld.M31 * modelView.M14 + viewToWorld.M32 * modelView.M24 + viewToWorld.M33 * modelView.M34);

    /// <summary>
    /// Each entry is compared with a 0.0001 tolerance so float drift in the product still counts as
    /// identity.
    /// </summary>
    public static bool IsIdentity(in Matrix3f matrix) =>
        MathF.Abs(matrix.M11 - 1f) < 0.0001f && MathF.Abs(matrix.M22 - 1f) < 0.0001f && MathF.Abs(matrix.M33 - 1f) < 0.0001f &&
        MathF.Abs(matrix.M12) < 0.0001f && MathF.Abs(matrix.M13) < 0.0001f &&
        MathF.Abs(matrix.M21) < 0.0001f && MathF.Abs(matrix.M23) < 0.0001f &&
        MathF.Abs(matrix.M31) < 0.0001f && MathF.Abs(matrix.M32) < 0.0001f;
}
