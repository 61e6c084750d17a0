// Reflections of the lit scene: from every glossy surface, the reflected ray marched through the
// depth (or, in a ray-query build, traced through the scene) and the lit colour where it lands,
// the sky where it leaves. Written to uReflection as colour and weight (how much the surface
// reflects: metal and smoothness, the Fresnel rise).
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Depth.glsl"

// ReflectionParameters: 112 floats.
layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    vec4 Unprojection;
    vec4 Size;
    vec4 Trace;          // trace lit, trace distance, trace clamp, view height
    vec4 Rest[21];
} params;

layout(set = 0, binding = 1) uniform texture2D uLit;
layout(set = 0, binding = 2) uniform texture2D uSceneDepth;
layout(set = 0, binding = 3) uniform texture2D uNormal;
layout(set = 0, binding = 4) uniform texture2D uMaterial;
layout(set = 0, binding = 5) uniform texture2D uBaseColour;
layout(set = 0, binding = 6) uniform texture2D uSkyView;
layout(set = 0, binding = 7) uniform sampler uSkyViewSampler;
layout(set = 0, binding = 8, rgba16f) uniform writeonly image2D uReflection;
// The surface cache the reflections may read where the screen has nothing (bound to stand-ins
// while there is none).
layout(set = 0, binding = 9, std430) readonly buffer uPages { uint pages[]; };
layout(set = 0, binding = 10, std430) readonly buffer uCells { uint cells[]; };
layout(set = 0, binding = 11, std430) readonly buffer uCellPages { uint cellPages[]; };
layout(set = 0, binding = 12) uniform texture2D uAlbedo;
layout(set = 0, binding = 13) uniform texture2D uDepth;
layout(set = 0, binding = 14) uniform texture2D uFinal;
#ifdef RAY_QUERY
layout(set = 0, binding = 15) uniform accelerationStructureEXT uScene;
layout(set = 0, binding = 16) uniform texture2D uCutoutMasks;
layout(set = 0, binding = 17) uniform sampler uCutoutMasksSampler;
#ifndef GLAZING
// The scene's traced reflections keep how far each ray went, for the reconstruction.
layout(set = 0, binding = 18, r32f) uniform writeonly image2D uHitDistance;
#endif
#endif

vec2 SkyUv(vec3 direction)
{
    const float Pi = 3.14159265;
    return vec2(atan(direction.y, direction.x) / (2.0 * Pi) + 0.5, acos(clamp(direction.z, -1.0, 1.0)) / Pi);
}

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    float depth = texelFetch(uSceneDepth, texel, 0).r;
    vec4 material = texelFetch(uMaterial, texel, 0);
    vec4 normalRoughness = texelFetch(uNormal, texel, 0);
    float roughness = clamp(normalRoughness.w, 0.0, 1.0);
    if (depth <= 0.0 || roughness > 0.7)
    {
        imageStore(uReflection, texel, vec4(0.0));
        return;
    }
    mat3 toWorld = mat3(params.ViewToWorld);
    vec3 view = ViewPosition(uv, depth, params.Unprojection);
    vec3 normal = normalize(transpose(toWorld) * normalRoughness.xyz);
    vec3 eye = normalize(view);
    vec3 ray = reflect(eye, normal);
    vec3 colour = textureLod(sampler2D(uSkyView, uSkyViewSampler), SkyUv(normalize(toWorld * ray)), 0.0).rgb;
    float hitDistance = 1e4;
#ifdef RAY_QUERY
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsOpaqueEXT, 0xFF, toWorld * view, 0.02, toWorld * ray, max(params.Trace.y, 1.0));
    while (rayQueryProceedEXT(query)) { }
    if (rayQueryGetIntersectionTypeEXT(query, true) != gl_RayQueryCommittedIntersectionNoneEXT)
        hitDistance = rayQueryGetIntersectionTEXT(query, true);
#endif
    const int Steps = 24;
    float stride = max(-view.z, 1.0) * 0.05;
    for (int i = 1; i <= Steps; i++)
    {
        vec3 point = view + ray * stride * float(i) * float(i) * 0.25;
        if (point.z >= -params.Unprojection.z) break;
        vec2 at = ViewToUv(point, params.Unprojection);
        if (any(lessThan(at, vec2(0.0))) || any(greaterThanEqual(at, vec2(1.0)))) break;
        float sceneDepth = texelFetch(uSceneDepth, ivec2(at * params.Size.xy), 0).r;
        if (sceneDepth <= 0.0) continue;
        float scene = ViewDepth(sceneDepth, params.Unprojection);
        if (scene < -point.z && scene > -point.z - stride * float(i))
        {
            colour = texelFetch(uLit, ivec2(at * params.Size.xy), 0).rgb;
            hitDistance = length(point - view);
            break;
        }
    }
#if defined(RAY_QUERY) && !defined(GLAZING)
    imageStore(uHitDistance, texel, vec4(hitDistance));
#endif
    float metal = material.r;
    float fresnel = mix(0.04, 1.0, metal) + (1.0 - mix(0.04, 1.0, metal)) * pow(1.0 - max(dot(-eye, normal), 0.0), 5.0);
    float weight = fresnel * (1.0 - roughness / 0.7);
    imageStore(uReflection, texel, vec4(colour, weight));
}
