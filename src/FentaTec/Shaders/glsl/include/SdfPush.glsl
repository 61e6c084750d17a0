// The text push block: the projection, then the text parameters from byte 16 (Sprite2DPass).
layout(push_constant) uniform SdfPush
{
    vec4 Projection;    // xy: (width, -height)
    vec4 Text;          // pixel range, dissolve amount, dissolve seed, -
    vec4 Outline;       // colour, width in pixels
    vec4 Glow;          // colour, intensity
    vec4 GlowWidth;     // x: width in pixels
} push;
