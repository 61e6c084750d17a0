// VolumetricFogParameters: the parts of the 2208-float block the plain fog reads.
layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Camera[25];       // rotations, unprojections, cascade matrices and splits
    vec4 Grid;             // tiles across, tiles down, slices, history weight
    vec4 Unprojection;     // x scale, y scale, near, far
    vec4 Unused;
    vec4 Slices;           // slice distribution: B, O, scale, 1 / slices
    vec4 Density;          // density, 1 / height falloff, base height (relative to the camera), anisotropy
    vec4 Scattering;       // uniform fraction, multiple scattering, sun intensity, ambient intensity
    vec4 Albedo;           // scattering albedo, cascades
    vec4 Sun;              // direction to the sun (world)
    vec4 SunColour;        // colour, shadow bias
    vec4 Ambient;          // colour, sky valid
} params;

// The view distance at the front of a slice (exponential slices).
float SliceDepth(float slice)
{
    return (exp2(slice / params.Slices.z) - params.Slices.y) / max(params.Slices.x, 1e-6);
}
