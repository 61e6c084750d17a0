#version 450
#extension GL_GOOGLE_include_directive : require
// ShadowDepth: only depth is written; cutout texels are dropped so they cast cut-out shadows.
#include "include/Material.glsl"

layout(location = 0) in vec2 vUv;
layout(location = 1) in float vAlpha;

void main()
{
    if (texture(sampler2D(uDiffuse, uDiffuseSampler), vUv).a * vAlpha < AlphaReference) discard;
}
