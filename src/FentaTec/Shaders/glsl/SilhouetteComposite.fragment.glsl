#version 450
#extension GL_EXT_samplerless_texture_functions : require
// SilhouetteComposite: each group's fill inside its silhouettes and its outline along their edge,
// over the scene.
layout(set = 0, binding = 0) uniform texture2D uMask;

layout(push_constant) uniform CompositePush
{
    vec4 Size;        // width, height
    vec4 Radii;       // vignette radii
    vec4 Looks[6];    // per group: fill, outline
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    ivec2 size = textureSize(uMask, 0);
    ivec2 pixel = ivec2(vUv * vec2(size));
    vec4 here = texelFetch(uMask, pixel, 0);
    vec4 around = vec4(0.0);
    for (int y = -2; y <= 2; y++)
        for (int x = -2; x <= 2; x++)
            around = max(around, texelFetch(uMask, clamp(pixel + ivec2(x, y), ivec2(0), size - 1), 0));
    vec4 colour = vec4(0.0);
    for (int group = 0; group < 3; group++)
    {
        if (here[group] > 0.5) colour = push.Looks[group * 2];
        else if (around[group] > 0.5) colour = push.Looks[group * 2 + 1];
    }
    oColour = colour;
}
