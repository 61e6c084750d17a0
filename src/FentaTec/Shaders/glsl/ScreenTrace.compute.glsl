#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// ScreenTrace: screen-space indirect light - the lit scene gathered from a ring of nearby pixels
// in front of each surface, weighted by how they face it.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uIndirect;
layout(set = 0, binding = 32) uniform texture2D uSceneColour;
layout(set = 0, binding = 33) uniform texture2D uSceneNormal;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uTrace;    // radius in pixels, strength
};

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(uIndirect);
    if (any(greaterThanEqual(texel, size))) return;
    ivec2 sceneSize = textureSize(uSceneColour, 0);
    ivec2 at = texel * sceneSize / size;
    vec3 normal = texelFetch(uSceneNormal, at, 0).xyz;
    vec3 sum = vec3(0.0);
    float radius = max(uTrace.x, 1.0);
    for (int i = 0; i < 8; i++)
    {
        float a = float(i) * 0.785398;
        ivec2 tap = clamp(at + ivec2(vec2(cos(a), sin(a)) * radius), ivec2(0), sceneSize - 1);
        float facing = max(1.0 - dot(normal, texelFetch(uSceneNormal, tap, 0).xyz), 0.0) * 0.5;
        sum += texelFetch(uSceneColour, tap, 0).rgb * facing;
    }
    imageStore(uIndirect, texel, vec4(sum / 8.0 * uTrace.y, 1.0));
}
