// How much of a light reaches a surface, by marching from the surface towards the light through
// the depth buffer (uDepth, reversed), or - in a ray-query build - by tracing the scene (uScene).
// Both positions are in view space.
#ifdef RAY_QUERY
layout(set = 0, binding = 15) uniform accelerationStructureEXT uScene;
#endif

float Visibility(vec3 from, vec3 to, vec4 unprojection, mat3 viewToWorld, vec3 camera)
{
#ifdef RAY_QUERY
    vec3 origin = camera + viewToWorld * from;
    vec3 direction = viewToWorld * (to - from);
    float length_ = length(direction);
    if (length_ <= 1e-4) return 1.0;
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsTerminateOnFirstHitEXT | gl_RayFlagsOpaqueEXT, 0xFF,
        origin, 0.02, direction / length_, length_);
    while (rayQueryProceedEXT(query)) { }
    return rayQueryGetIntersectionTypeEXT(query, true) == gl_RayQueryCommittedIntersectionNoneEXT ? 1.0 : 0.0;
#else
    ivec2 size = textureSize(uDepth, 0);
    const int Steps = 12;
    for (int i = 1; i <= Steps; i++)
    {
        vec3 point = mix(from, to, float(i) / float(Steps + 1));
        if (point.z >= -unprojection.z) break;
        vec2 uv = ViewToUv(point, unprojection);
        if (any(lessThan(uv, vec2(0.0))) || any(greaterThanEqual(uv, vec2(1.0)))) break;
        float depth = texelFetch(uDepth, ivec2(uv * vec2(size)), 0).r;
        if (depth <= 0.0) continue;
        float scene = ViewDepth(depth, unprojection);
        float along = -point.z;
        // A surface in front of the ray, but not far in front of it (it would be the ray's own
        // background otherwise), blocks it.
        if (scene < along - 0.05 && scene > along - 1.5) return 0.0;
    }
    return 1.0;
#endif
}
