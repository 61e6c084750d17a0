#version 450
#extension GL_GOOGLE_include_directive : require
// MotionBlurFlatten: each pixel's motion in pixels over the shutter, its length capped, with its
// depth beside it.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uVelocity;
layout(set = 0, binding = 1) uniform sampler uVelocitySampler;
layout(set = 0, binding = 2) uniform texture2D uDepth;
layout(set = 0, binding = 3) uniform sampler uDepthSampler;
layout(set = 0, binding = 4, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 5, std140) uniform p
{
    vec4 Size;     // width, height, 1 / width, 1 / height
    vec4 Depth;    // -, -, near, far
    vec4 Scale;    // velocity to pixels x, y, the longest smear in pixels
} params;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec2 velocity = textureLod(sampler2D(uVelocity, uVelocitySampler), uv, 0.0).xy * params.Scale.xy;
    float length_ = length(velocity);
    if (length_ > params.Scale.z && length_ > 0.0) velocity *= params.Scale.z / length_;
    float depth = textureLod(sampler2D(uDepth, uDepthSampler), uv, 0.0).r;
    imageStore(uTarget, texel, vec4(velocity, depth, 1.0));
}
