#version 450
#extension GL_GOOGLE_include_directive : require
// DeferredResolve: the lit scene to display colour - exposed, tone mapped, bloom added, contrast
// and saturation, vignette, grain and the quantisation dither - onto the target.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uScene;
layout(set = 0, binding = 1) uniform sampler uSceneSampler;
layout(set = 0, binding = 2) uniform texture2D uBloom;

// ResolvePushBlock: 20 floats.
layout(push_constant) uniform ResolvePush
{
    vec4 Tone;      // exposure, tone map, white point, mask view
    vec4 Frame;     // vignette, aspect, bloom ran, dither
    vec4 Grain;     // grain, grain phase, colour lookup, grade size
    vec4 Detail;    // chromatic aberration, sharpen, 1 / width, 1 / height
    vec4 Grade;     // contrast, saturation, green phosphor, night shift
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

float Hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

vec3 ToneMap(vec3 c, float white)
{
    // Extended Reinhard on each channel.
    float w2 = max(white * white, 1e-4);
    return c * (1.0 + c / w2) / (1.0 + c);
}

void main()
{
    vec3 colour = texture(sampler2D(uScene, uSceneSampler), vUv).rgb;
    if (push.Frame.z > 0.5)
        colour += texture(sampler2D(uBloom, uSceneSampler), vUv).rgb;
    colour *= push.Tone.x;
    if (push.Tone.w < 0.5 && push.Tone.y > 0.5)
        colour = ToneMap(colour, max(push.Tone.z, 1.0));
    vec3 display = LinearToDisplay(colour);

    float grey = dot(display, vec3(0.299, 0.587, 0.114));
    display = mix(vec3(grey), display, push.Grade.y);
    display = (display - 0.5) * push.Grade.x + 0.5;
    if (push.Grade.z > 0.5)
        display = vec3(0.1, 1.0, 0.2) * grey;
    vec2 centred = (vUv - 0.5) * vec2(push.Frame.y, 1.0);
    display *= 1.0 - push.Frame.x * dot(centred, centred);
    vec2 pixel = floor(vUv / max(push.Detail.zw, vec2(1e-6)));
    display += (Hash(pixel + push.Grain.y) - 0.5) * push.Grain.x * 0.2;
    display += (Hash(pixel * 1.7 + 3.1) - 0.5) * push.Frame.w;
    oColour = ForTarget(vec4(clamp(display, 0.0, 1.0), 1.0));
}
