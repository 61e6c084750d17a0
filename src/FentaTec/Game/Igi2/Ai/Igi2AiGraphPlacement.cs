using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Ai;

/// <summary>
/// Где и как размещают AI-граф в мире.
/// </summary>
/// <param name="MaxNodes">Второй элемент данных графа; 0, если его нет.</param>
/// <param name="IsRelative">Координаты нод уже мировые — их не сдвигают.</param>
/// <param name="Position">Точка, к которой прибавляют координаты нод.</param>
/// <param name="Parent">Родитель, в чью систему координат переводят точку.</param>
public sealed record Igi2AiGraphPlacement(int MaxNodes, bool IsRelative, Vector3d Position,
    IAttachParent? Parent = null)
{
    /// <summary>Координаты одной из нод относительно точки привязки и родителя.</summary>
    public Vector3d Place(Vector3d read)
    {
        // Relative graphs already hold world coordinates, so neither the placement point nor the
        // parent is applied.
        if (IsRelative)
            return read; // координаты не меняются

        // Each sum is rounded through X87Single, so the result follows single-precision arithmetic
        // rather than plain double addition.
        double x = ((X87Single)read.X + (X87Single)Position.X).Value, y = ((X87Single)read.Y + (X87Single)Position.Y).Value, z = ((X87Single)read.Z + (X87Single)Position.Z).Value;

        var parent = Parent;
        if (parent is null)
            return new Vector3d(x, y, z);

        var p = parent.AttachPosition;
        var r = parent.AttachOrientation;
        // The parent's attach position is subtracted before the rotation below; the rotation works
        // on the offset from the parent, so this order must be kept.
        x = ((X87Single)x - (X87Single)p.X).Value;
        y = ((X87Single)y - (X87Single)p.Y).Value;
        z = ((X87Single)z - (X87Single)p.Z).Value;

        // Умножение на транспонированную матрицу 3*3 ориентации родителя
        return new Vector3d(
            ((X87Single)r[6] * (X87Single)z + (X87Single)r[3] * (X87Single)y + (X87Single)r[0] * (X87Single)x).Value,
            ((X87Single)r[7] * (X87Single)z + (X87Single)r[4] * (X87Single)y + (X87Single)r[1] * (X87Single)x).Value,
            ((X87Single)r[8] * (X87Single)z + (X87Single)r[5] * (X87Single)y + (X87Single)r[2] * (X87Single)x).Value);
    }
}
