#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleReject: the shading rejection - where this frame's lighting differs from what the
// history saw there (its guide, the exposed luminance kept from the previous frame), beyond the
// parallax rejection. The guide for the next frame is written beside it.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;      // width, height, 1 / width, 1 / height
    vec4 Shading;   // exposure, blend, has parallax, thin relaxation
} params;
layout(set = 0, binding = 1) uniform texture2D uCurrent;
layout(set = 0, binding = 2) uniform texture2D uDilatedVelocity;
layout(set = 0, binding = 3) uniform texture2D uPrevGuide;
layout(set = 0, binding = 4) uniform texture2D uParallaxRejection;
layout(set = 0, binding = 5, r32f) uniform writeonly image2D uRejection;
layout(set = 0, binding = 6, rgba16f) uniform writeonly image2D uGuide;
layout(set = 0, binding = 7) uniform texture2D uThinGeometry;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec3 current = texelFetch(uCurrent, texel, 0).rgb * params.Shading.x;
    float luminance = Luminance(current) / (1.0 + Luminance(current));
    imageStore(uGuide, texel, vec4(luminance, 0.0, 0.0, 1.0));
    vec2 previousUv = uv + texelFetch(uDilatedVelocity, texel, 0).xy;
    ivec2 previous = clamp(ivec2(previousUv * params.Size.xy), ivec2(0), ivec2(params.Size.xy) - 1);
    float before = texelFetch(uPrevGuide, previous, 0).r;
    float rejection = clamp(abs(luminance - before) * 4.0 * params.Shading.y, 0.0, 1.0);
    if (params.Shading.z > 0.5) rejection = max(rejection, texelFetch(uParallaxRejection, texel, 0).r);
    rejection = mix(rejection, min(rejection, texelFetch(uThinGeometry, texel, 0).r), params.Shading.w);
    imageStore(uRejection, texel, vec4(rejection));
}
