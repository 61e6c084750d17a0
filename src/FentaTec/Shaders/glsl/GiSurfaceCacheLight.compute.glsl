#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiSurfaceCacheLight: the surface cache's direct light - each captured texel's albedo lit by the
// sun at its normal and by the sky; empty texels stay dark.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uDirect;
layout(set = 0, binding = 32) uniform texture2D uCardAlbedo;
layout(set = 0, binding = 33) uniform texture2D uCardNormal;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uSunDirection;  // towards the sun
    vec4 uSunColour;
    vec4 uSkyColour;
};

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, imageSize(uDirect)))) return;
    ivec2 last = textureSize(uCardAlbedo, 0) - 1;
    vec4 albedo = texelFetch(uCardAlbedo, min(texel, last), 0);
    vec4 encoded = texelFetch(uCardNormal, min(texel, textureSize(uCardNormal, 0) - 1), 0);
    if (albedo.a <= 0.0 || encoded.a <= 0.0)
    {
        imageStore(uDirect, texel, vec4(0.0));
        return;
    }
    vec3 n = normalize(encoded.xyz * 2.0 - 1.0);
    float facing = max(dot(n, normalize(uSunDirection.xyz + vec3(0.0, 0.0, 1e-6))), 0.0);
    vec3 light = uSunColour.rgb * facing + uSkyColour.rgb * (0.5 + 0.5 * n.z);
    imageStore(uDirect, texel, vec4(albedo.rgb * light, 1.0));
}
