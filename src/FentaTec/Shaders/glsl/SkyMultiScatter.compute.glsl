#version 450
#extension GL_GOOGLE_include_directive : require
// SkyMultiScatter: light scattered more than once, an isotropic share of what the single
// scattering leaves, by the sun's zenith cosine along u and the height along v.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Sky.glsl"
layout(set = 0, binding = 1) uniform texture2D uTransmittanceLut;
layout(set = 0, binding = 2) uniform sampler uTransmittanceLutSampler;
layout(set = 0, binding = 3, rgba16f) uniform writeonly image2D uMultiScatter;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, ivec2(params.Size.xy)))) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec3 sunlight = texture(sampler2D(uTransmittanceLut, uTransmittanceLutSampler), vec2(uv.x, uv.y)).rgb;
    vec3 albedo = Rayleigh / (Rayleigh + Mie);
    imageStore(uMultiScatter, texel, vec4(sunlight * albedo * 0.1, 1.0));
}
