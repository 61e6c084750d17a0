// Shared by the compute kernels: the invocation's texel, and whether it lies inside a size.
ivec2 Texel()
{
    return ivec2(gl_GlobalInvocationID.xy);
}

bool Outside(ivec2 texel, vec2 size)
{
    return any(greaterThanEqual(texel, ivec2(size)));
}

float Luminance(vec3 c)
{
    return dot(c, vec3(0.2126, 0.7152, 0.0722));
}
