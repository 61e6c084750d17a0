#version 450
#extension GL_GOOGLE_include_directive : require
// GBuffer: meshes into the geometry buffer. The vertex (Vertex3D: position, normal, texture and
// lightmap coordinates, colour, and a second pose) is blended between its poses, carried to clip
// space and its normal into world space.
#include "include/GBufferPush.glsl"

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
layout(location = 3) in vec2 aLightmapUv;
layout(location = 4) in vec4 aColourBgra;
layout(location = 5) in vec4 aExtra;
layout(location = 6) in vec3 aPosition2;
layout(location = 7) in vec3 aNormal2;

layout(location = 0) out vec2 vUv;
layout(location = 1) out vec2 vLightmapUv;
layout(location = 2) out vec4 vColour;
layout(location = 3) out vec3 vNormal;

void main()
{
    float blend = push.Column1.w;
    vec3 position = mix(aPosition, aPosition2, blend);
    vec3 normal = mix(aNormal, aNormal2, blend);
    gl_Position = push.Clip * vec4(position, 1.0);
    // Terrain leaves the third column zero and lies in world orientation already.
    bool terrain = dot(push.Column2.xyz, push.Column2.xyz) == 0.0;
    mat3 toWorld = terrain ? mat3(1.0) : mat3(push.Column0.xyz, push.Column1.xyz, push.Column2.xyz);
    vNormal = toWorld * normal;
    vUv = aUv;
    vLightmapUv = aLightmapUv;
    vColour = aColourBgra.zyxw;
}
