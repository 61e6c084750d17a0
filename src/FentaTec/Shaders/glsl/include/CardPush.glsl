// CardPushBlock: 32 floats.
layout(push_constant) uniform CardPush
{
    mat4 Clip;
    vec4 Unused[3];
    vec4 Material;   // roughness, metallic, emissive
} push;
