layout(push_constant) uniform GlassPush
{
    mat4 Clip;
    vec4 Column0;    // model-to-view rotation columns
    vec4 Column1;
    vec4 Column2;
    vec4 Extra;
} push;
