#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// GlassReflect5: the reflections of the lit scene that glazing shows, as the scene reflections.
#define GLAZING 1
#include "include/ScreenReflection.glsl"
