/*
 * Selects which intermediate buffer or lighting term replaces the final image; each member carries
 * an explicit number, and the numbers, not the declaration order, identify a view (Probes is 9
 * though declared after Ssr at 10).
 */
namespace FentaTec.Rendering;

/// <summary>Which intermediate buffer or lighting term is shown instead of the final image.</summary>
public enum DebugView
{
    None = 0,
    Albedo = 1,
    Normal = 2,
    Depth = 3,
    Material = 4,
    Motion = 5,
    BakedLight = 6,
    Ao = 7,
    Ssgi = 8,
    Ssr = 10,
    Probes = 9,
    Lighting = 11,
    SunShadow = 12,
    Wetness = 13,
    LampLight = 14,
    UpscaleParallax = 15,
    UpscaleShading = 16,
    UpscaleHistory = 17,
    Roughness = 18,
    Metallic = 19,
    MaterialAo = 20,
    Glass = 21,
    GlassRoute = 22,
    GlassAlbedo = 23,
    GlassRay = 24,
    GlassNormal = 25,
    LampShadow = 26,
    FlashlightLight = 27,
    FlashlightShadow = 28,
    LampMarch = 29,
    LampMaps = 30,
}
