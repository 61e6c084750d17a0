// One screen probe's indirect light: from the pixel the probe stands on, cosine-weighted rays
// marched first through the depth buffer (their hit's colour read from the lit scene, reprojected
// into the camera it was drawn from), then through the distance field - or, traced, the scene,
// from the camera's frame - into the surface cache's light, the sky where they escape. uDebugSource
// keeps one source: 1 screen hits, 2 surface-cache hits, 3 sky, 4 the cache's own light at the
// pixel. Each ray is capped at uMaxRayIntensity.

// Reversed depth to the distance along the view axis.
float ViewDistance(float depth)
{
    float near = uUnproject.z, far = uUnproject.w;
    return near * far / mix(near, far, depth);
}

vec3 ViewAt(vec2 uv, float depth)
{
    float z = ViewDistance(depth);
    vec2 ndc = vec2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0);
    return vec3(ndc / uUnproject.xy * z, -z);
}

vec2 ViewToUv(vec3 view, vec4 unproject)
{
    vec2 ndc = view.xy * unproject.xy / max(-view.z, 1e-4);
    return vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
}

ivec2 ScreenSize()
{
    return ivec2(max(uScreenWidth, 1), max(uScreenHeight, 1));
}

// The pixel a probe stands on: the middle of its step-sized block.
ivec2 ProbePixel(ivec2 probe)
{
    int step = max(uProbeStep, 1);
    return min(probe * step + step / 2, ScreenSize() - 1);
}

bool Inside(vec2 uv)
{
    return all(greaterThanEqual(uv, vec2(0.0))) && all(lessThan(uv, vec2(1.0)));
}

// Where a pixel's surface stands in the cache's frame, its normal and its view position; false
// where the pixel shows the sky.
bool PixelSurface(ivec2 pixel, out vec3 position, out vec3 normal, out vec3 view)
{
    position = vec3(0.0); normal = vec3(0.0, 0.0, 1.0); view = vec3(0.0);
    ivec2 depthSize = textureSize(uSceneDepth, 0);
    vec2 uv = (vec2(pixel) + 0.5) / vec2(ScreenSize());
    float depth = texelFetch(uSceneDepth, min(ivec2(uv * vec2(depthSize)), depthSize - 1), 0).r;
    if (depth <= 0.0) return false;
    view = ViewAt(uv, depth);
    mat3 toWorld = mat3(uViewToWorld0, uViewToWorld1, uViewToWorld2);
    position = toWorld * view + uCameraToCache;
    ivec2 normalSize = textureSize(uSceneNormal, 0);
    vec3 n = texelFetch(uSceneNormal, min(ivec2(uv * vec2(normalSize)), normalSize - 1), 0).xyz;
    normal = dot(n, n) > 1e-6 ? normalize(n) : -normalize(toWorld * view);
    return true;
}

// A ray through the depth buffer: the lit colour where it passes just behind a surface.
bool ScreenTrace(vec3 view, vec3 position, vec3 direction, out vec3 colour)
{
    colour = vec3(0.0);
    if (uScreenTraceSteps <= 0 || uScreenTraceDistance <= 0.0) return false;
    mat3 toView = transpose(mat3(uViewToWorld0, uViewToWorld1, uViewToWorld2));
    vec3 along = toView * direction;
    ivec2 depthSize = textureSize(uSceneDepth, 0);
    int steps = min(uScreenTraceSteps, 64);
    for (int i = 1; i <= steps; i++)
    {
        float t = uScreenTraceDistance * float(i) / float(steps);
        vec3 point = view + along * t;
        if (-point.z <= uUnproject.z) return false;
        vec2 uv = ViewToUv(point, uUnproject);
        if (!Inside(uv)) return false;
        float depth = texelFetch(uSceneDepth, ivec2(uv * vec2(depthSize)), 0).r;
        if (depth <= 0.0) continue;
        float behind = -point.z - ViewDistance(depth);
        if (behind > 0.0 && behind < max(uScreenThickness, 0.01))
        {
            // The lit colour is the frame before's: the hit is found where that camera saw it.
            mat3 colourView = mat3(uColourWorldToView0, uColourWorldToView1, uColourWorldToView2);
            vec3 seen = colourView * (position + direction * t - uColourCameraToCache);
            vec2 at = ViewToUv(seen, uUnproject);
            if (seen.z >= 0.0 || !Inside(at)) return false;
            ivec2 colourSize = textureSize(uSceneColour, 0);
            colour = texelFetch(uSceneColour, ivec2(at * vec2(colourSize)), 0).rgb;
            return true;
        }
    }
    return false;
}

// How far a world ray goes before meeting a surface, -1 for nowhere.
float WorldTrace(vec3 position, vec3 direction)
{
    const float Reach = 64.0;
#ifdef RAY_QUERY
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsOpaqueEXT, 0xFF, position - uCameraToCache, 0.02, direction, Reach);
    while (rayQueryProceedEXT(query)) { }
    return rayQueryGetIntersectionTypeEXT(query, true) == gl_RayQueryCommittedIntersectionNoneEXT
        ? -1.0 : rayQueryGetIntersectionTEXT(query, true);
#else
    return FieldTrace(position, direction, Reach);
#endif
}

vec3 Capped(vec3 light)
{
    float l = Luminance(light);
    return uMaxRayIntensity > 0.0 && l > uMaxRayIntensity ? light * (uMaxRayIntensity / l) : light;
}

// The probe's mean incoming radiance (rgb) and 1, or 0 where its pixel shows the sky; `position`
// is where its surface stands.
vec4 Gather(ivec2 pixel, uint frame, int rays, out vec3 position)
{
    vec3 normal, view;
    if (!PixelSurface(pixel, position, normal, view)) return vec4(0.0);
    vec3 from = position + normal * 0.05;
    if (uDebugSource == 4)
    {
        vec3 own;
        CacheLightAt(position, -normal, own);
        return vec4(own, 1.0);
    }
    vec3 sum = vec3(0.0);
    for (int i = 0; i < rays; i++)
    {
        vec2 u = vec2(Hash(uvec3(pixel, frame * 8u + uint(i))), Hash(uvec3(pixel.yx, frame * 8u + uint(i) + 613u)));
        vec3 direction = CosineDirection(normal, u);
        vec3 light;
        int source;
        if (ScreenTrace(view, position, direction, light))
            source = 1;
        else
        {
            float t = WorldTrace(from, direction);
            if (t < 0.0)
            {
                light = SkyRadiance(direction);
                source = 3;
            }
            else
            {
                vec3 hit = from + direction * t;
                // Where no page holds the surface, it is taken as open ground under the sun.
                if (CacheLightAt(hit, direction, light)) light *= uBounceScale;
                else light = uGroundSun * clamp(FieldNormal(hit).z, 0.0, 1.0);
                source = 2;
            }
        }
        if (uDebugSource == 0 || uDebugSource == source) sum += Capped(light);
    }
    return vec4(sum / float(rays), 1.0);
}
