#version 450
#extension GL_GOOGLE_include_directive : require
// Card: a mesh captured into the card atlas (the surface cache's view of it).
#include "include/CardPush.glsl"
#include "include/MeshVertex.glsl"

void main()
{
    Emit(push.Clip, aPosition, aNormal);
}
