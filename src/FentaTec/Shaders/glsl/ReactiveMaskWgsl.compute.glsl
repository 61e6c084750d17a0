#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// ReactiveMaskWgsl: how much each pixel should follow this frame rather than its history - high
// where the lit scene is bright and unstable (sparks, muzzle flashes, emissive glass).
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uLit;
layout(set = 0, binding = 1, r32f) uniform writeonly image2D uMask;

void main()
{
    ivec2 texel = Texel();
    ivec2 size = imageSize(uMask);
    if (Outside(texel, vec2(size))) return;
    float luminance = Luminance(texelFetch(uLit, texel, 0).rgb);
    imageStore(uMask, texel, vec4(clamp((luminance - 4.0) / 16.0, 0.0, 0.9)));
}
