#version 450
#extension GL_GOOGLE_include_directive : require
// ProbePrior: the probe field eased back towards its prior (the last settled field), so probes
// that stop being updated fade to what was known of them.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform image3D uProbeRed;
layout(set = 0, binding = 1, rgba16f) uniform image3D uProbeGreen;
layout(set = 0, binding = 2, rgba16f) uniform image3D uProbeBlue;
layout(set = 0, binding = 32) uniform texture3D uPriorRed;
layout(set = 0, binding = 33) uniform texture3D uPriorGreen;
layout(set = 0, binding = 34) uniform texture3D uPriorBlue;
layout(set = 0, binding = 64) uniform sampler uSampler;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uPriorWeight;
};

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    ivec3 size = imageSize(uProbeRed);
    if (any(greaterThanEqual(probe, size))) return;
    vec3 uvw = (vec3(probe) + 0.5) / vec3(size);
    float w = clamp(uPriorWeight.x, 0.0, 1.0);
    imageStore(uProbeRed, probe, mix(imageLoad(uProbeRed, probe), textureLod(sampler3D(uPriorRed, uSampler), uvw, 0.0), w));
    imageStore(uProbeGreen, probe, mix(imageLoad(uProbeGreen, probe), textureLod(sampler3D(uPriorGreen, uSampler), uvw, 0.0), w));
    imageStore(uProbeBlue, probe, mix(imageLoad(uProbeBlue, probe), textureLod(sampler3D(uPriorBlue, uSampler), uvw, 0.0), w));
}
