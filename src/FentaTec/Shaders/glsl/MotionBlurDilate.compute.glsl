#version 450
#extension GL_GOOGLE_include_directive : require
// MotionBlurDilate: one motion per tile, the longest in the tile and its neighbours, so a moving
// edge smears into the tiles next to it.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 3, std140) uniform p
{
    vec4 Size;     // tiles x, y, 1 / x, 1 / y
    vec4 Scale;    // velocity scale
} params;

void main()
{
    ivec2 tile = Texel();
    if (Outside(tile, params.Size.xy)) return;
    ivec2 size = textureSize(sampler2D(uSource, uSourceSampler), 0);
    ivec2 span = max(size / ivec2(params.Size.xy), ivec2(1));
    vec4 longest = vec4(0.0);
    for (int y = -span.y; y < span.y * 2; y++)
    {
        for (int x = -span.x; x < span.x * 2; x++)
        {
            ivec2 from = clamp(tile * span + ivec2(x, y), ivec2(0), size - 1);
            vec4 motion = texelFetch(sampler2D(uSource, uSourceSampler), from, 0);
            if (dot(motion.xy, motion.xy) >= dot(longest.xy, longest.xy)) longest = motion;
        }
    }
    imageStore(uTarget, tile, vec4(longest.xy * params.Scale.x, longest.zw));
}
