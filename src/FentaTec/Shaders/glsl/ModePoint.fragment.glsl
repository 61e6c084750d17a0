#version 450
#extension GL_GOOGLE_include_directive : require
// ModePoint: the marker's texture in its colour, pulsing, brighter while alarmed; premultiplied.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/ModePointPush.glsl"
#include "include/MeshFragmentInputs.glsl"

layout(location = 0) out vec4 oColour;

void main()
{
    vec4 texel = texture(sampler2D(uDiffuse, uDiffuseSampler), vUv) * vColour;
    float pulse = 0.8 + 0.2 * sin(push.Motion.y * (push.Motion.z > 0.5 ? 12.0 : 3.0));
    vec3 colour = push.Look.rgb * push.Look.w * pulse * push.Motion.w;
    oColour = ForTarget(vec4(colour * texel.a, texel.a));
}
