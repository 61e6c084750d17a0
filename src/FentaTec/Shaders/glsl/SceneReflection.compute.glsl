#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// SceneReflection: reflections of the lit scene on glossy surfaces.
#include "include/ScreenReflection.glsl"
