#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// AmbientOcclusion: how open each surface is, from the depths around it in a ring of the
// radius, blended with the previous frame's where the surface was seen then too.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Depth.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    mat4 PreviousWorldToView;
    vec4 Size;
    vec4 Rest;
    vec4 Unprojection;   // 40
    vec4 Occlusion;      // radius, intensity, depth tolerance, falloff power
    vec4 Motion;         // camera delta, noise frame
    vec4 History;        // has history, velocity valid
} params;

layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform sampler uDepthSampler;
layout(set = 0, binding = 3) uniform texture2D uVelocity;
layout(set = 0, binding = 4, rgba16f) uniform writeonly image2D uOcclusion;
layout(set = 0, binding = 5) uniform texture2D uPreviousOcclusion;
layout(set = 0, binding = 6) uniform sampler uPreviousOcclusionSampler;
layout(set = 0, binding = 7) uniform texture2D uPreviousDepth;
layout(set = 0, binding = 8) uniform sampler uPreviousDepthSampler;

void main()
{
    ivec2 texel = Texel();
    ivec2 size = imageSize(uOcclusion);
    if (Outside(texel, vec2(size))) return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    float depth = textureLod(sampler2D(uDepth, uDepthSampler), uv, 0.0).r;
    if (depth <= 0.0)
    {
        imageStore(uOcclusion, texel, vec4(1.0));
        return;
    }
    vec3 centre = ViewPosition(uv, depth, params.Unprojection);
    float radius = max(params.Occlusion.x, 0.01);
    float open = 0.0;
    const int Taps = 8;
    float angle = fract(sin(dot(vec2(texel), vec2(12.9898, 78.233)) + params.Motion.w) * 43758.5453) * 6.2831853;
    for (int i = 0; i < Taps; i++)
    {
        float a = angle + float(i) * 6.2831853 / float(Taps);
        vec2 offset = vec2(cos(a), sin(a)) * radius / (-centre.z * params.Unprojection.xy) * 0.5;
        vec2 tapUv = uv + offset * (0.5 + 0.5 * float(i & 1));
        float tapDepth = textureLod(sampler2D(uDepth, uDepthSampler), tapUv, 0.0).r;
        vec3 tap = ViewPosition(tapUv, max(tapDepth, 1e-6), params.Unprojection);
        float rise = (tap.z - centre.z) / radius;
        open += clamp(1.0 - rise, 0.0, 1.0);
    }
    float occlusion = pow(clamp(open / float(Taps), 0.0, 1.0), params.Occlusion.w);
    occlusion = mix(1.0, occlusion, clamp(params.Occlusion.y, 0.0, 1.0));
    if (params.History.x > 0.5 && params.History.y > 0.5)
    {
        vec2 previousUv = uv + texelFetch(uVelocity, ivec2(uv * vec2(textureSize(uVelocity, 0))), 0).xy;
        if (all(greaterThanEqual(previousUv, vec2(0.0))) && all(lessThanEqual(previousUv, vec2(1.0))))
            occlusion = mix(occlusion, textureLod(sampler2D(uPreviousOcclusion, uPreviousOcclusionSampler), previousUv, 0.0).r, 0.8);
    }
    float previousDepth = textureLod(sampler2D(uPreviousDepth, uPreviousDepthSampler), uv, 0.0).r;
    imageStore(uOcclusion, texel, vec4(occlusion, occlusion, occlusion, previousDepth > 0.0 ? 1.0 : 0.0));
}
