layout(push_constant) uniform WaterPush
{
    mat4 Clip;
    vec4 Eye;        // eye position (model), minimum facing
    vec4 Diffuse;    // colour, scale
    vec4 Specular;
    vec4 Extra;
} push;
