#version 450
#extension GL_GOOGLE_include_directive : require
// Sdf: single-channel distance-field text (0.5 on the edge), with an optional outline band, a
// glow outside the core and a dissolve that thins the glyphs by noise.
#include "include/Display.glsl"
#include "include/SdfPush.glsl"

layout(set = 0, binding = 0) uniform texture2D uTexture;
layout(set = 0, binding = 1) uniform sampler uTextureSampler;

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec4 vColour;
layout(location = 0) out vec4 oColour;

float Hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void main()
{
    vec4 texel = texture(sampler2D(uTexture, uTextureSampler), vUv);
    // The field is stored in whichever channel the atlas uses; the others are 1.
    float field = min(texel.r, texel.a);
    float pixelRange = max(push.Text.x, 1.0);
    // Signed distance to the edge in atlas pixels, positive inside.
    float distance = (field - 0.5) * 2.0 * pixelRange;
    float width = max(fwidth(distance), 1e-4);
    float core = clamp(distance / width + 0.5, 0.0, 1.0);

    vec3 colour = vColour.rgb;
    float alpha = core;
    if (push.Outline.w > 0.0)
    {
        float outline = clamp((distance + push.Outline.w) / width + 0.5, 0.0, 1.0);
        colour = mix(push.Outline.rgb, colour, core);
        alpha = outline;
    }
    if (push.GlowWidth.x > 0.0 && push.Glow.w > 0.0)
    {
        float glow = clamp(1.0 + distance / push.GlowWidth.x, 0.0, 1.0) * push.Glow.w;
        colour = mix(push.Glow.rgb, colour, alpha);
        alpha = max(alpha, glow);
    }
    if (push.Text.y > 0.0 && Hash(floor(gl_FragCoord.xy) + push.Text.z) < push.Text.y)
    {
        discard;
    }
    oColour = ForTarget(vec4(colour, alpha * vColour.a));
}
