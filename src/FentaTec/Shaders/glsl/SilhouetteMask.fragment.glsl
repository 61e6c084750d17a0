#version 450
// SilhouetteMask: full coverage in the group's channel.
layout(location = 0) flat in int vGroup;
layout(location = 0) out vec4 oMask;

void main()
{
    oMask = vec4(vGroup == 0 ? 1.0 : 0.0, vGroup == 1 ? 1.0 : 0.0, vGroup == 2 ? 1.0 : 0.0, 1.0);
}
