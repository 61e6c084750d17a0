// GeomLit's vertex stage: the mesh lit per vertex by the sun and the ambient, and its fog.
layout(constant_id = 6) const float SunAmbientRed = 0.0;
layout(constant_id = 7) const float SunAmbientGreen = 0.0;
layout(constant_id = 8) const float SunAmbientBlue = 0.0;
layout(constant_id = 9) const float SunColourRed = 1.0;
layout(constant_id = 10) const float SunColourGreen = 1.0;
layout(constant_id = 11) const float SunColourBlue = 1.0;

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
layout(location = 3) in vec2 aLightmapUv;
layout(location = 4) in vec4 aColourBgra;
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;

layout(location = 0) out vec2 vUv;
layout(location = 1) out vec2 vLightmapUv;
layout(location = 2) out vec4 vColour;
layout(location = 3) out vec4 vLight;      // light, lightmap scale
layout(location = 4) out vec4 vFog;        // fog colour, how much of the surface is kept
layout(location = 5) out vec3 vNormal;

void Light(mat4 clip, vec3 position, vec3 normal)
{
    gl_Position = clip * vec4(position, 1.0);
    vec3 sun = push.Sun.xyz;
    vec3 light = push.Ambient.rgb + vec3(SunAmbientRed, SunAmbientGreen, SunAmbientBlue);
    if (dot(sun, sun) > 1e-8)
        light += vec3(SunColourRed, SunColourGreen, SunColourBlue) * max(dot(normalize(normal), normalize(sun)), 0.0);
    float distance = max(gl_Position.w, 0.0);
    float keep = push.Ambient.w > 0.0
        ? clamp(push.Ambient.w - push.Fog.w * distance, 0.0, 1.0)
        : exp(-max(push.Fog.w, 0.0) * distance);
    vUv = aUv;
    vLightmapUv = aLightmapUv;
    vColour = aColourBgra.zyxw;
    vLight = vec4(light, push.Draw.y);
    vFog = vec4(push.Fog.rgb, keep);
    vNormal = normal;
}
