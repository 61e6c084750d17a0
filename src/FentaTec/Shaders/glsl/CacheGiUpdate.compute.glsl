#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// CacheGiUpdate: one slab of the radiance cache's probes (SurfaceCacheRadianceVolume) refined by
// tracing: from each probe uRayCount rays spread over the sphere (turned every sweep) march the
// distance field (or, traced, the scene from the cache's frame) into the surface cache's light, the
// sky where they escape. Each colour's volume keeps four spherical-harmonic coefficients of the
// radiance (as the probe fields do: irradiance is their dot with 0.886227, 1.023328 y, z, x), the
// distance volume the mean hit distance, its square and the share of rays that escaped. The first
// sweep writes, later ones blend in at uAlpha.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;
#include "include/SurfaceCacheBindings.glsl"

layout(set = 0, binding = 0, rgba16f) uniform image3D uCacheRed;
layout(set = 0, binding = 1, rgba16f) uniform image3D uCacheGreen;
layout(set = 0, binding = 2, rgba16f) uniform image3D uCacheBlue;
layout(set = 0, binding = 3, rgba16f) uniform image3D uCacheDistance;
#ifdef RAY_QUERY
layout(set = 0, binding = 48) uniform accelerationStructureEXT uScene;
#endif

layout(set = 0, binding = 49, std140) uniform globals
{
    SURFACE_CACHE_GLOBALS
    vec3 uCacheOrigin; float uCacheSpacing;
    vec3 uCacheCount; float uBounceScale;
    int uSlabBegin; int uSlabEnd; int uRayCount; int uSweep;
    float uAlpha; float uCacheScale; float uSkyReject;
};
#include "include/SurfaceCache.glsl"

const float Reach = 96.0;

float Trace(vec3 from, vec3 direction)
{
#ifdef RAY_QUERY
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsOpaqueEXT, 0xFF, from, 0.02, direction, Reach);
    while (rayQueryProceedEXT(query)) { }
    return rayQueryGetIntersectionTypeEXT(query, true) == gl_RayQueryCommittedIntersectionNoneEXT
        ? -1.0 : rayQueryGetIntersectionTEXT(query, true);
#else
    return FieldTrace(from, direction, Reach);
#endif
}

vec4 Blend(vec4 kept, vec4 fresh, float alpha)
{
    return alpha >= 1.0 ? fresh : mix(kept, fresh, alpha);
}

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID) + ivec3(0, 0, uSlabBegin);
    if (probe.z >= uSlabEnd || any(greaterThanEqual(probe, ivec3(uCacheCount))) || any(greaterThanEqual(probe, imageSize(uCacheRed))))
        return;
    vec3 at = uCacheOrigin + vec3(probe) * uCacheSpacing;
    int rays = clamp(uRayCount, 1, 256);
    float turn = fract(float(uSweep) * 0.618034);

    // What the rays that met a surface saw, and what the ones that escaped saw, kept apart.
    vec4 red = vec4(0.0), green = vec4(0.0), blue = vec4(0.0);
    vec4 skyRed = vec4(0.0), skyGreen = vec4(0.0), skyBlue = vec4(0.0);
    float escapes = 0.0, reach = 0.0, reach2 = 0.0;
    for (int i = 0; i < rays; i++)
    {
        vec3 d = SphereDirection(i, rays, turn);
        vec4 basis = vec4(0.282095, 0.488603 * d.y, 0.488603 * d.z, 0.488603 * d.x);
        float t = Trace(at, d);
        vec3 l;
        if (t < 0.0)
        {
            l = SkyRadiance(d);
            skyRed += basis * l.r; skyGreen += basis * l.g; skyBlue += basis * l.b;
            escapes += 1.0;
            t = Reach;
        }
        else
        {
            if (CacheLightAt(at + d * t, d, l)) l *= uBounceScale;
            red += basis * l.r; green += basis * l.g; blue += basis * l.b;
        }
        reach += t; reach2 += t * t;
    }
    // A probe that sees the sky through only a sliver (inside a wall, most likely) keeps none of it.
    float escaped = escapes / float(rays);
    if (escaped >= uSkyReject)
    {
        red += skyRed; green += skyGreen; blue += skyBlue;
    }
    float weight = 4.0 * Pi / float(rays) * max(uCacheScale, 0.0);
    vec4 distances = vec4(reach / float(rays), reach2 / float(rays), escaped, 1.0);

    // The first sweep writes outright (what a new volume holds is not to be blended with).
    float alpha = clamp(uAlpha, 0.0, 1.0);
    imageStore(uCacheRed, probe, Blend(imageLoad(uCacheRed, probe), red * weight, alpha));
    imageStore(uCacheGreen, probe, Blend(imageLoad(uCacheGreen, probe), green * weight, alpha));
    imageStore(uCacheBlue, probe, Blend(imageLoad(uCacheBlue, probe), blue * weight, alpha));
    imageStore(uCacheDistance, probe, Blend(imageLoad(uCacheDistance, probe), distances, alpha));
}
