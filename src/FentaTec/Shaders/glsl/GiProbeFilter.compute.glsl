#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiProbeFilter: the probe volume smoothed over each probe's 3x3x3 neighbourhood, the probes that
// hold nothing (alpha 0) left out.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uFiltered;
layout(set = 0, binding = 32) uniform texture3D uProbes;

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(probe, imageSize(uFiltered)))) return;
    ivec3 last = textureSize(uProbes, 0) - 1;
    vec4 sum = vec4(0.0);
    float count = 0.0;
    for (int z = -1; z <= 1; z++)
        for (int y = -1; y <= 1; y++)
            for (int x = -1; x <= 1; x++)
            {
                vec4 tap = texelFetch(uProbes, clamp(probe + ivec3(x, y, z), ivec3(0), last), 0);
                if (tap.a <= 0.0) continue;
                sum += tap;
                count += 1.0;
            }
    imageStore(uFiltered, probe, count > 0.0 ? sum / count : vec4(0.0));
}
