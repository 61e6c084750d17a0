#version 450
#extension GL_EXT_samplerless_texture_functions : require
// GlazingComposite: the reflections added onto the lit scene by their weight (or, isolated for
// the debug view, in its place).
layout(set = 0, binding = 0) uniform texture2D uReflection;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uNormal;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    ivec2 pixel = ivec2(vUv * vec2(textureSize(uDepth, 0)));
    float depth = texelFetch(uDepth, pixel, 0).r;
    vec4 reflection = texelFetch(uReflection, ivec2(vUv * vec2(textureSize(uReflection, 0))), 0);
    float facing = texelFetch(uNormal, pixel, 0).w >= 0.0 ? 1.0 : 0.0;
    oColour = depth > 0.0 ? vec4(reflection.rgb * reflection.a * facing, 0.0) : vec4(0.0);
}
