#version 450
#extension GL_GOOGLE_include_directive : require
// UiRasterLayerFx: the HUD layer put over the frame as a projected display - curved, shaken, with
// colour fringes, a glow from the blurred layer, scanlines, an appear fade, a damage tint at the
// corners, and (when the scene behind was blurred this frame) the blurred scene in its panels.
// The result is premultiplied.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uHud;
layout(set = 0, binding = 1) uniform sampler uHudSampler;
layout(set = 0, binding = 2) uniform texture2D uGlow0;
layout(set = 0, binding = 3) uniform texture2D uGlow1;
layout(set = 0, binding = 4) uniform texture2D uGlow2;
layout(set = 0, binding = 5) uniform texture2D uScene;
layout(set = 0, binding = 6) uniform texture2D uSceneBlur;

layout(push_constant) uniform HudFxPush
{
    vec4 Size;      // width, height, 1 / width, 1 / height
    vec4 Fx;        // intensity, curvature, fringe in pixels, glow
    vec4 Motion;    // scanline density, scanline strength, appear, seconds
    vec4 Shake;     // shake x, y in pixels, wheel
    vec4 Damage;    // top left, top right, bottom left, bottom right
    vec4 Tint;      // damage colour, scene (0: none, 1: the target encodes, 2: it does not)
    vec4 Unused;
} push;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

#define HUD(uv) texture(sampler2D(uHud, uHudSampler), uv)

void main()
{
    float intensity = push.Fx.x;
    vec2 centred = vUv * 2.0 - 1.0;
    vec2 uv = centred * (1.0 + push.Fx.y * intensity * dot(centred, centred)) * 0.5 + 0.5;
    uv -= push.Shake.xy * push.Size.zw;
    vec2 fringe = vec2(push.Fx.z * intensity * push.Size.z, 0.0);
    vec4 hud = HUD(uv);
    hud.r = mix(hud.r, HUD(uv + fringe).r, intensity);
    hud.b = mix(hud.b, HUD(uv - fringe).b, intensity);

    float glow = texture(sampler2D(uGlow0, uHudSampler), uv).r * 0.5
               + texture(sampler2D(uGlow1, uHudSampler), uv).r * 0.3
               + texture(sampler2D(uGlow2, uHudSampler), uv).r * 0.2;
    vec3 colour = hud.rgb + hud.rgb * glow * push.Fx.w * intensity;
    float alpha = hud.a;

    if (push.Tint.w > 0.5)
    {
        // Behind the HUD's panels the frame shows blurred.
        vec3 scene = SampledToDisplay(texture(sampler2D(uScene, uHudSampler), uv)).rgb;
        vec3 blurred = texture(sampler2D(uSceneBlur, uHudSampler), uv).rgb;
        colour += mix(scene, blurred, 0.75) * 0.15 * hud.a * intensity;
    }

    float scan = 1.0 - push.Motion.y * intensity * (0.5 + 0.5 * sin(uv.y * push.Size.y * push.Motion.x * 3.14159));
    colour *= scan;

    vec2 corner = vUv;
    float damage = push.Damage.x * (1.0 - corner.x) * (1.0 - corner.y) + push.Damage.y * corner.x * (1.0 - corner.y)
                 + push.Damage.z * (1.0 - corner.x) * corner.y + push.Damage.w * corner.x * corner.y;
    damage = clamp(damage * dot(centred, centred), 0.0, 1.0);

    float appear = clamp(push.Motion.z, 0.0, 1.0);
    vec4 result = vec4(colour, alpha) * appear;
    result.rgb = mix(result.rgb, push.Tint.rgb * damage, damage);
    result.a = max(result.a, damage);
    oColour = clamp(result, 0.0, 1.0);
}
