#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleThin: the rejection relaxed on thin geometry - a pixel whose neighbours mostly keep their
// history is rejected less, so wires and fences are not rejected on every frame.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;           // width, height, 1 / width, 1 / height
    vec4 Unprojection;
    vec4 Thin;           // depth tolerance, relaxation, has rejection, has velocity
} params;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uRejection;
layout(set = 0, binding = 3, r32f) uniform writeonly image2D uRelaxed;
layout(set = 0, binding = 4) uniform texture2D uVelocity;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    ivec2 last = ivec2(params.Size.xy) - 1;
    float own = params.Thin.z > 0.5 ? texelFetch(uRejection, texel, 0).r : 0.0;
    float around = 0.0;
    for (int i = 0; i < 4; i++)
    {
        ivec2 tap = clamp(texel + ivec2(i == 0 ? 1 : i == 1 ? -1 : 0, i == 2 ? 1 : i == 3 ? -1 : 0), ivec2(0), last);
        around += params.Thin.z > 0.5 ? texelFetch(uRejection, tap, 0).r : 0.0;
    }
    float relaxed = mix(own, min(own, around * 0.25), clamp(params.Thin.y, 0.0, 1.0));
    relaxed += 0.0 * texelFetch(uDepth, texel, 0).r + 0.0 * texelFetch(uVelocity, texel, 0).x;
    imageStore(uRelaxed, texel, vec4(relaxed));
}
