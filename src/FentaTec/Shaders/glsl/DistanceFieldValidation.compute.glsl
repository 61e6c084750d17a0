#version 450
#extension GL_GOOGLE_include_directive : require
// DistanceFieldValidation: one level of the distance-field clipmaps read back (DistanceFieldValidation
// .Read): every voxel's stored byte widened to a word, x fastest, then y, then z.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, r8) uniform readonly image3D uClipmaps;
layout(set = 0, binding = 16, std430) writeonly buffer Voxels { uint voxels[]; };
layout(set = 0, binding = 49, std140) uniform globals
{
    int uResolution;
    int uLevel;
};

void main()
{
    ivec3 voxel = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(voxel, ivec3(uResolution)))) return;
    float stored = imageLoad(uClipmaps, voxel + ivec3(0, 0, uLevel * uResolution)).r;
    voxels[(voxel.z * uResolution + voxel.y) * uResolution + voxel.x] = uint(round(clamp(stored, 0.0, 1.0) * 255.0));
}
