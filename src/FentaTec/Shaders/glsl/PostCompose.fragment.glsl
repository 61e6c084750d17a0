#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// PostCompose: a premultiplied overlay over the finished scene.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uScene;
layout(set = 0, binding = 1) uniform texture2D uOverlay;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    vec4 scene = texelFetch(uScene, ivec2(vUv * vec2(textureSize(uScene, 0))), 0);
    vec4 overlay = texelFetch(uOverlay, ivec2(vUv * vec2(textureSize(uOverlay, 0))), 0);
    oColour = ForTarget(vec4(overlay.rgb + scene.rgb * (1.0 - overlay.a), 1.0));
}
