#version 450
// ObjectVelocity: the uv offset to the previous position (only red and green are written).
layout(location = 0) in vec4 vCurrent;
layout(location = 1) in vec3 vPrevious;
layout(location = 0) out vec4 oVelocity;

void main()
{
    vec2 current = vCurrent.xy / vCurrent.w;
    vec2 previous = vPrevious.xy / vPrevious.z;
    // Clip y is up, uv y down.
    oVelocity = vec4((previous - current) * vec2(0.5, -0.5), 0.0, 1.0);
}
