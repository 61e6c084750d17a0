#version 450
#extension GL_GOOGLE_include_directive : require
// FogIntegrate: the fog volume summed from the eye outwards - in every cell, the light scattered
// towards the eye up to that depth and how much of what lies behind still shows through.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/FogParameters.glsl"

layout(set = 0, binding = 1, rgba16f) uniform readonly image3D uScattering;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image3D uIntegrated;

void main()
{
    ivec2 column = ivec2(gl_GlobalInvocationID.xy);
    ivec3 size = imageSize(uIntegrated);
    if (any(greaterThanEqual(column, size.xy))) return;
    vec3 light = vec3(0.0);
    float transmittance = 1.0;
    float front = 0.0;
    for (int z = 0; z < size.z; z++)
    {
        float back = SliceDepth(float(z + 1));
        float length_ = max(back - front, 0.0);
        front = back;
        vec4 cell = imageLoad(uScattering, ivec3(column, z));
        float extinction = max(cell.a, 1e-6);
        float through = exp(-extinction * length_);
        light += transmittance * cell.rgb / extinction * (1.0 - through);
        transmittance *= through;
        imageStore(uIntegrated, ivec3(column, z), vec4(light, transmittance));
    }
}
