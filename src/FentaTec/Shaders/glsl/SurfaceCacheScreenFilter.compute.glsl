#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SurfaceCacheScreenFilter: the accumulated screen probes smoothed over their neighbours within
// uRadius probes (ScreenProbeGather.FilterScreen), each neighbour weighted by how near the centre
// probe's surface plane it stands and how alike the pixels' normals are; probes on the sky keep
// nothing. The caller names each texture's unit in the globals field of the texture's name.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uFiltered;
layout(set = 0, binding = 33) uniform texture2D uAccum;
layout(set = 0, binding = 34) uniform texture2D uPosition;
layout(set = 0, binding = 35) uniform texture2D uSceneNormal;

layout(set = 0, binding = 49, std140) uniform globals
{
    // The texture units, by the textures' names.
    int uAccum; int uPosition; int uSceneNormal;
    int uWidth; int uHeight; int uRadius;
} g;

// The scene normal under a probe (the normals are the screen's, the probes a coarser grid).
vec3 NormalAt(ivec2 probe, ivec2 grid)
{
    ivec2 size = textureSize(uSceneNormal, 0);
    ivec2 at = clamp(ivec2((vec2(probe) + 0.5) * vec2(size) / vec2(grid)), ivec2(0), size - 1);
    vec3 n = texelFetch(uSceneNormal, at, 0).xyz;
    return dot(n, n) > 1e-6 ? normalize(n) : vec3(0.0, 0.0, 1.0);
}

void main()
{
    ivec2 probe = ivec2(gl_GlobalInvocationID.xy);
    ivec2 grid = min(ivec2(max(g.uWidth, 1), max(g.uHeight, 1)), imageSize(uFiltered));
    if (any(greaterThanEqual(probe, grid))) return;
    ivec2 last = min(grid, textureSize(uAccum, 0)) - 1;
    vec4 centre = texelFetch(uAccum, probe, 0);
    vec4 stood = texelFetch(uPosition, probe, 0);
    if (centre.a <= 0.0 || stood.w <= 0.0)
    {
        imageStore(uFiltered, probe, vec4(0.0));
        return;
    }
    vec3 normal = NormalAt(probe, grid);
    int radius = clamp(g.uRadius, 0, 8);
    vec3 sum = vec3(0.0);
    float total = 0.0;
    for (int y = -radius; y <= radius; y++)
        for (int x = -radius; x <= radius; x++)
        {
            ivec2 tap = clamp(probe + ivec2(x, y), ivec2(0), last);
            vec4 light = texelFetch(uAccum, tap, 0);
            vec4 there = texelFetch(uPosition, tap, 0);
            if (light.a <= 0.0 || there.w <= 0.0) continue;
            vec3 offset = there.xyz - stood.xyz;
            float span = length(offset);
            float plane = span > 1e-4 ? abs(dot(offset, normal)) / span : 0.0;
            float alike = pow(max(dot(normal, NormalAt(tap, grid)), 0.0), 8.0);
            float w = alike * exp(-8.0 * plane * plane) * light.a;
            sum += light.rgb * w;
            total += w;
        }
    imageStore(uFiltered, probe, vec4(total > 1e-5 ? sum / total : centre.rgb, centre.a));
}
