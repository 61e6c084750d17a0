#version 450
#extension GL_GOOGLE_include_directive : require
// GeomLitArena: the terrain arena's chunks, drawn lit like GeomLit.
#include "include/GeomLit.fragment.glsl"
