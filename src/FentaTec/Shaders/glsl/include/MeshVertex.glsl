// The mesh vertex (Vertex3D): position, normal, texture and lightmap coordinates, colour (B, G, R,
// A bytes), carried to clip space by the push block's first matrix.
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUv;
layout(location = 3) in vec2 aLightmapUv;
layout(location = 4) in vec4 aColourBgra;

layout(location = 0) out vec2 vUv;
layout(location = 1) out vec4 vColour;
layout(location = 2) out vec3 vNormal;
layout(location = 3) out float vDistance;

void Emit(mat4 clip, vec3 position, vec3 normal)
{
    gl_Position = clip * vec4(position, 1.0);
    vUv = aUv;
    vColour = aColourBgra.zyxw;
    vNormal = normal;
    vDistance = gl_Position.w;
}
