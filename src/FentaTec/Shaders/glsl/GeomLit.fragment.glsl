#version 450
#extension GL_GOOGLE_include_directive : require
// GeomLit: meshes drawn lit, straight into a colour target.
#include "include/GeomLit.fragment.glsl"
