#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// SurfaceCacheLight: the light on the surface cache's pages (SurfaceCacheRelight), one 8x8 tile of
// a page per workgroup, the tiles listed in the tile buffer (page, tile x, tile y). uMode picks the
// pass:
//   0  direct: the sun through the distance field (or, traced, the scene), the sky at the page's
//      normal, the local lights (through their lamp maps where they have one), on the diffuse
//      albedo (metal has none) -> the direct picture
//   1  bounce: rays from the texel through the field into the cache's light, the sky where they
//      escape, averaged over frames -> the indirect picture (the "-split" builds do only this)
//   2  recombine: direct plus the indirect times the albedo (lifted by uBoost) -> the final picture
//   3  seed: the final picture taken from the direct one
// The traced builds trace the scene from the cache's frame. uProbe != 0 writes a diagnostic
// instead of light (1 trace start, 2 position, 3 normal, 4 trace outcome, 5 page index).
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/SurfaceCacheBindings.glsl"

layout(set = 0, binding = 17, std430) readonly buffer CardTiles { ivec4 tiles[]; };
// Each probe of the bounce (one a 4x4 block of texels): where its page stood when last recombined.
layout(set = 0, binding = 21, std430) buffer ProbePositions { vec4 probePositions[]; };
layout(set = 0, binding = 22, std430) readonly buffer ActiveTiles { int activeTiles[]; };
layout(set = 0, binding = 0, rgba16f) uniform image2D uTarget;
layout(set = 0, binding = 33) uniform texture2D uCardAlbedo;
layout(set = 0, binding = 34) uniform texture2D uCardNormal;
#ifndef SPLIT
// Twelve words a light: position and radius, colour and intensity, emit direction, lamp map record.
layout(set = 0, binding = 18, std430) readonly buffer LocalLights { vec4 lights[]; };
// Twenty words a lamp map: its view-projection (rows, from the cache's origin), then M33, M34 and
// whether it was drawn.
layout(set = 0, binding = 23, std430) readonly buffer LampMaps { float lampMaps[]; };
layout(set = 0, binding = 35) uniform texture2D uCardMaterial;
layout(set = 0, binding = 39) uniform texture2D uIndirect;
layout(set = 0, binding = 40) uniform texture2DArray uLampMaps;
#endif
#ifdef RAY_QUERY
layout(set = 0, binding = 48) uniform accelerationStructureEXT uScene;
#endif

layout(set = 0, binding = 49, std140) uniform globals
{
    SURFACE_CACHE_GLOBALS
    vec3 uActiveCentre; float uActiveRadius;
    vec3 uSunDirection; float uLocalScale;
    vec3 uSunColour; float uBoost;
    int uTileCount; int uUseActiveList; int uActiveCount; int uTileOffset;
    int uTileStride; int uMode; int uProbe; int uLightCount;
    int uProbeWidth; int uProbeHeight; int uTemporalIndex; int uMaxFrames;
    int uJitterStride;
};
#include "include/SurfaceCache.glsl"

// How far a shadow or bounce ray looks, in metres.
const float SunReach = 200.0;
const float BounceReach = 64.0;

// How far a ray from a point goes before meeting a surface, -1 for nowhere within `reach`.
float Trace(vec3 from, vec3 direction, float reach)
{
#ifdef RAY_QUERY
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsOpaqueEXT, 0xFF, from, 0.02, direction, reach);
    while (rayQueryProceedEXT(query)) { }
    return rayQueryGetIntersectionTypeEXT(query, true) == gl_RayQueryCommittedIntersectionNoneEXT
        ? -1.0 : rayQueryGetIntersectionTEXT(query, true);
#else
    return FieldTrace(from, direction, reach);
#endif
}

float SunVisibility(vec3 from, vec3 direction)
{
#ifdef RAY_QUERY
    return Trace(from, direction, SunReach) < 0.0 ? 1.0 : 0.0;
#else
    return FieldVisibility(from, direction, SunReach);
#endif
}

#ifndef SPLIT
// How much of a lamp reaches a point through the lamp's map (1 where it has none).
float LampMapVisibility(int record, vec3 at)
{
    if (record < 0 || record * 20 + 19 >= lampMaps.length() || lampMaps[record * 20 + 18] == 0.0) return 1.0;
    int b = record * 20;
    vec4 p = vec4(at, 1.0);
    vec4 clip = vec4(dot(vec4(lampMaps[b], lampMaps[b + 1], lampMaps[b + 2], lampMaps[b + 3]), p),
                     dot(vec4(lampMaps[b + 4], lampMaps[b + 5], lampMaps[b + 6], lampMaps[b + 7]), p),
                     dot(vec4(lampMaps[b + 8], lampMaps[b + 9], lampMaps[b + 10], lampMaps[b + 11]), p),
                     dot(vec4(lampMaps[b + 12], lampMaps[b + 13], lampMaps[b + 14], lampMaps[b + 15]), p));
    if (clip.w <= 1e-5) return 1.0;
    vec3 ndc = clip.xyz / clip.w;
    vec2 uv = ndc.xy * 0.5 + 0.5;
    ivec3 size = textureSize(uLampMaps, 0);
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThanEqual(uv, vec2(1.0))) || record >= size.z) return 1.0;
    float stored = texelFetch(uLampMaps, ivec3(uv * vec2(size.xy), record), 0).r;
    return ndc.z <= stored + 0.002 ? 1.0 : 0.0;
}

vec3 LocalLight(vec3 at, vec3 n)
{
    vec3 sum = vec3(0.0);
    int count = min(uLightCount, lights.length() / 3);
    for (int i = 0; i < count; i++)
    {
        vec4 place = lights[i * 3], colour = lights[i * 3 + 1], emit = lights[i * 3 + 2];
        vec3 toLight = place.xyz - at;
        float d = length(toLight);
        if (d >= place.w || d < 1e-4) continue;
        vec3 l = toLight / d;
        float facing = max(dot(n, l), 0.0);
        // A lamp with an emit direction lights the half-space it faces.
        if (dot(emit.xyz, emit.xyz) > 0.0) facing *= clamp(dot(-l, normalize(emit.xyz)) * 2.0, 0.0, 1.0);
        if (facing <= 0.0) continue;
        float fall = 1.0 - d / place.w;
        sum += colour.rgb * colour.w * facing * fall * fall * LampMapVisibility(floatBitsToInt(emit.w), at);
    }
    return sum * uLocalScale / Pi;
}
#endif

// The probe (one a 4x4 block of texels) a texel belongs to, or -1 outside the grid.
int ProbeIndex(ivec2 texel)
{
    ivec2 probe = texel / 4;
    int index = probe.y * uProbeWidth + probe.x;
    return probe.x < uProbeWidth && probe.y < uProbeHeight && index < probePositions.length() ? index : -1;
}

bool Moved(ivec2 texel, CardPage p)
{
    int index = ProbeIndex(texel);
    if (index < 0) return false;
    vec4 known = probePositions[index];
    return known.w == 0.0 || distance(known.xyz, p.position) > 0.01;
}

void main()
{
    int slot = uTileOffset + int(gl_WorkGroupID.x) * max(uTileStride, 1);
    int tile = slot;
    if (uUseActiveList != 0)
    {
        if (slot >= uActiveCount) return;
        tile = activeTiles[slot];
    }
    if (tile < 0 || tile >= uTileCount) return;
    ivec4 record = tiles[tile];
    CardPage p = LoadPage(record.x);
    ivec2 inPage = record.yz * 8 + ivec2(gl_LocalInvocationID.xy);
    if (any(greaterThanEqual(inPage, ivec2(p.atlas.zw)))) return;
    // Outside the active sphere a tile waits for its slice of the slow sweep.
    if (uActiveRadius > 0.0 && distance(p.sphere.xyz, uActiveCentre) > uActiveRadius + p.sphere.w) return;
    ivec2 texel = ivec2(p.atlas.xy) + inPage;

    vec2 uv = (vec2(inPage) + 0.5) / p.atlas.zw;
    ivec2 source = SourceTexel(p, uv);
    vec4 albedo = texelFetch(uCardAlbedo, source, 0);
    vec4 encoded = texelFetch(uCardNormal, source, 0);
    // A texel the capture left empty carries no light.
    if (albedo.a <= 0.0 || encoded.a <= 0.0)
    {
        imageStore(uTarget, texel, vec4(0.0));
        return;
    }
    vec3 n = normalize(PageDirectionToCache(p, encoded.xyz * 2.0 - 1.0));
    vec3 at = PageToCache(p, PageSurface(p, uv, texelFetch(uCardDepth, source, 0).r));
    vec3 from = at + n * 0.05;

#ifndef SPLIT
    if (uProbe != 0)
    {
        float voxel;
        vec3 sun = normalize(uSunDirection + vec3(0.0, 0.0, 1e-6));
        vec4 value = uProbe == 1 ? vec4(FieldDistance(from, voxel) > 0.0 ? 1.0 : 0.0, 0.0, 0.0, 1.0)
            : uProbe == 2 ? vec4(fract(at / 8.0), 1.0)
            : uProbe == 3 ? vec4(n * 0.5 + 0.5, 1.0)
            : uProbe == 4 ? vec4(vec3(SunVisibility(from, sun)), 1.0)
            : vec4(fract(float(record.x) * vec3(0.1031, 0.1030, 0.0973) * 7.0), 1.0);
        imageStore(uTarget, texel, value);
        return;
    }

    // Metal sends back no diffuse light.
    vec3 diffuse = albedo.rgb * (1.0 - clamp(texelFetch(uCardMaterial, source, 0).g, 0.0, 1.0));
    if (uMode == 0)
    {
        vec3 light = vec3(0.0);
        float facing = dot(n, uSunDirection);
        if (facing > 0.0 && dot(uSunColour, uSunColour) > 0.0)
            light += uSunColour * facing * SunVisibility(from, normalize(uSunDirection)) / Pi;
        float open = FieldVisibility(from, normalize(n + vec3(0.0, 0.0, 1.0)), 8.0);
        light += SkyDiffuse(n) * mix(0.25, 1.0, open);
        light += LocalLight(at, n);
        imageStore(uTarget, texel, vec4(diffuse * light, 1.0));
        return;
    }
    if (uMode == 2)
    {
        vec3 direct = texelFetch(uCacheLight, texel, 0).rgb;
        vec3 indirect = texelFetch(uIndirect, texel, 0).rgb;
        vec3 lifted = pow(max(diffuse, vec3(0.0)), vec3(max(uBoost, 0.1)));
        imageStore(uTarget, texel, vec4(direct + indirect * lifted, 1.0));
        // The block's probe notes where the page now stands, for the next bounce.
        int index = ProbeIndex(texel);
        if (index >= 0 && all(equal(texel % 4, ivec2(0)))) probePositions[index] = vec4(p.position, 1.0);
        return;
    }
    if (uMode == 3)
    {
        imageStore(uTarget, texel, vec4(texelFetch(uCacheLight, texel, 0).rgb, 1.0));
        return;
    }
#endif
    if (uMode != 1) return;

    // The bounce: a few cosine-weighted rays, turned every frame, into the cache's light.
    const int Rays = 4;
    uint frame = uint(max(uTemporalIndex, 0)) * uint(max(uJitterStride, 1));
    vec3 sum = vec3(0.0);
    for (int i = 0; i < Rays; i++)
    {
        vec2 u = vec2(Hash(uvec3(texel, frame * 4u + uint(i))), Hash(uvec3(texel.yx, frame * 4u + uint(i) + 977u)));
        vec3 direction = CosineDirection(n, u);
        float t = Trace(from, direction, BounceReach);
        vec3 light;
        if (t < 0.0)
            light = SkyRadiance(direction);
        else if (!CacheLightAt(from + direction * t, direction, light))
            light = vec3(0.0);
        sum += light;
    }
    vec3 fresh = sum / float(Rays);

    // The probe of this texel's 4x4 block remembers where its page was placed when last
    // recombined: a page a mover re-placed since starts its average again.
    vec4 previous = imageLoad(uTarget, texel);
    float frames = (uTemporalIndex <= 0 || Moved(texel, p)) ? 1.0 : min(previous.a + 1.0, float(max(uMaxFrames, 1)));
    // A first frame writes outright: what the picture held is not to be blended with.
    imageStore(uTarget, texel, vec4(frames <= 1.0 ? fresh : mix(previous.rgb, fresh, 1.0 / frames), frames));
}
