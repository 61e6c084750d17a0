// LampShadowTrace: how much of each of the first four lamps reaches every pixel's surface, one
// lamp a channel.
layout(local_size_x = 8, local_size_y = 8) in;
#include "include/Compute.glsl"
#include "include/Depth.glsl"

// LampShadowParameters.WriteTrace: a 32-float header, then the lamp block (DeferredLampBlock).
layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    vec4 Unprojection;
    vec4 Size;
    vec4 Camera;        // position, frame index
    vec4 Sun;
    vec4 LampHeader[2]; // count, ...
    vec4 Position[160]; // view-space position, radius
} params;
layout(set = 0, binding = 1) uniform texture2D uDepth;
layout(set = 0, binding = 2) uniform texture2D uNormal;
layout(set = 0, binding = 3, rgba16f) uniform writeonly image2D uTarget;
#include "include/ScreenMarch.glsl"

void main()
{
    ivec2 texel = Texel();
    ivec2 size = imageSize(uTarget);
    if (Outside(texel, vec2(size))) return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    float depth = texelFetch(uDepth, ivec2(uv * vec2(textureSize(uDepth, 0))), 0).r;
    vec4 visible = vec4(1.0);
    if (depth > 0.0)
    {
        mat3 toWorld = mat3(params.ViewToWorld);
        vec3 view = ViewPosition(uv, depth, params.Unprojection);
        vec3 normal = transpose(toWorld) * texelFetch(uNormal, ivec2(uv * vec2(textureSize(uNormal, 0))), 0).xyz;
        int count = min(int(params.LampHeader[0].x), 4);
        for (int i = 0; i < count; i++)
            visible[i] = Visibility(view + normal * 0.02, params.Position[i].xyz, params.Unprojection, toWorld, params.Camera.xyz);
    }
    imageStore(uTarget, texel, visible);
}
