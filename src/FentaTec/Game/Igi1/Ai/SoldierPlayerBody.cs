using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

// The soldier body that stands in for the player: it plays his climb
// animations and takes the shots aimed at him.
internal sealed class SoldierPlayerBody
{
    public SoldierView? View { get; set; }
    public SoldierBodyModel? Model { get; set; }
    public bool Climbing { get; set; }
    public bool Shown { get; set; }
    public bool Following { get; set; }
    public bool SuppressRootHeight { get; set; }
    public double RootHeightAtStart { get; set; }
    public int UpperBodySequence { get; set; } = -1;

    /// <summary>
    /// Only locomotion states 42 and 43 count as wire animations.
    /// </summary>
    public static bool IsWireAnimation(int animation) =>
        animation == HumanLocomotionStates.For(42).AnimationId ||
        animation == HumanLocomotionStates.For(43).AnimationId;

    // Ends a follow and lets go of the upper body.
    public void HideFollowing()
    {
        // When no follow is running, the upper body is left as it is.
        if (!Following)
            return;
        Following = false;
        UpperBodySequence = -1;
        View?.ReleaseUpperBody();
    }

    public void StartTraversalAnimation(SoldierView view, int animation, bool loops,
        bool backwards, bool paused, bool suppressRootHeight)
    {
        Climbing = true;
        SuppressRootHeight = suppressRootHeight;
        // Igi1Player writes the task position and facing as authored data; this
        // keeps only the body animation that moves the mesh.
        view.StartLadderAnimation(animation, loops, backwards, paused);
        // Sampled after the animation starts, so the baseline is the new sequence's first root
        // height.
        RootHeightAtStart = view.RootSample.Z;
    }

    // What the third-person camera looks at: the feet the body reached, not
    // the authored data.
    public Vector3d InteractionCameraFeet(Vector3d taskPosition)
    {
        if (View is not { } view || SuppressRootHeight)
            return taskPosition;

        // Only the rise since the climb began is added: a root of 10 at the start and 4106 now
        // lifts the feet by 4096 units (1 m).
        return new Vector3d(taskPosition.X, taskPosition.Y,
            taskPosition.Z + view.RootSample.Z - RootHeightAtStart);
    }

    public void HideClimbing()
    {
        Climbing = false;
        // Reset so a later climb measures from its own start.
        RootHeightAtStart = 0d;
    }

    public bool TryHitPlayerBody(Vector3d origin, Vector3d end, Vector3d playerFeetUnits,
        float playerYaw, out HumanHit hit)
    {
        hit = default;
        if (View is not { } view || Model?.CollisionMesh is not { } mesh)
            return false;

        // The view is moved onto the player before the cast so the pose matches where he stands;
        // this repositions the view as a side effect.
        view.PlaceAt(playerFeetUnits, CastFacing(view, playerYaw));
        var facing = view.Orientation;
        // The orientation's second column is taken as the body's forward direction.
        var forward = new Vector3f(facing.M12, facing.M22, facing.M32);
        return HumanHitTest.TryCastMesh(origin, end, playerFeetUnits, forward,
            mesh, view.Pose(), CastRootHeight(view), out hit);
    }

    private static Matrix3f BodyFacing(float playerYaw) =>
        Matrix3f.FromEngineEulerAngles(0f, 0f, -playerYaw);

    /// <summary>
    /// During a climb the animation's facing is kept; otherwise the body turns to the player's yaw.
    /// </summary>
    private Matrix3f CastFacing(SoldierView view, float playerYaw) =>
        Climbing ? view.Orientation : BodyFacing(playerYaw);

    // The climb sequences author the body's position on the ladder, so adding
    // the root sample again would raise the collision body above the mesh.
    private double CastRootHeight(SoldierView view) =>
        Climbing && SuppressRootHeight ? 0d : view.RootSample.Z;

    // The same pose, cast for every body part the shot crosses (HumanHitTest).
    public bool TryCastPlayerBody(Vector3d origin, Vector3d end, Vector3d playerFeetUnits,
        float playerYaw, out System.Collections.Generic.IReadOnlyList<HumanBodyCrossing> crossings)
    {
        // On failure the result is an empty list, never null.
        crossings = System.Array.Empty<HumanBodyCrossing>();
        if (View is not { } view || Model?.CollisionMesh is not { } mesh)
            return false;

        view.PlaceAt(playerFeetUnits, CastFacing(view, playerYaw));
        var facing = view.Orientation;
        var forward = new Vector3f(facing.M12, facing.M22, facing.M32);
        crossings = HumanHitTest.CastMeshCrossings(origin, end, playerFeetUnits, forward,
            mesh, view.Pose(), CastRootHeight(view));
        return true;
    }

    // A partner's body is the same soldier model in the stand-in's current pose, cast where the
    // partner stands and turned to his yaw; the stand-in view itself is not moved.
    public bool TryCastPartnerBody(Vector3d origin, Vector3d end, Vector3d partnerFeetUnits,
        float partnerYaw, out System.Collections.Generic.IReadOnlyList<HumanBodyCrossing> crossings)
    {
        crossings = System.Array.Empty<HumanBodyCrossing>();
        if (View is not { } view || Model?.CollisionMesh is not { } mesh)
            return false;

        var facing = BodyFacing(partnerYaw);
        var forward = new Vector3f(facing.M12, facing.M22, facing.M32);
        crossings = HumanHitTest.CastMeshCrossings(origin, end, partnerFeetUnits, forward,
            mesh, view.Pose(), view.RootSample.Z);
        return true;
    }
}
