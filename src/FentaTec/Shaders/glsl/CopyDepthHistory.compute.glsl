#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// CopyDepthHistory: this frame's depth kept for the next one.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uDepth;
layout(set = 0, binding = 1, r32f) uniform writeonly image2D uPreviousDepth;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, vec2(imageSize(uPreviousDepth)))) return;
    imageStore(uPreviousDepth, texel, vec4(texelFetch(uDepth, texel, 0).r));
}
