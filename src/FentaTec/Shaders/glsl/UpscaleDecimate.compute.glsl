#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleDecimate: how far the history can be trusted at each pixel - 1 where the surface was
// hidden or off screen on the previous frame (its previous depth disagrees), 0 where it was seen.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Reprojection.glsl"
#include "include/Depth.glsl"

layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uDilatedVelocity;
layout(set = 0, binding = 3) uniform texture2D uPrevDepth;
layout(set = 0, binding = 4, r32f) uniform writeonly image2D uRejection;
layout(set = 0, binding = 5, std430) readonly buffer uOccluder
{
    uint closest[];
} occluder;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec2 previousUv = uv + texelFetch(uDilatedVelocity, texel, 0).xy;
    float rejection = 1.0;
    if (all(greaterThanEqual(previousUv, vec2(0.0))) && all(lessThan(previousUv, vec2(1.0))))
    {
        float depth = ViewDepth(max(texelFetch(uDepth, texel, 0).r, 1e-6), params.Unprojection);
        float previous = ViewDepth(max(texelFetch(uPrevDepth, ivec2(previousUv * params.Size.xy), 0).r, 1e-6), params.PreviousUnprojection);
        rejection = clamp(abs(depth - previous) / max(depth, 1e-3) * 10.0 - 0.2, 0.0, 1.0);
    }
    imageStore(uRejection, texel, vec4(rejection));
}
