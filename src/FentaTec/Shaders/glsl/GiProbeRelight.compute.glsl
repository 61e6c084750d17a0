#version 450
#extension GL_GOOGLE_include_directive : require
#extension GL_EXT_samplerless_texture_functions : require
// GiProbeRelight: the probes relit from what their trace kept (GiProbeTrace: how open each is) - the
// sky through the opening, the sun on the open ones - without tracing again.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uProbeLight;
layout(set = 0, binding = 32) uniform texture3D uProbeTrace;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uSkyColour;
    vec4 uSunColour;     // colour, how much of it an open probe takes
};

void main()
{
    ivec3 probe = ivec3(gl_GlobalInvocationID);
    ivec3 size = imageSize(uProbeLight);
    if (any(greaterThanEqual(probe, size))) return;
    ivec3 last = textureSize(uProbeTrace, 0) - 1;
    float open = clamp(texelFetch(uProbeTrace, min(probe, last), 0).b, 0.0, 1.0);
    vec3 light = uSkyColour.rgb * open + uSunColour.rgb * clamp(uSunColour.w, 0.0, 1.0) * open * open;
    imageStore(uProbeLight, probe, vec4(light, open));
}
