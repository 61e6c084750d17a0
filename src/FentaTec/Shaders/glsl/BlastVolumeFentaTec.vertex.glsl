#version 450
#extension GL_GOOGLE_include_directive : require
// BlastVolumeFentaTec: the box an explosion's volume is marched in.
layout(push_constant) uniform BlastPush
{
    mat4 Clip;
    vec4 Slot;       // slot, march steps, 1 / exposure
} push;
#include "include/MeshVertex.glsl"
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

void main()
{
    Emit(push.Clip, aPosition, aNormal);
}
