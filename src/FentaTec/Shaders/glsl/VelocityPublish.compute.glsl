#version 450
#extension GL_GOOGLE_include_directive : require
// VelocityPublish: the camera's motion at every pixel - where the surface seen there was on the
// previous frame, as the uv offset to it - where no object wrote its own motion.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Reprojection.glsl"
#include "include/Depth.glsl"

layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform sampler uDepthSampler;
layout(set = 0, binding = 3, rgba16f) uniform image2D uVelocity;

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec4 written = imageLoad(uVelocity, texel);
    if (written.w > 0.5) return;   // an object's own motion
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    float depth = texelFetch(sampler2D(uDepth, uDepthSampler), texel, 0).r;
    vec3 view = ViewPosition(uv, max(depth, 1e-6), params.Unprojection);
    vec3 world = mat3(params.ViewToWorld) * view + params.CameraDelta.xyz;
    vec3 previous = mat3(params.PreviousWorldToView) * world;
    vec2 previousUv = ViewToUv(previous, params.PreviousUnprojection);
    imageStore(uVelocity, texel, vec4(previousUv - uv, 0.0, 0.0));
}
