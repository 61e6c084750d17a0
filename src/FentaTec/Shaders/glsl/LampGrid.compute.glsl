#version 450
#extension GL_GOOGLE_include_directive : require
// LampGrid: which lamps can reach each 16-pixel tile of the screen. One invocation per tile
// tests every lamp's sphere against the tile's view frustum (near to far) and sets its bit.
layout(local_size_x = 8, local_size_y = 8) in;

layout(set = 0, binding = 0, std140) uniform p
{
    vec4 Size;          // width, height, tiles across, tiles down
    vec4 Tile;          // tile size, words per tile, unprojection x, y scale
    vec4 Depth;         // near, far
} params;

// DeferredLampBlock: a header of 8 floats, then positions (view space) and radii, colours,
// directions and rectangles of up to 160 lamps.
layout(set = 0, binding = 1, std140) uniform uLamps
{
    vec4 Header[2];     // count, traced, frame, screen march
    vec4 Position[160];
    vec4 Colour[160];
    vec4 Direction[160];
    vec4 Rect[160];
} lamps;

layout(set = 0, binding = 2, std430) buffer uGrid
{
    uint words[];
} grid;

void main()
{
    uvec2 tile = gl_GlobalInvocationID.xy;
    uint across = uint(params.Size.z), down = uint(params.Size.w);
    uint perTile = uint(params.Tile.y);
    if (tile == uvec2(0))
    {
        grid.words[0] = across;
        grid.words[1] = down;
        grid.words[2] = uint(params.Tile.x);
        grid.words[3] = perTile;
    }
    if (tile.x >= across || tile.y >= down) return;
    uint first = 4u + (tile.y * across + tile.x) * perTile;
    for (uint w = 0u; w < perTile; w++) grid.words[first + w] = 0u;

    // The tile's edges in normalised device coordinates, y up.
    vec2 low = vec2(tile) * params.Tile.x / params.Size.xy;
    vec2 high = min(vec2(tile + 1u) * params.Tile.x / params.Size.xy, vec2(1.0));
    vec2 ndcLow = vec2(low.x * 2.0 - 1.0, 1.0 - high.y * 2.0);
    vec2 ndcHigh = vec2(high.x * 2.0 - 1.0, 1.0 - low.y * 2.0);
    int count = min(int(lamps.Header[0].x), 160);
    for (int i = 0; i < count; i++)
    {
        vec4 lamp = lamps.Position[i];
        float z = -lamp.z;
        if (z + lamp.w < params.Depth.x) continue;
        // The lamp's reach on the screen at its depth, widened by its radius.
        float depth = max(z, params.Depth.x);
        vec2 centre = lamp.xy / (depth * params.Tile.zw);
        vec2 reach = vec2(lamp.w) / (depth * params.Tile.zw);
        if (any(lessThan(centre + reach, ndcLow)) || any(greaterThan(centre - reach, ndcHigh))) continue;
        atomicOr(grid.words[first + uint(i) / 32u], 1u << (uint(i) % 32u));
    }
}
