#version 450
// BackdropDownsample: one level of the backdrop pyramid, a box of the level above it (the frame
// for level 0), read through the linear sampler at the centre of each 2x2 block.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0) uniform texture2D uSource;
layout(set = 0, binding = 1) uniform sampler uSourceSampler;
layout(set = 0, binding = 2, rgba16f) uniform writeonly image2D uTarget;
layout(set = 0, binding = 3, std140) uniform p
{
    vec4 Size;   // width, height, 1 / width, 1 / height of the target level
    vec4 Flags;
} params;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, ivec2(params.Size.xy)))) return;
    vec2 uv = (vec2(pixel) + 0.5) * params.Size.zw;
    vec4 colour = texture(sampler2D(uSource, uSourceSampler), uv);
    imageStore(uTarget, pixel, vec4(colour.rgb, 1.0));
}
