#version 450
#extension GL_GOOGLE_include_directive : require
// Water: the water surface.
#include "include/WaterPush.glsl"
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;
layout(location = 4) out vec3 vToEye;

void main()
{
    Emit(push.Clip, aPosition, aNormal);
    vToEye = push.Eye.xyz - aPosition;
}
