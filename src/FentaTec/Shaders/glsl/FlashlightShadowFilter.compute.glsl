#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// FlashlightShadowFilter: the traced flashlight visibility smoothed within surfaces.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;
    vec4 Unprojection;
    vec4 Light;       // range, lens radius
} params;
layout(set = 0, binding = 1) uniform texture2D uSource;
layout(set = 0, binding = 3) uniform texture2D uDepth;
layout(set = 0, binding = 4) uniform texture2D uNormal;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image2D uTarget;

#define SOURCE(tap) texelFetch(uSource, tap, 0)
#include "include/DepthAwareBlur.glsl"

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    imageStore(uTarget, texel, DepthAwareBlur(texel, ivec2(params.Size.xy)));
}
