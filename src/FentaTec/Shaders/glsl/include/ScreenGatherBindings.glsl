// The screen probe gathers (ScreenProbeGather) besides the surface cache's bindings: the scene's
// depth (reversed), world-facing normals and lit colour at texture units 7, 8 and 11, and the
// camera as the gathers describe it. uUnproject holds the projection's x and y scales (M11, M22)
// and its near and far planes; the view looks down -z; uViewToWorld0..2 are the view-to-world
// rotation's columns and uCameraToCache the camera's place in the cache's frame. The kernel then
// declares its globals block, holding SCREEN_GATHER_GLOBALS beside SURFACE_CACHE_GLOBALS, and
// includes ScreenGather.glsl.

#define SCREEN_GATHER_GLOBALS \
    vec4 uUnproject; \
    vec3 uViewToWorld0; float uMaxRayIntensity; \
    vec3 uViewToWorld1; float uScreenTraceDistance; \
    vec3 uViewToWorld2; float uScreenThickness; \
    vec3 uCameraToCache; float uBounceScale; \
    vec3 uGroundSun; int uScreenTraceSteps; \
    vec3 uColourWorldToView0; int uDebugSource; \
    vec3 uColourWorldToView1; int uScreenWidth; \
    vec3 uColourWorldToView2; int uScreenHeight; \
    vec3 uColourCameraToCache; int uProbeStep;

layout(set = 0, binding = 39) uniform texture2D uSceneDepth;
layout(set = 0, binding = 40) uniform texture2D uSceneNormal;
layout(set = 0, binding = 43) uniform texture2D uSceneColour;
