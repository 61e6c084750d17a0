#version 450
#extension GL_GOOGLE_include_directive : require
// RadianceEvaluation: the radiance cache's volume filled from the sky colour and the bounce
// scale - the plain form of the cache's evaluation.
layout(local_size_x = 4, local_size_y = 4, local_size_z = 4) in;

layout(set = 0, binding = 0, rgba16f) uniform writeonly image3D uRadiance;
layout(set = 0, binding = 49, std140) uniform globals
{
    vec4 uSkyColour;     // colour, bounce scale
};

void main()
{
    ivec3 cell = ivec3(gl_GlobalInvocationID);
    if (any(greaterThanEqual(cell, imageSize(uRadiance)))) return;
    imageStore(uRadiance, cell, vec4(uSkyColour.rgb * uSkyColour.w, 1.0));
}
