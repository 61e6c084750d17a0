// GBufferPushBlock: 32 floats.
layout(push_constant) uniform GBufferPush
{
    mat4 Clip;
    vec4 Column0;    // model-to-world column 0, mode
    vec4 Column1;    // column 1, pose blend
    vec4 Column2;    // column 2, alpha-hash seed
    vec4 Material;   // roughness, metallic, emissive, lightmap scale
} push;
