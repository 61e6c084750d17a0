#version 450
#extension GL_GOOGLE_include_directive : require
// ModePoint: the glowing markers of a game mode's points.
#include "include/ModePointPush.glsl"
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    Emit(push.Clip, aPosition, aNormal);
}
