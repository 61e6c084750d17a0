#version 450
// Outline: the outline's colour.
layout(push_constant) uniform OutlinePush
{
    mat4 Clip;
    vec4 Colour;
    vec4 Pose;
    vec4 Target;
} push;
layout(location = 0) out vec4 oColour;

void main()
{
    oColour = push.Colour;
}
