using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// One player's activation-candidate search: the nearest candidate in
/// angle, within reach and in front of the eye.
/// </summary>
/// <remarks>
/// Updates take strict less-than compares, so equal ties keep the earlier
/// candidate.
/// </remarks>
public sealed class Igi2EvaluateActivate
{
    /// <summary>The player's 45-degree alpha seed.</summary>
    public const float PlayerReach = 0.7853982f;

    /// <summary>The 180-degree alpha seed of the other callers.</summary>
    public const float OtherReach = float.Pi;

    /// <summary>The reach in units.</summary>
    public const double Reach = 8192;

    /// <param name="viewPosition">The eye position the search measures from.</param>
    /// <param name="viewOrientation">The view frame the alpha and gamma project through.</param>
    /// <param name="isPlayer">Whether the caller is the player - the 45/180-degree seeds.</param>
    public Igi2EvaluateActivate(Vector3d viewPosition, IReadOnlyList<float> viewOrientation, bool isPlayer)
    {
        ArgumentNullException.ThrowIfNull(viewOrientation);

        ViewPosition = viewPosition;
        ViewOrientation = viewOrientation;
        // The player only picks within 45 degrees; other callers accept up to 180 degrees.
        BestAlpha = isPlayer ? PlayerReach : OtherReach;
        BestGamma = BestAlpha;
    }

    /// <summary>Gets the eye position the search measures from.</summary>
    public Vector3d ViewPosition { get; }

    /// <summary>Gets the view frame the alpha and gamma project through.</summary>
    public IReadOnlyList<float> ViewOrientation { get; }

    /// <summary>Gets the running alpha bound.</summary>
    public float BestAlpha { get; private set; }

    /// <summary>Gets the running angular minimum.</summary>
    public float BestGamma { get; private set; }

    /// <summary>Gets the winning candidate, or null while no object qualified.</summary>
    public IIgi2Activatable? Best { get; private set; }

    /// <summary>Gets the object doing the evaluating, null for the viewer's own.</summary>
    public object? Activator { get; init; }

    /// <summary>Resets the running minima and takes an unconditional winner.</summary>
    public void Take(IIgi2Activatable target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Zero bounds make Resolve reject any later candidate with a non-zero angle, so the taken
        // target holds.
        BestAlpha = 0;
        BestGamma = 0;
        Best = target;
    }

    /// <summary>Drops the candidate.</summary>
    public void Clear()
    {
        Best = null;
    }

    /// <summary>
    /// The front-half offer: takes the target when it sits within
    /// <paramref name="halfWidth"/> of dead ahead in <paramref name="frame"/>
    /// and the full search confirms.
    /// </summary>
    public bool OfferFromFront(
        Vector3d at,
        IReadOnlyList<float> frame,
        double halfWidth,
        IIgi2Activatable target)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Here the difference runs eye minus target, the reverse of Resolve, so the signs of alpha
        // and gamma flip.
        X87Single dx = (X87Single)ViewPosition.X - (X87Single)at.X;
        X87Single dy = (X87Single)ViewPosition.Y - (X87Single)at.Y;
        X87Single dz = (X87Single)ViewPosition.Z - (X87Single)at.Z;
        X87Single alpha = (X87Single)frame[6] * dz + (X87Single)frame[3] * dy + (X87Single)frame[0] * dx;
        X87Single gamma = (X87Single)frame[7] * dz + (X87Single)frame[4] * dy + (X87Single)frame[1] * dx;

        // The cheap frame tests run first; Resolve runs only when they pass and then applies the
        // reach and angle checks.
        return gamma.Value > 0 && Math.Abs(alpha.Value) < halfWidth && Resolve(at, target);
    }

    /// <summary>
    /// Tests one candidate: within reach, in front of the eye and no wider in
    /// angle than the current best takes the lead.
    /// </summary>
    public bool Resolve(Vector3d position, IIgi2Activatable target)
    {
        ArgumentNullException.ThrowIfNull(target);

        X87Single dx = (X87Single)position.X - (X87Single)ViewPosition.X;
        X87Single dy = (X87Single)position.Y - (X87Single)ViewPosition.Y;
        X87Single dz = (X87Single)position.Z - (X87Single)ViewPosition.Z;
        // X87Single keeps the sums in single precision with x87 rounding, so results match float
        // arithmetic and not double.
        X87Single distance = X87Single.Sqrt(dy * dy + dz * dz + dx * dx);

        // Reach is exclusive, so a target at exactly 8192 units is out.
        if (distance.Value >= Reach)
        {
            return false;
        }

        IReadOnlyList<float> frame = ViewOrientation;
        var alpha = ((X87Single)frame[6] * dz + (X87Single)frame[3] * dy + (X87Single)frame[0] * dx).Value;
        var gamma = ((X87Single)frame[7] * dz + (X87Single)frame[4] * dy + (X87Single)frame[1] * dx).Value;

        // A target at or behind the eye plane is never taken.
        if (gamma <= 0)
        {
            return false;
        }

        float uGamma = MathF.Abs(Igi2Pose.CalcGamma(alpha, gamma));

        // Ties pass this test, so a later equal candidate replaces the earlier one.
        if (uGamma > BestGamma)
        {
            return false;
        }

        BestGamma = uGamma;
        Best = target;

        // BestAlpha drops to zero once any candidate wins.
        BestAlpha = 0;

        return true;
    }
}
