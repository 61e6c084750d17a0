#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// DistanceFieldClipmapBuild: one level of the global distance field's clipmaps (GlobalDistanceField)
// built from the placed mesh fields: each voxel takes the nearest surface of the fields listed in
// its cell, read from the field atlas, and stores it as a byte covering four voxels either side of
// the surface (0.5 at the surface). The levels are stacked along z in one volume.
//
// Image 0 the clipmaps; texture unit 0 the field atlas (bytes, each slot in its own range); buffer 0
// the placed fields (28 floats each: the world-to-field rows from the level origin, then the slot's
// corner and range, its size, the field's local origin and its voxel size), buffer 1 each cell's
// first entry in buffer 2 (one more than there are cells), buffer 2 the fields under each cell.
// uLevelCorner is the level's lowest corner from the level origin and its voxel size.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, r8) uniform writeonly image3D uClipmaps;
layout(set = 0, binding = 32) uniform texture3D uAtlas;
layout(set = 0, binding = 16, std430) readonly buffer Instances { vec4 instances[]; };
layout(set = 0, binding = 17, std430) readonly buffer CellOffsets { int cellOffsets[]; };
layout(set = 0, binding = 18, std430) readonly buffer CellIndices { int cellIndices[]; };
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uLevelCorner;
    int uLevel;
    int uResolution;
    int uCellsPerAxis;
};

// The signed distance from a point (from the level origin) to one placed field's surface.
float FieldDistance(int instance, vec3 at)
{
    int b = instance * 7;
    vec4 p = vec4(at, 1.0);
    vec3 local = vec3(dot(instances[b], p), dot(instances[b + 1], p), dot(instances[b + 2], p));
    vec4 corner = instances[b + 3];
    vec3 size = instances[b + 4].xyz, origin = instances[b + 5].xyz, voxel = instances[b + 6].xyz;
    if (corner.w <= 0.0 || any(lessThanEqual(size, vec3(0.0)))) return 1e4;
    vec3 grid = (local - origin) / max(voxel, vec3(1e-5));
    vec3 inside = clamp(grid, vec3(0.0), size - 1.0);
    float stored = texelFetch(uAtlas, ivec3(corner.xyz + floor(inside)), 0).r;
    // Outside the field's box, the way to the box is added to what its edge says.
    return (stored * 2.0 - 1.0) * corner.w + length((grid - inside) * voxel);
}

void main()
{
    ivec3 voxel = ivec3(gl_GlobalInvocationID);
    int resolution = max(uResolution, 1);
    if (any(greaterThanEqual(voxel, ivec3(resolution)))) return;
    float size = uLevelCorner.w;
    vec3 at = uLevelCorner.xyz + (vec3(voxel) + 0.5) * size;
    int cells = max(uCellsPerAxis, 1);
    ivec3 cell = min(voxel * cells / resolution, ivec3(cells - 1));
    int index = (cell.z * cells + cell.y) * cells + cell.x;
    float nearest = 1e4;
    for (int i = cellOffsets[index]; i < cellOffsets[index + 1]; i++)
        nearest = min(nearest, FieldDistance(cellIndices[i], at));
    float range = size * 4.0;
    imageStore(uClipmaps, voxel + ivec3(0, 0, uLevel * resolution), vec4(clamp(nearest / range * 0.5 + 0.5, 0.0, 1.0)));
}
