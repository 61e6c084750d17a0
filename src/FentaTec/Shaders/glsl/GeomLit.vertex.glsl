#version 450
#extension GL_GOOGLE_include_directive : require
// GeomLit: meshes drawn lit, straight into a colour target.
#include "include/ForwardPush.glsl"
#include "include/GeomLit.vertex.glsl"

void main()
{
    float blend = push.Draw.z;
    Light(push.Clip, mix(aPosition, aPosition2, blend), mix(aNormal, aNormal2, blend));
}
