/*
 * Attaches cut scene actors to moving platforms or vehicles beneath them and reports the draw pose
 * of each live staged actor. Both jobs need the context's collider index and cut scene runtime,
 * and attaching does nothing while either is absent. Agent and view positions are multiplied by
 * 4096 to reach the world units that traces and poses use. The pose comes from the first case that
 * fits: an attachment frame, route graph placement, a ground-snapped gameplay position, root
 * motion, or the task's own position and yaw.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>Cut scene actor marking and staging.</summary>
internal sealed class SoldierCutsceneStaging(SoldierContext context)
{
    private const double HumanGroundCheckLiftInUnits = 1638.4; // Per 0x0067F4B0 human spawn lift.
    /// <summary>
    /// The trace reaches this far below its lifted origin, so ground well under the body is still
    /// found.
    /// </summary>
    private const double HumanGroundProbeDownInUnits = 40960.0;

    private readonly SoldierContext _context = context;

    /// <summary>Attach a cut scene actor to a moving platform under its body frame.</summary>
    public void AttachCutsceneActorToMovingGround(
        SoldierView view,
        Vector3d probePosition,
        Vector3d? attachmentPosition = null,
        WorldTraceMask mask = WorldTraceMask.World,
        bool includeInactiveOwners = false)
    {
        ObjectCollisionIndex? solids = _context.Solids;
        CutsceneRuntime? cutscenes = _context.Cutscenes;
        if (solids is null || cutscenes is null)
            return;
        // When the runtime detaches an inactive attachment, the call stops there and does not look
        // for new ground in the same call.
        if (cutscenes.TryDetachInactiveAttachment(view.Soldier))
            return;

        // An actor whose graph rides a vehicle attaches to that vehicle.
        GameTask? recordedGraphCarrier = GraphCarrierOf(view);
        if (recordedGraphCarrier is { })
        {
            // An actor that is already attached keeps its frame. Otherwise it attaches at the
            // task's position with the view's orientation.
            if (!cutscenes.TryGetAttachedDrawTransform(view.Soldier, out _, out _))
                cutscenes.TryAttachActorToTask(view.Soldier, recordedGraphCarrier, view.Soldier.Position, view.Orientation);
            return;
        }

        // A body that is already attached casts no trace, so it is never moved onto different
        // ground.
        if (cutscenes.TryGetAttachedDrawTransform(view.Soldier, out _, out _))
            return;

        // The origin is lifted 1638.4 units and lowered by the root sample height. For example,
        // probe Z 1000 and root Z 200 give an origin of 2438.4 and a trace end of -38521.6.
        double downwardOrigin = probePosition.Z + HumanGroundCheckLiftInUnits - view.RootSample.Z;
        var request = new WorldTraceRequest(
            new Vector3d(probePosition.X, probePosition.Y, downwardOrigin),
            new Vector3d(probePosition.X, probePosition.Y, downwardOrigin - HumanGroundProbeDownInUnits),
            mask,
            view.Soldier,
            IgnoredSubject: null,
            includeInactiveOwners,
            TracePortals: false,
            IgnoredPlacement: null,
            RetailArithmetic: false);
        // A hit attaches the actor only when its owner is a moving platform. A static hit or no
        // hit leaves the actor unattached.
        if (solids.TryTrace(ref request, out WorldTraceHit trace)
            && trace.Owner is { } movingGround
            && CinematicActor.IsMovingPlatform(movingGround))
        {
            // With no separate attachment position, the actor attaches at the probe point.
            cutscenes.TryAttachActorToTask(view.Soldier, movingGround, attachmentPosition ?? probePosition, view.Orientation);
        }
    }

    /// <summary>
    /// Attaches every staged cut scene actor without a brain to the moving ground under it.
    /// </summary>
    public void AttachStagedActorsToVehicles()
    {
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent member in group.Agents)
            {
                // Actors that have a brain are skipped here, because the single-actor method below
                // does not make that check.
                if (!member.IsCutsceneActor || _context.Brains.ContainsKey(member.View))
                    continue;
                AttachStagedActor(member);
            }
        }
    }

    /// <summary>
    /// Attaches one active staged cut scene actor to the moving ground under it.
    /// </summary>
    public void AttachStagedActor(SoldierAgent member)
    {
        if (_context.Solids is null || _context.Cutscenes is null
            || !ConditionalContainerGate.IsTaskActive(member.View.Soldier))
            return;

        // The agent's position is scaled to the world units the ground trace expects.
        AttachCutsceneActorToMovingGround(member.View, member.Position * 4096.0);
    }

    /// <summary>Cut scene draw pose of one live staged actor.</summary>
    public CutsceneTargetPose? CutscenePose(int taskId)
    {
        foreach (SoldierModelGroup group in _context.Roster)
        {
            foreach (SoldierAgent member in group.Agents)
            {
                // The first active agent with this task id decides the pose.
                if (member.View.Soldier.Id != taskId || !ConditionalContainerGate.IsTaskActive(member.View.Soldier))
                    continue;
                // An actor attached to a moving platform follows its attachment frame.
                if (_context.Cutscenes?.TryGetAttachedDrawTransform(member.View.Soldier, out Vector3d attachedPosition, out Matrix3f attachedOrientation) == true)
                    return new CutsceneTargetPose(attachedPosition * 4096.0, attachedOrientation);
                if (member.IsCutsceneActor)
                {
                    // The graph case needs all of these at once: no gameplay movement, and a brain
                    // with a graph and a ground query whose graph is not in a parent frame and
                    // which is standing on it.
                    if (!member.HasCutsceneGameplayMovement
                        && _context.Brains.TryGetValue(member.View, out Igi1HumanAi? cutsceneBrain)
                        && cutsceneBrain.HasGraph
                        && cutsceneBrain.HasGroundQuery
                        && !cutsceneBrain.GraphInParentFrame
                        && cutsceneBrain.StoodOnGraph)
                    {
                        // An actor standing on its route graph is driven by the graph, so the cut
                        // scene reads its current body placement.
                        return new CutsceneTargetPose(
                            member.View.Position + new Vector3d(0.0, 0.0, member.View.RootSample.Z),
                            member.View.Orientation);
                    }
                    if (member.HasCutsceneGameplayMovement)
                    {
                        // The snap result is cached per exact position in the context, so a
                        // standing actor costs one probe.
                        double snappedToGround = _context.SnapToGround(member.View.Position.X, member.View.Position.Y, member.View.Position.Z);
                        return new CutsceneTargetPose(
                            new Vector3d(member.View.Position.X, member.View.Position.Y, snappedToGround + member.View.RootSample.Z),
                            member.View.Orientation);
                    }
                    // An actor with root motion keeps its view placement.
                    if (member.HasCutsceneRootMotion)
                        return new CutsceneTargetPose(member.View.Position, member.View.Orientation);

                    // The final fallback takes the task's placement and keeps only its yaw, with
                    // no pitch or roll.
                    HumanSoldierTask cutsceneTask = member.View.Soldier;
                    return new CutsceneTargetPose(
                        cutsceneTask.Position,
                        Matrix3f.FromEngineEulerAngles(
                            0.0f,
                            0.0f,
                            cutsceneTask.Gamma));
                }
                // Agents that are not cut scene actors report their plain view placement.
                return new CutsceneTargetPose(member.View.Position, member.View.Orientation);
            }
        }
        // Returns null when no active agent has the task id.
        return null;
    }

    private GameTask? GraphCarrierOf(SoldierView view)
    {
        // A carrier exists only when the brain's graph is in a parent frame, the mind has a
        // positive graph id, and that graph's parent task is a vehicle.
        return _context.Brains.TryGetValue(view, out Igi1HumanAi? brain) && brain.GraphInParentFrame
            && SoldierContext.FindMind(view) is { GraphId: > 0 } mind
            && view.Soldier.Tree.FromId(mind.GraphId)?.Parent is { } carrier
            && CinematicActor.IsVehicle(carrier) ? carrier : null;
    }
}
