#version 450
#extension GL_GOOGLE_include_directive : require
// SkyTransmittance: the fraction of sunlight that crosses the atmosphere, by the cosine of the
// zenith angle along u (from -1 to 1) and the height along v.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Sky.glsl"
layout(set = 0, binding = 1, rgba16f) uniform writeonly image2D uTransmittance;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, ivec2(params.Size.xy)))) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    float cosZenith = uv.x * 2.0 - 1.0;
    float thinning = exp(-uv.y * 4.0);
    vec3 transmittance = mix(vec3(1.0), Transmittance(cosZenith), thinning);
    imageStore(uTransmittance, texel, vec4(transmittance, 1.0));
}
