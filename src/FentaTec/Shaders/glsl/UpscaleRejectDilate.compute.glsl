#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleRejectDilate: the shading rejection spread over its 3x3 neighbourhood, as the blend the
// history update uses.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;
} params;
layout(set = 0, binding = 1) uniform texture2D uRejection;
layout(set = 0, binding = 2, r32f) uniform writeonly image2D uBlend;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    ivec2 last = ivec2(params.Size.xy) - 1;
    float most = 0.0;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
            most = max(most, texelFetch(uRejection, clamp(texel + ivec2(x, y), ivec2(0), last), 0).r);
    imageStore(uBlend, texel, vec4(most));
}
