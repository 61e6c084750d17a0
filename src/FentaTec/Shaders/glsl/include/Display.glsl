// Colour encodings of the display: the layers hold display-encoded (sRGB) colour. A target whose
// format encodes on write (an sRGB format) is given linear colour, so it is not encoded twice.
layout(constant_id = 65) const bool TargetEncodes = false;

vec3 DisplayToLinear(vec3 c)
{
    c = clamp(c, 0.0, 1.0);
    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), greaterThan(c, vec3(0.04045)));
}

vec3 LinearToDisplay(vec3 c)
{
    c = clamp(c, 0.0, 1.0);
    return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, greaterThan(c, vec3(0.0031308)));
}

vec4 ForTarget(vec4 display)
{
    return TargetEncodes ? vec4(DisplayToLinear(display.rgb), display.a) : display;
}

// Textures of sRGB formats come back from the sampler already linear.
layout(constant_id = 66) const bool SamplerDecodes = false;

vec4 SampledToDisplay(vec4 sampled)
{
    return SamplerDecodes ? vec4(LinearToDisplay(sampled.rgb), sampled.a) : sampled;
}
