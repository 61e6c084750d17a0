// FlashlightShadowTrace: how much of the flashlight reaches every pixel's surface.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Depth.glsl"

layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    vec4 Unprojection;
    vec4 Size;
    vec4 Camera;     // position, frame index
    vec4 Light;      // view position, range
    vec4 Axis;       // view axis, cosine of the cone
    vec4 Rest[2];
} params;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uNormal;
layout(set = 0, binding = 3, rgba16f) uniform writeonly image2D uTarget;
#include "include/ScreenMarch.glsl"

void main()
{
    ivec2 texel = Texel();
    if (Outside(texel, params.Size.xy)) return;
    vec2 uv = (vec2(texel) + 0.5) * params.Size.zw;
    float depth = texelFetch(uDepth, ivec2(uv * vec2(textureSize(uDepth, 0))), 0).r;
    float visible = 1.0;
    if (depth > 0.0)
    {
        mat3 toWorld = mat3(params.ViewToWorld);
        vec3 view = ViewPosition(uv, depth, params.Unprojection);
        vec3 normal = transpose(toWorld) * texelFetch(uNormal, ivec2(uv * vec2(textureSize(uNormal, 0))), 0).xyz;
        vec3 toLight = params.Light.xyz - view;
        if (length(toLight) < params.Light.w && dot(normalize(-toLight), params.Axis.xyz) > params.Axis.w)
            visible = Visibility(view + normal * 0.02, params.Light.xyz, params.Unprojection, toWorld, params.Camera.xyz);
    }
    imageStore(uTarget, texel, vec4(visible));
}
