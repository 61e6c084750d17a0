#version 450
#extension GL_GOOGLE_include_directive : require
// ExposureHistogram: the metered frame's luminance counted into 64 log2 bins.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uScene;
layout(set = 0, binding = 1) uniform sampler uSceneSampler;
layout(set = 0, binding = 2, std430) buffer uBins
{
    uint bins[64];
};
layout(set = 0, binding = 3, std140) uniform p
{
    vec4 Size;     // width, height
    vec4 Scale;    // 1 / log2 range, -low / range, the lowest luminance, count scale
} params;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) / params.Size.xy;
    float luminance = Luminance(textureLod(sampler2D(uScene, uSceneSampler), uv, 0.0).rgb);
    if (luminance < params.Scale.z) return;
    float position = clamp(log2(luminance) * params.Scale.x + params.Scale.y, 0.0, 1.0);
    atomicAdd(bins[uint(position * 63.0 + 0.5)], uint(max(params.Scale.w, 1.0)));
}
