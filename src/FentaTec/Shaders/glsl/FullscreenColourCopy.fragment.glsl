#version 450
#extension GL_GOOGLE_include_directive : require
// FullscreenColourCopy: a colour texture copied, filtered, onto a target of any size.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    oColour = texture(sampler2D(uSource, uSourceSampler), vUv);
}
