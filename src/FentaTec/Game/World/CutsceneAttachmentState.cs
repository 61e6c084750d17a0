/*
 * Records a child's pose, and its parent's pose and dynamic revision, at the moment of attaching;
 * CutsceneAttachments later rebuilds the child's pose on the moving parent from these values.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

internal sealed class CutsceneAttachmentState
{
    public CutsceneAttachmentState(
        GameTask parentTask,
        CutsceneTransformState parent,
        int parentRevisionAtCapture,
        Vector3d parentOriginPosition,
        Matrix3f parentOriginOrientation,
        Vector3d position,
        Matrix3f orientation)
    {
        ParentTask = parentTask;
        Parent = parent;
        ParentRevisionAtCapture = parentRevisionAtCapture;
        ParentOriginPosition = parentOriginPosition;
        ParentOriginOrientation = parentOriginOrientation;
        Position = position;
        Orientation = orientation;
        // Child offset in the parent's capture frame, which evaluation maps back with the
        // transposed parent orientation. Example: a parent at (100,0,0) with identity orientation
        // and a child at (110,0,0) give (10,0,0).
        RelativePosition = parentOriginOrientation.Transform(position - parentOriginPosition);
    }

    public GameTask ParentTask { get; }
    public CutsceneTransformState Parent { get; }
    public int ParentRevisionAtCapture { get; }
    public Vector3d ParentOriginPosition { get; }
    public Matrix3f ParentOriginOrientation { get; }
    public Vector3d Position { get; }
    public Matrix3f Orientation { get; }
    public Vector3d RelativePosition { get; set; }
}
