#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleResolve: the history at output size, lightly sharpened.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Output;     // width, height, 1 / width, 1 / height
    vec4 History;    // history width, height, 1 / width, 1 / height
    vec4 Settings;   // history to output x, y, debug view, sharpen
    vec4 Exposure;
} params;
layout(set = 0, binding = 1) uniform texture2D uHistoryColour;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image2D uOutput;
layout(set = 0, binding = 3) uniform texture2D uVelocity;
layout(set = 0, binding = 4) uniform texture2D uParallax;
layout(set = 0, binding = 5) uniform texture2D uShading;
layout(set = 0, binding = 6) uniform texture2D uHistoryMetadata;
layout(set = 0, binding = 7) uniform sampler uLinear;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Output.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Output.zw;
    vec3 colour = textureLod(sampler2D(uHistoryColour, uLinear), uv, 0.0).rgb;
    vec2 step_ = params.History.zw;
    vec3 around = textureLod(sampler2D(uHistoryColour, uLinear), uv + vec2(step_.x, 0.0), 0.0).rgb
                + textureLod(sampler2D(uHistoryColour, uLinear), uv - vec2(step_.x, 0.0), 0.0).rgb
                + textureLod(sampler2D(uHistoryColour, uLinear), uv + vec2(0.0, step_.y), 0.0).rgb
                + textureLod(sampler2D(uHistoryColour, uLinear), uv - vec2(0.0, step_.y), 0.0).rgb;
    colour = max(colour + (colour - around * 0.25) * params.Settings.w * 0.5, vec3(0.0));
    imageStore(uOutput, texel, vec4(colour, 1.0));
}
