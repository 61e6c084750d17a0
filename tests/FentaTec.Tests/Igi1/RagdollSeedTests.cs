/*
 * Seeds a RagdollBody from a pose evaluated on a bone skeleton and checks that reading the pose
 * back gives every bone's position and rotation turned by the facing matrix, with the origin kept
 * as given. A pose evaluated on a different skeleton is refused with ArgumentException.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Physics;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A ragdoll seeded from a dying soldier's pose, as the soldier frames seed it at a death.
/// </summary>
public sealed class RagdollSeedTests
{
    [Fact]
    public void A_seeded_ragdoll_reads_back_the_pose_it_was_seeded_from_turned_by_the_facing()
    {
        // A chain of three bones, the middle one bent, standing at an origin and facing a quarter turn.
        var skeleton = BoneSkeleton.Create([BoneSkeleton.NoParent, 0, 1],
            [Vector3f.Zero, new Vector3f(0, 0, 2000), new Vector3f(0, 0, 2000)]);
        RagdollSkeleton rig = RagdollSkeleton.Build(skeleton);
        BonePose pose = BonePose.Evaluate(skeleton,
            [Quaternion32.Identity, Quaternion32.FromAxisAngle(Vector3f.UnitX, 0.5f), Quaternion32.Identity]);
        // A quarter turn about Z moves Y offsets onto X, so bones pushed off the Z axis by the
        // middle bend read back at different positions than the unturned pose, and the check fails
        // if no facing is applied.
        Matrix3f facing = Matrix3f.RotationZ(MathF.PI / 2);
        var origin = new Vector3d(1000, 2000, 3000);

        RagdollBody body = RagdollBody.Seed(rig, pose, origin, facing, null, 0);

        Assert.Equal(origin, body.Origin);
        BonePose read = body.Pose();
        for (int bone = 0; bone < skeleton.BoneCount; bone++)
        {
            // Positions are compared to one decimal place; for rotations only the M21 and M32
            // entries are checked, to three places.
            Vector3f expected = facing.Rotate(pose.Positions[bone]);
            Assert.Equal(expected.X, read.Positions[bone].X, 1);
            Assert.Equal(expected.Y, read.Positions[bone].Y, 1);
            Assert.Equal(expected.Z, read.Positions[bone].Z, 1);
            // The expected rotation puts the facing on the left, applied after the bone's own
            // rotation.
            Matrix3f turned = facing * pose.Rotations[bone];
            Assert.Equal(turned.M21, read.Rotations[bone].M21, 3);
            Assert.Equal(turned.M32, read.Rotations[bone].M32, 3);
        }
    }

    [Fact]
    public void A_pose_of_another_skeleton_is_refused()
    {
        var skeleton = BoneSkeleton.Create([BoneSkeleton.NoParent, 0], [Vector3f.Zero, new Vector3f(0, 0, 2000)]);
        var other = BoneSkeleton.Create([BoneSkeleton.NoParent], [Vector3f.Zero]);
        BonePose pose = BonePose.Evaluate(other, [Quaternion32.Identity]);

        // The pose has one bone while the rig is built from a two-bone skeleton.
        Assert.Throws<ArgumentException>(() =>
            RagdollBody.Seed(RagdollSkeleton.Build(skeleton), pose, Vector3d.Zero, Matrix3f.Identity, null, 0));
    }
}
