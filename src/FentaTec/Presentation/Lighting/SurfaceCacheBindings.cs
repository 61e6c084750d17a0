using System.Globalization;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Lighting;

/// <summary>The GPU resources the surface cache binds for one frame's Lumen trace.</summary>
/// <remarks>
/// The handles are owned by the surface cache and the frame bindings. This record only holds them for the
/// duration of a frame.
/// </remarks>
internal sealed class SurfaceCacheBindings
{
    private const int TerrainHeightsUnit = 14;
    private const int ShelterRoofUnit = 15;
    private const int ShadowFieldUnit = 5;
    private const int SkyShUniformCount = 28;
    private const int SkyShCoefficients = 7;

    /// <summary>Creates a set of bindings drawn against <paramref name="origin"/>.</summary>
    internal SurfaceCacheBindings(
        IGraphicsDevice device, Vector3d origin, bool tracesRays)
    {
        _device = device;
        _origin = origin;
        TracesRays = tracesRays;
    }

    private readonly IGraphicsDevice _device;

    /// <summary>The world origin the bindings were created for.</summary>
    private readonly Vector3d _origin;

    private TextureHandle _terrainHeights;
    private (float X, float Y, float Scale, float Inverse) _terrainMap0;
    private (float Width, float Depth, float LowestZ, float HeightScale) _terrainMap1;
    private TextureHandle _roofs;
    private ShelterMapTransform _roofTransform = ShelterMapTransform.None;

    /// <summary>The surface cache lookup.</summary>
    internal SurfaceCacheLookup Lookup { get; set; }

    /// <summary>Whether per-frame rays are traced.</summary>
    internal bool TracesRays { get; set; }

    /// <summary>The sun direction the previous frame was lit with.</summary>
    internal Vector3f LastSunDirection { get; set; }

    /// <summary>The sun irradiance the previous frame was lit with.</summary>
    internal Vector3f LastSunColour { get; set; }

    /// <summary>The actual sun illuminance on level ground in <see cref="LastSunColour"/>.</summary>
    /// <remarks>
    /// Zero once the sun is below the horizon, whatever the palette reports.
    /// </remarks>
    internal Vector3f GroundSun()
    {
        // Lambertian irradiance on an upward-facing surface: the cosine is the sun's Z, clamped so
        // a sun below the horizon gives zero, and dividing by pi turns irradiance into outgoing
        // radiance. With Z = 0.5 and a colour of 3.14, the result is 0.5.
        return LastSunColour * (MathF.Max(LastSunDirection.Z, 0.0f) / float.Pi);
    }

    /// <summary>The compacted terrain height field, with its placement maps.</summary>
    internal void SetTerrainHeights(TextureHandle heights, ShelterHeightField @field, float scale)
    {
        // A missing texture, null field or empty field clears both maps to zero, so the shader is
        // never handed a placement left over from an earlier field.
        if (!heights.IsValid || @field is null || @field.IsEmpty)
        {
            _terrainHeights = TextureHandle.None; _terrainMap0 = default; _terrainMap1 = default; return;
        }

        _terrainHeights = heights;
        // The third component is cells per metre, the reciprocal of the cell size, so the shader
        // multiplies instead of dividing. A 2 m cell gives 0.5.
        _terrainMap0 = ((float)@field.OriginX, (float)@field.OriginY, (float)(1.0d / @field.CellMetres), 1.0f);
        _terrainMap1 = ((float)@field.Width, (float)@field.Depth, @field.LowestZ, scale);
    }

    /// <summary>The shelter map's roof heights and the plot it is placed by.</summary>
    internal void SetRoofs(TextureHandle roofs, ShelterMapTransform transform)
    {
        // The texture and the transform are kept or dropped together, so a roof texture is never
        // bound with no placement, or the reverse.
        _roofs = roofs.IsValid && transform.IsPresent ? roofs : TextureHandle.None;
        _roofTransform = _roofs.IsValid ? transform : ShelterMapTransform.None;
    }

    /// <summary>Binds the bound terrain's heights and its placement, for the Lumen marcher.</summary>
    internal void BindTerrainHeights(ComputeShaderHandle shader)
    {
        // Always issued: with no field bound the unit's sampler would otherwise hold a texture left there by
        // the previous frame.
        _device.SetTexture(TerrainHeightsUnit, _terrainHeights);
        _device.SetComputeUniform(shader, "uTerrainMap0",
            _terrainMap0.X, _terrainMap0.Y, _terrainMap0.Scale, _terrainMap0.Inverse);
        _device.SetComputeUniform(shader, "uTerrainMap1",
            _terrainMap1.Width, _terrainMap1.Depth, _terrainMap1.LowestZ, _terrainMap1.HeightScale);

        // Once no roofs are set, this is ShelterMapTransform.None, and the flag and inverse cell
        // size below are zero. The shader reads those zeros as "no shelter map".
        ShelterMapTransform transform = _roofTransform;

        // Issued even when the handle is None, for the same reason as the terrain unit above.
        _device.SetTexture(ShelterRoofUnit, _roofs);
        _device.SetComputeUniform(shader, "uShelterMap0",
            transform.OriginX, transform.OriginY, transform.IsPresent ? 1.0f / transform.CellMetres : 0.0f,
            transform.IsPresent ? 1.0f : 0.0f);
        _device.SetComputeUniform(shader, "uShelterMap1",
            transform.Width, transform.Height, transform.LowestZ, transform.HeightScale);
        _device.SetComputeUniform(shader, "uShelterMap2", transform.HeadroomMetres, transform.ReachMetres,
            0.0f, 0.0f);
    }

    /// <summary>
    /// Binds the distance-field clipmaps a gather marches its shadow rays through, with where each
    /// level sits from the bindings' origin and how coarse its voxels are. Without a field no level
    /// is bound, which the shader reads as no shadow field.
    /// </summary>
    internal void BindShadows(ComputeShaderHandle shader, GlobalDistanceField? field)
    {
        if (field is null)
        {
            _device.SetTexture(ShadowFieldUnit, TextureHandle.None);
            _device.SetComputeUniform(shader, "uFieldLevels", 0);
            return;
        }

        GlobalDistanceFieldSettings settings = field.Settings;
        int levels = Math.Min(settings.Levels, field.Origins.Count);
        _device.SetTexture(ShadowFieldUnit, field.Clipmaps);
        _device.SetComputeUniform(shader, "uFieldLevels", levels);
        _device.SetComputeUniform(shader, "uFieldResolution", settings.Resolution);
        for (int level = 0; level < levels; level++)
        {
            // Each level's minimum corner, brought to the bindings' origin in floats, with its
            // voxel size in the fourth word.
            Vector3d corner = field.Origins[level];
            _device.SetComputeUniform(shader, string.Create(CultureInfo.InvariantCulture, $"uFieldCorner[{level}]"),
                (float)(corner.X - _origin.X), (float)(corner.Y - _origin.Y), (float)(corner.Z - _origin.Z),
                settings.VoxelSizeOf(level));
        }
    }

    /// <summary>
    /// The sky's irradiance harmonics, for every ray that escapes the scene.
    /// </summary>
    internal void WriteSkyHarmonics(ComputeShaderHandle shader)
    {
        // The validity is written first and alone: a stale harmonics word from the previous frame must not
        // outlive the moment the sky stops being sampled.
        Span<float> harmonics = stackalloc float[SkyShUniformCount];
        bool sampled = _device.TryGetSkyIrradiance(harmonics);
        _device.SetComputeUniform(shader, "uSkyShValid", sampled ? 1 : 0);
        if (!sampled)
        {
            return;
        }

        for (int coefficient = 0; coefficient < SkyShCoefficients; coefficient++)
        {
            // Each coefficient fills four floats, so seven coefficients occupy the 28-float
            // buffer. Coefficient 3 reads floats 12 to 15.
            int offset = coefficient * 4;
            // The invariant culture keeps the array index in plain ASCII digits whatever the
            // thread's culture is.
            _device.SetComputeUniform(shader, string.Create(CultureInfo.InvariantCulture, $"uSkySh[{coefficient}]"),
                harmonics[offset], harmonics[offset + 1], harmonics[offset + 2], harmonics[offset + 3]);
        }
    }

    /// <summary>The exposed-linear ray-hit cap: the configured ceiling the pipeline's exposure divides back out.</summary>
    internal float ExposedRayCap()
    {
        // The floor of 0.001 keeps a zero or negative exposure from dividing by zero or flipping
        // the sign. At exposure 0.5 the cap is twice the configured value.
        return ScreenGatherCVars.ScreenGatherMaxIntensity.Value / MathF.Max(_device.SceneExposure, 0.001f);
    }
}
