#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiSurfaceCacheUpdate: the surface cache's lighting moved towards this frame's direct light, by
// uBlend.x (1 takes it whole).
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform image2D uCacheLighting;
layout(set = 0, binding = 32) uniform texture2D uDirect;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uBlend;
};

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, imageSize(uCacheLighting)))) return;
    vec4 direct = texelFetch(uDirect, min(texel, textureSize(uDirect, 0) - 1), 0);
    imageStore(uCacheLighting, texel, mix(imageLoad(uCacheLighting, texel), direct, clamp(uBlend.x, 0.0, 1.0)));
}
