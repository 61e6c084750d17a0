#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// SurfaceCacheScreenResolve: the screen probes brought back to every pixel and averaged over frames
// (ScreenProbeGather.ResolveScreenTemporal). Each pixel's surface is found in the camera the probes
// were gathered from and the four probes about it blended, each by how near its own surface stands
// (uProbePosition); the result joins the pixel's history - found through the velocity or the
// previous camera, and kept where it stood on the same surface - over up to uMaxFrames frames. The
// caller names each texture's unit in the globals field of the texture's name.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image2D uAccum;
layout(set = 0, binding = 1, rgba16f) uniform writeonly image2D uAccumPosition;
layout(set = 0, binding = 33) uniform texture2D uProbe;
layout(set = 0, binding = 34) uniform texture2D uSceneDepth;
layout(set = 0, binding = 36) uniform texture2D uHistory;
layout(set = 0, binding = 37) uniform texture2D uHistoryPosition;
layout(set = 0, binding = 38) uniform texture2D uProbePosition;
layout(set = 0, binding = 39) uniform texture2D uVelocity;

layout(set = 0, binding = 49, std140) uniform globals
{
    // The texture units, by the textures' names.
    int uProbe; int uSceneDepth; int uHistory; int uHistoryPosition;
    int uProbePosition; int uVelocity; int uHasVelocity;
    vec4 uUnproject;
    vec4 uPrevUnproject;
    vec3 uViewToWorld0; int uScreenWidth;
    vec3 uViewToWorld1; int uScreenHeight;
    vec3 uViewToWorld2; int uProbeStep;
    vec3 uCameraToCache; int uHasHistory;
    vec3 uPrevWorldToView0; int uMaxFrames;
    vec3 uPrevWorldToView1;
    vec3 uPrevWorldToView2;
    vec3 uPrevCameraToCache;
    vec3 uProbeWorldToView0;
    vec3 uProbeWorldToView1;
    vec3 uProbeWorldToView2;
    vec3 uProbeCameraToCache;
} g;

float ViewDistance(float depth, vec4 unproject)
{
    return unproject.z * unproject.w / mix(unproject.z, unproject.w, depth);
}

vec2 ViewToUv(vec3 view, vec4 unproject)
{
    vec2 ndc = view.xy * unproject.xy / max(-view.z, 1e-4);
    return vec2(ndc.x * 0.5 + 0.5, 0.5 - ndc.y * 0.5);
}

bool Inside(vec2 uv)
{
    return all(greaterThanEqual(uv, vec2(0.0))) && all(lessThan(uv, vec2(1.0)));
}

ivec2 At(ivec2 size, vec2 uv)
{
    return clamp(ivec2(uv * vec2(size)), ivec2(0), size - 1);
}

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 screen = ivec2(max(g.uScreenWidth, 1), max(g.uScreenHeight, 1));
    if (any(greaterThanEqual(pixel, min(screen, imageSize(uAccum))))) return;
    vec2 uv = (vec2(pixel) + 0.5) / vec2(screen);
    float depth = texelFetch(uSceneDepth, At(textureSize(uSceneDepth, 0), uv), 0).r;
    if (depth <= 0.0)
    {
        imageStore(uAccum, pixel, vec4(0.0));
        imageStore(uAccumPosition, pixel, vec4(0.0));
        return;
    }
    float z = ViewDistance(depth, g.uUnproject);
    vec3 view = vec3(vec2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0) / g.uUnproject.xy * z, -z);
    vec3 position = mat3(g.uViewToWorld0, g.uViewToWorld1, g.uViewToWorld2) * view + g.uCameraToCache;
    float tolerance = 0.05 * z + 0.1;

    // The probes: where this surface lay in the camera they were gathered from.
    vec3 light = vec3(0.0);
    mat3 probeView = mat3(g.uProbeWorldToView0, g.uProbeWorldToView1, g.uProbeWorldToView2);
    vec3 seen = probeView * (position - g.uProbeCameraToCache);
    if (seen.z < 0.0)
    {
        int step = max(g.uProbeStep, 1);
        vec2 at = ViewToUv(seen, g.uUnproject) * vec2(screen) / float(step) - 0.5;
        ivec2 base = ivec2(floor(at));
        vec2 f = at - vec2(base);
        ivec2 last = textureSize(uProbe, 0) - 1;
        float total = 0.0;
        for (int i = 0; i < 4; i++)
        {
            ivec2 offset = ivec2(i & 1, i >> 1);
            ivec2 tap = clamp(base + offset, ivec2(0), last);
            vec4 probe = texelFetch(uProbe, tap, 0);
            vec4 stood = texelFetch(uProbePosition, tap, 0);
            if (probe.a <= 0.0 || stood.w <= 0.0) continue;
            vec2 w2 = mix(1.0 - f, f, vec2(offset));
            float w = w2.x * w2.y / (1.0 + distance(stood.xyz, position) / tolerance);
            light += probe.rgb * w;
            total += w;
        }
        light = total > 1e-5 ? light / total : vec3(0.0);
    }

    vec4 history = vec4(0.0);
    if (g.uHasHistory != 0)
    {
        vec2 before;
        if (g.uHasVelocity != 0)
            before = uv + texelFetch(uVelocity, At(textureSize(uVelocity, 0), uv), 0).xy;
        else
        {
            vec3 was = mat3(g.uPrevWorldToView0, g.uPrevWorldToView1, g.uPrevWorldToView2) * (position - g.uPrevCameraToCache);
            before = was.z < 0.0 ? ViewToUv(was, g.uPrevUnproject) : vec2(-1.0);
        }
        if (Inside(before))
        {
            vec4 stood = texelFetch(uHistoryPosition, At(textureSize(uHistoryPosition, 0), before), 0);
            if (stood.w > 0.0 && distance(stood.xyz, position) < tolerance)
                history = texelFetch(uHistory, At(textureSize(uHistory, 0), before), 0);
        }
    }
    float frames = min(history.a + 1.0, float(max(g.uMaxFrames, 1)));
    imageStore(uAccum, pixel, vec4(mix(history.rgb, light, 1.0 / frames), frames));
    imageStore(uAccumPosition, pixel, vec4(position, 1.0));
}
