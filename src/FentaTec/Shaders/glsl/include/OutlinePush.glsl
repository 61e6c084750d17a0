layout(push_constant) uniform OutlinePush
{
    mat4 Clip;
    vec4 Colour;
    vec4 Pose;       // -, -, -, pose blend
    vec4 Target;     // width, height, scale
} push;
