// The sky tables' shared parameters (SkyParameters, 24 floats) and the sky-view mapping: the table
// holds the sky's radiance by world direction (z up), u the azimuth and v the elevation from the
// zenith (v = 0) to the nadir (v = 1).
layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;        // width, height, 1 / width, 1 / height of the table written
    vec4 Sun;         // direction to the sun (world)
    vec4 Illuminance; // the sun's illuminance
    vec4 View;        // view height in km above the centre, sky light intensity, airglow, cloud cover
    vec4 Moon;        // direction, scattering
    vec4 MoonLight;   // illuminance
} params;

const float Pi = 3.14159265;
const float GroundKm = 6360.0;
const float AtmosphereKm = 6460.0;
const vec3 Rayleigh = vec3(5.802, 13.558, 33.1) * 1e-3;   // per km
const vec3 Mie = vec3(3.996) * 1e-3;

vec2 SkyViewUv(vec3 direction)
{
    float azimuth = atan(direction.y, direction.x);
    return vec2(azimuth / (2.0 * Pi) + 0.5, acos(clamp(direction.z, -1.0, 1.0)) / Pi);
}

vec3 SkyViewDirection(vec2 uv)
{
    float azimuth = (uv.x - 0.5) * 2.0 * Pi;
    float zenith = uv.y * Pi;
    return vec3(sin(zenith) * cos(azimuth), sin(zenith) * sin(azimuth), cos(zenith));
}

// Optical depth through the atmosphere along a ray from a height at a zenith cosine (a plain
// exponential fit: 8 km Rayleigh and 1.2 km Mie scale heights).
vec3 Transmittance(float cosZenith)
{
    float path = 1.0 / max(cosZenith + 0.15 * pow(max(1.63 - cosZenith, 0.0), -1.253), 0.02);
    return exp(-(Rayleigh * 8.0 + Mie * 1.2 * 1.1) * path);
}
