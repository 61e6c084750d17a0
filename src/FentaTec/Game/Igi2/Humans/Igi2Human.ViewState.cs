using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The shared base of the soldier tasks: enemies, hostage and the decoys.
/// </summary>
public abstract partial class Igi2Human : IIgi2AreaOccupant, IIgi2BonedBody, IAiHuman, IIgi2MorphTargets, IAiDetectable, IWeaponCollisionTarget, IIgi2WeaponOwner
{
    private sealed class ViewState : ISavedState
    {
        private readonly Igi2HumanView _view;

        public ViewState(Igi2HumanView view) => _view = view;

        /// <summary>
        /// The view reads and writes its own layout, so both directions stay paired there.
        /// </summary>
        public void WriteState(StateWriter writer) => _view.WriteState(writer);

        public void ReadState(StateReader reader) => _view.ReadState(reader);
    }

    /// <summary>The body's collision, traced through its posed bones; null until the level builds it.</summary>
    public Igi2BoneCollider? Collider { get; set; }
}
