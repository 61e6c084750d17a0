using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi1.Physics
{
    /// <summary>One body of the ragdoll: the bone it is built on, and how it is shaped.</summary>
    /// <param name="Bone">The skeleton bone the body is built on.</param>
    /// <param name="Name">A short name, for diagnostics.</param>
    /// <param name="MassFraction">The body's share of the character's mass.</param>
    /// <param name="Axis">The axis the body's shape runs along.</param>
    public readonly record struct RagdollBodySpec(
        int Bone,
        string Name,
        double MassFraction,
        RagdollShapeAxis Axis);

    /// <summary>One joint of the ragdoll: the bone it joins to its parent body, and the range it is allowed.</summary>
    /// <param name="Kind">The joint's kind.</param>
    /// <param name="Swing">How far the joint may turn away from its parent's axis, in radians.</param>
    /// <param name="TwistLow">How far below zero it may twist about its own axis, in radians - never positive.</param>
    /// <param name="TwistHigh">How far above zero it may twist about its own axis, in radians - never negative.</param>
    /// <param name="BendLow">How far below zero the joint may turn in the direction of <paramref name="BendToward"/>: zero for a
    /// hinge that bends one way.</param>
    /// <param name="BendHigh">How far above zero it may turn in the direction of <paramref name="BendToward"/> - never negative.</param>
    /// <param name="BendToward">The direction, across the joint's axis, the joint bends in.</param>
    public readonly record struct RagdollJointSpec(
        RagdollJointKind Kind ,
        float Swing ,
        float TwistLow ,
        float TwistHigh ,
        float BendLow = 0f ,
        float BendHigh = 0f ,
        Vector3f BendToward = default ,
        float Tone = 1f ,
        int CoupledKnee = -1 ,
        float FlexStraight = 0f ,
        float FlexBent = 0f ,
        float SwingSide = 0f ,
        float Slump = 0f );

    /// <summary>
    /// The ragdoll one sort of character is built out of: its bodies and the joints between them.
    /// </summary>
    public sealed partial class RagdollProfile
    {
        private readonly string[] _boneNames;

        /// <summary>Assembles a profile: <paramref name="bodies"/> and <paramref name="joints"/> correspond by index.</summary>
        public RagdollProfile(
            IReadOnlyList<RagdollBodySpec> bodies ,
            IReadOnlyList<RagdollJointSpec> joints ,
            IReadOnlyList<string> boneNames ,
            bool isHuman )
        {
            ArgumentNullException.ThrowIfNull(
                bodies ,
                nameof( bodies )
            );
            ArgumentNullException.ThrowIfNull(
                joints ,
                nameof( joints )
            );
            ArgumentNullException.ThrowIfNull(
                boneNames ,
                nameof( boneNames )
            );
            // Bodies and joints are matched by index, so their counts must agree; an empty profile
            // is rejected.
            if ( bodies.Count == 0 || joints.Count != bodies.Count )
                throw new ArgumentException( "A profile needs at least one body and exactly one joint per body." );

            // The lists are copied, so later changes to the caller's lists do not reach the
            // profile.
            Bodies = [.. bodies];
            Joints = [.. joints];
            // Bone names are not checked against the bodies, which is why BoneName falls back to
            // the index.
            _boneNames = boneNames.ToArray();
            IsHuman = isHuman;
        }

        /// <summary>The bodies.</summary>
        public IReadOnlyList<RagdollBodySpec> Bodies { get; }

        /// <summary>The joints, one per body.</summary>
        public IReadOnlyList<RagdollJointSpec> Joints { get; }

        /// <summary>Whether the profile is the human one.</summary>
        public bool IsHuman { get; }

        /// <summary>The name of a skeleton bone; its index when the bone is out of range.</summary>
        public string BoneName( int bone )
        {
            return bone >= 0 && bone < _boneNames.Length ?
                _boneNames[ bone ] :
                bone.ToString( System.Globalization.CultureInfo.InvariantCulture );
        }

        /// <summary>The profile a character with this skeleton is built with.</summary>
        /// <remarks>
        /// The human profile when the skeleton matches it; otherwise one built from the skeleton itself.
        /// </remarks>
        public static RagdollProfile For( BoneSkeleton skeleton )
        {
            // The human layout is preferred whenever the skeleton matches it; the generic build is
            // used only as a fallback.
            return HumanRagdollProfile.Matches( skeleton ) ?
                HumanRagdollProfile.Create() :
                Generic( skeleton );
        }

        /// <summary>
        /// The profile read off a skeleton that is not the human one: a body on every bone, each
        /// shaped along its bone with its mass from its volume, and a ball joint to its parent with
        /// the default swing and twist (a measured range replaces them where the model has one).
        /// </summary>
        private static RagdollProfile Generic( BoneSkeleton skeleton )
        {
            ArgumentNullException.ThrowIfNull( skeleton );
            var bodies = new RagdollBodySpec[ skeleton.BoneCount ];
            var joints = new RagdollJointSpec[ skeleton.BoneCount ];
            var names = new string[ skeleton.BoneCount ];
            for ( int bone = 0; bone < skeleton.BoneCount; bone++ )
            {
                names[ bone ] = bone.ToString( System.Globalization.CultureInfo.InvariantCulture );
                // A NaN fraction hands the masses to the bodies' volumes.
                bodies[ bone ] = new RagdollBodySpec( bone, names[ bone ], double.NaN, RagdollShapeAxis.AlongBone );
                // The root's joint only fills the slot that pairs with the root body.
                joints[ bone ] = skeleton.Parents[ bone ] == BoneSkeleton.NoParent ?
                    new RagdollJointSpec( RagdollJointKind.Ball, 0f, 0f, 0f ) :
                    new RagdollJointSpec( RagdollJointKind.Ball, RagdollSkeleton.DefaultSwingLimit,
                        -RagdollSkeleton.DefaultTwistLimit, RagdollSkeleton.DefaultTwistLimit );
            }

            return new RagdollProfile( bodies, joints, names, isHuman: false );
        }
    }
}
