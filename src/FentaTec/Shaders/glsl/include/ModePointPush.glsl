layout(push_constant) uniform ModePointPush
{
    mat4 Clip;
    vec4 Look;       // colour, brightness
    vec4 Motion;     // letter, seconds, alarm, scene scale
    vec4 Extra;      // target scale
} push;
