/*
 * Holds the player's own body as a soldier view and uses it for traversal animation, camera height
 * and hit tests. StartTraversalAnimation records a root height that InteractionCameraFeet then
 * measures against, and HideClimbing clears that state. Both hit tests first move the view to the
 * player's feet and yaw, then cast the ray against the model's collision mesh in that pose.
 */
using GarnoVik.Core.Numerics;
using GarnoVik.Formats.World;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;

namespace GarnoVik.Game.Igi1.Ai;

internal sealed class SoldierPlayerBody
{
    public SoldierView? View { get; set; }

    public SoldierBodyModel? Model { get; set; }

    public bool Climbing { get; set; }

    public bool Shown { get; set; }

    public bool Following { get; set; }

    public bool SuppressRootHeight { get; set; }

    public double VisualLift { get; set; }

    public double RootHeightAtStart { get; set; }

    public int UpperBodySequence { get; set; } = -1;

    /// <summary>
    /// True when the animation id matches the animation of either of two locomotion states.
    /// </summary>
    public static bool IsWireAnimation(int animation)
    {
        return animation == HumanLocomotionStates.For(
                           42).AnimationId
               || animation == HumanLocomotionStates.For(
                                43).AnimationId;
    }

    /// <summary>
    /// Does nothing unless Following is set. Otherwise it resets UpperBodySequence to -1, its
    /// starting value, and releases the view's upper body.
    /// </summary>
    public void HideFollowing()
    {
        if (!Following)
        {
            return;
        }

        Following = false;
        UpperBodySequence = -1;
        View?.ReleaseUpperBody();
    }

    public void StartTraversalAnimation(
        SoldierView view,
        int animation,
        bool loops,
        bool backwards,
        bool paused,
        bool suppressRootHeight,
        double visualLift)
    {
        Climbing = true;
        SuppressRootHeight = suppressRootHeight;
        VisualLift = visualLift;
        view.StartLadderAnimation(animation, loops, backwards, paused);
        // Sampled after the animation starts, so it holds the root height of the new animation's
        // first pose. InteractionCameraFeet then measures the offset from zero at the start of the
        // traversal.
        RootHeightAtStart = view.RootSample.Z;
    }

    /// <summary>
    /// Adds the root's rise since the traversal started, plus the lift. For example, with a start
    /// root Z of 100, a current root Z of 612 and a lift of 50, Z grows by 562. The task position
    /// is returned unchanged when there is no view or root height is suppressed.
    /// </summary>
    public Vector3d InteractionCameraFeet(Vector3d taskPosition)
    {
        SoldierView? view = View;
        return view is null || SuppressRootHeight
            ? taskPosition
            : new Vector3d(
                taskPosition.X,
                taskPosition.Y,
                taskPosition.Z + view.RootSample.Z - RootHeightAtStart + VisualLift);
    }

    public void HideClimbing()
    {
        Climbing = false;
        VisualLift = 0.0;
        RootHeightAtStart = 0.0;
    }

    public bool TryHitPlayerBody(
        Vector3d origin,
        Vector3d end,
        Vector3d playerFeetUnits,
        float playerYaw,
        out HumanHit hit)
    {
        hit = default;
        SoldierView? view = View;
        MefCollisionMesh? mesh = Model?.CollisionMesh;
        if (view is null || mesh is null)
        {
            return false;
        }

        // Moves the shared view to the player's feet and yaw, so the mesh is tested in the
        // player's current pose.
        view.PlaceAt(playerFeetUnits, Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, playerYaw));
        Matrix3f orientation = view.Orientation;
        // The second column of the orientation matrix gives the rightward axis passed to the mesh
        // cast.
        Vector3f rightward = new(orientation.M12, orientation.M22, orientation.M32);
        return HumanHitTest.TryCastMesh(
            origin,
            end,
            playerFeetUnits,
            rightward,
            mesh,
            view.Pose(),
            view.RootSample.Z,
            out hit);
    }

    public bool TryCastPlayerBody(
        Vector3d origin,
        Vector3d end,
        Vector3d playerFeetUnits,
        float playerYaw,
        out IReadOnlyList<HumanBodyCrossing> crossings)
    {
        crossings = Array.Empty<HumanBodyCrossing>();
        SoldierView? view = View;
        MefCollisionMesh? mesh = Model?.CollisionMesh;
        if (view is null || mesh is null)
        {
            return false;
        }

        view.PlaceAt(playerFeetUnits, Matrix3f.FromEngineEulerAngles(0.0f, 0.0f, playerYaw));
        Matrix3f orientation = view.Orientation;
        Vector3f rightward = new(orientation.M12, orientation.M22, orientation.M32);
        crossings = HumanHitTest.CastMeshCrossings(
            origin,
            end,
            playerFeetUnits,
            rightward,
            mesh,
            view.Pose(),
            view.RootSample.Z);
        // Returns true whenever a view and mesh exist, even if no crossings were found.
        return true;
    }
}
