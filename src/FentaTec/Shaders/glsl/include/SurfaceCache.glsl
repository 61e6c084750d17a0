// What the surface cache's kernels do with SurfaceCacheBindings.glsl: read a page record, find the
// cache's light where a ray ends, march the distance-field clipmaps, and see the sky a ray that
// escapes sees.

const float Pi = 3.14159265;
// The page records: 40 floats a page.
const int FloatsPerPage = 40;
// How far in front of its card a page's box reaches (SurfaceCachePageRecords.CardSkin).
const float CardSkin = 0.25;

struct CardPage
{
    vec4 atlas;      // where the page's light lives in the lighting atlas: x, y, width, height
    vec4 source;     // where its captured pictures lie in the card atlas: x, y, width, height
    vec4 centre;     // the card's centre (model frame), half width
    vec4 right;      // its right axis, half height
    vec4 up;         // its up axis, depth
    vec4 direction;  // the way it faces
    vec3 rows[3];    // model to cache: the rotation's rows ...
    vec3 position;   // ... and the placement's position
    vec4 sphere;     // a sphere around the page's box: centre, radius
};

vec4 PageWords(int page, int at)
{
    int b = page * FloatsPerPage + at;
    return vec4(cardPages[b], cardPages[b + 1], cardPages[b + 2], cardPages[b + 3]);
}

CardPage LoadPage(int page)
{
    CardPage p;
    p.atlas = PageWords(page, 0);
    p.source = PageWords(page, 4);
    p.centre = PageWords(page, 8);
    p.right = PageWords(page, 12);
    p.up = PageWords(page, 16);
    p.direction = PageWords(page, 20);
    vec4 r0 = PageWords(page, 24), r1 = PageWords(page, 28), r2 = PageWords(page, 32);
    p.rows[0] = r0.xyz;
    p.rows[1] = r1.xyz;
    p.rows[2] = r2.xyz;
    p.position = vec3(r0.w, r1.w, r2.w);
    p.sphere = PageWords(page, 36);
    return p;
}

// Model frame to cache frame: the placement's position plus the rows weighted by the point.
vec3 PageToCache(CardPage p, vec3 local)
{
    return p.position + local.x * p.rows[0] + local.y * p.rows[1] + local.z * p.rows[2];
}

vec3 PageDirectionToCache(CardPage p, vec3 local)
{
    return local.x * p.rows[0] + local.y * p.rows[1] + local.z * p.rows[2];
}

vec3 CacheToPage(CardPage p, vec3 at)
{
    vec3 d = at - p.position;
    return vec3(dot(p.rows[0], d), dot(p.rows[1], d), dot(p.rows[2], d));
}

// A page texel's place across its card (0..1) and the card atlas texel its pictures hold.
ivec2 SourceTexel(CardPage p, vec2 uv)
{
    return ivec2(p.source.xy + clamp(uv, vec2(0.0), vec2(0.9999)) * p.source.zw);
}

// The surface a page texel shows, in the page's model frame: the card face point pushed back
// along the card by the captured depth (0 at the face, 1 at the back of its box).
vec3 PageSurface(CardPage p, vec2 uv, float depth)
{
    vec2 st = uv * 2.0 - 1.0;
    return p.centre.xyz + p.right.xyz * (st.x * p.centre.w) + p.up.xyz * (st.y * p.right.w)
        - p.direction.xyz * (clamp(depth, 0.0, 1.0) * p.up.w);
}

// --- the lookup: the pages whose box a point lies in ---------------------------------------------

int LookupBucket(ivec3 cell)
{
    uint h = (uint(cell.x) * 2376512323u) ^ (uint(cell.y) * 3625334849u) ^ (uint(cell.z) * 3407524639u);
    return int(h & uint(uLookupBuckets - 1));
}

// The cache's light where a ray arriving along `travel` meets the surface at `at`: the page whose
// card faces the ray and whose captured surface lies nearest the point. False where no page holds
// the point.
bool PageLightAt(int page, vec3 at, vec3 travel, inout float best, inout vec3 light)
{
    CardPage p = LoadPage(page);
    if (p.atlas.z <= 0.0) return false;
    vec3 local = CacheToPage(p, at);
    vec3 offset = local - p.centre.xyz;
    vec2 st = vec2(dot(offset, p.right.xyz) / max(p.centre.w, 1e-4), dot(offset, p.up.xyz) / max(p.right.w, 1e-4));
    float behind = -dot(offset, p.direction.xyz);
    if (any(greaterThan(abs(st), vec2(1.0))) || behind < -CardSkin || behind > p.up.w + CardSkin) return false;
    if (dot(PageDirectionToCache(p, p.direction.xyz), travel) > 0.0) return false;
    vec2 uv = st * 0.5 + 0.5;
    float captured = texelFetch(uCardDepth, SourceTexel(p, uv), 0).r * p.up.w;
    float miss = abs(behind - captured);
    if (miss >= best) return false;
    best = miss;
    light = texelFetch(uCacheLight, ivec2(p.atlas.xy + clamp(uv, vec2(0.0), vec2(0.9999)) * p.atlas.zw), 0).rgb;
    return true;
}

bool CacheLightAt(vec3 at, vec3 travel, out vec3 light)
{
    light = vec3(0.0);
    if (uLookupBuckets <= 0) return false;
    float best = 1e9;
    bool found = false;
    ivec3 cell = ivec3(floor((at - uLookupMin) / max(uLookupCell, 1e-3)));
    int bucket = LookupBucket(cell);
    int start = lookupCells[bucket * 2], count = min(lookupCells[bucket * 2 + 1], 32);
    for (int i = 0; i < count; i++)
        found = PageLightAt(lookupPages[start + i], at, travel, best, light) || found;
    // The movers: after the last bucket, where their headers start and how many there are; each
    // header is a sphere (float bits), then where its pages start and how many.
    int headers = lookupCells[uLookupBuckets * 2], movers = min(lookupCells[uLookupBuckets * 2 + 1], 64);
    for (int m = 0; m < movers; m++)
    {
        int h = headers + m * 6;
        vec4 sphere = intBitsToFloat(ivec4(lookupPages[h], lookupPages[h + 1], lookupPages[h + 2], lookupPages[h + 3]));
        if (distance(at, sphere.xyz) > sphere.w) continue;
        int first = lookupPages[h + 4], pages = min(lookupPages[h + 5], 32);
        for (int i = 0; i < pages; i++)
            found = PageLightAt(lookupPages[first + i], at, travel, best, light) || found;
    }
    return found;
}

// --- the distance-field clipmaps --------------------------------------------------------------

// Whether the clipmaps bound are the ones described (a stand-in volume is not).
bool FieldBound()
{
    return uFieldLevels > 0 && textureSize(uShadowField, 0).x == uFieldResolution;
}

// The distance from a point to the nearest surface, from the finest level that holds it: a byte
// covering four voxels either side of the surface. Far (1e4) outside every level.
float FieldDistance(vec3 at, out float voxel)
{
    voxel = 1.0;
    int levels = min(uFieldLevels, 8);
    for (int level = 0; level < levels; level++)
    {
        vec4 corner = uFieldCorner[level];
        vec3 q = (at - corner.xyz) / max(corner.w, 1e-4);
        if (any(lessThan(q, vec3(0.0))) || any(greaterThanEqual(q, vec3(float(uFieldResolution))))) continue;
        voxel = corner.w;
        ivec3 texel = ivec3(q) + ivec3(0, 0, level * uFieldResolution);
        return (texelFetch(uShadowField, texel, 0).r * 2.0 - 1.0) * corner.w * 4.0;
    }
    return 1e4;
}

// Marches a ray through the clipmaps: how far it went before meeting a surface, or -1 where it
// left them or reached `reach` first.
float FieldTrace(vec3 from, vec3 direction, float reach)
{
    if (!FieldBound()) return -1.0;
    float t = 0.0;
    for (int i = 0; i < 64 && t < reach; i++)
    {
        float voxel;
        float d = FieldDistance(from + direction * t, voxel);
        if (d > 1e3) return -1.0;
        if (d < voxel * 0.25) return t;
        t += max(d, voxel * 0.5);
    }
    return -1.0;
}

// How much of a light along `direction` reaches a point: softened by how close the ray passes.
float FieldVisibility(vec3 from, vec3 direction, float reach)
{
    if (!FieldBound()) return 1.0;
    float visible = 1.0, t = 0.0;
    for (int i = 0; i < 48 && t < reach; i++)
    {
        float voxel;
        float d = FieldDistance(from + direction * t, voxel);
        if (d > 1e3) break;
        if (d < voxel * 0.25) return 0.0;
        if (t > 0.0) visible = min(visible, 4.0 * d / t);
        t += max(d, voxel * 0.5);
    }
    return clamp(visible, 0.0, 1.0);
}

// The field's outward normal at a point (its gradient).
vec3 FieldNormal(vec3 at)
{
    float voxel;
    FieldDistance(at, voxel);
    vec2 e = vec2(voxel, 0.0);
    float v;
    vec3 g = vec3(FieldDistance(at + e.xyy, v) - FieldDistance(at - e.xyy, v),
                  FieldDistance(at + e.yxy, v) - FieldDistance(at - e.yxy, v),
                  FieldDistance(at + e.yyx, v) - FieldDistance(at - e.yyx, v));
    return length(g) > 1e-5 ? normalize(g) : vec3(0.0, 0.0, 1.0);
}

// --- the sky -----------------------------------------------------------------------------------

// The sky's harmonics: nine coefficients, red, green and blue each, packed into 28 floats.
vec3 SkyCoefficient(int i)
{
    vec3 c;
    for (int channel = 0; channel < 3; channel++)
    {
        int k = i * 3 + channel;
        c[channel] = uSkySh[k / 4][k % 4];
    }
    return c;
}

// The sky's radiance seen along a direction (uSkyColour where the harmonics are not known).
vec3 SkyRadiance(vec3 d)
{
    if (uSkyShValid == 0) return uSkyColour;
    float basis[9] = float[](0.282095, 0.488603 * d.y, 0.488603 * d.z, 0.488603 * d.x,
        1.092548 * d.x * d.y, 1.092548 * d.y * d.z, 0.315392 * (3.0 * d.z * d.z - 1.0),
        1.092548 * d.x * d.z, 0.546274 * (d.x * d.x - d.y * d.y));
    vec3 radiance = vec3(0.0);
    for (int i = 0; i < 9; i++) radiance += SkyCoefficient(i) * basis[i];
    return max(radiance, vec3(0.0));
}

// The sky's light on a surface facing `n`, as the radiance a white diffuse surface sends back
// (the irradiance over pi).
vec3 SkyDiffuse(vec3 n)
{
    if (uSkyShValid == 0) return uSkyColour * clamp(0.5 + 0.5 * n.z, 0.0, 1.0);
    const float a0 = 1.0, a1 = 2.0 / 3.0, a2 = 0.25;
    float basis[9] = float[](0.282095 * a0, 0.488603 * n.y * a1, 0.488603 * n.z * a1, 0.488603 * n.x * a1,
        1.092548 * n.x * n.y * a2, 1.092548 * n.y * n.z * a2, 0.315392 * (3.0 * n.z * n.z - 1.0) * a2,
        1.092548 * n.x * n.z * a2, 0.546274 * (n.x * n.x - n.y * n.y) * a2);
    vec3 light = vec3(0.0);
    for (int i = 0; i < 9; i++) light += SkyCoefficient(i) * basis[i];
    return max(light, vec3(0.0));
}

// --- sampling ------------------------------------------------------------------------------------

float Hash(uvec3 v)
{
    v = v * 1664525u + 1013904223u;
    v.x += v.y * v.z; v.y += v.z * v.x; v.z += v.x * v.y;
    v ^= v >> 16u;
    v.x += v.y * v.z; v.y += v.z * v.x; v.z += v.x * v.y;
    return float(v.x & 0x00FFFFFFu) / 16777216.0;
}

// A direction about `n`, cosine-weighted, for the pair of numbers u.
vec3 CosineDirection(vec3 n, vec2 u)
{
    float r = sqrt(u.x), phi = 2.0 * Pi * u.y;
    vec3 t = normalize(abs(n.z) < 0.999 ? cross(n, vec3(0.0, 0.0, 1.0)) : cross(n, vec3(1.0, 0.0, 0.0)));
    vec3 b = cross(n, t);
    return normalize(t * (r * cos(phi)) + b * (r * sin(phi)) + n * sqrt(max(1.0 - u.x, 0.0)));
}

// The i-th of `count` directions spread evenly over the sphere, turned by `turn`.
vec3 SphereDirection(int i, int count, float turn)
{
    float z = 1.0 - (2.0 * float(i) + 1.0) / float(count);
    float phi = float(i) * 2.39996323 + turn * 2.0 * Pi;
    float r = sqrt(max(1.0 - z * z, 0.0));
    return vec3(r * cos(phi), r * sin(phi), z);
}

float Luminance(vec3 c)
{
    return dot(c, vec3(0.2126, 0.7152, 0.0722));
}
