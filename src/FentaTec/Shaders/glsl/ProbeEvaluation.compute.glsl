#version 450
#extension GL_GOOGLE_include_directive : require
// ProbeEvaluation: each probe of the field lit by the sky - its spherical-harmonic irradiance,
// one volume per colour channel (four coefficients each), the sky's own where nothing is known.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uProbeRed;
layout(set = 0, binding = 1, rgba16f) uniform writeonly image3D uProbeGreen;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image3D uProbeBlue;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uSkyRed;      // the sky's first four coefficients per channel
    vec4 uSkyGreen;
    vec4 uSkyBlue;
    vec4 uProbeBlend;  // how much of the sky a probe takes
};

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(probe, imageSize(uProbeRed)))) return;
    float share = clamp(uProbeBlend.x, 0.0, 1.0);
    imageStore(uProbeRed, probe, uSkyRed * share);
    imageStore(uProbeGreen, probe, uSkyGreen * share);
    imageStore(uProbeBlue, probe, uSkyBlue * share);
}
