#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// Compose: the interface layer over the display (the scene as shown), into the frame target.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uDisplay;
layout(set = 0, binding = 1) uniform texture2D uInterface;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    vec4 scene = texelFetch(uDisplay, ivec2(vUv * vec2(textureSize(uDisplay, 0))), 0);
    // The interface is drawn premultiplied, so it lies over the scene by its coverage.
    vec4 ui = texelFetch(uInterface, ivec2(vUv * vec2(textureSize(uInterface, 0))), 0);
    oColour = ForTarget(vec4(ui.rgb + scene.rgb * (1.0 - ui.a), 1.0));
}
