#version 450
#extension GL_GOOGLE_include_directive : require
// Tracer: the streak's texture times its colour and radiance, brightest along its core.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/TracerPush.glsl"
#include "include/MeshFragmentInputs.glsl"

layout(location = 0) out vec4 oColour;

void main()
{
    vec4 texel = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    vec3 colour = texel.rgb * (dot(push.Look.rgb, push.Look.rgb) > 0.0 ? push.Look.rgb : vec3(1.0)) * max(push.Look.w, 1.0);
    oColour = ForTarget(vec4(clamp(colour, 0.0, 1.0), texel.a));
}
