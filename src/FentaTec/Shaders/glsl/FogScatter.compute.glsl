#version 460
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
#ifdef RAY_QUERY
#extension GL_EXT_ray_query : require
#endif
// FogScatter: the light each cell of the fog volume scatters towards the eye - height fog lit by
// the sun (Henyey-Greenstein phase) and the ambient - with its extinction in alpha, blended with
// the previous frame's volume.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;
#include "include/FogParameters.glsl"

layout(set = 0, binding = 1) uniform texture2DArray uShadowMap;
layout(set = 0, binding = 2) uniform texture2D uSkyIrradiance;
layout(set = 0, binding = 3) uniform texture3D uHistory;
layout(set = 0, binding = 4) uniform sampler uHistorySampler;
layout(set = 0, binding = 5, rgba16f) uniform writeonly image3D uScattering;
layout(set = 0, binding = 6) uniform texture2D uShelterMap;
layout(set = 0, binding = 7) uniform texture3D uClipmaps;
layout(set = 0, binding = 8) uniform sampler uClipmapsSampler;
#ifdef RAY_QUERY
layout(set = 0, binding = 9) uniform accelerationStructureEXT uScene;
layout(set = 0, binding = 10) uniform texture2D uCutoutMasks;
layout(set = 0, binding = 11) uniform sampler uCutoutMasksSampler;
#else
layout(set = 0, binding = 9) uniform texture2DArray uFogLampMaps;
layout(set = 0, binding = 10, std140) uniform uFogLampMapParams
{
    vec4 LampMaps[4];
} lampMaps;
#endif

void main()
{
    ivec3 cell = ivec3(gl_GlobalInvocationID);
    ivec3 size = imageSize(uScattering);
    if (any(greaterThanEqual(cell, size))) return;
    vec2 uv = (vec2(cell.xy) + 0.5) / vec2(size.xy);
    float depth = SliceDepth(float(cell.z) + 0.5);
    // The cell's height above the fog base: the view ray's rise from the camera.
    mat3 toWorld = mat3(params.Camera[0].xyz, params.Camera[1].xyz, params.Camera[2].xyz);
    vec4 unprojection = params.Unprojection;
    vec2 ndc = vec2(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0);
    vec3 view = vec3(ndc * unprojection.xy, -1.0) * depth;
    vec3 world = toWorld * view;
    float height = world.z - params.Density.z;
    float density = params.Density.x * exp(-max(height, 0.0) * params.Density.y);

    vec3 toEye = normalize(-world);
    float mu = dot(normalize(params.Sun.xyz), toEye);
    float g = params.Density.w;
    float phase = (1.0 - g * g) / (4.0 * 3.14159265 * pow(max(1.0 + g * g - 2.0 * g * mu, 1e-4), 1.5));
    float sunVisible = 1.0;
#ifdef RAY_QUERY
    rayQueryEXT query;
    rayQueryInitializeEXT(query, uScene, gl_RayFlagsTerminateOnFirstHitEXT | gl_RayFlagsOpaqueEXT, 0xFF,
        world, 0.05, normalize(params.Sun.xyz), 1000.0);
    while (rayQueryProceedEXT(query)) { }
    sunVisible = rayQueryGetIntersectionTypeEXT(query, true) == gl_RayQueryCommittedIntersectionNoneEXT ? 1.0 : 0.0;
#endif
    vec3 light = params.SunColour.rgb * params.Scattering.z * phase * sunVisible
               + params.Ambient.rgb * params.Scattering.w / (4.0 * 3.14159265);
    vec4 scattering = vec4(light * params.Albedo.rgb * density, density);

    float weight = clamp(params.Grid.w, 0.0, 0.95);
    vec4 history = textureLod(sampler3D(uHistory, uHistorySampler), (vec3(cell) + 0.5) / vec3(size), 0.0);
    imageStore(uScattering, cell, mix(scattering, history, weight));
}
