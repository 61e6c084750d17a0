// GeomLit's fragment stage: the texture tinted by the vertex colour, lit, lightmapped and fogged.
#include "include/Display.glsl"
#include "include/Material.glsl"

layout(set = 1, binding = 0) uniform textureCube uEnvironment;
layout(set = 1, binding = 1) uniform sampler uEnvironmentSampler;
layout(constant_id = 1) const bool Reflective = false;

layout(location = 0) in vec2 vUv;
layout(location = 1) in vec2 vLightmapUv;
layout(location = 2) in vec4 vColour;
layout(location = 3) in vec4 vLight;
layout(location = 4) in vec4 vFog;
layout(location = 5) in vec3 vNormal;
layout(location = 0) out vec4 oColour;

void main()
{
    vec4 colour = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    if (colour.a < AlphaReference) discard;
    vec3 lightmap = texture(sampler2D(uLightmap, uLightmapSampler), vLightmapUv).rgb * vLight.w;
    colour.rgb *= vLight.rgb * lightmap;
    if (Reflective)
        colour.rgb += texture(samplerCube(uEnvironment, uEnvironmentSampler), normalize(vNormal)).rgb * 0.1;
    colour.rgb = mix(vFog.rgb, colour.rgb, vFog.a);
    oColour = ForTarget(colour);
}
