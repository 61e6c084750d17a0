using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;

namespace FentaTec.Game.Igi2.Multiplayer;

/// <summary>
/// IGI-2's client world: applies the server's view of the match to the local level.
///
/// The local player's mismatch is moved in as an offset and noted as view error, never snapped;
/// the other players are shown as puppets that follow the server's snapshots.
/// </summary>
public sealed class Igi2ClientWorld : IReplicatedClientWorld
{
    public Igi2ClientWorld(Igi2TitlePlayer level)
    {
        _level = level ?? throw new ArgumentNullException(nameof(level));
    }

    /// <summary>The local player's last frame.</summary>
    public ReadOnlySpan<float> LocalFrame => _level.LastFrame;

    /// <summary>Ids of the puppets currently shown.</summary>
    public IReadOnlyCollection<int> Shown => _puppets.Keys;

    /// <summary>Own position.</summary>
    public Vector3d LocalPosition => _level.Human.Position;

    /// <summary>
    /// Own state from the server.  Nothing of it is applied on this game.
    /// </summary>
    public void ApplyOwn(in ReplicatedHuman self)
    {
    }

    /// <summary>Moves the local player by the server's correction, refreshes the view body and notes the
    /// offset as view error.</summary>
    /// <param name="serverGrounded">Terrain contact as decided by the server; not used here.</param>
    public void MoveLocal(Vector3d offset, bool serverGrounded)
    {
        // The correction is added as an offset rather than replacing the position, so any local
        // movement since the server's view is kept.
        _level.Human.Position += offset;
        // The view body is refreshed right after the move so it is not drawn at the old position.
        _level.Human.UpdateViewBody(false);
        _level.ViewError.Note(offset);
    }

    /// <summary>The puppet shown for <paramref name="id"/>, if any.</summary>
    public Igi2NetworkHuman? PuppetOf(int id) => _puppets.GetValueOrDefault(id);

    public void Show(in ReplicatedHuman human)
    {
        // A puppet is created only on the first snapshot for an id; later snapshots just update
        // its target.
        if (!_puppets.TryGetValue(human.Id, out var puppet))
        {
            var model = _level.Human.Model;

            // With no local model, or when the level cannot add the human, the snapshot is dropped
            // and nothing is recorded, so the next snapshot tries again.
            if (model is null || _level.AddNetworkHuman(model.Name, human.Position.ToVector(), Quantize.AngleFromBits(human.Yaw), human.Team) is not { } created)
            {
                return;
            }

            puppet = created;
            _puppets[human.Id] = puppet;
        }

        puppet.PuppetTarget = human;
    }

    public void Hide(int id)
    {
        // Hiding an unknown id does nothing.
        if (_puppets.Remove(id, out var puppet))
        {
            _level.RemoveNetworkHuman(puppet);
        }
    }

    /// <summary>
    /// The explicit interface members forward to the public methods so the `in` parameters reach
    /// the same code.
    /// </summary>
    void IReplicatedClientWorld.ApplyOwn(in ReplicatedHuman self) => ApplyOwn(in self);
    void IReplicatedClientWorld.Show(in ReplicatedHuman human) => Show(in human);

    private readonly Igi2TitlePlayer _level;
    private readonly Dictionary<int, Igi2NetworkHuman> _puppets = [];
}
