#version 450
#extension GL_GOOGLE_include_directive : require
// MapFeed: the frame shown as a monochrome map feed - the scene's luminance, softened by the
// backdrop blur levels, mapped onto a shadow/body/highlight ramp, on a curved screen with
// scanlines, a sweep, grain and a boot-up fade.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uScene;
layout(set = 0, binding = 1) uniform sampler uSceneSampler;
layout(set = 0, binding = 2) uniform texture2D uSceneSoft;
layout(set = 0, binding = 3) uniform texture2D uSceneWide;

layout(push_constant) uniform MapFeedPush
{
    vec4 Size;        // width, height, 1 / width, 1 / height
    vec4 Feed;        // amount, boot, sweep, sweep position
    vec4 Screen;      // seconds, curvature, scanline density, scanline strength
    vec4 Look;        // dim, burst, target (1: the target encodes, 2: it does not), grain
    vec4 Shadow;
    vec4 Body;
    vec4 Highlight;
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

float Hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void main()
{
    vec2 centred = vUv * 2.0 - 1.0;
    vec2 uv = centred * (1.0 + push.Screen.y * dot(centred, centred)) * 0.5 + 0.5;
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0))))
    {
        oColour = vec4(0.0, 0.0, 0.0, push.Feed.x);
        return;
    }
    vec3 scene = texture(sampler2D(uScene, uSceneSampler), uv).rgb;
    float sharp = dot(scene, vec3(0.299, 0.587, 0.114));
    float soft = dot(texture(sampler2D(uSceneSoft, uSceneSampler), uv).rgb, vec3(0.299, 0.587, 0.114));
    float wide = dot(texture(sampler2D(uSceneWide, uSceneSampler), uv).rgb, vec3(0.299, 0.587, 0.114));
    float value = clamp(mix(sharp, soft, 0.35) + (sharp - wide) * 0.5, 0.0, 1.0);
    value *= 1.0 - push.Look.x;
    vec3 ramp = value < 0.5 ? mix(push.Shadow.rgb, push.Body.rgb, value * 2.0) : mix(push.Body.rgb, push.Highlight.rgb, value * 2.0 - 1.0);
    float scan = 1.0 - push.Screen.w * (0.5 + 0.5 * sin(uv.y * push.Size.y * push.Screen.z * 3.14159));
    float sweep = push.Feed.z * exp(-abs(uv.y - push.Feed.w) * 30.0);
    float grain = (Hash(floor(uv * push.Size.xy) + fract(push.Screen.x) * 73.0) - 0.5) * push.Look.w;
    vec3 linear = (ramp * scan + vec3(sweep) * push.Highlight.rgb + grain + push.Look.y) * clamp(push.Feed.y, 0.0, 1.0);
    // The ramp colours are linear: a target that does not encode is given display colour.
    vec3 colour = push.Look.z > 1.5 ? LinearToDisplay(linear) : clamp(linear, 0.0, 1.0);
    oColour = vec4(colour, push.Feed.x);
}
