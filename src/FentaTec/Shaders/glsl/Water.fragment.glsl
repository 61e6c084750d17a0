#version 450
#extension GL_GOOGLE_include_directive : require
// Water: the texture in the water's diffuse colour under the ambient and the sun, the sky cube
// reflected by a Fresnel weight, and the sun's glint.
#include "include/Display.glsl"
#include "include/Material.glsl"
#include "include/WaterPush.glsl"
#include "include/MeshFragmentInputs.glsl"
layout(location = 4) in vec3 vToEye;

layout(set = 1, binding = 0) uniform textureCube uEnvironment;
layout(set = 1, binding = 1) uniform sampler uEnvironmentSampler;

layout(constant_id = 1) const float SunX = 0.0;
layout(constant_id = 2) const float SunY = 0.0;
layout(constant_id = 3) const float SunZ = 1.0;
layout(constant_id = 6) const float AmbientRed = 0.3;
layout(constant_id = 7) const float AmbientGreen = 0.3;
layout(constant_id = 8) const float AmbientBlue = 0.3;
layout(constant_id = 9) const float SunRed = 1.0;
layout(constant_id = 10) const float SunGreen = 1.0;
layout(constant_id = 11) const float SunBlue = 1.0;

layout(location = 0) out vec4 oColour;

void main()
{
    vec4 texel = SampledToDisplay(texture(sampler2D(uDiffuse, uDiffuseSampler), vUv)) * vColour;
    vec3 normal = normalize(vNormal);
    vec3 eye = normalize(vToEye);
    vec3 sun = normalize(vec3(SunX, SunY, SunZ));
    float facing = max(dot(normal, eye), push.Eye.w);
    vec3 light = vec3(AmbientRed, AmbientGreen, AmbientBlue) + vec3(SunRed, SunGreen, SunBlue) * max(dot(normal, sun), 0.0);
    vec3 colour = texel.rgb * push.Diffuse.rgb * push.Diffuse.w * light;
    float fresnel = 0.02 + 0.98 * pow(1.0 - facing, 5.0);
    vec3 sky = texture(samplerCube(uEnvironment, uEnvironmentSampler), reflect(-eye, normal)).rgb;
    colour = mix(colour, sky, fresnel);
    colour += push.Specular.rgb * pow(max(dot(reflect(-sun, normal), eye), 0.0), 64.0);
    oColour = ForTarget(vec4(clamp(colour, 0.0, 1.0), clamp(texel.a + fresnel, 0.0, 1.0)));
}
