/*
 * Gives shot code the level's collision query and materials, and sorts a struck collider into
 * water, bone or human by its runtime type. Gunshot evaluation goes to the AI world when one was
 * given, and is dropped when none was.
 */
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Weapons;
using FentaTec.Game.Physics;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Player;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Adapter from the active level's spatial/material contracts to the
/// weapon-independent shot world.
/// </summary>
internal sealed class Igi2LevelGunShotWorld : IIgi2GunShotWorld
{
        private readonly Igi2AiWorld? _ai;

        public Igi2LevelGunShotWorld(IIgi2CollisionQuery collision,
                Igi2GameMaterials materials, Igi2AiWorld? ai = null)
        {
                _ai = ai;
                Collision = collision;
                Materials = materials;
        }

        /// <summary>
        /// Without an AI world this does nothing.
        /// </summary>
        public void EvaluateGunShot(Igi2GunShot shot, object? shooter) =>
                        _ai?.EvaluateGunShot(shot, shooter);

        public IIgi2CollisionQuery Collision { get; }

        public Igi2GameMaterials Materials { get; }

        public bool IsWater(IWorldCollider struck) => struck is Igi2WaterBody;

        public bool IsBoned(IWorldCollider struck) => struck is Igi2BoneCollider;

        /// <summary>
        /// A human hit is a bone collider owned by an Igi2Human, so every human hit also counts as
        /// boned.
        /// </summary>
        public bool IsHuman(IWorldCollider struck) =>
                        struck is Igi2BoneCollider { Owner: Igi2Human };
}
