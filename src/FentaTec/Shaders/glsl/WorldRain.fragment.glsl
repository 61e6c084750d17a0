#version 450
#extension GL_GOOGLE_include_directive : require
// WorldRain: the streak texture lit by the sun and the ambient, bending the backdrop behind it a
// little, fogged; premultiplied.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/MeshFragmentInputs.glsl"

layout(set = 1, binding = 0, std140) uniform p
{
    vec4 Fog;        // colour, density
    vec4 Sun;        // colour, 1 / exposure
    vec4 Ambient;    // colour, seconds
} params;
layout(set = 1, binding = 1) uniform texture2D uBackdrop;
layout(set = 1, binding = 2) uniform sampler uBackdropSampler;

layout(location = 0) out vec4 oColour;

void main()
{
    vec4 streak = texture(sampler2D(uDiffuse, uDiffuseSampler), vUv) * vColour;
    vec2 screen = gl_FragCoord.xy / vec2(textureSize(sampler2D(uBackdrop, uBackdropSampler), 0));
    vec3 behind = texture(sampler2D(uBackdrop, uBackdropSampler), screen + (streak.rg - 0.5) * 0.01).rgb;
    vec3 light = (params.Sun.rgb + params.Ambient.rgb) * params.Sun.w;
    vec3 colour = mix(behind, light, 0.5);
    float keep = exp(-max(params.Fog.w, 0.0) * vDistance);
    colour = mix(params.Fog.rgb * params.Sun.w, colour, keep);
    oColour = vec4(colour * streak.a, streak.a * 0.5);
}
