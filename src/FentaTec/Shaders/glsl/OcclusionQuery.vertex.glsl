#version 450
// OcclusionQuery: an object's bounding box, 36 vertices made from its corners, depth-tested
// against the scene so the query counts whether any of it shows.
layout(push_constant) uniform OcclusionPush
{
    mat4 Clip;
    vec4 Minimum;
    vec4 Maximum;
} push;

const int Corners[36] = int[](0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                              2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5);

void main()
{
    int corner = Corners[gl_VertexIndex % 36];
    vec3 position = mix(push.Minimum.xyz, push.Maximum.xyz, vec3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1));
    gl_Position = push.Clip * vec4(position, 1.0);
}
