#version 450
#extension GL_GOOGLE_include_directive : require
// Glass: glazing drawn over the lit scene (and into the glass layer, for what lies behind it).
#include "include/GlassPush.glsl"
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    Emit(push.Clip, aPosition, mat3(push.Column0.xyz, push.Column1.xyz, push.Column2.xyz) * aNormal);
}
