// The 2D vertex: a position in target pixels from the top left, texture coordinates and a
// display-encoded colour (Vertex2D: two floats, two floats, four bytes B, G, R, A).
layout(location = 0) in vec2 aPosition;
layout(location = 1) in vec2 aUv;
layout(location = 2) in vec4 aColourBgra;

layout(location = 0) out vec2 vUv;
layout(location = 1) out vec4 vColour;

void main()
{
    // Projection = (width, -height) of the target: x from -1 at the left, y from +1 at the top.
    gl_Position = vec4(aPosition * 2.0 / push.Projection.xy + vec2(-1.0, 1.0), 0.0, 1.0);
    vUv = aUv;
    vColour = aColourBgra.zyxw;
}
