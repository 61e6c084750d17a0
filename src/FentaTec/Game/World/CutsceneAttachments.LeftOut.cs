/*
 * Tracks which cutscene tasks ride on a parent task, and rebuilds each rider's world pose from its
 * parent's current pose. CaptureAttachment stores the rider's offset and rotation against an
 * explicit vehicle or moving-platform parent, or against the nearest vehicle ancestor.
 * TryEvaluateAttachment combines the parent's dynamic pose with that offset and writes the result
 * into the rider's TaskTransforms entry. SetPlatformPose snapshots a platform's old pose before
 * moving it, for riders ordered ahead of the platform.
 */
using System.Diagnostics.CodeAnalysis;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.AI;
using FentaTec.Game.Combat;
using FentaTec.Game.Missions.Cinematics;
using FentaTec.Game.Player;
using FentaTec.Game.Vehicles;

namespace FentaTec.Game.World;

internal sealed class CutsceneAttachments
{
    private readonly CutsceneContext _context;
    private readonly Dictionary<GameTask, CutsceneAttachmentState> _attachments;

    public CutsceneAttachments(CutsceneContext context)
    {
        _context = context;
        _attachments = new Dictionary<GameTask, CutsceneAttachmentState>();
    }

    public IReadOnlyDictionary<GameTask, CutsceneAttachmentState> All => _attachments;

    public bool TryGet(GameTask task, [NotNullWhen(true)] out CutsceneAttachmentState? attachment)
        => _attachments.TryGetValue(task, out attachment);

    public bool TryGetAttachedDrawTransform(GameTask task, out Vector3d position, out Matrix3f orientation)
    {
        if (!TryEvaluateAttachment(task, out var unitPosition, out orientation))
        {
            position = default;
            return false;
        }

        // Evaluation works in engine units, and dividing by 4096 gives draw units, so (8192, 0,
        // 4096) draws at (2, 0, 1).
        position = unitPosition / 4096.0;
        return true;
    }

    public bool TryAttachActorToTask(GameTask task, GameTask parent, Vector3d position, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(parent);

        // Only a vehicle or moving-platform parent that already has a transform state can carry
        // the child; otherwise nothing changes.
        if ((!CutsceneAttachments.IsVehicle(parent) && !CinematicActor.IsMovingPlatform(parent)) ||
            !_context.TaskTransforms.TryGetValue(parent, out CutsceneTransformState? parentState))
            return false;

        // Re-attaching to the same parent keeps the existing offset, so in that case the position
        // and orientation passed in are ignored.
        if (_attachments.TryGetValue(task, out CutsceneAttachmentState? attachment) && attachment.Parent == parentState)
            return true;

        // The child's transform is set to the given pose before capture, because capture reads the
        // offset from it.
        if (!_context.TaskTransforms.TryGetValue(task, out CutsceneTransformState? state))
        {
            state = new CutsceneTransformState(position, orientation);
            _context.Remember(task, state);
        }
        else
        {
            state.Position = position;
            state.Orientation = orientation;
        }

        // Only with an Elevator parent, a child ordered before the parent's last simulation step
        // is captured against the parent's previous pose and one revision earlier; a child with no
        // order entry counts as not before.
        bool beforeParentStep = parent.Type.Name.Equals("Elevator", StringComparison.Ordinal) &&
            _context.TaskOrder.TryGetValue(task, out int order) && order < parentState.LastSimulationOrder;
        return CaptureAttachment(task, state, parent, parentState, beforeParentStep);
    }

    public void SetPlatformPose(GameTask platform, Vector3d position, Matrix3f orientation)
    {
        ArgumentNullException.ThrowIfNull(platform);
        int platformOrder = _context.TaskOrder.TryGetValue(platform, out int order) ? order : int.MaxValue;
        if (!_context.TaskTransforms.TryGetValue(platform, out CutsceneTransformState? state))
        {
            _context.Remember(platform, new CutsceneTransformState(position, orientation)
            {
                LastSimulationOrder = platformOrder
            });
            return;
        }

        // The snapshot has to come before the new pose is written, so that it keeps the pose being
        // replaced.
        CutscenePoses.SnapshotDynamicPose(state, platformOrder);

        state.Position = position;
        state.Orientation = orientation;
    }

    public bool TryGetAttachmentParent(GameTask task, out GameTask? parent)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (_attachments.TryGetValue(task, out CutsceneAttachmentState? attachment))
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
        // Unknown children, and children whose parent task is still active, stay attached.
        if (!_attachments.TryGetValue(task, out CutsceneAttachmentState? attachment) ||
            ConditionalContainerGate.IsTaskActive(attachment.ParentTask))
            return false;

        _attachments.Remove(task);
        PlacementClaims.Changed();
        return true;
    }

    public bool AdvanceAttachedActor(GameTask task, Vector3f rootMotion)
    {
        if (!_attachments.TryGetValue(task, out CutsceneAttachmentState? attachment))
            return false;

        if (rootMotion.X == 0 && rootMotion.Y == 0 && rootMotion.Z == 0)
            return true;

        // This call also writes the child's evaluated pose into its transform state, and the
        // orientation it returns is the child's world orientation.
        TryEvaluateAttachment(task, out _, out Matrix3f currentParentOrientation);
        EvaluateAttachmentParentPose(task, attachment, out _, out Matrix3f targetParentOrientation);

        // Root motion is treated as child-local. It is turned into world space by the child's
        // orientation, then into the parent's frame, and added to the stored offset so it moves
        // with the parent.
        Vector3d localMotion =
            currentParentOrientation.Transposed().Transform(new Vector3d(rootMotion.X, rootMotion.Y, rootMotion.Z));
        Vector3d worldMotion = targetParentOrientation.Transform(localMotion);

        attachment.RelativePosition += worldMotion;
        return true;
    }

    internal bool TryEvaluateAttachment(GameTask task, out Vector3d position, out Matrix3f orientation)
    {
        if (!_attachments.TryGetValue(task, out CutsceneAttachmentState? attachment))
        {
            position = default;
            orientation = Matrix3f.Identity;
            return false;
        }

        EvaluateAttachmentParentPose(task, attachment, out Vector3d parentPosition, out Matrix3f parentOrientation);
        // Example: if the parent has not moved, parentOrientation equals ParentOriginOrientation,
        // the rotations cancel, and the child comes back at its captured position and orientation.
        position = parentPosition + parentOrientation.Transposed().Transform(attachment.RelativePosition);
        orientation = parentOrientation * attachment.ParentOriginOrientation.Transposed() * attachment.Orientation;
        if (_context.TaskTransforms.TryGetValue(task, out CutsceneTransformState? state))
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
        // The train root, when set, only supplies the simulation order; the pose itself is still
        // read from the direct parent.
        CutsceneTransformState coherentParent = attachment.Parent.TrainRoot ?? attachment.Parent;
        // Only human soldiers use the parent's pre-step pose, and only once the parent's revision
        // has passed the captured one and the soldier is ordered before the parent's last step.
        bool syntheticBeforeParentStep = task is HumanSoldierTask &&
            CutscenePoses.DynamicRevision(attachment.Parent) > attachment.ParentRevisionAtCapture &&
            _context.TaskOrder.TryGetValue(task, out int orderInsideParent) &&
            orderInsideParent < coherentParent.LastSimulationOrder;
        CutscenePoses.EvaluateDynamicPose(attachment.Parent, syntheticBeforeParentStep, out position, out orientation);
    }

    internal bool CaptureAttachment(GameTask task, CutsceneTransformState state)
    {
        // The nearest vehicle ancestor that has a transform state becomes the parent; if there is
        // none, nothing is stored.
        for (GameTask? parent = task.Parent; parent is not null; parent = parent.Parent)
            if (CutsceneAttachments.IsVehicle(parent) &&
                _context.TaskTransforms.TryGetValue(parent, out CutsceneTransformState? parentState))
                return CaptureAttachment(task, state, parent, parentState);

        return false;
    }

    internal bool CaptureAttachment(GameTask task, CutsceneTransformState state, GameTask parent,
        CutsceneTransformState parentTransform, bool beforeParentStep = false)
    {
        CutscenePoses.UpdateDerivedPose(parentTransform);

        // Example: at parent revision 7 with beforeParentStep, the capture stores revision 6 and
        // the parent's previous pose, so DynamicRevision already exceeds the stored value.
        CutsceneAttachmentState attachment = new(
            parent,
            parentTransform,
            CutscenePoses.DynamicRevision(parentTransform) - (beforeParentStep ? 1 : 0),
            beforeParentStep ? parentTransform.PreviousPosition : parentTransform.Position,
            beforeParentStep ? parentTransform.PreviousOrientation : parentTransform.Orientation,
            state.Position,
            state.Orientation);

        // Replaces any earlier attachment of this child, and tells PlacementClaims that the set
        // changed.
        _attachments[task] = attachment;
        PlacementClaims.Changed();

        // A declared child whose Model names a rotor definition shifts the parent's
        // RotorAxialCoefficient, by +2.5 for a lift rotor and −2.5 for a tail rotor, so a rotor
        // that is both leaves it unchanged.
        if (task is DeclaredTask declaredRotor && _context.VehiclePhysics is not null)
        {
            string model = DeclaredTaskValues.TextOrEmpty(declaredRotor, "Model");
            if (_context.VehiclePhysics.TryGetRotor(model, out RotorPhysicsDefinition rotor))
            {
                if (rotor.ProducesLift)
                    parentTransform.RotorAxialCoefficient += 2.5f;
                if (rotor.IsTailRotor)
                    parentTransform.RotorAxialCoefficient -= 2.5f;
            }
        }

        return true;
    }

    private static bool IsVehicle(GameTask task)
        => CinematicActor.IsVehicle(task);
}
