#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SunShafts: light shafts from the sun, in four stages of one kernel. Mode 0 masks the bright sky
// (far depth) around the sun, modes 1 and 2 blur the mask radially towards the sun with a coarse
// and then a fine step, and mode 3 adds the shafts to the source.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2) uniform texture2D uDepth;
layout(set = 0, binding = 3) uniform texture2D uShafts;
layout(set = 0, binding = 4) uniform sampler uShaftsSampler;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 6, std140) uniform p
{
    vec4 Size;      // width, height, 1 / width, 1 / height
    vec4 Sun;       // sun uv, mode, step
    vec4 Look;      // strength, core threshold, core radius, visible
    vec4 Scene;     // scene width, height, depth width, height
    vec4 Depth;     // near, far, occlusion
} params;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    float mode = params.Sun.z;
    vec2 sun = params.Sun.xy;
    vec4 result;
    if (mode < 0.5)
    {
        float depth = texelFetch(uDepth, ivec2(uv * params.Scene.zw), 0).r;
        vec3 colour = textureLod(sampler2D(uSource, uSourceSampler), uv, 0.0).rgb;
        float sky = depth <= 0.0 ? 1.0 : 1.0 - clamp(params.Depth.z, 0.0, 1.0);
        float bright = max(Luminance(colour) - params.Look.y, 0.0);
        float core = 1.0 - smoothstep(0.0, max(params.Look.z, 1e-3), distance(uv, sun));
        result = vec4(colour * sky * (bright + core), 1.0);
    }
    else if (mode < 2.5)
    {
        // Eight taps along the way to the sun.
        vec2 toward = (sun - uv) * params.Sun.w * 16.0;
        vec3 sum = vec3(0.0);
        float weight = 1.0;
        float total = 0.0;
        for (int i = 0; i < 8; i++)
        {
            sum += textureLod(sampler2D(uSource, uSourceSampler), uv + toward * float(i) / 8.0, 0.0).rgb * weight;
            total += weight;
            weight *= 0.9;
        }
        result = vec4(sum / total, 1.0);
    }
    else
    {
        vec3 source = textureLod(sampler2D(uSource, uSourceSampler), uv, 0.0).rgb;
        vec3 shafts = textureLod(sampler2D(uShafts, uShaftsSampler), uv, 0.0).rgb;
        result = vec4(source + shafts * params.Look.x * params.Look.w, 1.0);
    }
    imageStore(uTarget, texel, result);
}
