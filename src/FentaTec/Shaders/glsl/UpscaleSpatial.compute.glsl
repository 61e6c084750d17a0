#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// UpscaleSpatial: an edge-aware smoothing of this frame alone, for the pixels whose history was
// rejected: each pixel averaged with the neighbours of like luminance.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;      // width, height, 1 / width, 1 / height
    vec4 Spatial;   // exposure, has rejection
} params;
layout(set = 0, binding = 1) uniform texture2D uInput;
layout(set = 0, binding = 2) uniform texture2D uRejection;
layout(set = 0, binding = 3, rgba16f) uniform writeonly image2D uOffset;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    ivec2 last = ivec2(params.Size.xy) - 1;
    vec3 centre = texelFetch(uInput, texel, 0).rgb;
    float centreLuma = Luminance(centre) * params.Spatial.x;
    vec3 sum = centre;
    float total = 1.0;
    for (int i = 0; i < 4; i++)
    {
        ivec2 tap = clamp(texel + ivec2(i == 0 ? 1 : i == 1 ? -1 : 0, i == 2 ? 1 : i == 3 ? -1 : 0), ivec2(0), last);
        vec3 colour = texelFetch(uInput, tap, 0).rgb;
        float w = exp(-abs(Luminance(colour) * params.Spatial.x - centreLuma) * 8.0);
        sum += colour * w;
        total += w;
    }
    float rejection = params.Spatial.y > 0.5 ? texelFetch(uRejection, texel, 0).r : 1.0;
    imageStore(uOffset, texel, vec4(mix(centre, sum / total, rejection), 1.0));
}
