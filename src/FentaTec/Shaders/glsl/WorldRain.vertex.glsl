#version 450
#extension GL_GOOGLE_include_directive : require
// WorldRain: the rain sheets around the camera.
layout(push_constant) uniform RainPush
{
    mat4 Clip;
} push;
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    Emit(push.Clip, aPosition, aNormal);
}
