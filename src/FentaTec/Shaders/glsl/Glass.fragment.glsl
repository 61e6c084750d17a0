#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// Glass: the pane's tinted texture, a Fresnel rise towards grazing angles, and the fog.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/MeshFragmentInputs.glsl"

layout(set = 1, binding = 0, std140) uniform p
{
    vec4 Fog;     // colour, density
} params;
layout(set = 1, binding = 1) uniform texture2D uSceneDepth;

layout(location = 0) out vec4 oColour;

void main()
{
    vec4 pane = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    vec3 colour = DisplayToLinear(pane.rgb);
    float facing = abs(normalize(vNormal).z);
    float alpha = clamp(pane.a + (1.0 - pane.a) * pow(1.0 - facing, 5.0), 0.0, 1.0);
    float keep = exp(-max(params.Fog.w, 0.0) * vDistance);
    colour = mix(params.Fog.rgb, colour, keep);
    // Premultiplied over the scene.
    oColour = vec4(colour * alpha, alpha);
}
