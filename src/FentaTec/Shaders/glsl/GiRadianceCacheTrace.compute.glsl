#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiRadianceCacheTrace: each cell of the radiance cache lit by the sky it sees through the distance
// field along the six axes, the blocked share taking the bounce scale of it.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uRadiance;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uCacheOrigin;   // origin, spacing
    vec4 uFieldOrigin;   // lowest corner, voxel size
    vec4 uSkyColour;     // colour, bounce scale
};
#include "include/ProbeField.glsl"

void main()
{
    ivec3 cell = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(cell, imageSize(uRadiance)))) return;
    vec3 at = uCacheOrigin.xyz + vec3(cell) * uCacheOrigin.w;
    float open = 0.0;
    for (int i = 0; i < 6; i++)
        open += FieldOpen(at, Axes[i], 32.0, uFieldOrigin) ? 1.0 / 6.0 : 0.0;
    vec3 light = uSkyColour.rgb * (open + (1.0 - open) * clamp(uSkyColour.w, 0.0, 1.0) * open);
    imageStore(uRadiance, cell, vec4(light, open));
}
