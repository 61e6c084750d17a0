#version 450
#extension GL_GOOGLE_include_directive : require
// ProbeDistance: the probe field's distance volume started afresh - every probe as far from the
// nearest surface as the probe spacing, until the traces shorten it. The kernels of the compute
// device bind by ComputeBindingSpace: images from 0, buffers from 16, textures from 32, globals
// at 49, samplers from 64.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uProbeDistance;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uProbeOrigin;   // origin, spacing
    vec4 uProbeCount;
};

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(probe, imageSize(uProbeDistance)))) return;
    float spacing = max(uProbeOrigin.w, 0.01);
    imageStore(uProbeDistance, probe, vec4(spacing, spacing * spacing, 0.0, 1.0));
}
