using GarnoVik.Core.Numerics;

namespace GarnoVik.Game;

/// <summary>
/// The original engine's Euler rotation, which is deliberately not a right-handed rotation:
/// it frequently produces reflections, and the location maps and surface orientations of
/// I.G.I. 2 depend on producing that reflection exactly. The handedness of every mirrored
/// scene in the game is decided by reproducing it. Decompiled from
/// <c>FUN_00481900</c> of <c>core.ign</c>.
/// </summary>
public static class EngineEuler
{
    /// <summary>
    /// Builds the nine row-vector matrix entries from the three Euler angles, with every
    /// operation performed in the order the original engine's x87 code performs it.
    /// </summary>
    public static float[] Rotation(float alpha, float beta, float gamma)
    {
        // Every intermediate is rounded to single precision through X87Single, so reordering or
        // fusing these products changes the low bits the original produced.
        var gammaSine = X87Single.Sin((X87Single)gamma);
        var gammaCosine = X87Single.Cos((X87Single)gamma);
        float sineBeta = X87Single.Sin((X87Single)beta).F;
        float cosineBeta = X87Single.Cos((X87Single)beta).F;

        // Row one is (cos β·cos γ, ... ); the α terms are mixed into its other entries below.
        float m11 = ((X87Single)cosineBeta * gammaCosine).F;
        float negativeGammaSine = (-gammaSine).F;
        float m13 = ((X87Single)sineBeta * gammaCosine).F;
        float m31 = ((X87Single)cosineBeta * gammaSine).F;
        float m32 = gammaCosine.F;
        float m33 = ((X87Single)sineBeta * gammaSine).F;
        // Row three depends only on β before the α rotation: m23 = −sin β and m21 = cos β.
        var m23 = -sineBeta;
        var m21 = cosineBeta;

        var alphaSine = X87Single.Sin((X87Single)alpha);
        var alphaCosine = X87Single.Cos((X87Single)alpha);

        // Entries are in row order, m11 to m33; the α sine and cosine blend the two gamma-derived
        // columns, and their signs decide the reflection.
        return
        [
            m11,
            (alphaCosine * (X87Single)negativeGammaSine + alphaSine * (X87Single)m13).F,
            (alphaCosine * (X87Single)m13 + -alphaSine * (X87Single)negativeGammaSine).F,
            m31,
            (alphaCosine * (X87Single)m32 + alphaSine * (X87Single)m33).F,
            (alphaCosine * (X87Single)m33 + -alphaSine * (X87Single)m32).F,
            m23,
            (alphaSine * (X87Single)m21).F,
            (alphaCosine * (X87Single)m21).F
        ];
    }
}
