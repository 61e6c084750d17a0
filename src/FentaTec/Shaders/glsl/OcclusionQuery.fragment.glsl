#version 450
// OcclusionQuery: nothing is written; the depth test alone decides what the query counts.
layout(location = 0) out vec4 oColour;

void main()
{
    oColour = vec4(0.0);
}
