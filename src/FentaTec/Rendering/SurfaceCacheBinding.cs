using FentaTec.Core.Numerics;
using FentaTec.Rendering;

namespace FentaTec.Rendering;

/// <summary>
/// What the card lighting pass reads, so a surface absent from the camera's
/// view can still bounce light onto one that is present.
///
/// <para>With only screen space bounce, a surface behind a wall, up a lift,
/// in a trench or round a corner is black no matter how close the light
/// source is, and black surfaces then do not brighten the room around them.
/// The cache holds atlases and page tables on the GPU.</para>
/// </summary>
public readonly record struct SurfaceCacheBinding(
    StorageBufferHandle Pages,
    StorageBufferHandle Cells,
    /// <summary>The cell→cards page lists that make a point gather visit
    /// only the pages near it instead of every page in the scene.</summary>
    StorageBufferHandle CellPages,
    TextureHandle Albedo,
    TextureHandle Depth,
    /// <summary>The lit atlas: each page's previous lighting, read as one
    /// source on the next pass, so bounce propagates over frames instead of
    /// stopping at one.</summary>
    TextureHandle Lighting,
    int AtlasWidth,
    int AtlasHeight,
    /// <summary>The buckets of the cell→page index.</summary>
    int LookupBuckets,
    Vector3f LookupMinimum,
    float LookupCell,
    Vector3f CameraToCache,
    float BounceScale)
{
    /// <summary>
    /// Repeating each positional parameter as an init property is what lets the doc comments sit on
    /// the parameters.
    /// </summary>
    public StorageBufferHandle Pages { get; init; } = Pages;
    public StorageBufferHandle Cells { get; init; } = Cells;
    public StorageBufferHandle CellPages { get; init; } = CellPages;
    public TextureHandle Albedo { get; init; } = Albedo;
    public TextureHandle Depth { get; init; } = Depth;
    public TextureHandle Lighting { get; init; } = Lighting;
    public int AtlasWidth { get; init; } = AtlasWidth;
    public int AtlasHeight { get; init; } = AtlasHeight;
    public int LookupBuckets { get; init; } = LookupBuckets;
    public Vector3f LookupMinimum { get; init; } = LookupMinimum;
    public float LookupCell { get; init; } = LookupCell;
    public Vector3f CameraToCache { get; init; } = CameraToCache;
    public float BounceScale { get; init; } = BounceScale;

    /// <summary>The binding that reads nothing.</summary>
    public static SurfaceCacheBinding None => default;

    /// <summary>Whether there is anything to read; callers skip the binding
    /// otherwise, and the lighting shader keeps its screen space fallback.</summary>
    public bool IsPresent => Pages.IsValid && Cells.IsValid && CellPages.IsValid
        && Albedo.IsValid && Depth.IsValid && Lighting.IsValid
        && AtlasWidth > 0 && AtlasHeight > 0 && LookupBuckets > 0 && LookupCell > 0;
}
