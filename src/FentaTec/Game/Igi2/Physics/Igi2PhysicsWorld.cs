/*
 * Immutable bundle of a collision query and game materials, plus two optional callbacks that
 * default to null.
 */
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Physics;

public sealed record Igi2PhysicsWorld(
    IIgi2CollisionQuery Query,
    Igi2GameMaterials Materials,
    Func<object, bool>? Includes = null,
    Func<object, Igi2PhysicsObject, bool>? Hit = null);
