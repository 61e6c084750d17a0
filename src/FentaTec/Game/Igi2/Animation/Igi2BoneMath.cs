using System;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Animation;

/// <summary>
/// The per-bone arithmetic: the quaternion product, the tilt about X, the parent-relative
/// turn, the renormalisation, and the hierarchy update that folds one rig into the buffers.
/// Every intermediate is kept at <see cref="X87Single"/> and rounded at each store.
/// </summary>
public static class Igi2BoneMath
{
    /// <summary>The count of pending multiplications past which a bone renormalises.</summary>
    public const int RenormaliseOps = 1000;

    /// <summary>The quaternion product a ⊗ b.</summary>
    public static Quaternion32 Multiply(Quaternion32 a, Quaternion32 b)
    {
        // The product is built from eight partial products in a fixed order; rearranging the terms
        // changes the rounding, so results would no longer match bit for bit.
        X87Single m3 = ((X87Single)a.Z - (X87Single)a.Y) * ((X87Single)b.Y - (X87Single)b.Z);
        X87Single m4 = ((X87Single)b.Y + (X87Single)b.Z) * ((X87Single)a.W - (X87Single)a.X);
        X87Single m5 = ((X87Single)a.Z + (X87Single)a.Y) * ((X87Single)b.W - (X87Single)b.X);
        // m6 and m8 are rounded to float here, while the other terms keep their extended
        // precision.
        float m6 = (((X87Single)b.Y + (X87Single)b.X) * ((X87Single)a.Z + (X87Single)a.X)).F;
        X87Single m7 = ((X87Single)b.W - (X87Single)b.Z) * ((X87Single)a.W + (X87Single)a.Y);
        X87Single m1 = ((X87Single)a.W - (X87Single)a.Y) * ((X87Single)b.W + (X87Single)b.Z);
        X87Single sum1 = m1 + m7 + (X87Single)m6;
        float m8 = ((((X87Single)a.Z - (X87Single)a.X) * ((X87Single)b.X - (X87Single)b.Y) + sum1) * (X87Single)0.5f).F;
        return new Quaternion32(
            (((X87Single)a.X + (X87Single)a.W) * ((X87Single)b.W + (X87Single)b.X) + (X87Single)m8 - sum1).F,
            ((X87Single)m8 + m4 - m1).F,
            ((X87Single)m8 + m5 - m7).F,
            ((X87Single)m8 + m3 - (X87Single)m6).F);
    }

    /// <summary>Tilts bone <paramref name="bone"/>'s orientation about the local X axis by <paramref
    /// name="angle"/> radians, counting the operation and renormalising once the count passes
    /// <see cref="RenormaliseOps"/>.</summary>
    public static void TiltAboutX(Igi2BoneBuffer bones, int bone, X87Single angle)
    {
        ArgumentNullException.ThrowIfNull(bones);
        // Rotating by an angle about X uses the half angle, so the rotation quaternion is
        // (sin(half), 0, 0, cos(half)) and multiplies in on the right.
        X87Single half = angle * (X87Single)0.5f;
        X87Single sin = (X87Single)Math.Sin(half.Value);
        X87Single cos = (X87Single)Math.Cos(half.Value);
        Quaternion32 q = bones.Orientations[bone];
        // These terms multiply by the zero Y and Z parts of the rotation; they are still computed
        // so that the rounding sequence stays the same as in Multiply.
        float m3 = (((X87Single)q.Y - (X87Single)q.Z) * (X87Single)0f).F;
        float m5 = (((X87Single)q.W - (X87Single)q.X) * (X87Single)0f).F;
        float m1 = (((X87Single)q.X + (X87Single)q.Y) * sin).F;
        float m4 = (((X87Single)q.W - (X87Single)q.Z) * cos).F;
        X87Single m8 = ((X87Single)q.Z + (X87Single)q.W) * cos;
        X87Single sum1 = (X87Single)m4 + m8 + (X87Single)m1;
        float a1 = ((((X87Single)q.X - (X87Single)q.Y) * -sin + sum1) * (X87Single)0.5f).F;
        q = new Quaternion32(
            (((X87Single)q.X + (X87Single)q.W) * (cos + sin) + (X87Single)a1 - sum1).F,
            (((X87Single)q.Z + (X87Single)q.Y) * (cos - sin) + (X87Single)a1 - m8).F,
            ((X87Single)a1 + (X87Single)m5 - (X87Single)m4).F,
            ((X87Single)a1 + (X87Single)m3 - (X87Single)m1).F);
        // Each tilt counts as one pending multiplication, and once the count passes RenormaliseOps
        // the quaternion is rescaled to unit length and the count resets to zero.
        int ops = bones.Ops[bone] + 1;
        if (ops > RenormaliseOps)
        {
            ops = 0;
            // This path adds the squares as w, z, x, y, whereas SwapParentTurn adds them as w, z,
            // y, x.
            q = Normalise(q, wzxy: true);
        }
        bones.Orientations[bone] = q;
        bones.Ops[bone] = ops;
    }

    /// <summary>Rebases bone <paramref name="bone"/>'s orientation against the conjugate of its
    /// parent's and applies <paramref name="key"/> to the result, as <c>(key ⊗ (parent* ⊗ bone))</c>,
    /// each product counted against the pending multiplications; <paramref name="keyOps"/> counts
    /// the key's own.</summary>
    public static void SwapParentTurn(Igi2BoneBuffer bones, int bone, int parent, Quaternion32 key, int keyOps = 0)
    {
        ArgumentNullException.ThrowIfNull(bones);
        Quaternion32 p = bones.Orientations[parent];
        // Negating X, Y and Z gives the conjugate, which equals the inverse only when the parent
        // quaternion has unit length.
        Quaternion32 inverse = Multiply(new Quaternion32(-p.X, -p.Y, -p.Z, p.W), bones.Orientations[bone]);
        // The result inherits the pending counts of both operands plus one for this product; for
        // example, 600 plus 400 plus 1 gives 1001, which triggers a renormalisation.
        int ops = bones.Ops[parent] + bones.Ops[bone] + 1;
        if (ops > RenormaliseOps)
        {
            ops = 0;
            inverse = Normalise(inverse, wzxy: false);
        }
        Quaternion32 q = Multiply(key, inverse);
        // The second product adds the key's own count plus one more, and is checked separately.
        int chainedOps = keyOps + ops + 1;
        if (chainedOps > RenormaliseOps)
        {
            chainedOps = 0;
            q = Normalise(q, wzxy: false);
        }
        bones.Orientations[bone] = q;
        bones.Ops[bone] = chainedOps;
    }

    /// <summary>Divides out the quaternion's modulus; <paramref name="wzxy"/> picks the order in
    /// which the squares are summed.</summary>
    public static Quaternion32 Normalise(Quaternion32 q, bool wzxy)
    {
        X87Single ww = (X87Single)q.W * (X87Single)q.W;
        X87Single zz = (X87Single)q.Z * (X87Single)q.Z;
        X87Single xx = (X87Single)q.X * (X87Single)q.X;
        X87Single yy = (X87Single)q.Y * (X87Single)q.Y;
        // The order of the sum matters under extended-precision rounding, so the two orders are
        // not interchangeable.
        X87Single m = wzxy ? ww + zz + xx + yy : ww + zz + yy + xx;
        // A zero quaternion gives m = 0 here and therefore a division by zero, so the caller must
        // not pass an all-zero orientation.
        X87Single scale = (X87Single)1.0 / X87Single.Sqrt(m);
        return new Quaternion32(
            ((X87Single)q.X * scale).F,
            ((X87Single)q.Y * scale).F,
            ((X87Single)q.Z * scale).F,
            ((X87Single)q.W * scale).F);
    }

    /// <summary>
    /// One hierarchy pass: every bone's orientation folded through its parent's, its translation
    /// carried through the parent's matrix, the optional callback run, and the matrix rebuilt.
    /// </summary>
    public static void UpdateHierarchy(Igi2BoneHierarchy rig, Igi2BoneBuffer bones, IIgi2BoneCallbacks? callbacks)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ArgumentNullException.ThrowIfNull(bones);
        // Only bones present in both the rig and the buffer are updated, and any extra bones are
        // left as they were.
        int bones1 = Math.Min(rig.BoneCount, bones.BoneCount);
        System.Collections.Generic.IReadOnlyList<int> parents = rig.Parents;
        System.Collections.Generic.IReadOnlyList<Vector3f> translations = rig.Translations;
        // This single forward pass assumes each parent index is lower than its child's, because
        // the parent's orientation, matrix and translation must already be updated.
        for (int i = 0; i < bones1; i++)
        {
            int parent = parents[i];
            if (parent < 0)
            {
                // A root bone takes the buffer's root position and is passed as its own parent to
                // the callback.
                bones.Translations[i] = bones.Root;
                parent = i;
            }
            else
            {
                // The parent is applied on the left, so the orientation becomes world-relative;
                // calling this twice on the same buffer would apply it twice.
                bones.Orientations[i] = Multiply(bones.Orientations[parent], bones.Orientations[i]);
                Matrix3f matrix = bones.Matrices[parent];
                Vector3f above = bones.Translations[parent];
                Vector3f local = translations[i];
                bones.Translations[i] = new Vector3f(
                    ((X87Single)matrix.M12 * (X87Single)local.Y + (X87Single)matrix.M11 * (X87Single)local.X
                        + (X87Single)matrix.M13 * (X87Single)local.Z + (X87Single)above.X).F,
                    ((X87Single)matrix.M22 * (X87Single)local.Y + (X87Single)matrix.M21 * (X87Single)local.X
                        + (X87Single)matrix.M23 * (X87Single)local.Z + (X87Single)above.Y).F,
                    ((X87Single)matrix.M32 * (X87Single)local.Y + (X87Single)matrix.M31 * (X87Single)local.X
                        + (X87Single)matrix.M33 * (X87Single)local.Z + (X87Single)above.Z).F);
            }
            callbacks?.Run(bones, i, parent);
            // The matrix is rebuilt after the callback, so any orientation change made in the
            // callback is included in it.
            bones.Matrices[i] = Igi2Pose.QuaternionRotation(bones.Orientations[i]);
        }
    }
}
