#version 450
#extension GL_GOOGLE_include_directive : require
// Card: the card's albedo, normal, material and emission, one target each.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/CardPush.glsl"
#include "include/MeshFragmentInputs.glsl"

layout(location = 0) out vec4 oAlbedo;
layout(location = 1) out vec4 oNormal;
layout(location = 2) out vec4 oMaterial;
layout(location = 3) out vec4 oEmissive;

void main()
{
    vec4 albedo = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    if (albedo.a < AlphaReference) discard;
    oAlbedo = vec4(albedo.rgb, 1.0);
    oNormal = vec4(normalize(vNormal) * 0.5 + 0.5, 1.0);
    oMaterial = vec4(push.Material.x, push.Material.y, 0.0, 1.0);
    oEmissive = vec4(DisplayToLinear(albedo.rgb) * push.Material.z, 1.0);
}
