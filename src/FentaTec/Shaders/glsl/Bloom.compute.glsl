#version 450
#extension GL_GOOGLE_include_directive : require
// Bloom: one step of the bloom chain. Mode 0 keeps what is brighter than the threshold (with a
// soft knee) while halving the frame, mode 1 halves a level, and mode 2 adds the blurred level
// below to a level of the way down (uBase), scaled by the intensity.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2) uniform texture2D uBase;
layout(set = 0, binding = 3) uniform sampler uBaseSampler;
layout(set = 0, binding = 4, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 5, std140) uniform p
{
    vec4 Size;      // target width, height, 1 / width, 1 / height
    vec4 Step;      // mode, threshold, knee, intensity
    vec4 Source;    // source width, height
} params;

#define SOURCE(uv) textureLod(sampler2D(uSource, uSourceSampler), uv, 0.0)

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec2 half_ = 0.5 / params.Source.xy;
    float mode = params.Step.x;
    vec3 colour;
    if (mode < 1.5)
    {
        // A 4-tap box between the source texels of this target texel.
        colour = (SOURCE(uv + vec2(-half_.x, -half_.y)).rgb + SOURCE(uv + vec2(half_.x, -half_.y)).rgb
                + SOURCE(uv + vec2(-half_.x, half_.y)).rgb + SOURCE(uv + vec2(half_.x, half_.y)).rgb) * 0.25;
        if (mode < 0.5)
        {
            float brightness = max(colour.r, max(colour.g, colour.b));
            float knee = max(params.Step.z, 1e-4);
            float soft = clamp(brightness - params.Step.y + knee, 0.0, 2.0 * knee);
            soft = soft * soft / (4.0 * knee);
            float contribution = max(soft, brightness - params.Step.y) / max(brightness, 1e-4);
            colour *= contribution;
        }
    }
    else
    {
        // A tent over the level below, added to this level of the way down.
        vec3 below = SOURCE(uv).rgb * 4.0
                   + (SOURCE(uv + vec2(half_.x * 2.0, 0.0)).rgb + SOURCE(uv - vec2(half_.x * 2.0, 0.0)).rgb
                   + SOURCE(uv + vec2(0.0, half_.y * 2.0)).rgb + SOURCE(uv - vec2(0.0, half_.y * 2.0)).rgb) * 2.0;
        below /= 12.0;
        vec3 base = textureLod(sampler2D(uBase, uBaseSampler), uv, 0.0).rgb;
        colour = (base + below) * params.Step.w;
    }
    imageStore(uTarget, texel, vec4(colour, 1.0));
}
