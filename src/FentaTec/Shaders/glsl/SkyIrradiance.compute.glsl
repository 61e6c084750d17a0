#version 450
#extension GL_GOOGLE_include_directive : require
// SkyIrradiance: the sky view projected onto nine spherical-harmonic coefficients per colour
// channel (the ambient the ground is lit by), packed into the first 27 floats of the 8-texel row.
layout(local_size_x = 1) in;
#include "include/Sky.glsl"
layout(set = 0, binding = 1) uniform texture2D uSkyView;
layout(set = 0, binding = 2) uniform sampler uSkyViewSampler;
layout(set = 0, binding = 3, rgba32f) uniform writeonly image2D uIrradiance;

void main()
{
    vec3 sh[9];
    for (int i = 0; i < 9; i++) sh[i] = vec3(0.0);
    const int Columns = 32, Rows = 16;
    for (int y = 0; y < Rows; y++)
    {
        for (int x = 0; x < Columns; x++)
        {
            vec2 uv = (vec2(x, y) + 0.5) / vec2(Columns, Rows);
            vec3 d = SkyViewDirection(uv);
            vec3 radiance = textureLod(sampler2D(uSkyView, uSkyViewSampler), uv, 0.0).rgb;
            float solidAngle = (2.0 * Pi / Columns) * (Pi / Rows) * sin(uv.y * Pi);
            float basis[9] = float[](0.282095, 0.488603 * d.y, 0.488603 * d.z, 0.488603 * d.x,
                1.092548 * d.x * d.y, 1.092548 * d.y * d.z, 0.315392 * (3.0 * d.z * d.z - 1.0),
                1.092548 * d.x * d.z, 0.546274 * (d.x * d.x - d.y * d.y));
            for (int i = 0; i < 9; i++) sh[i] += radiance * basis[i] * solidAngle;
        }
    }
    float packed[32];
    for (int i = 0; i < 32; i++) packed[i] = 0.0;
    for (int i = 0; i < 9; i++)
    {
        packed[i * 3] = sh[i].r;
        packed[i * 3 + 1] = sh[i].g;
        packed[i * 3 + 2] = sh[i].b;
    }
    for (int t = 0; t < 8; t++)
        imageStore(uIrradiance, ivec2(t, 0), vec4(packed[t * 4], packed[t * 4 + 1], packed[t * 4 + 2], packed[t * 4 + 3]));
}
