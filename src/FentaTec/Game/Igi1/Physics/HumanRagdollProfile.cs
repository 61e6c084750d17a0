using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// The default humanoid skeleton as physics data. It lists which bones carry a physics body and each
/// body's share of the total mass. It also gives each body's shape axis and the joint that ties it to
/// its parent.
/// </summary>
public static class HumanRagdollProfile
{
    /// <summary>The number of bones in the hierarchy.</summary>
    public const int BoneCount = 33;

    // Bone indices into that hierarchy.
    public const int Pelvis = 0;
    /// <summary>
    /// UpperSpine has no body of its own. The chest body is jointed straight to Spine through the
    /// waist and chest specs, so UpperSpine moves only with its neighbours.
    /// </summary>
    public const int Spine = 1;
    public const int UpperSpine = 2;
    public const int Chest = 3;
    public const int Head = 4;
    public const int LeftUpperArm = 8;
    public const int LeftForearm = 9;
    public const int LeftHand = 10;
    public const int RightUpperArm = 14;
    public const int RightForearm = 15;
    public const int RightHand = 16;
    public const int LeftThigh = 23;
    public const int LeftShin = 24;
    public const int LeftFoot = 25;
    public const int RightThigh = 28;
    public const int RightShin = 29;
    public const int RightFoot = 30;

    /// <summary>
    /// Whether <paramref name="skeleton"/> is the hierarchy this profile is written against. That means
    /// it has the same bone count and the same parent for every bone.
    /// </summary>
    public static bool Matches(FentaTec.Formats.Animation.BoneSkeleton skeleton)
    {
        // Only the bone count and parent indices are compared; bone names are never checked, so a
        // skeleton with renamed bones still matches.
        ArgumentNullException.ThrowIfNull(skeleton);
        if (skeleton.BoneCount != BoneCount)
        {
            return false;
        }

        // Safe to index skeleton.Parents up to BoneCount only because the count check above has
        // passed; Parents here holds exactly 33 entries.
        for (var i = 0; i < BoneCount; i++)
        {
            if (skeleton.Parents[i] != Parents[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A bone's conventional name, for diagnostics; the index itself for an out-of-range one.</summary>
    public static string NameOf(int bone) => bone >= 0 && bone < Names.Length
        ? Names[bone]
        : bone.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Builds the profile: one body per listed bone, each with the joint to its parent.</summary>
    public static RagdollProfile Create()
    {
        // A ball at the hip with its own side swing. Its flex range follows the bend of the coupled knee.
        static RagdollJointSpec Hip(int shin)
        {
            return Ball(65f, 25f) with
            {
                SwingSide = Radians(20f),
                Tone = 0.35f,
                // Links the hip to its own side's shin so the flex limit can move between FlexStraight
                // (75°) and FlexBent (115°) as that knee bends.
                CoupledKnee = shin,
                FlexStraight = Radians(75f),
                FlexBent = Radians(115f),
            };
        }

        Vector3f backward = new(0f, -1f, 0f);
        Vector3f forward = new(0f, 1f, 0f);
        // The pelvis is the root, so its joint has zero limits and no coupled knee (-1); it only
        // fills the slot that pairs with the root body.
        RagdollJointSpec root = new(
            RagdollJointKind.Ball,
            0f,
            0f,
            0f,
            0f,
            0f,
            default,
            1f,
            -1,
            0f,
            0f,
            0f,
            0f);
        // Slump is set only on the spine joints, so it applies to the waist, chest and neck and to
        // no limb.
        RagdollJointSpec waist = Ball(20f, 12f) with { Tone = 0.8f, Slump = Radians(15f) };
        RagdollJointSpec chest = Ball(15f, 15f) with { Tone = 1f, Slump = Radians(12f) };
        RagdollJointSpec neck = Ball(40f, 45f) with { Tone = 0.6f, Slump = Radians(35f) };
        // One spec value is reused for both sides. Every side-specific setting must go through a
        // helper such as Hip that builds a separate value per side.
        RagdollJointSpec shoulder = Ball(85f, 60f) with { Tone = 0.5f };
        // The elbow and knee hinges allow a few degrees past straight (-5° and -3°) and bend in
        // opposite directions: forward for the elbow, backward for the knee.
        RagdollJointSpec elbow = Hinge(-5f, 145f, forward) with { Tone = 0.4f };
        RagdollJointSpec wrist = Ball(55f, 40f) with { Tone = 0.3f };
        RagdollJointSpec knee = Hinge(-3f, 140f, backward) with { Tone = 0.7f };
        RagdollJointSpec ankle = Ball(30f, 12f) with { Tone = 0.5f };

        // Mass shares sum to 1.0: trunk 0.142+0.139+0.216, head 0.081, each arm 0.05, each leg
        // 0.161. Keep the sum at 1 when retuning one body.
        var rows = new (RagdollBodySpec Body, RagdollJointSpec Joint)[]
        {
            (new RagdollBodySpec(Pelvis, "pelvis", 0.142, RagdollShapeAxis.Across), root),
            (new RagdollBodySpec(Spine, "abdomen", 0.139, RagdollShapeAxis.Across), waist),
            (new RagdollBodySpec(Chest, "chest", 0.216, RagdollShapeAxis.Across), chest),
            (new RagdollBodySpec(Head, "head", 0.081, RagdollShapeAxis.Upright), neck),
            (new RagdollBodySpec(LeftUpperArm, "L upper arm", 0.028, RagdollShapeAxis.AlongBone), shoulder),
            (new RagdollBodySpec(LeftForearm, "L forearm", 0.016, RagdollShapeAxis.AlongBone), elbow),
            (new RagdollBodySpec(LeftHand, "L hand", 0.006, RagdollShapeAxis.AlongBone), wrist),
            (new RagdollBodySpec(RightUpperArm, "R upper arm", 0.028, RagdollShapeAxis.AlongBone), shoulder),
            (new RagdollBodySpec(RightForearm, "R forearm", 0.016, RagdollShapeAxis.AlongBone), elbow),
            (new RagdollBodySpec(RightHand, "R hand", 0.006, RagdollShapeAxis.AlongBone), wrist),
            (new RagdollBodySpec(LeftThigh, "L thigh", 0.100, RagdollShapeAxis.AlongBone), Hip(LeftShin)),
            (new RagdollBodySpec(LeftShin, "L shin", 0.0465, RagdollShapeAxis.AlongBone), knee),
            (new RagdollBodySpec(LeftFoot, "L foot", 0.0145, RagdollShapeAxis.AlongBone), ankle),
            (new RagdollBodySpec(RightThigh, "R thigh", 0.100, RagdollShapeAxis.AlongBone), Hip(RightShin)),
            (new RagdollBodySpec(RightShin, "R shin", 0.0465, RagdollShapeAxis.AlongBone), knee),
            (new RagdollBodySpec(RightFoot, "R foot", 0.0145, RagdollShapeAxis.AlongBone), ankle),
        };

        return new RagdollProfile(
            [.. rows.Select(row => row.Body)],
            [.. rows.Select(row => row.Joint)],
            Names,
            true);
    }

    /// <summary>
    /// Example: Radians(90f) gives about 1.5708 (π/2).
    /// </summary>
    private static float Radians(float degrees) => degrees * MathF.PI / 180f;

    // A ball joint with a swing cone and a symmetric twist about the bone, both in degrees.
    private static RagdollJointSpec Ball(float swing, float twist) => new(
        RagdollJointKind.Ball,
        Radians(swing),
        -Radians(twist),
        Radians(twist),
        0f,
        0f,
        default,
        1f,
        -1,
        0f,
        0f,
        0f,
        0f);

    // A hinge opening low..high degrees. `toward` is its bend direction: the knee's points back and the
    // elbow's forward.
    private static RagdollJointSpec Hinge(float low, float high, Vector3f toward) => new(
        RagdollJointKind.Hinge,
        0f,
        0f,
        0f,
        Radians(low),
        Radians(high),
        toward,
        1f,
        -1,
        0f,
        0f,
        0f,
        0f);

    // Each bone's parent index; -1 for the root.
    private static readonly int[] Parents =
    [
        -1, 0, 1, 2, 3, 4, 4, 6,
        3, 8, 9, 10, 11, 12, 3, 14, 15, 16, 17, 18,
        1, 20, 21, 0,
        23, 24, 25, 26, 0, 28, 29, 30, 31,
    ];

    /// <summary>
    /// The bone names, the conventional ones of this hierarchy.
    /// </summary>
    private static readonly string[] Names =
    [
        "pelvis", "spine", "upper spine", "chest", "head", "head tip", "jaw", "jaw tip",
        "L upper arm", "L forearm", "L hand", "L fingers", "L fingers 2", "L finger tip",
        "R upper arm", "R forearm", "R hand", "R fingers", "R fingers 2", "R finger tip",
        "gun chain 1", "gun chain 2", "gun hand",
        "L thigh", "L shin", "L foot", "L toes", "L toe tip",
        "R thigh", "R shin", "R foot", "R toes", "R toe tip",
    ];
}
