namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;

/// <summary>An area's membership view of a stand-in'd enemy: it keeps the body's identity — its team — and follows the
/// human's liveness, placed at the body's root-to-viewpoint centre.</summary>
internal sealed class Igi2StandInOccupant : IIgi2AreaOccupant
{
    public Igi2StandInOccupant(IAiHuman human, bool isAi)
    {
        _human = human;
        _isAi = isAi;
    }

    public int Team => _human.Team;

    public bool IsDead => _human.IsDead;

    // A stand-in's own area: the human's liveness, i.e. the intelligence's.
    public bool IsActive => _human is not IAiDetectable { IsGone: true };

    public bool IsAi => _isAi;

    /// <summary>The body's position, its height halfway between the root and the original viewpoint.</summary>
    public Vector3d RootPosition
    {
        get
        {
            var position = _human.Position;
            // With a root at height 0 and a viewpoint at 1.8, the centre sits at 0.9.
            return new(position.X, position.Y, (position.Z + _human.OriginalViewPosition.Z) * 0.5);
        }
    }

    private readonly IAiHuman _human;
    private readonly bool _isAi;
}
