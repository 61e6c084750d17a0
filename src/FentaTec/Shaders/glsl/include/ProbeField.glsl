// The plain probe kernels' distance field: one level of bytes covering four voxels either side of
// the surface (texture 32), placed by uFieldOrigin (lowest corner, voxel size).
layout(set = 0, binding = 32) uniform texture3D uDistanceField;

float FieldDistanceAt(vec3 at, vec4 field)
{
    vec3 q = (at - field.xyz) / max(field.w, 1e-4);
    ivec3 size = textureSize(uDistanceField, 0);
    if (any(lessThan(q, vec3(0.0))) || any(greaterThanEqual(q, vec3(size)))) return 1e4;
    return (texelFetch(uDistanceField, ivec3(q), 0).r * 2.0 - 1.0) * field.w * 4.0;
}

// Whether a ray from a point gets `reach` metres through the field without meeting a surface.
bool FieldOpen(vec3 from, vec3 direction, float reach, vec4 field)
{
    float t = 0.0;
    for (int i = 0; i < 32 && t < reach; i++)
    {
        float d = FieldDistanceAt(from + direction * t, field);
        if (d > 1e3) return true;
        if (d < field.w * 0.25) return false;
        t += max(d, field.w * 0.5);
    }
    return true;
}

const vec3 Axes[6] = vec3[](vec3(1.0, 0.0, 0.0), vec3(-1.0, 0.0, 0.0), vec3(0.0, 1.0, 0.0),
                            vec3(0.0, -1.0, 0.0), vec3(0.0, 0.0, 1.0), vec3(0.0, 0.0, -1.0));
