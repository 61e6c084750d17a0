#version 450
#extension GL_GOOGLE_include_directive : require
// Sprite: flat textured 2D triangles.
layout(push_constant) uniform SpritePush
{
    vec2 Projection;
} push;

#include "include/Sprite2D.vertex.glsl"
