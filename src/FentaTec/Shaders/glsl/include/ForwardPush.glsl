// ForwardPushBlock: 32 floats. Vulkan pushes it; OpenGL reads it per instance from the push
// records, the draw's first instance naming its record.
struct ForwardBlock
{
    mat4 Clip;
    vec4 Draw;       // marker, lightmap scale, pose blend, rig light
    vec4 Sun;        // the vertex sun direction, fog-target flag
    vec4 Ambient;    // ambient colour, object-fog intercept
    vec4 Fog;        // fog colour, density (or the object fog's slope)
};
#ifdef OPENGL
layout(std430, set = 3, binding = 0) readonly buffer PushRecords
{
    ForwardBlock records[];
};
#define push records[gl_InstanceIndex]
#else
layout(push_constant) uniform ForwardPush
{
    ForwardBlock push;
};
#endif
