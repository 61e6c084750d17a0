#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiProbeTrace: each probe of the field traced through the distance field - how far it stands from
// the nearest surface (and that squared), and how open it is along the six axes.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uProbeTrace;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uProbeOrigin;   // origin, spacing
    vec4 uFieldOrigin;   // lowest corner, voxel size
};
#include "include/ProbeField.glsl"

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(probe, imageSize(uProbeTrace)))) return;
    vec3 at = uProbeOrigin.xyz + vec3(probe) * uProbeOrigin.w;
    float d = min(abs(FieldDistanceAt(at, uFieldOrigin)), uProbeOrigin.w);
    float open = 0.0;
    for (int i = 0; i < 6; i++)
        open += FieldOpen(at, Axes[i], uProbeOrigin.w * 4.0, uFieldOrigin) ? 1.0 / 6.0 : 0.0;
    imageStore(uProbeTrace, probe, vec4(d, d * d, open, 1.0));
}
