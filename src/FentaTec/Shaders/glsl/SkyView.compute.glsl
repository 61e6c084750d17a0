#version 450
#extension GL_GOOGLE_include_directive : require
// SkyView: the sky's radiance in every direction for the current sun and moon - Rayleigh and Mie
// single scattering through the sun's transmittance, the multiple-scattering share, airglow and a
// grey cloud cover - over the azimuth (u) and the zenith angle (v).
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Sky.glsl"
layout(set = 0, binding = 1) uniform texture2D uTransmittanceLut;
layout(set = 0, binding = 2) uniform sampler uTransmittanceLutSampler;
layout(set = 0, binding = 3) uniform texture2D uMultiScatterLut;
layout(set = 0, binding = 4) uniform sampler uMultiScatterLutSampler;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image2D uSkyView;

vec3 Scattered(vec3 direction, vec3 toLight, vec3 illuminance)
{
    if (dot(illuminance, illuminance) <= 0.0) return vec3(0.0);
    float mu = dot(direction, normalize(toLight));
    float rayleighPhase = 3.0 / (16.0 * Pi) * (1.0 + mu * mu);
    const float g = 0.8;
    float miePhase = 3.0 / (8.0 * Pi) * ((1.0 - g * g) * (1.0 + mu * mu)) / ((2.0 + g * g) * pow(max(1.0 + g * g - 2.0 * g * mu, 1e-4), 1.5));
    float lightCos = normalize(toLight).z;
    vec3 sunlight = texture(sampler2D(uTransmittanceLut, uTransmittanceLutSampler), vec2(lightCos * 0.5 + 0.5, 0.0)).rgb;
    vec3 multiple = texture(sampler2D(uMultiScatterLut, uMultiScatterLutSampler), vec2(lightCos * 0.5 + 0.5, 0.0)).rgb;
    float depth = 1.0 / max(direction.z + 0.05, 0.05);
    vec3 inScatter = (Rayleigh * rayleighPhase * 8.0 + Mie * miePhase * 1.2) * depth;
    vec3 viewTransmittance = Transmittance(max(direction.z, 0.0));
    return illuminance * sunlight * (inScatter * (1.0 - viewTransmittance) / max(Rayleigh * 8.0 * depth, vec3(1e-4)) * 8.0 + multiple);
}

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, ivec2(params.Size.xy)))) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    vec3 direction = SkyViewDirection(uv);
    vec3 sky = Scattered(direction, params.Sun.xyz, params.Illuminance.rgb)
             + Scattered(direction, params.Moon.xyz, params.MoonLight.rgb) * params.Moon.w;
    sky *= max(params.View.y, 0.0);
    sky += vec3(0.02, 0.03, 0.05) * params.View.z;
    float cloud = clamp(params.View.w, 0.0, 1.0);
    float grey = dot(sky, vec3(0.2126, 0.7152, 0.0722));
    sky = mix(sky, vec3(grey), cloud * 0.8);
    if (direction.z < 0.0)
    {
        // Below the horizon: the ground, lit by the sky above it.
        sky *= 0.3;
    }
    imageStore(uSkyView, texel, vec4(sky, 1.0));
}
