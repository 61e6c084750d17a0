#version 450
#extension GL_GOOGLE_include_directive : require
// GBuffer: what the lighting reads - the display-encoded albedo, the world normal with roughness,
// the material (metallic, emissive) and the baked light.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/GBufferPush.glsl"

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec2 vLightmapUv;
layout(location = 2) in vec4 vColour;
layout(location = 3) in vec3 vNormal;

layout(location = 0) out vec4 oBaseColour;
layout(location = 1) out vec4 oNormal;
layout(location = 2) out vec4 oMaterial;
layout(location = 3) out vec4 oBaked;

void main()
{
    vec4 albedo = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    if (albedo.a < AlphaReference) discard;
    vec3 lightmap = texture(sampler2D(uLightmap, uLightmapSampler), vLightmapUv).rgb;
    oBaseColour = vec4(albedo.rgb, 1.0);
    oNormal = vec4(normalize(vNormal), push.Material.x);
    oMaterial = vec4(push.Material.y, clamp(push.Material.z / 16.0, 0.0, 1.0), 0.0, 1.0);
    oBaked = vec4(lightmap * push.Material.w, 1.0);
}
