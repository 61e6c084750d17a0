/*
 * Holds plain data for markers and view cones drawn on the computer map. Each marker has a kind, a
 * world position and optional shape, colour, yaw, size, label and frame settings.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Computer;

public readonly record struct ComputerMark(
    ComputerMarkKind Kind,
    Vector3d Position)
{
    public int Shape { get; init; }
    public int Color { get; init; }
    public float Yaw { get; init; }
    public float Size { get; init; }
    public bool Culled { get; init; }
    public string Text { get; init; } = string.Empty;
    public int Frame { get; init; }
    public bool Nudged { get; init; }
}

public static class ComputerMarkShapes
{
    public const float MinimumSize = 3072f;

    /// <summary>
    /// Three closed outlines in X/Z: a square and two triangles, the second triangle three times
    /// the size of the first. The last point repeats the first.
    /// </summary>
    public static readonly (float X, float Z)[][] Shapes =
    {
        new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f), (-1f, -1f) },
        new[] { (0f, -2.5f), (1.5f, 1f), (-1.5f, 1f), (0f, -2.5f) },
        new[] { (0f, -7.5f), (4.5f, 3f), (-4.5f, 3f), (0f, -7.5f) }
    };
}

public readonly record struct ComputerViewCone(Vector3d Origin, Vector3d[] Ends)
{
    public const int Rays = 12;
    /// <summary>
    /// Red at 35% opacity.
    /// </summary>
    public static readonly (float R, float G, float B, float Alpha) Fill = (1f, 0f, 0f, 0.35f);
}
