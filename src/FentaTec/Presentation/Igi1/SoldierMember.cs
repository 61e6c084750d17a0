using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Igi1;
using FentaTec.Game.Player;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1;

/// <summary>One drawn member: recorded soldier token, its dynamic mesh and its held weapon.</summary>
#pragma warning disable IDE0032 // mutable cached state
internal sealed class SoldierMember(FentaTec.Game.Igi1.Ai.SoldierAgent agent, MeshHandle mesh)
{
    public ShadowGround ShadowGround;

    // The shootable carrier — created lazily by `SoldierHitTesting.Bodies`.
    public IShootableBody? Body { get; set; }
    public SoldierAgent Agent { get; } = agent;
    public MeshHandle Mesh { get; set; } = mesh;
    public SoldierHeldWeapon? Weapon { get; set; }

    // The carried-weapon carrier's own mesh.
    public SoldierHeldWeapon? CarriedWeapon { get; set; }
    /// <summary>
    /// One array, reused across frames to avoid per-frame allocation.
    /// </summary>
    public Vertex3D[]? SkinScratch { get; set; } // one group's posed column — reused, sized to the largest

    // The lower-LOD mesh the member is swapped to at a distance — a matching-sized mesh of the
    // level's model, posed like the body's.
    public int Level { get; set; }
    public MeshHandle LevelMesh { get; set; }
    public Vertex3D[]? LevelScratch { get; set; }
    /// <summary>
    /// Holds at most two poses; Queue keeps the two newest.
    /// </summary>
    public BonePose[] LevelDeferredPoses { get; } = new BonePose[2]; // poses queued for the level mesh's next flush
    public int LevelDeferredPoseCount { get; set; }
    public BonePose? DrawnPose { get; set; }
    // The posed column the renderer skinned with this frame; the hit test reuses it, together
    // with the previous one, instead of evaluating the pose again.
    public BonePose? SkinnedPose { get; set; }
    public BonePose? PreviousSkinnedPose { get; set; }
    public PoseUploadLatch PoseUploads { get; } = new(); // the pose latch's one consumption per upload
    public BonePose[] DeferredPoses { get; } = new BonePose[2]; // fetches' positions, answered by later skins
    public int DeferredPoseCount { get; set; }

    // The member's corpse rig.
    public RagdollBody? Ragdoll { get; set; }

    public bool PoseFlippedSinceFrame { get; set; }

    // The last server tick's state — the interpolation's previous endpoints.
    public bool HasTickState { get; set; }
    public Vector3d TickWhere { get; set; }
    public Vector3d PrevTickWhere { get; set; }
    public Matrix3f TickOrientation { get; set; }
    public float TickFacing { get; set; }
    public float PrevTickFacing { get; set; }

    // The member's own weapon's last server tick, interpolated with the rest.
    public bool HasHandState { get; set; }
    public Vector3f TickHandPosition { get; set; }
    public Vector3f PrevTickHandPosition { get; set; }
    public Matrix3f TickHandRotation { get; set; } = Matrix3f.Identity;
    public Matrix3f PrevTickHandRotation { get; set; } = Matrix3f.Identity;

    // The drawn presentation state — where the body was last drawn; the shot test reads it.
    public bool HasFrameState { get; set; }
    public Vector3d DrawnWhere { get; set; }
    public Matrix3f DrawnOrientation { get; set; } = Matrix3f.Identity;

    // The previously drawn `(where, orientation)` endpoint.
    public (Vector3d Where, Matrix3f Orientation)? PreviousDrawn { get; set; }

    // The time-blend factor for presentation (0 = `PreviousDrawn`, 1 = `DrawnWhere`).
    public float PoseBlend { get; set; }
    public float PreviousPoseBlend { get; set; }
    public bool NoHistoryThisFrame { get; set; }

    public ISoldierBody? Styled { get; set; } // a mod's wrapped silhouette, or null ⇔ flat path
    /// <summary>
    /// Kept so a mod body that keeps failing warns once instead of every frame.
    /// </summary>
    public bool StyleFailed { get; set; } // warning emitted once — later failures are debug
    public bool StyleDeclined { get; set; } // the negotiation's "no" — settled, not re-asked

    // The weapon's per-frame render state.
    public bool HasWeaponFrameState { get; set; }
    public Vector3d DrawnWeaponOrigin { get; set; }
    public Matrix3f DrawnWeaponRotation { get; set; } = Matrix3f.Identity;

    // The previously drawn weapon pair.
    public (Vector3d Origin, Matrix3f Rotation)? PreviousWeapon { get; set; }
}
#pragma warning restore IDE0032
