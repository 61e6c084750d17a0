#version 450
#extension GL_GOOGLE_include_directive : require
// RigGuidesWgsl: a rig's own guides for ray reconstruction, drawn as GeomLit draws it.
#include "include/ForwardPush.glsl"
#include "include/GeomLit.vertex.glsl"

void main()
{
    float blend = push.Draw.z;
    Light(push.Clip, mix(aPosition, aPosition2, blend), mix(aNormal, aNormal2, blend));
}
