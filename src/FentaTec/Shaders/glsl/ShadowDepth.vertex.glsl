#version 450
// ShadowDepth: meshes into a shadow cascade's depth, from the sun.
layout(push_constant) uniform ShadowPush
{
    mat4 Clip;
    vec4 Fade;       // detail fade scale, offset, slope, mode
    vec4 Camera;     // terrain camera offset, pose blend
} push;

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
layout(location = 3) in vec2 aLightmapUv;
layout(location = 4) in vec4 aColourBgra;
layout(location = 5) in vec3 aPosition2;

layout(location = 0) out vec2 vUv;
layout(location = 1) out float vAlpha;

void main()
{
    gl_Position = push.Clip * vec4(mix(aPosition, aPosition2, push.Camera.w), 1.0);
    vUv = aUv;
    vAlpha = aColourBgra.w;
}
