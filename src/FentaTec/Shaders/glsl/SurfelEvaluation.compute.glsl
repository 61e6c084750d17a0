#version 450
#extension GL_GOOGLE_include_directive : require
// SurfelEvaluation: each screen surfel's irradiance, the sky's spherical harmonics evaluated on
// its normal.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uIrradiance;
layout(set = 0, binding = 32) uniform texture2D uNormal;
layout(set = 0, binding = 64) uniform sampler uSampler;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uSkyRed;
    vec4 uSkyGreen;
    vec4 uSkyBlue;
};

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(uIrradiance);
    if (any(greaterThanEqual(texel, size))) return;
    vec3 n = normalize(textureLod(sampler2D(uNormal, uSampler), (vec2(texel) + 0.5) / vec2(size), 0.0).xyz + vec3(0.0, 0.0, 1e-4));
    vec4 basis = vec4(0.886227, 1.023328 * n.y, 1.023328 * n.z, 1.023328 * n.x);
    imageStore(uIrradiance, texel, vec4(max(vec3(dot(uSkyRed, basis), dot(uSkyGreen, basis), dot(uSkyBlue, basis)), 0.0), 1.0));
}
