using FentaTec.Core.Numerics;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>
/// How the reflection sweep finds a point in the surface cache: the cache's offset from the camera,
/// its lookup grid and its atlas size. The default looks nothing up.
/// </summary>
public readonly record struct ReflectionCacheLookup(
    Vector3f CameraToCache,
    float LookupCell,
    Vector3f LookupMinimum,
    int LookupBuckets,
    int AtlasWidth,
    int AtlasHeight,
    float BounceScale)
{
    /// <summary>The lookup a surface cache binding describes.</summary>
    public static ReflectionCacheLookup Of(ref SurfaceCacheBinding cache) => new(
        cache.CameraToCache, cache.LookupCell, cache.LookupMinimum, cache.LookupBuckets,
        cache.AtlasWidth, cache.AtlasHeight, cache.BounceScale);
}

/// <summary>Everything one frame's reflection sweep is told, before it is packed.</summary>
public readonly record struct ReflectionFrame(
    int Width,
    int Height,
    Matrix3f ViewToWorld,
    DepthUnprojection Unprojection,
    ReflectionSettings Settings,
    WetnessSettings Wetness,
    ShelterMapTransform Shelter,
    Vector3f CameraPosition,
    float ViewHeight,
    int FrameCounter,
    float MarchDistance,
    bool TraceLit,
    float TraceDistance,
    float TraceClamp,
    float TraceCeiling,
    ReflectionCacheLookup Cache,
    float ViewModelLensX,
    float ViewModelLensY,
    DistanceFieldBinding Field,
    ulong RecordAddress,
    bool Raw);

/// <summary>
/// Packs the scene reflection sweep's block, in the reflect block's layout: the view basis, the
/// unprojection and target size, the trace terms, the surface-cache lookup, the camera, the hit
/// record address, the distance field's levels, the reflection and wetness settings, and the
/// shelter map.
/// </summary>
public static class ReflectionParameters
{
    /// <summary>The block's length in floats.</summary>
    public const int Floats = 112;

    private const int FieldOffset = 64;
    private const int SettingsOffset = 88;
    private const int WetnessOffset = 92;
    private const int ShelterOffset = 100;

    public static void Write(Span<float> data, ref ReflectionFrame frame)
    {
        if (data.Length < Floats)
            throw new ArgumentException($"The reflection block is {Floats} floats, not {data.Length}.", nameof(data));

        // Slots nothing writes stay zero.
        data.Clear();
        Matrix3f basis = frame.ViewToWorld;
        // The view-to-world basis transposed into three rows padded to four floats; slot 15 is 1.
        data[0] = basis.M11; data[1] = basis.M21; data[2] = basis.M31;
        data[4] = basis.M12; data[5] = basis.M22; data[6] = basis.M32;
        data[8] = basis.M13; data[9] = basis.M23; data[10] = basis.M33;
        data[15] = 1f;
        data[16] = frame.Unprojection.XScale;
        data[17] = frame.Unprojection.YScale;
        data[18] = frame.Unprojection.Near;
        data[19] = frame.Unprojection.Far;
        data[20] = frame.Width;
        data[21] = frame.Height;
        data[22] = 1f / Math.Max(1, frame.Width);
        data[23] = 1f / Math.Max(1, frame.Height);
        data[24] = frame.TraceLit ? 1f : 0f;
        data[25] = frame.TraceDistance;
        data[26] = frame.TraceClamp;
        data[27] = frame.ViewHeight;

        ReflectionCacheLookup cache = frame.Cache;
        data[28] = cache.CameraToCache.X;
        data[29] = cache.CameraToCache.Y;
        data[30] = cache.CameraToCache.Z;
        data[31] = cache.LookupCell;
        data[32] = cache.LookupMinimum.X;
        data[33] = cache.LookupMinimum.Y;
        data[34] = cache.LookupMinimum.Z;
        data[35] = cache.LookupBuckets;
        data[36] = cache.AtlasWidth;
        data[37] = cache.AtlasHeight;
        data[38] = cache.BounceScale;
        data[39] = Math.Clamp(frame.TraceCeiling, 0f, 1f);
        data[40] = frame.Raw ? 1f : 0f;
        data[41] = frame.ViewModelLensX;
        data[42] = frame.ViewModelLensY;
        data[43] = frame.MarchDistance;
        data[44] = frame.CameraPosition.X;
        data[45] = frame.CameraPosition.Y;
        data[46] = frame.CameraPosition.Z;
        data[47] = frame.FrameCounter;
        // The 64-bit record address travels as two raw words, low half first.
        data[48] = BitConverter.UInt32BitsToSingle((uint)frame.RecordAddress);
        data[49] = BitConverter.UInt32BitsToSingle((uint)(frame.RecordAddress >> 32));

        DistanceFieldBinding field = frame.Field;
        data[FieldOffset] = field.IsPresent ? field.Levels : 0;
        data[FieldOffset + 1] = field.Resolution;
        for (int level = 0; level < DistanceFieldBinding.MaxLevels && level < field.Levels; level++)
        {
            DistanceFieldLevel item = field[level];
            int o = FieldOffset + 4 + level * 4;
            data[o] = item.Origin.X;
            data[o + 1] = item.Origin.Y;
            data[o + 2] = item.Origin.Z;
            data[o + 3] = item.VoxelSize;
            data[FieldOffset + 20 + level] = item.Range;
        }

        ReflectionSettings settings = frame.Settings;
        data[SettingsOffset] = settings.Quality;
        data[SettingsOffset + 1] = settings.Intensity;
        data[SettingsOffset + 2] = settings.MaxRoughness;
        data[SettingsOffset + 3] = settings.Thickness;

        WetnessSettings wetness = frame.Wetness;
        data[WetnessOffset] = wetness.Amount;
        data[WetnessOffset + 1] = wetness.PuddleCoverage;
        data[WetnessOffset + 2] = wetness.PuddleSizeMetres;
        data[WetnessOffset + 3] = wetness.RippleStrength;
        data[WetnessOffset + 4] = wetness.RippleSizeMetres;
        data[WetnessOffset + 5] = wetness.WindRippleStrength;
        data[WetnessOffset + 6] = wetness.Seconds;

        ShelterMapTransform shelter = frame.Shelter;
        data[ShelterOffset] = shelter.OriginX;
        data[ShelterOffset + 1] = shelter.OriginY;
        // No reciprocal of an empty cell, so the shader never reads infinity.
        data[ShelterOffset + 2] = shelter.CellMetres > 0f ? 1f / shelter.CellMetres : 0f;
        data[ShelterOffset + 3] = shelter.LowestZ;
        data[ShelterOffset + 4] = shelter.HeightScale;
        data[ShelterOffset + 5] = shelter.HeadroomMetres;
        data[ShelterOffset + 6] = shelter.ReachMetres;
        data[ShelterOffset + 7] = shelter.IsPresent ? 1f : 0f;
        data[ShelterOffset + 8] = shelter.Width;
        data[ShelterOffset + 9] = shelter.Height;
    }
}
