// TemporalParameters.WriteReprojection: 52 floats - the view-to-world rotation, the previous
// world-to-view rotation, the unprojection, the size, the camera's move and the jitters.
layout(set = 0, binding = 0, std140) uniform p
{
    mat4 ViewToWorld;
    mat4 PreviousWorldToView;
    vec4 Unprojection;          // x scale, y scale, near, far
    vec4 Size;                  // width, height, 1 / width, 1 / height
    vec4 CameraDelta;           // the camera's move since the previous frame (world)
    vec4 PreviousUnprojection;
    vec4 Jitter;                // this frame's and the previous frame's
} params;
