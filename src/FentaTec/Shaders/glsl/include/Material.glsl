// The material group every mesh pass shares (Mesh3DPipelineCache.CreateMaterialLayout): the
// diffuse, lightmap and detail textures, each with its sampler.
layout(set = 0, binding = 0) uniform texture2D uDiffuse;
layout(set = 0, binding = 1) uniform sampler uDiffuseSampler;
layout(set = 0, binding = 2) uniform texture2D uLightmap;
layout(set = 0, binding = 3) uniform sampler uLightmapSampler;
layout(set = 0, binding = 4) uniform texture2D uDetail;
layout(set = 0, binding = 5) uniform sampler uDetailSampler;

// The alpha below which a cutout texel is dropped, 0..1 (Mesh3DConstants.AlphaReference).
layout(constant_id = 0) const float AlphaReference = 0.5;
