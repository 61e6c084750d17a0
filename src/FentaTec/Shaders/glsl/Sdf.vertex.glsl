#version 450
#extension GL_GOOGLE_include_directive : require
// Sdf: distance-field text, laid out as 2D triangles.
#include "include/SdfPush.glsl"
#include "include/Sprite2D.vertex.glsl"
