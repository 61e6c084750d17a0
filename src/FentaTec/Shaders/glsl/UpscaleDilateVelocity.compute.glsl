#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleDilateVelocity: each pixel takes the motion of the nearest surface in its 3x3
// neighbourhood, so edges reproject with the object in front; the nearest depth is kept beside it.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Reprojection.glsl"

layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uVelocity;
layout(set = 0, binding = 3, rgba16f) uniform writeonly image2D uDilatedVelocity;
layout(set = 0, binding = 4, r32f) uniform writeonly image2D uClosestDepth;
layout(set = 0, binding = 5, std430) buffer uOccluder
{
    uint closest[];
} occluder;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    ivec2 last = ivec2(params.Size.xy) - 1;
    float nearest = -1.0;
    ivec2 at = texel;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
        {
            ivec2 tap = clamp(texel + ivec2(x, y), ivec2(0), last);
            float depth = texelFetch(uDepth, tap, 0).r;
            if (depth > nearest) { nearest = depth; at = tap; }
        }
    imageStore(uDilatedVelocity, texel, texelFetch(uVelocity, at, 0));
    imageStore(uClosestDepth, texel, vec4(nearest));
    atomicMax(occluder.closest[0], floatBitsToUint(max(nearest, 0.0)));
}
