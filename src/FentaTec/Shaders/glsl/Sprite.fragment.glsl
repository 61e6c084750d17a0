#version 450
#extension GL_GOOGLE_include_directive : require
// Sprite: the texture tinted by the vertex colour.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uTexture;
layout(set = 0, binding = 1) uniform sampler uTextureSampler;

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec4 vColour;
layout(location = 0) out vec4 oColour;

void main()
{
    vec4 texel = SampledToDisplay(texture(sampler2D(uTexture, uTextureSampler), vUv));
    oColour = ForTarget(texel * vColour);
}
