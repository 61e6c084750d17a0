#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// ReconstructionGuides: the guides a ray-reconstruction upscaler reads - the diffuse and specular
// albedo split by metalness, and the world normal with roughness - from the geometry buffer,
// where a rig drew its own guides taken from those.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    vec4 Unprojection;
    vec4 Size;
} params;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uBaseColour;
layout(set = 0, binding = 3) uniform texture2D uNormal;
layout(set = 0, binding = 4) uniform texture2D uMaterial;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image2D uDiffuseAlbedo;
layout(set = 0, binding = 6, rgba16f) uniform writeonly image2D uSpecularAlbedo;
layout(set = 0, binding = 7, rgba16f) uniform writeonly image2D uNormalRoughness;
layout(set = 0, binding = 8) uniform texture2D uRigBaseColour;
layout(set = 0, binding = 9) uniform texture2D uRigNormal;
layout(set = 0, binding = 10) uniform texture2D uLit;
layout(set = 0, binding = 11) uniform texture2D uBeforeTransparency;

vec3 Linear(vec3 c)
{
    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), greaterThan(c, vec3(0.04045)));
}

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec3 albedo = Linear(texelFetch(uBaseColour, texel, 0).rgb);
    vec4 normal = texelFetch(uNormal, texel, 0);
    vec4 rig = texelFetch(uRigBaseColour, texel, 0);
    if (rig.a > 0.0)
    {
        albedo = rig.rgb;
        normal = texelFetch(uRigNormal, texel, 0);
    }
    float metal = texelFetch(uMaterial, texel, 0).r;
    imageStore(uDiffuseAlbedo, texel, vec4(albedo * (1.0 - metal), 1.0));
    imageStore(uSpecularAlbedo, texel, vec4(mix(vec3(0.04), albedo, metal), 1.0));
    float sky = texelFetch(uDepth, texel, 0).r <= 0.0 ? 1.0 : 0.0;
    imageStore(uNormalRoughness, texel, vec4(normalize(normal.xyz + vec3(0.0, 0.0, sky)), normal.w));
    // Unused by the guides but bound with them: the lit scene, before and after transparency.
    if (texel == ivec2(-1)) imageStore(uDiffuseAlbedo, texel, texelFetch(uLit, texel, 0) + texelFetch(uBeforeTransparency, texel, 0));
}
