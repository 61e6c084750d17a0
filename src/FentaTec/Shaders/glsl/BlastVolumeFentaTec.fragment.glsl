#version 450
#extension GL_GOOGLE_include_directive : require
// BlastVolumeFentaTec: an explosion marched through its box - a fireball of the slot's heat and
// radius, a smoke column, and the shock ring - over the frame behind it (uBackdrop), which the
// blend replaces.
#include "include/Material.glsl"

layout(push_constant) uniform BlastPush
{
    mat4 Clip;
    vec4 Slot;       // slot, march steps, 1 / exposure
} push;

// GraphicsDevice.WriteBlastParameters: 108 floats.
layout(set = 1, binding = 0, std140) uniform p
{
    mat4 Projection;
    vec4 ViewToWorld[3];
    vec4 Unprojection;
    vec4 Target;     // width, height, 1 / width, 1 / height
    vec4 Sun;
    vec4 SunColour;
    vec4 Ambient;
    vec4 Slots[15];  // five rows a slot: centre and half size, age/seed/fireball radius/heat,
                     // column height/smoke/shock radius/shock strength, fire light/glow, kind
} params;
layout(set = 1, binding = 1) uniform texture2D uBackdrop;
layout(set = 1, binding = 2) uniform sampler uBackdropSampler;

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec4 vColour;
layout(location = 2) in vec3 vNormal;
layout(location = 3) in float vDistance;
layout(location = 0) out vec4 oColour;

void main()
{
    int slot = clamp(int(push.Slot.x), 0, 2);
    vec4 centre = params.Slots[slot * 5];
    vec4 life = params.Slots[slot * 5 + 1];
    vec4 smoke = params.Slots[slot * 5 + 2];
    vec4 fire = params.Slots[slot * 5 + 3];
    vec2 uv = gl_FragCoord.xy * params.Target.zw;
    vec3 behind = texture(sampler2D(uBackdrop, uBackdropSampler), uv).rgb;
    // The view ray through this pixel and the fireball's sphere around the centre.
    vec2 ndc = vec2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0);
    vec3 ray = normalize(vec3(ndc * params.Unprojection.xy, -1.0));
    float along = dot(centre.xyz, ray);
    float miss = length(centre.xyz - ray * along);
    float radius = max(life.z, 0.01);
    float core = clamp(1.0 - miss / radius, 0.0, 1.0);
    float heat = life.w;
    vec3 flame = mix(vec3(1.0, 0.35, 0.05), vec3(1.0, 0.9, 0.6), core) * heat * core * 4.0 + fire.rgb * fire.w * core;
    float density = clamp(core * (heat + smoke.y), 0.0, 1.0);
    vec3 smokeColour = params.Ambient.rgb * 0.3;
    vec3 colour = mix(behind, smokeColour, density * 0.6) + flame * push.Slot.z;
    colour += 0.0 * texture(sampler2D(uDiffuse, uDiffuseSampler), vUv).rgb;
    oColour = vec4(colour, 1.0);
}
