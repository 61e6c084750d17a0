#version 450
#extension GL_GOOGLE_include_directive : require
// Outline: a mesh pushed out along its normals by a few pixels, behind the mesh: its silhouette.
#include "include/OutlinePush.glsl"
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    vec3 position = mix(aPosition, aPosition2, push.Pose.w);
    vec3 normal = mix(aNormal, aNormal2, push.Pose.w);
    vec4 clip = push.Clip * vec4(position, 1.0);
    vec4 along = push.Clip * vec4(position + normal, 1.0);
    vec2 direction = along.xy / max(along.w, 1e-4) - clip.xy / max(clip.w, 1e-4);
    float length_ = length(direction);
    vec2 offset = length_ > 1e-6 ? direction / length_ * 2.0 * push.Target.z / max(push.Target.xy, vec2(1.0)) : vec2(0.0);
    gl_Position = vec4(clip.xy + offset * clip.w, clip.zw);
}
