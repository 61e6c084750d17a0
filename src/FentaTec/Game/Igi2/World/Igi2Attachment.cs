using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// Attachment to a moving parent, kept expressed in the parent's frame.
/// The relative position and orientation are cached once at attach and resolved
/// against the parent's current position and orientation on demand.
/// </summary>
public sealed class Igi2Attachment
{
    /// <summary>
    /// This row-major 3x3 orientation is relative to the parent and is only valid while Parent is
    /// non-null.
    /// </summary>
    private readonly float[] _relativeOrientation = new float[9];
    private Vector3f _relativePosition;

    /// <summary>The carrier this child is attached to, or <see langword="null"/> when unattached.</summary>
    public IAttachParent? Parent { get; private set; }

    /// <summary>Attaches to <paramref name="parent"/> at <paramref name="position"/>/<paramref name="frame"/>.</summary>
    /// <param name="parent">The carrier this child is attached to, or <see langword="null"/> when unattached.</param>
    /// <param name="position">The attachment position.</param>
    /// <param name="frame">The attachment orientation matrix, row-major.</param>
    public void Attach(IAttachParent? parent, Vector3d position, IReadOnlyList<float> frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Parent is assigned before the null check. Passing null therefore detaches the child, but
        // it keeps the old relative pose, and TryResolve ignores that pose.
        Parent = parent;
        if (parent is null)
        {
            return;
        }

        // This computes transpose(parent) times frame, taking each parent column against the
        // frame's rows. It stores the child's orientation in parent space.
        var parentOrientation = parent.AttachOrientation;
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                // Every product and sum runs through X87Single in a fixed order, and each result
                // is rounded once by .F. Reordering the terms changes the low bits of the result.
                _relativeOrientation[(3 * row) + column] =
                    ((X87Single)parentOrientation[0 + row] * (X87Single)frame[0 + column]
                        + (X87Single)parentOrientation[6 + row] * (X87Single)frame[6 + column]
                        + (X87Single)parentOrientation[3 + row] * (X87Single)frame[3 + column]).F;
            }
        }

        var parentPosition = parent.AttachPosition;
        // The offset is rounded to single precision before it is rotated, so parts of positions
        // finer than float resolution are lost here.
        var dx = ((X87Single)position.X - (X87Single)parentPosition.X).F;
        var dy = ((X87Single)position.Y - (X87Single)parentPosition.Y).F;
        var dz = ((X87Single)position.Z - (X87Single)parentPosition.Z).F;
        // The world offset is rotated by the transposed parent orientation into parent-local
        // coordinates.
        _relativePosition = new Vector3f(
            ((X87Single)parentOrientation[0] * (X87Single)dx
                + (X87Single)parentOrientation[3] * (X87Single)dy
                + (X87Single)parentOrientation[6] * (X87Single)dz).F,
            ((X87Single)parentOrientation[1] * (X87Single)dx
                + (X87Single)parentOrientation[4] * (X87Single)dy
                + (X87Single)parentOrientation[7] * (X87Single)dz).F,
            ((X87Single)parentOrientation[2] * (X87Single)dx
                + (X87Single)parentOrientation[5] * (X87Single)dy
                + (X87Single)parentOrientation[8] * (X87Single)dz).F);
    }

    /// <summary>
    /// The child's position in the <em>current</em> parent frame.
    /// </summary>
    /// <param name="position">The attachment position.</param>
    /// <returns>Whether the matching value is present.</returns>
    public bool TryResolve(out Vector3d position)
    {
        // With no parent, this returns false and sets position to default.
        if (Parent is not { } parent)
        {
            position = default;
            return false;
        }

        var orientation = parent.AttachOrientation;
        var relative = _relativePosition;
        // This computes the parent orientation times the relative position, which is the inverse
        // of the rotation done in Attach. The odd order of the terms is deliberate, because
        // rounding depends on it.
        var x = ((X87Single)orientation[1] * (X87Single)relative.Y
            + (X87Single)relative.X * (X87Single)orientation[0]
            + (X87Single)orientation[2] * (X87Single)relative.Z).F;
        var y = ((X87Single)relative.X * (X87Single)orientation[3]
            + (X87Single)relative.Z * (X87Single)orientation[5]
            + (X87Single)orientation[4] * (X87Single)relative.Y).F;
        var z = ((X87Single)orientation[7] * (X87Single)relative.Y
            + (X87Single)orientation[6] * (X87Single)relative.X
            + (X87Single)orientation[8] * (X87Single)relative.Z).F;

        var parentPosition = parent.AttachPosition;
        // .Value keeps the sum at X87Single precision rather than rounding to float with .F, so
        // the final position can carry more than float precision.
        position = new Vector3d(
            ((X87Single)x + (X87Single)parentPosition.X).Value,
            ((X87Single)y + (X87Single)parentPosition.Y).Value,
            ((X87Single)z + (X87Single)parentPosition.Z).Value);
        return true;
    }

    /// <summary>
    /// Resolves the child's pose against its <em>current</em> parent frame.
    /// </summary>
    /// <param name="position">The attachment position.</param>
    /// <param name="frame">The attachment orientation resolved against its current parent frame.</param>
    /// <returns>Whether <paramref name="position"/> and <paramref name="frame"/> are available.</returns>
    public bool TryResolve(out Vector3d position, out float[] frame)
    {
        // This reuses the position overload for the null-parent check. On failure, frame is an
        // empty array, not null.
        if (!TryResolve(out position) || Parent is not { } parent)
        {
            frame = Array.Empty<float>();
            return false;
        }

        var orientation = parent.AttachOrientation;
        var relative = _relativeOrientation;
        // This computes parent times relative, restoring the frame passed to Attach under the
        // parent's current orientation. A new array is allocated on every call.
        frame =
        [
            ((X87Single)orientation[2] * (X87Single)relative[6]
                + (X87Single)orientation[1] * (X87Single)relative[3]
                + (X87Single)relative[0] * (X87Single)orientation[0]).F,
            ((X87Single)orientation[0] * (X87Single)relative[1]
                + (X87Single)orientation[2] * (X87Single)relative[7]
                + (X87Single)orientation[1] * (X87Single)relative[4]).F,
            ((X87Single)orientation[2] * (X87Single)relative[8]
                + (X87Single)orientation[1] * (X87Single)relative[5]
                + (X87Single)orientation[0] * (X87Single)relative[2]).F,

            ((X87Single)relative[6] * (X87Single)orientation[5]
                + (X87Single)relative[3] * (X87Single)orientation[4]
                + (X87Single)relative[0] * (X87Single)orientation[3]).F,
            ((X87Single)relative[7] * (X87Single)orientation[5]
                + (X87Single)relative[4] * (X87Single)orientation[4]
                + (X87Single)relative[1] * (X87Single)orientation[3]).F,
            ((X87Single)orientation[3] * (X87Single)relative[2]
                + (X87Single)orientation[5] * (X87Single)relative[8]
                + (X87Single)orientation[4] * (X87Single)relative[5]).F,

            ((X87Single)orientation[8] * (X87Single)relative[6]
                + (X87Single)orientation[7] * (X87Single)relative[3]
                + (X87Single)orientation[6] * (X87Single)relative[0]).F,
            ((X87Single)orientation[6] * (X87Single)relative[1]
                + (X87Single)orientation[8] * (X87Single)relative[7]
                + (X87Single)orientation[7] * (X87Single)relative[4]).F,
            ((X87Single)orientation[8] * (X87Single)relative[8]
                + (X87Single)orientation[7] * (X87Single)relative[5]
                + (X87Single)orientation[6] * (X87Single)relative[2]).F,
        ];
        return true;
    }

    /// <summary>
    /// Walks the task tree, re-resolving every <see cref="IIgi2Attached"/> node against
    /// its parent; other nodes are descended into.
    /// </summary>
    /// <param name="task">The root task whose tree is updated.</param>
    public static void UpdateChildren(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // An attached node is updated but not descended into. Only nodes that are not attached are
        // walked deeper.
        foreach (var child in task.Children)
        {
            if (child is IIgi2Attached attached)
            {
                attached.UpdateAttachment();
                continue;
            }

            UpdateChildren(child);
        }
    }

    /// <summary>
    /// Attaches the direct and nested tasks below <paramref name="task"/> to the same carrier.
    /// </summary>
    /// <param name="parent">The carrier to attach the tree to.</param>
    /// <param name="task">The root task whose tree is attached.</param>
    /// <param name="carriedParent">Invoked for each attached carrier module nested below <paramref name="task"/>.</param>
    public static void AttachChildren(IAttachParent parent, GameTask task, Action<IAttachParent>? carriedParent = null)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(task);
        foreach (var child in task.Children)
        {
            // A carrier module that fails AttachTo is skipped together with its whole subtree.
            if (child is IIgi2Carried module)
            {
                if (!module.AttachTo(parent))
                {
                    continue;
                }

                // An attached module that is itself a carrier becomes the parent for its own
                // subtree, so nested tasks follow the nearest carrier.
                if (child is IAttachParent nestedCarrier)
                {
                    carriedParent?.Invoke(nestedCarrier);
                    AttachChildren(nestedCarrier, child, carriedParent);
                }

                continue;
            }

            // Attached nodes are left alone and not descended into.
            if (child is IIgi2Attached)
            {
                continue;
            }

            // Plain nodes are transparent, so their children attach to the same carrier.
            AttachChildren(parent, child, carriedParent);
        }
    }
}
