/*
 * Makes child tasks ride rigidly on a moving parent, such as a vehicle or moving platform, during
 * cutscenes. Capturing records the parent's pose at that moment and the child's offset in that
 * parent frame. Evaluating combines the parent's current pose with that offset and writes the
 * result into the child's transform state. Root motion from the child's animation shifts the
 * stored offset. TryDetachInactiveAttachment drops an attachment when its parent task is inactive.
 * One dictionary keyed by child task holds every attachment, so a child has at most one parent,
 * and capturing again replaces the old entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;

namespace FentaTec.Game.World;

internal sealed class CutsceneAttachments
{
    private readonly LevelMotionContext _context;
    private readonly Dictionary<GameTask, CutsceneAttachmentState> _attachments;

    public CutsceneAttachments(LevelMotionContext context)
    {
        _context = context;
        _attachments = new Dictionary<GameTask, CutsceneAttachmentState>();
    }

    public IReadOnlyDictionary<GameTask, CutsceneAttachmentState> All => _attachments;

    public bool TryGet(GameTask task, [NotNullWhen(true)] out CutsceneAttachmentState? attachment) =>
        _attachments.TryGetValue(task, out attachment);

    /// <summary>
    /// Evaluates the attachment, which also updates the child's transform state, and returns its
    /// position divided by 4096.0. On failure the orientation comes back as identity.
    /// </summary>
    public bool TryGetAttachedDrawTransform(
        GameTask task,
        out Vector3d position,
        out Matrix3f orientation)
    {
        if (!TryEvaluateAttachment(task, out var fixedPosition, out orientation))
        {
            position = default;
            return false;
        }

        position = fixedPosition / 4096.0;
        return true;
    }

    /// <summary>
    /// Returns false unless the parent is a vehicle or moving platform with a transform. If the
    /// child is already attached to this same parent, it returns true without touching its pose or
    /// offset.
    /// </summary>
    public bool TryAttachActorToTask(
        GameTask task,
        GameTask parent,
        Vector3d position,
        Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(parent);
        var parentSupported = IsVehicle(parent) ||
            CinematicActor.IsMovingPlatform(parent);
        if (!parentSupported ||
            !_context.TaskTransforms.TryGetValue(parent, out var parentTransform))
        {
            return false;
        }
        if (_attachments.TryGetValue(task, out var current) &&
            ReferenceEquals(current.ParentTask, parent))
        {
            return true;
        }
        // The given pose becomes the child's pose before capture, so the stored offset is measured
        // from it.
        if (!_context.TaskTransforms.TryGetValue(task, out var state))
        {
            state = new TaskTransformState(position, orientation);
            _context.Remember(task, state);
        }
        else
        {
            state.Position = position;
            state.Orientation = orientation;
        }

        // When an Elevator parent has a higher last simulation order than the child's order,
        // capture uses the parent's previous pose and a revision one lower.
        var useInitialParentPose =
            string.Equals(parent.Type.Name, "Elevator", StringComparison.Ordinal) &&
            _context.TaskOrder.TryGetValue(task, out var childOrder) &&
            childOrder < parentTransform.LastSimulationOrder;
        return CaptureAttachment(
            task,
            state,
            parent,
            parentTransform,
            useInitialParentPose);
    }

    public void SetPlatformPose(
        GameTask platform,
        Vector3d position,
        Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(platform);
        // A platform without a task order gets int.MaxValue.
        var order = _context.TaskOrder.TryGetValue(platform, out var value)
            ? value
            : int.MaxValue;
        // A new platform is only remembered. For an existing one, the pose is snapshotted before
        // it is overwritten.
        if (!_context.TaskTransforms.TryGetValue(platform, out var state))
        {
            _context.Remember(
                platform,
                new TaskTransformState(position, orientation)
                {
                    LastSimulationOrder = order
                });
            return;
        }
        CutscenePoses.SnapshotDynamicPose(state, order);
        state.Position = position;
        state.Orientation = orientation;
    }

    public bool TryGetAttachmentParent(
        GameTask task,
        out GameTask? parent)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (_attachments.TryGetValue(task, out var attachment))
        {
            parent = attachment.ParentTask;
            return true;
        }

        parent = null;
        return false;
    }

    public bool TryDetachInactiveAttachment(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        // Returns false when the task is not attached or its parent is still active.
        if (!_attachments.TryGetValue(task, out var attachment) ||
            ConditionalContainerGate.IsTaskActive(attachment.ParentTask))
        {
            return false;
        }
        _attachments.Remove(task);
        // The detached child now uses its own authored placement again.
        task.PlacementsChanged();
        return true;
    }

    public bool AdvanceAttachedActor(GameTask task, Vector3f rootMotion)
    {
        if (!_attachments.TryGetValue(task, out var attachment))
            return false;

        // An attached task with zero root motion still returns true, but nothing is evaluated.
        if (rootMotion.X == 0f && rootMotion.Y == 0f && rootMotion.Z == 0f)
            return true;

        TryEvaluateAttachment(task, out _, out var childPoseBefore);
        EvaluateAttachmentParentPose(task, attachment, out _, out var parentPose);
        // The transposed child orientation takes the motion out of the child's local frame, and
        // the parent orientation then puts it into the parent frame, the same frame as
        // RelativePosition.
        var localMovement = childPoseBefore.Transposed().Transform(new Vector3d(
            rootMotion.X,
            rootMotion.Y,
            rootMotion.Z));
        var parentMovement = parentPose.Transform(localMovement);
        attachment.RelativePosition += parentMovement;
        return true;
    }

    internal bool TryEvaluateAttachment(
        GameTask task,
        out Vector3d position,
        out Matrix3f orientation)
    {
        if (!_attachments.TryGetValue(task, out var attachment))
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        EvaluateAttachmentParentPose(
            task,
            attachment,
            out var parentPosition,
            out var parentOrientation);
        // If the parent has not moved since capture, this gives origin + Oᵀ·O·(position − origin),
        // which is the captured position. The orientation likewise reduces to the captured one.
        position = parentPosition + parentOrientation.Transposed().Transform(
            attachment.RelativePosition);
        orientation = parentOrientation * attachment.ParentOriginOrientation.Transposed() *
            attachment.Orientation;
        if (_context.TaskTransforms.TryGetValue(task, out var state))
        {
            state.Position = position;
            state.Orientation = orientation;
        }
        return true;
    }

    private void EvaluateAttachmentParentPose(
        GameTask task,
        CutsceneAttachmentState attachment,
        out Vector3d position,
        out Matrix3f orientation)
    {
        // The train root, when there is one, supplies the simulation order that is compared with
        // the child's order.
        var parentState = attachment.Parent.TrainRoot ?? attachment.Parent;
        // Only soldier children use this flag. It requires that the parent's revision has advanced
        // since capture and that the child's order is below that last simulation order.
        var sameTickOlderParent =
            task is HumanSoldierTask &&
            CutscenePoses.DynamicRevision(attachment.Parent) >
                attachment.ParentRevisionAtCapture &&
            _context.TaskOrder.TryGetValue(task, out var childOrder) &&
            childOrder < parentState.LastSimulationOrder;
        CutscenePoses.EvaluateDynamicPose(
            attachment.Parent,
            sameTickOlderParent,
            out position,
            out orientation);
    }

    internal bool CaptureAttachment(GameTask task, TaskTransformState state)
    {
        // Walks up the task tree and attaches to the nearest ancestor that is a vehicle with a
        // transform; it returns false if none exists.
        for (var parent = task.Parent; parent is not null; parent = parent.Parent)
        {
            if (!IsVehicle(parent) ||
                !_context.TaskTransforms.TryGetValue(parent, out var parentState))
            {
                continue;
            }

            return CaptureAttachment(task, state, parent, parentState);
        }

        return false;
    }

    internal bool CaptureAttachment(
        GameTask task,
        TaskTransformState state,
        GameTask parent,
        TaskTransformState parentState,
        bool beforeParentStep = false)
    {
        // The cached relative offset and origin frame must describe the same
        // rigid body.
        CutscenePoses.UpdateDerivedPose(parentState);
        var attachment = new CutsceneAttachmentState(
            parent,
            parentState,
            CutscenePoses.DynamicRevision(parentState) - (beforeParentStep ? 1 : 0),
            beforeParentStep
                ? parentState.PreviousPosition
                : parentState.Position,
            beforeParentStep
                ? parentState.PreviousOrientation
                : parentState.Orientation,
            state.Position,
            state.Orientation);
        _attachments[task] = attachment;
        task.PlacementsChanged();
        if (task is DeclaredTask declaredTask)
        {
            RotorPhysicsDefinition rotor = default;
            if (_context.VehiclePhysics?.TryGetRotor(
                    DeclaredTaskValues.TextOrEmpty(declaredTask, "Model"),
                    out rotor) == true)
            {
                // A lift rotor adds 2.5 to the parent's coefficient and a tail rotor subtracts
                // 2.5; a rotor that is both leaves it unchanged.
                if (rotor.ProducesLift)
                    parentState.RotorAxialCoefficient += 2.5f;
                if (rotor.IsTailRotor)
                    parentState.RotorAxialCoefficient -= 2.5f;
            }
        }
        return true;
    }

    private static bool IsVehicle(GameTask task) =>
        CinematicActor.IsVehicle(task);
}

/// <summary>
/// Holds one capture. Everything is fixed at construction except RelativePosition, which
/// AdvanceAttachedActor moves.
/// </summary>
internal sealed class CutsceneAttachmentState
{
    public CutsceneAttachmentState(
        GameTask parentTask,
        TaskTransformState parent,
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
        // For example, with the parent at (10,0,0) and identity orientation, a child at (12,1,0)
        // gets a relative position of (2,1,0).
        RelativePosition = parentOriginOrientation.Transform(
            position - parentOriginPosition);
    }

    public GameTask ParentTask { get; }
    public TaskTransformState Parent { get; }
    public int ParentRevisionAtCapture { get; }
    public Vector3d ParentOriginPosition { get; }
    public Matrix3f ParentOriginOrientation { get; }
    public Vector3d Position { get; }
    public Matrix3f Orientation { get; }
    public Vector3d RelativePosition { get; set; }
}
