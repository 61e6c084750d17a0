#version 450
#extension GL_GOOGLE_include_directive : require
// MotionBlurApply: the colour gathered along its tile's motion, a few samples either side.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uColour;
layout(set = 0, binding = 1) uniform sampler uColourSampler;
layout(set = 0, binding = 2) uniform texture2D uVelocity;
layout(set = 0, binding = 3) uniform sampler uVelocitySampler;
layout(set = 0, binding = 4) uniform texture2D uTiles;
layout(set = 0, binding = 5) uniform sampler uTilesSampler;
layout(set = 0, binding = 6, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 7, std140) uniform p
{
    vec4 Size;     // width, height, 1 / width, 1 / height
    vec4 Tiles;    // tiles x, y, samples
} params;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec2 motion = textureLod(sampler2D(uTiles, uTilesSampler), uv, 0.0).xy;
    vec2 own = textureLod(sampler2D(uVelocity, uVelocitySampler), uv, 0.0).xy;
    vec4 colour = textureLod(sampler2D(uColour, uColourSampler), uv, 0.0);
    if (dot(motion, motion) < 0.25 && dot(own, own) < 0.25)
    {
        imageStore(uTarget, texel, colour);
        return;
    }
    int samples = clamp(int(params.Tiles.z), 1, 32);
    vec3 sum = colour.rgb;
    for (int i = 1; i <= samples; i++)
    {
        float t = (float(i) / float(samples) - 0.5);
        sum += textureLod(sampler2D(uColour, uColourSampler), uv + motion * t * params.Size.zw, 0.0).rgb;
    }
    imageStore(uTarget, texel, vec4(sum / float(samples + 1), colour.a));
}
