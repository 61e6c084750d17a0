#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SunShadowAccumulate: the traced sun visibility averaged over frames, the history followed along
// the motion.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    mat4 PreviousWorldToView;
    vec4 Unprojection;
    vec4 Size;
    vec4 CameraDelta;
    vec4 PreviousUnprojection;
    vec4 Frames;         // frames to average over, has history, velocity valid
    vec4 Rest[1];
} params;
layout(set = 0, binding = 1) uniform texture2D uCurrent;
layout(set = 0, binding = 2) uniform sampler uCurrentSampler;
layout(set = 0, binding = 3) uniform texture2D uHistory;
layout(set = 0, binding = 4) uniform sampler uHistorySampler;
layout(set = 0, binding = 5) uniform texture2D uDepth;
layout(set = 0, binding = 6) uniform texture2D uVelocity;
layout(set = 0, binding = 7, rgba16f) uniform writeonly image2D uTarget;

void main()
{
    ivec2 texel = Texel();
    ivec2 size = imageSize(uTarget);
    if (Outside(texel, vec2(size))) return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    float current = textureLod(sampler2D(uCurrent, uCurrentSampler), uv, 0.0).r;
    float result = current;
    if (params.Frames.y > 0.5)
    {
        vec2 previousUv = uv + (params.Frames.z > 0.5 ? texelFetch(uVelocity, ivec2(uv * vec2(textureSize(uVelocity, 0))), 0).xy : vec2(0.0));
        if (all(greaterThanEqual(previousUv, vec2(0.0))) && all(lessThan(previousUv, vec2(1.0))))
            result = mix(textureLod(sampler2D(uHistory, uHistorySampler), previousUv, 0.0).r, current, 1.0 / max(params.Frames.x, 1.0));
    }
    float depth = texelFetch(uDepth, ivec2(uv * vec2(textureSize(uDepth, 0))), 0).r;
    imageStore(uTarget, texel, vec4(result, depth, 0.0, 1.0));
}
