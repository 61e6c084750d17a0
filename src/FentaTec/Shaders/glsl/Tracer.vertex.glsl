#version 450
#extension GL_GOOGLE_include_directive : require
// Tracer: bullet tracers, drawn as their glowing streaks.
#include "include/TracerPush.glsl"
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    Emit(push.Clip, aPosition, aNormal);
}
