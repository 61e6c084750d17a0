#version 450
// ObjectVelocity: a moving object's own motion - where each vertex is drawn this frame, and where
// it was on the previous one (the previous clip matrix's x, y and w rows, the previous pose).
layout(push_constant) uniform ObjectPush
{
    mat4 Current;
    vec4 PreviousX;
    vec4 PreviousY;
    vec4 PreviousW;
    vec4 Pose;         // this frame's pose blend, the previous frame's
} push;
layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aPosition2;
layout(location = 0) out vec4 vCurrent;
layout(location = 1) out vec3 vPrevious;

void main()
{
    vec4 current = vec4(mix(aPosition, aPosition2, push.Pose.x), 1.0);
    vec4 previous = vec4(mix(aPosition, aPosition2, push.Pose.y), 1.0);
    vCurrent = push.Current * current;
    vPrevious = vec3(dot(push.PreviousX, previous), dot(push.PreviousY, previous), dot(push.PreviousW, previous));
    gl_Position = vCurrent;
}
