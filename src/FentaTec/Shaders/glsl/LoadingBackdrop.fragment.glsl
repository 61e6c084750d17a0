#version 450
#extension GL_GOOGLE_include_directive : require
// LoadingBackdrop: the loading picture over the whole target, fitted to cover it, softened,
// graded and with its moving parts (grain, scanlines, a sweep), behind letterbox bars.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uTexture;
layout(set = 0, binding = 1) uniform sampler uTextureSampler;

layout(push_constant) uniform LoadingPush
{
    vec4 Time;        // seconds, blur, desaturation, vignette
    vec4 Look;        // zoom, grain, scanlines, opacity
    vec4 Frame;       // letterbox, has picture, picture aspect ratio, sweep
    vec4 Projection;  // target width, height
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

float Hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void main()
{
    float seconds = push.Time.x;
    vec2 target = max(push.Projection.xy, vec2(1.0));
    vec3 colour = vec3(0.02);
    if (push.Frame.y > 0.5)
    {
        // Cover: the picture fills the target and is cut on the longer side, then zoomed.
        float targetAspect = target.x / target.y;
        float aspect = max(push.Frame.z, 1e-3);
        vec2 scale = targetAspect > aspect ? vec2(1.0, aspect / targetAspect) : vec2(targetAspect / aspect, 1.0);
        vec2 uv = (vUv - 0.5) * scale / max(push.Look.x, 1e-3) + 0.5;
        float lod = push.Time.y * 4.0;
        colour = SampledToDisplay(textureLod(sampler2D(uTexture, uTextureSampler), uv, lod)).rgb;
        float grey = dot(colour, vec3(0.299, 0.587, 0.114));
        colour = mix(colour, vec3(grey), clamp(push.Time.z, 0.0, 1.0));
    }
    vec2 centred = vUv - 0.5;
    colour *= 1.0 - clamp(push.Time.w, 0.0, 1.0) * dot(centred, centred) * 2.0;
    colour += (Hash(floor(vUv * target) + fract(seconds) * 91.0) - 0.5) * push.Look.y;
    colour *= 1.0 - push.Look.z * 0.5 * (0.5 + 0.5 * sin(vUv.y * target.y * 3.14159));
    float sweep = push.Frame.w * exp(-abs(vUv.y - fract(seconds * 0.25)) * 40.0);
    colour += vec3(sweep * 0.2);
    float bar = push.Frame.x * 0.5;
    if (vUv.y < bar || vUv.y > 1.0 - bar)
    {
        colour = vec3(0.0);
    }
    oColour = ForTarget(vec4(clamp(colour, 0.0, 1.0), clamp(push.Look.w, 0.0, 1.0)));
}
