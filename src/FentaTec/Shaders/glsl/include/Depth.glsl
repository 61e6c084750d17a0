// Depth is reversed: 1 at the near plane, 0 at the far one (the geometry passes test
// GreaterEqual and clear to 0).
float ViewDepth(float depth, vec4 unprojection)
{
    float near = unprojection.z, far = unprojection.w;
    return near * far / mix(near, far, depth);
}

// The view-space position (looking down -z, y up) of a texel's centre at a depth.
vec3 ViewPosition(vec2 uv, float depth, vec4 unprojection)
{
    float z = ViewDepth(depth, unprojection);
    vec2 ndc = vec2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0);
    return vec3(ndc * unprojection.xy * z, -z);
}

vec2 ViewToUv(vec3 view, vec4 unprojection)
{
    vec2 ndc = view.xy / (-view.z * unprojection.xy);
    return vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
}
