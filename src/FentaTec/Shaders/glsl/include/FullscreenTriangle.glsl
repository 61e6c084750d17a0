// One triangle that covers the target, drawn with three vertices and no vertex buffer.
// vUv runs from (0, 0) at the first row and column of the target to (1, 1) at the last. The
// devices put clip-space y = +1 on the first row, and the triangle winds counter-clockwise there,
// so a pipeline that culls back faces keeps it.
layout(location = 0) out vec2 vUv;

void main()
{
    vUv = vec2(gl_VertexIndex & 2, (gl_VertexIndex << 1) & 2);
    gl_Position = vec4(vUv.x * 2.0 - 1.0, 1.0 - vUv.y * 2.0, 0.0, 1.0);
}
