#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// DisplayCopy: the finished picture copied onto a display target of any size and format.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uPicture;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    vec4 picture = texelFetch(uPicture, ivec2(vUv * vec2(textureSize(uPicture, 0))), 0);
    oColour = ForTarget(vec4(picture.rgb, 1.0));
}
