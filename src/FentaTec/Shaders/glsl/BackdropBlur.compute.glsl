#version 450
// BackdropBlur: one direction of a separable Gaussian over a pyramid level; Flags.x marks the
// horizontal pass, Flags.y the vertical one.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 3, std140) uniform p
{
    vec4 Size;   // width, height, 1 / width, 1 / height
    vec4 Flags;  // horizontal, vertical
} params;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, ivec2(params.Size.xy)))) return;
    vec2 uv = (vec2(pixel) + 0.5) * params.Size.zw;
    vec2 step = params.Flags.x > 0.5 ? vec2(params.Size.z, 0.0) : vec2(0.0, params.Size.w);
    const float weights[5] = float[](0.2270270, 0.1945946, 0.1216216, 0.0540541, 0.0162162);
    vec4 sum = texture(sampler2D(uSource, uSourceSampler), uv) * weights[0];
    for (int i = 1; i < 5; i++)
    {
        sum += texture(sampler2D(uSource, uSourceSampler), uv + step * float(i)) * weights[i];
        sum += texture(sampler2D(uSource, uSourceSampler), uv - step * float(i)) * weights[i];
    }
    imageStore(uTarget, pixel, sum);
}
