using FentaTec.Core.Numerics;

namespace FentaTec.Host.Editor;

/// <summary>What the editor's gizmos make of a placement's own pose this frame: a move and a turn about the pivot,
/// laid over the placement's motion and placement rather than over a copy of either.</summary>
/// <remarks>The move and turn a gizmo adds to a placement's own, applied about <see cref="Pivot"/> — the grabbed
/// point, or the placement's own point for a turn or move that carries nothing else.</remarks>
public readonly record struct EditorPose(Vector3d Pivot, Vector3d Offset, Matrix3f Turn)
{
    /// <summary>Whether the pose asks for nothing but what the placement already does.</summary>
    public bool IsIdentity => Offset == default && Turn == Matrix3f.Identity;
}
