// The surface cache as its compute kernels read it (SurfaceCacheBindings, SurfaceCachePageRecords,
// SurfaceCacheLookup): the page records, the lookup from a point to the pages that hold it, the
// captured card pictures and the cache's light, and the distance-field clipmaps the rays march
// through. Positions are in the cache's frame (metres from its origin), z up. The kernel then
// declares its globals block, holding SURFACE_CACHE_GLOBALS, and includes SurfaceCache.glsl.
//
// Binding slots, as the callers bind them: buffer 0 the page records, 3 and 4 the lookup's cells
// and page lists; texture unit 4 the card depth, 5 the clipmaps, 6 the cache's light (the final
// picture; in the relight the pass's previous picture).

#define SURFACE_CACHE_GLOBALS \
    vec3 uAtlasSize; int uLookupBuckets; \
    vec3 uLookupMin; float uLookupCell; \
    vec3 uSkyColour; int uSkyShValid; \
    int uFieldLevels; int uFieldResolution; \
    vec4 uFieldCorner[8]; \
    vec4 uSkySh[7];

layout(set = 0, binding = 16, std430) readonly buffer CardPages { float cardPages[]; };
layout(set = 0, binding = 19, std430) readonly buffer LookupCells { int lookupCells[]; };
layout(set = 0, binding = 20, std430) readonly buffer LookupPages { int lookupPages[]; };
layout(set = 0, binding = 36) uniform texture2D uCardDepth;
layout(set = 0, binding = 37) uniform texture3D uShadowField;
layout(set = 0, binding = 38) uniform texture2D uCacheLight;
