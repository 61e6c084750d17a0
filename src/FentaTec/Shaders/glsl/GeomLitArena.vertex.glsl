#version 450
#extension GL_GOOGLE_include_directive : require
// GeomLitArena: the terrain arena's chunks, drawn lit like GeomLit. Each vertex names its chunk's
// slot; the slot's record for this frame (TerrainArena, 24 floats from the staged forward block)
// holds its clip transform, and a slot not placed this frame is not drawn.
#include "include/ForwardPush.glsl"
#include "include/GeomLit.vertex.glsl"

layout(location = 7) in uint aSlot;

layout(std430, set = 2, binding = 0) readonly buffer uRecordOf
{
    uint recordOf[];
};
layout(std430, set = 2, binding = 1) readonly buffer uRecords
{
    float records[];
} arena;

void main()
{
    uint record = recordOf[aSlot];
    if (record == 0xFFFFFFFFu)
    {
        gl_Position = vec4(0.0, 0.0, 2.0, 0.0);
        return;
    }
    mat4 clip;
    for (int column = 0; column < 4; column++)
        for (int row = 0; row < 4; row++)
            clip[column][row] = arena.records[record * 24u + uint(column * 4 + row)];
    Light(clip, aPosition, aNormal);
}
