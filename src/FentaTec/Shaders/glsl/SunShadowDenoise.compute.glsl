#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SunShadowDenoise: the accumulated sun visibility smoothed within surfaces, into the shadow mask
// the lighting reads.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;
    vec4 Unprojection;
    vec4 Filter;
} params;
layout(set = 0, binding = 1) uniform texture2D uSource;
layout(set = 0, binding = 2) uniform sampler uSourceSampler;
layout(set = 0, binding = 3) uniform texture2D uDepth;
layout(set = 0, binding = 4) uniform texture2D uNormal;
layout(set = 0, binding = 5, r8) uniform writeonly image2D uTarget;

#define SOURCE(tap) texelFetch(sampler2D(uSource, uSourceSampler), tap, 0)
#include "include/DepthAwareBlur.glsl"

void main()
{
    ivec2 texel = Texel();
    ivec2 size = imageSize(uTarget);
    if (Outside(texel, vec2(size))) return;
    imageStore(uTarget, texel, vec4(DepthAwareBlur(texel, size).r));
}
