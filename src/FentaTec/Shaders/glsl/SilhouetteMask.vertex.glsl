#version 450
// SilhouetteMask: the marked characters drawn into the silhouette mask, each into its group's
// channel (hostile red, team green, disabled blue).
layout(push_constant) uniform MaskPush
{
    mat4 Clip;
    vec4 Draw;      // pose blend, group
    vec4 Size;      // width, height, 1 / width, 1 / height
    vec4 Extra;
} push;
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;
layout(location = 5) in vec3 aPosition2;
layout(location = 6) in vec3 aNormal2;
layout(location = 0) flat out int vGroup;

void main()
{
    gl_Position = push.Clip * vec4(mix(aPosition, aPosition2, push.Draw.x), 1.0);
    vGroup = int(push.Draw.y);
}
