#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// CacheSpatialFilter: the surface cache's lighting smoothed over its 3x3 neighbourhood.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uFiltered;
layout(set = 0, binding = 32) uniform texture2D uLighting;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(uFiltered);
    if (any(greaterThanEqual(texel, size))) return;
    ivec2 last = textureSize(uLighting, 0) - 1;
    vec4 sum = vec4(0.0);
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
            sum += texelFetch(uLighting, clamp(texel + ivec2(x, y), ivec2(0), last), 0);
    imageStore(uFiltered, texel, sum / 9.0);
}
