#version 450
// Fullscreen: the scope glints, up to seven soft star-shaped highlights added over the frame.
layout(push_constant) uniform GlintPush
{
    vec4 Frame;          // width, height, seconds, count
    vec4 Glints[7];      // x, y in pixels, radius in pixels, strength
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

void main()
{
    vec2 pixel = vUv * push.Frame.xy;
    float twinkle = 0.85 + 0.15 * sin(push.Frame.z * 9.0);
    vec3 light = vec3(0.0);
    int count = min(int(push.Frame.w), 7);
    for (int i = 0; i < count; i++)
    {
        vec4 glint = push.Glints[i];
        vec2 d = (pixel - glint.xy) / max(glint.z, 1.0);
        float core = exp(-dot(d, d) * 4.0);
        float rays = exp(-abs(d.x) * 12.0) * exp(-abs(d.y) * 1.5) + exp(-abs(d.y) * 12.0) * exp(-abs(d.x) * 1.5);
        light += vec3(1.0, 0.95, 0.85) * (core + 0.5 * rays) * glint.w * twinkle;
    }
    oColour = vec4(light, 0.0);
}
