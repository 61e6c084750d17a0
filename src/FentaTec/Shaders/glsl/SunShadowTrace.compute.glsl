#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SunShadowTrace: whether each pixel's surface sees the sun, marched towards it through the depth.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Depth.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    vec4 Unprojection;
    vec4 Size;           // width, height, 1 / width, 1 / height
    vec4 Sun;            // direction to the sun (world), ray length
    vec4 Camera;         // position, sun's angular radius
    vec4 Frame;          // frame index, jitter, raw noise
    vec4 Record;
} params;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uNormal;
layout(set = 0, binding = 3, r16f) uniform writeonly image2D uTarget;
#include "include/ScreenMarch.glsl"

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    float depth = texelFetch(uDepth, texel, 0).r;
    if (depth <= 0.0)
    {
        imageStore(uTarget, texel, vec4(1.0));
        return;
    }
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    mat3 toWorld = mat3(params.ViewToWorld);
    vec3 view = ViewPosition(uv, depth, params.Unprojection);
    vec3 sun = transpose(toWorld) * normalize(params.Sun.xyz);
    vec3 normal = transpose(toWorld) * texelFetch(uNormal, texel, 0).xyz;
    float facing = dot(normal, sun);
    float visible = facing <= 0.0 ? 0.0
        : Visibility(view + normal * 0.02, view + sun * max(params.Sun.w, 1.0), params.Unprojection, toWorld, params.Camera.xyz);
    imageStore(uTarget, texel, vec4(visible));
}
