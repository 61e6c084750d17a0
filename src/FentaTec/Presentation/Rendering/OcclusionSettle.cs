using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// Judges whether the occlusion queries' verdicts still describe the view being drawn. A verdict is
/// read a frame after its query was issued, so it is only as good as the camera it was issued from:
/// after a cut, a teleport or a new scene every verdict is stale, and everything counts as visible
/// until queries issued from the new view have come back.
/// </summary>
public sealed class OcclusionSettle
{
    /// <summary>A move between two observed frames beyond this many metres is a cut, not motion.</summary>
    public const double CutMetres = 2.0;

    /// <summary>
    /// A turn between two observed frames whose forward directions meet at a cosine below this
    /// (about 25 degrees) is a cut, for a tracker that counts turns.
    /// </summary>
    public const float CutTurnCosine = 0.9f;

    /// <summary>
    /// Observed frames a view must hold after a cut before its verdicts are trusted: one to issue
    /// the queries from it, one for their results to come back.
    /// </summary>
    public const int SettleFrames = 2;

    private readonly bool _turns;
    private Camera3D? _last;
    private int _settled;

    /// <param name="turns">Whether a sharp turn of the view unsettles the verdicts as a jump does.</param>
    public OcclusionSettle(bool turns) => _turns = turns;

    /// <summary>
    /// True when the verdicts on hand were issued from a view this camera continues: one has been
    /// observed, this camera is no cut from it, and it has held for <see cref="SettleFrames"/>.
    /// </summary>
    public bool VerdictsUsable(in Camera3D camera)
        => _last is { } last && !IsCut(in last, in camera) && _settled >= SettleFrames;

    /// <summary>Records the camera this frame's queries were issued from.</summary>
    public void Observed(in Camera3D camera)
    {
        // A cut starts the count again at this frame; an unbroken view counts up to the settle.
        _settled = _last is { } last && !IsCut(in last, in camera) ? Math.Min(_settled + 1, SettleFrames) : 1;
        _last = camera;
    }

    /// <summary>Drops the observed view, so no verdict is trusted until a new one has settled.</summary>
    public void Forget()
    {
        _last = null;
        _settled = 0;
    }

    private bool IsCut(in Camera3D from, in Camera3D to)
    {
        if (Vector3d.DistanceSquared(from.Position, to.Position) > CutMetres * CutMetres)
        {
            return true;
        }

        if (!_turns)
        {
            return false;
        }

        // The orientations' third rows are the forward directions.
        Vector3f a = from.Orientation.Row3;
        Vector3f b = to.Orientation.Row3;
        return (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z) < CutTurnCosine;
    }
}
