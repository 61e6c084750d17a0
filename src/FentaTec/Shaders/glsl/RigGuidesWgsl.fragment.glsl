#version 450
#extension GL_GOOGLE_include_directive : require
// RigGuidesWgsl: the rig's albedo (linear, marked covered in alpha) and its normal.
#include "include/Display.glsl"
#include "include/Material.glsl"

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec2 vLightmapUv;
layout(location = 2) in vec4 vColour;
layout(location = 3) in vec4 vLight;
layout(location = 4) in vec4 vFog;
layout(location = 5) in vec3 vNormal;
layout(location = 0) out vec4 oBaseColour;
layout(location = 1) out vec4 oNormal;

void main()
{
    vec4 texel = texture(sampler2D(uDiffuse, uDiffuseSampler), vUv);
    vec4 colour = (SamplerDecodes ? texel : vec4(DisplayToLinear(texel.rgb), texel.a)) * vec4(DisplayToLinear(vColour.rgb), vColour.a);
    if (colour.a < AlphaReference) discard;
    oBaseColour = vec4(colour.rgb, 1.0);
    oNormal = vec4(normalize(vNormal), 0.5);
}
