#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// SurfaceCacheScreenTemporal: the screen probe gather accumulated over frames
// (ScreenProbeGather.GatherScreenTemporal). The "-split" builds are its trace pass: each probe's
// fresh estimate (ScreenGather.glsl, its rays turned by uFrameIndex) into the raw image, 4x4
// probes a group. The others are its pool pass: the fresh estimate (read from the raw image at
// unit 12 when uGatherPass is set, else gathered here) blended into the probe's history - found
// through the velocity, or the previous camera, and kept where it stood on the same surface - over
// up to uMaxAccumulated frames; the probe's surface position goes beside it.
#ifdef SPLIT
layout(local_size_x = 4, local_size_y = 4) in;
#else
layout(local_size_x = 8, local_size_y = 8) in;
#endif
#include "include/SurfaceCacheBindings.glsl"
#include "include/ScreenGatherBindings.glsl"

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uOutput;
#ifndef SPLIT
layout(set = 0, binding = 1, rgba16f) uniform writeonly image2D uPositions;
layout(set = 0, binding = 41) uniform texture2D uAccumulated;
layout(set = 0, binding = 42) uniform texture2D uAccumulatedPositions;
layout(set = 0, binding = 44) uniform texture2D uRaw;
layout(set = 0, binding = 45) uniform texture2D uVelocity;
#endif
#ifdef RAY_QUERY
layout(set = 0, binding = 48) uniform accelerationStructureEXT uScene;
#endif

layout(set = 0, binding = 49, std140) uniform globals
{
    SURFACE_CACHE_GLOBALS
    SCREEN_GATHER_GLOBALS
    vec4 uPrevUnproject;
    vec3 uPrevWorldToView0; int uHasVelocity;
    vec3 uPrevWorldToView1; int uFrameIndex;
    vec3 uPrevWorldToView2; int uHasHistory;
    vec3 uPrevCameraToCache; int uMaxAccumulated;
    int uGatherPass;
};
#include "include/SurfaceCache.glsl"
#include "include/ScreenGather.glsl"

const int Rays = 8;

void main()
{
    ivec2 probe = ivec2(gl_GlobalInvocationID.xy);
    int step = max(uProbeStep, 1);
    ivec2 grid = min((ScreenSize() + step - 1) / step, imageSize(uOutput));
    if (any(greaterThanEqual(probe, grid))) return;
    ivec2 pixel = ProbePixel(probe);
    vec3 position;
#ifdef SPLIT
    imageStore(uOutput, probe, Gather(pixel, uint(max(uFrameIndex, 0)), Rays, position));
#else
    vec4 fresh;
    vec3 normal, view;
    if (uGatherPass != 0)
    {
        fresh = texelFetch(uRaw, probe, 0);
        if (!PixelSurface(pixel, position, normal, view)) fresh = vec4(0.0);
    }
    else
        fresh = Gather(pixel, uint(max(uFrameIndex, 0)), Rays, position);
    if (fresh.a <= 0.0)
    {
        imageStore(uOutput, probe, vec4(0.0));
        imageStore(uPositions, probe, vec4(0.0));
        return;
    }

    // Where the probe's surface was last frame: by the velocity (an offset in uv to where the
    // pixel was), or by the previous camera.
    vec4 history = vec4(0.0);
    if (uHasHistory != 0)
    {
        vec2 uv = (vec2(pixel) + 0.5) / vec2(ScreenSize());
        vec2 before;
        if (uHasVelocity != 0)
        {
            ivec2 velocitySize = textureSize(uVelocity, 0);
            before = uv + texelFetch(uVelocity, min(ivec2(uv * vec2(velocitySize)), velocitySize - 1), 0).xy;
        }
        else
        {
            mat3 previous = mat3(uPrevWorldToView0, uPrevWorldToView1, uPrevWorldToView2);
            vec3 seen = previous * (position - uPrevCameraToCache);
            before = seen.z < 0.0 ? ViewToUv(seen, uPrevUnproject) : vec2(-1.0);
        }
        ivec2 last = ivec2(floor(before * vec2(ScreenSize()) / float(step)));
        if (Inside(before) && all(lessThan(last, textureSize(uAccumulated, 0))))
        {
            vec4 stood = texelFetch(uAccumulatedPositions, last, 0);
            // The same surface: no farther off than a twentieth of its distance from the camera.
            float tolerance = 0.05 * length(position - uCameraToCache) + 0.1;
            if (stood.w > 0.0 && distance(stood.xyz, position) < tolerance)
                history = texelFetch(uAccumulated, last, 0);
        }
    }
    float frames = min(history.a + 1.0, float(max(uMaxAccumulated, 1)));
    imageStore(uOutput, probe, vec4(mix(history.rgb, fresh.rgb, 1.0 / frames), frames));
    imageStore(uPositions, probe, vec4(position, 1.0));
#endif
}
