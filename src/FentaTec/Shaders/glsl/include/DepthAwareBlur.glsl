// A 5x5 blur that keeps to surfaces of like depth and normal.
vec4 DepthAwareBlur(ivec2 texel, ivec2 size)
{
    float centreDepth = texelFetch(uDepth, ivec2((vec2(texel) + 0.5) / vec2(size) * vec2(textureSize(uDepth, 0))), 0).r;
    vec3 centreNormal = texelFetch(uNormal, ivec2((vec2(texel) + 0.5) / vec2(size) * vec2(textureSize(uNormal, 0))), 0).xyz;
    vec4 sum = vec4(0.0);
    float total = 0.0;
    for (int y = -2; y <= 2; y++)
        for (int x = -2; x <= 2; x++)
        {
            ivec2 tap = clamp(texel + ivec2(x, y), ivec2(0), size - 1);
            vec2 uv = (vec2(tap) + 0.5) / vec2(size);
            float depth = texelFetch(uDepth, ivec2(uv * vec2(textureSize(uDepth, 0))), 0).r;
            vec3 normal = texelFetch(uNormal, ivec2(uv * vec2(textureSize(uNormal, 0))), 0).xyz;
            float w = exp(-abs(depth - centreDepth) * 200.0) * max(dot(normal, centreNormal), 0.05);
            sum += SOURCE(tap) * w;
            total += w;
        }
    return sum / max(total, 1e-4);
}
