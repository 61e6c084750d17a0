#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// DeferredLighting: the geometry buffer lit - the sun and the ambient on every surface, the baked
// light where the lighting model asks for it, emission - and the sky where no surface was drawn.
// Writes linear light into the lit target.
#include "include/Display.glsl"

layout(set = 0, binding = 0) uniform texture2D uBaseColour;
layout(set = 0, binding = 1) uniform texture2D uNormal;
layout(set = 0, binding = 2) uniform texture2D uMaterial;
layout(set = 0, binding = 3) uniform texture2D uBaked;
layout(set = 0, binding = 4) uniform texture2D uDepth;
layout(set = 0, binding = 5) uniform texture2D uSkyView;
layout(set = 0, binding = 6) uniform sampler uSkyViewSampler;

// DeferredLightingParameters.WriteGi: the unprojection and the view-to-world rotation.
layout(set = 0, binding = 7, std140) uniform p
{
    vec4 Unprojection;   // x scale, y scale, near, far
    vec4 Probe[6];
    vec4 ToWorld[3];     // view-to-world columns
    vec4 Rest[31];
} params;

// DeferredLightingParameters.WriteLight: 24 floats.
layout(push_constant) uniform LightPush
{
    vec4 Sun;        // direction to the sun (world), lighting model
    vec4 SunColour;  // colour, light scale
    vec4 Ambient;    // colour, debug view
    vec4 Sky;        // painted sky weight, baked share, bakes whole, painted sky scale
    vec4 Moon;
    vec4 Night;
} light;

layout(location = 0) in vec2 vUv;
layout(location = 0) out vec4 oColour;

vec2 SkyViewUv(vec3 direction)
{
    const float Pi = 3.14159265;
    return vec2(atan(direction.y, direction.x) / (2.0 * Pi) + 0.5, acos(clamp(direction.z, -1.0, 1.0)) / Pi);
}

void main()
{
    ivec2 pixel = ivec2(vUv * vec2(textureSize(uDepth, 0)));
    float depth = texelFetch(uDepth, pixel, 0).r;
    if (depth <= 0.0)
    {
        // Nothing drawn here (the depth is reversed: the far plane clears to 0): the sky.
        vec2 ndc = vUv * 2.0 - 1.0;
        vec3 view = normalize(vec3(ndc.x * params.Unprojection.x, -ndc.y * params.Unprojection.y, -1.0));
        vec3 world = normalize(mat3(params.ToWorld[0].xyz, params.ToWorld[1].xyz, params.ToWorld[2].xyz) * view);
        vec3 sky = texture(sampler2D(uSkyView, uSkyViewSampler), SkyViewUv(world)).rgb;
        oColour = vec4(sky, 1.0);
        return;
    }
    vec3 albedo = DisplayToLinear(texelFetch(uBaseColour, pixel, 0).rgb);
    vec3 normal = normalize(texelFetch(uNormal, pixel, 0).xyz);
    vec4 material = texelFetch(uMaterial, pixel, 0);
    vec3 baked = texelFetch(uBaked, pixel, 0).rgb;

    float scale = light.SunColour.w;
    vec3 direct = light.SunColour.rgb * max(dot(normal, normalize(light.Sun.xyz)), 0.0) + light.Ambient.rgb;
    vec3 received = mix(direct * scale, baked, clamp(light.Sky.y, 0.0, 1.0));
    vec3 emitted = albedo * material.g * 16.0;
    oColour = vec4(albedo * received + emitted, 1.0);
}
