using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Igi1.Physics
{
    /// <summary>The range of motion one joint of the ragdoll can reach.</summary>
    /// <param name="SwingAxis">The direction the joint points in across the poses it was seen in, in the bone's own space.</param>
    /// <param name="SwingLimit">How far the joint turns away from that direction, in radians.</param>
    /// <param name="TwistLow">How far below zero a turn about the joint's own axis is seen, in radians - never positive.</param>
    /// <param name="TwistHigh">How far above zero a turn about the joint's own axis is seen, in radians - never negative.</param>
    /// <param name="BendAxis">The direction, across the joint's own axis, the joint's turns lean toward; zero when there is none.</param>
    public readonly record struct RagdollJointRange(
        Vector3f SwingAxis,
        float SwingLimit,
        float TwistLow,
        float TwistHigh,
        Vector3f BendAxis = default)
    {

    }

    /// <summary>
    /// Every joint limit one set of bone animations implies - how far and how a character's joints are seen to move.
    /// </summary>
    /// <remarks>
    /// Measured from the set it is given, from the rotation keys of every animation of the set, at each bone.
    /// </remarks>
    public sealed class RagdollLimits
    {
        /// <summary>How far past the poses it was measured in the joint is allowed to turn - half again as far.</summary>
        public const float Margin = 1.5f;
        /// <summary>The smallest swing a joint is given - eight degrees.</summary>
        public const float MinimumSwing = 0.13962634f;
        /// <summary>The widest swing a joint is given - a hundred degrees.</summary>
        public const float MaximumSwing = 100f * MathF.PI / 180f;
        /// <summary>How far a joint may twist - ninety degrees to either hand, a right angle.</summary>
        public const float MaximumTwist = MathF.PI / 2f;

        /// <summary>
        /// Indexed by skeleton bone; a slot is meaningful only where the matching entry of
        /// _measured is set.
        /// </summary>
        private readonly RagdollJointRange[] _ranges;
        private readonly bool[] _measured;

        /// <summary>
        /// Takes both arrays as given; Measure builds them at the skeleton's bone count, so they
        /// always have the same length.
        /// </summary>
        private RagdollLimits(
            RagdollJointRange[] ranges,
            bool[] measured)
        {
            _ranges = ranges;
            _measured = measured;
        }

        /// <summary>How many joints the set has a range for.</summary>
        public int BoneCount => _ranges.Length;

        /// <summary>Whether <paramref name="bone"/>'s range was measured, in which case <paramref name="range"/> is its limits.</summary>
        public bool TryGet( int bone ,out RagdollJointRange range )
        {
            // An out-of-range bone and a bone the set never turned both read as no range, so
            // callers need no separate bounds check.
            if ( bone < 0 || bone >= _ranges.Length || !_measured[ bone ] )
            {
                range = default;
                return false;
            }

            range = _ranges[ bone ];
            return true;
        }

        /// <summary>The limits <paramref name="set"/>'s animations imply, measured at every joint it animates.</summary>
        public static RagdollLimits Measure( BoneAnimationSet set )
        {
            ArgumentNullException.ThrowIfNull( set ,nameof( set ) );
            // Every per-bone array is sized by the skeleton; an animation with more bones than
            // this has its extra bones ignored.
            int boneCount = set.Skeleton.BoneCount;

            // Each bone's own axis, read off the skeleton's rest pose: the direction its children lie in.
            var axes = new Vector3f[ boneCount ];
            for ( int i = 0 ; i < boneCount ; i++ )
                axes[ i ] = AxisOf(
                    set.Skeleton,
                    i
                );

            // What the animations turn each joint by: the twist about its own axis, and where the axis ends up.
            var turn = new Vector3f[ boneCount ];
            var twistLow = new float[ boneCount ];
            var twistHigh = new float[ boneCount ];
            var seen = new int[ boneCount ];
            var scratch = new Vector3f[ boneCount ];

            // ...and the widest turn about any axis.
            var swing = new float[ boneCount ];
            // First pass: sums where the rest axis ends up under each key, tracks the twist
            // extremes, and keeps the widest turn per bone.
            foreach ( BoneAnimation animation in set.Animations )
            for ( int i = 0 ; i < Math.Min(
                      animation.BoneCount ,
                      boneCount
                  ) ;
                 i++ )
            {
                // Every key counts equally, so a long animation with many keys weighs more in the
                // summed directions than a short one.
                foreach ( BoneRotationKey key in animation.Rotations( i ) )
                {
                    var decomposed = Decompose(
                        key.Rotation ,
                        axes[ i ]
                    );
                    // The bends are unit vectors summed without weighting; normalizing the sum
                    // later gives their mean direction.
                    turn[ i ] += decomposed.Bend;
                    // twistLow and twistHigh start at zero, so the low bound never rises above
                    // zero and the high bound never falls below it.
                    twistLow[ i ] = MathF.Min(
                        twistLow[ i ] ,
                        decomposed.Angle
                    );
                    twistHigh[ i ] = MathF.Max(
                        twistHigh[ i ] ,
                        decomposed.Angle
                    );
                    seen[ i ]++;

                    // The turn as a rotation vector, taken the shorter way round.
                    var normalized = key.Rotation.Normalized();
                    // A quaternion and its negation are the same rotation; flipping to
                    // non-negative W keeps the angle from Atan2 within pi, the shorter way round.
                    var normalized2 = normalized.W < 0f ?
                        new Quaternion32(
                            -normalized.X,
                            -normalized.Y,
                            -normalized.Z,
                            -normalized.W
                        ) :
                        normalized;
                    // Near the identity the vector part vanishes and dividing by its length would
                    // blow up, so such keys add nothing to the rotation vector.
                    float extent = normalized2.Vector.Length;
                    if ( extent > 1E-06f )
                        scratch[ i ] += normalized2.Vector * (2f * MathF.Atan2(
                                                                   extent ,
                                                                   normalized2.W
                                                               ) / extent);

                    // How far the turn carried the joint, about any axis.
                    float cosine = MathF.Abs(normalized.W);
                    swing[ i ] = MathF.Max(
                        swing[ i ] ,
                        2f * MathF.Acos(Math.Clamp(
                                            cosine ,
                                            -1f ,
                                            1f
                                        ))
                    );
                }
            }

            // Where each joint points in the poses it was seen in: the anchor of its limits.
            var axisOf = new Vector3f[ boneCount ];
            var bend = new float[ boneCount ];
            var measured = new bool[ boneCount ];
            for ( int i = 0 ; i < boneCount ; i++ )
            {
                // A joint the set never turns keeps its rest axis and is not measured.
                measured[ i ] = seen[ i ] > 0 && turn[ i ].LengthSquared > 0f;
                axisOf[ i ] = measured[ i ] ?
                    turn[ i ].Normalized() :
                    axes[ i ];
            }

            // ...and how far the poses strayed from that direction.
            foreach ( BoneAnimation animation in set.Animations )
            for ( int i = 0 ; i < Math.Min(
                      animation.BoneCount ,
                      boneCount
                  ) ;
                 i++ )
                if ( measured[ i ] )
                    foreach ( BoneRotationKey key in animation.Rotations( i ) )
                    {
                        var decomposed = Decompose( key.Rotation , axes[ i ] );
                        // The clamp guards against a dot product of unit vectors drifting just
                        // past 1 and turning Acos into NaN.
                        float strayed = MathF.Acos( Math.Clamp(
                            Vector3f.Dot( axisOf[ i ] , decomposed.Bend ) ,
                            -1f ,
                            1f ) );
                        // This stray angle is kept in bend, and the swing limit built below
                        // comes from it.
                        bend[ i ] = MathF.Max( bend[ i ] , strayed );
                    }

            var limits = new RagdollJointRange[ boneCount ];
            // The margin is applied before clamping, so a 4 degree swing becomes 6, then is raised
            // to the 8 degree floor; an 80 degree swing becomes 120, then is cut to 100.
            for ( int i = 0 ; i < boneCount ; i++ )
                limits[ i ] = new RagdollJointRange(
                    axisOf[ i ] ,
                    Math.Clamp(
                        bend[ i ] * Margin ,
                        MinimumSwing ,
                        MaximumSwing
                    ) ,
                    Math.Clamp(
                        twistLow[ i ] * Margin ,
                        -MaximumTwist ,
                        0f
                    ) ,
                    Math.Clamp(
                        twistHigh[ i ] * Margin ,
                        0f ,
                        MaximumTwist
                    ) ,
                    BendOf(
                        scratch[ i ] ,
                        axes[ i ]
                    )
                );

            return new(
                limits ,
                measured
            );
        }

        /// <summary>The direction <paramref name="bone"/> points - from its joint toward its children in the rest pose.</summary>
        public static Vector3f AxisOf( BoneSkeleton skeleton ,
                                       int bone )
        {
            ArgumentNullException.ThrowIfNull(
                skeleton ,
                nameof( skeleton )
            );
            var direction = Vector3f.Zero;
            int children = 0;
            // Scans the whole skeleton for children, so each call costs time in proportion to the
            // bone count.
            for ( int i = 0 ; i < skeleton.BoneCount ; i++ )
                if ( skeleton.Parents[ i ] == bone )
                {
                    // Child offsets are summed without weighting, so a bone with several children
                    // points toward their combined offset.
                    direction += skeleton.RestTranslations[ i ];
                    children++;
                }

            // A bone whose children's offsets cancel falls back to UnitZ, just as a leaf does.
            return children > 0 && direction.LengthSquared > 0f ?
                direction.Normalized() :
                // A leaf bone: no child to point at.
                Vector3f.UnitZ;
        }

        /// <summary>The part of <paramref name="turn"/> across <paramref name="axis"/>, as a direction; zero when there is none.</summary>
        private static Vector3f BendOf( Vector3f turn ,
                                        Vector3f axis )
        {
            var bend = turn - axis * Vector3f.Dot(
                           turn ,
                           axis
                       );
            // A threshold avoids normalizing a near-zero remainder into a direction that is mostly
            // rounding noise.
            return bend.LengthSquared > 1E-06f ?
                bend.Normalized() :
                Vector3f.Zero;
        }

        /// <summary>
        /// The angle a turn carries about an axis, and where the axis points afterwards.
        /// </summary>
        /// <remarks>
        /// The angle is the turn's twist about the axis, wrapped into the range from minus pi to pi; the direction is the axis
        /// rotated by the turn.
        /// </remarks>
        public static (float Angle, Vector3f Bend) Decompose(
            Quaternion32 rotation ,
            Vector3f axis )
        {
            var normalized = rotation.Normalized();
            // The vector part projected on the axis gives the twist; this assumes axis is a unit
            // vector, which AxisOf and the normalized means supply.
            float parallel = normalized.X * axis.X +
                             normalized.Y * axis.Y +
                             normalized.Z * axis.Z;
            float angle = 2f * MathF.Atan2(
                                parallel ,
                                normalized.W
                            );
            // W may be negative here, so 2 * Atan2 can reach nearly plus or minus 2 pi; one wrap
            // brings it back into plus or minus pi.
            if ( angle > MathF.PI )
                angle -= 2f * MathF.PI;
            else if ( angle < -MathF.PI )
                angle += 2f * MathF.PI;

            var matrix = BonePose.ToMatrix(
                normalized
            );
            // The axis multiplied by the rotation matrix; this gives where the rotated axis points
            // only if BonePose.ToMatrix uses the column-vector convention.
            var twisted = new Vector3f(
                matrix.M11 * axis.X + matrix.M12 * axis.Y + matrix.M13 * axis.Z ,
                matrix.M21 * axis.X + matrix.M22 * axis.Y + matrix.M23 * axis.Z ,
                matrix.M31 * axis.X + matrix.M32 * axis.Y + matrix.M33 * axis.Z
            );
            return (
                angle ,
                twisted.LengthSquared > 0f ? twisted.Normalized() : axis
            );
        }
    }
}
