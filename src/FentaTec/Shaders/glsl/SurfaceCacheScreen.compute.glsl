#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// SurfaceCacheScreen: the screen probe gather (ScreenProbeGather.GatherScreen) - one probe per
// uProbeStep-sized block of pixels, its indirect light gathered by ScreenGather.glsl into the
// output image (rgb, 1 where the probe stands on a surface). The "pixel" build (GatherPixels,
// traced) gathers at every pixel, its rays turned every frame by uFrame.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/SurfaceCacheBindings.glsl"
#include "include/ScreenGatherBindings.glsl"

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uOutput;
#ifdef RAY_QUERY
layout(set = 0, binding = 48) uniform accelerationStructureEXT uScene;
#endif

layout(set = 0, binding = 49, std140) uniform globals
{
    SURFACE_CACHE_GLOBALS
    SCREEN_GATHER_GLOBALS
    int uFrame;
};
#include "include/SurfaceCache.glsl"
#include "include/ScreenGather.glsl"

void main()
{
    ivec2 probe = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(uOutput);
    int step = max(uProbeStep, 1);
    ivec2 grid = (ScreenSize() + step - 1) / step;
    if (any(greaterThanEqual(probe, min(grid, size)))) return;
    vec3 position;
#ifdef PIXEL
    vec4 gathered = Gather(ProbePixel(probe), uint(uFrame), 2, position);
#else
    vec4 gathered = Gather(ProbePixel(probe), 0u, 8, position);
#endif
    imageStore(uOutput, probe, gathered);
}
