layout(push_constant) uniform TracerPush
{
    mat4 Clip;
    vec4 Look;       // colour, radiance
} push;
