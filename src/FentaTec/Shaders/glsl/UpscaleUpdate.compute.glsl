#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleUpdate: the history at its (upscaled) size - the previous history reprojected along the
// motion, clamped to this frame's neighbourhood and blended with this frame by a weight that
// grows with the samples the history holds and falls where it was rejected.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;       // render width, height, 1 / width, 1 / height
    vec4 History;    // history width, height, 1 / width, 1 / height
    vec4 Settings;   // enabled, maximum samples, history scale, jitter x
    vec4 Inputs;     // jitter y, has rejection, has spatial, has shading rejection
    vec4 Exposure;   // exposure, -, -, history to output
} params;
layout(set = 0, binding = 1) uniform texture2D uCurrent;
layout(set = 0, binding = 2) uniform texture2D uVelocity;
layout(set = 0, binding = 3) uniform texture2D uPrevHistoryColour;
layout(set = 0, binding = 4) uniform texture2D uPrevHistoryMetadata;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image2D uHistoryColour;
layout(set = 0, binding = 6, rgba16f) uniform writeonly image2D uHistoryMetadata;
layout(set = 0, binding = 7) uniform texture2D uHistoryRejection;
layout(set = 0, binding = 8) uniform texture2D uSpatialAa;
layout(set = 0, binding = 9) uniform texture2D uShadingRejection;
layout(set = 0, binding = 10) uniform texture2D uRejectionBlend;
layout(set = 0, binding = 11) uniform texture2D uDepth;
layout(set = 0, binding = 12) uniform sampler uLinear;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.History.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.History.zw;
    ivec2 render = clamp(ivec2(uv * params.Size.xy), ivec2(0), ivec2(params.Size.xy) - 1);
    vec3 current = params.Inputs.z > 0.5 ? texelFetch(uSpatialAa, render, 0).rgb : texelFetch(uCurrent, render, 0).rgb;
    vec3 low = current, high = current;
    for (int i = 0; i < 4; i++)
    {
        ivec2 tap = clamp(render + ivec2(i == 0 ? 1 : i == 1 ? -1 : 0, i == 2 ? 1 : i == 3 ? -1 : 0), ivec2(0), ivec2(params.Size.xy) - 1);
        vec3 c = texelFetch(uCurrent, tap, 0).rgb;
        low = min(low, c);
        high = max(high, c);
    }
    vec2 previousUv = uv + texelFetch(uVelocity, render, 0).xy;
    float samples = 1.0;
    vec3 colour = current;
    bool inside = all(greaterThanEqual(previousUv, vec2(0.0))) && all(lessThan(previousUv, vec2(1.0)));
    if (params.Settings.x > 0.5 && inside)
    {
        vec3 history = clamp(textureLod(sampler2D(uPrevHistoryColour, uLinear), previousUv, 0.0).rgb, low, high);
        float held = textureLod(sampler2D(uPrevHistoryMetadata, uLinear), previousUv, 0.0).r;
        float rejection = params.Inputs.y > 0.5 ? texelFetch(uHistoryRejection, render, 0).r : 0.0;
        if (params.Inputs.w > 0.5) rejection = max(rejection, texelFetch(uRejectionBlend, render, 0).r * texelFetch(uShadingRejection, render, 0).r);
        samples = min(held * (1.0 - rejection) + 1.0, max(params.Settings.y, 1.0));
        colour = mix(history, current, 1.0 / samples);
    }
    float depth = texelFetch(uDepth, render, 0).r;
    imageStore(uHistoryColour, texel, vec4(colour, 1.0));
    imageStore(uHistoryMetadata, texel, vec4(samples, depth, 0.0, 1.0));
}
