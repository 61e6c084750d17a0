#version 450
#extension GL_GOOGLE_include_directive : require
// MotionBlurHalf: the flattened motion at half size, keeping the longest of each 2x2 block.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 3, std140) uniform p
{
    vec4 Size;     // width, height, 1 / width, 1 / height of the target
    vec4 Extra;
} params;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    ivec2 size = textureSize(sampler2D(uSource, uSourceSampler), 0);
    vec4 longest = vec4(0.0);
    for (int i = 0; i < 4; i++)
    {
        ivec2 from = min(texel * 2 + ivec2(i & 1, i >> 1), size - 1);
        vec4 motion = texelFetch(sampler2D(uSource, uSourceSampler), from, 0);
        if (dot(motion.xy, motion.xy) >= dot(longest.xy, longest.xy)) longest = motion;
    }
    imageStore(uTarget, texel, longest);
}
