using System.Numerics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using Vec3 = FentaTec.Core.Numerics.Vector3d;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>One soldier group loaded and ready to draw.</summary>
/// <param name="Roster">The group, as the roster names it.</param>
/// <param name="Model">The name of the model the group draws with.</param>
/// <param name="Posed">The group's poses.</param>
/// <param name="Geometry">The group's geometry, built the way the renderer builds a body.</param>
/// <param name="StandSkin">The standing pose's skinned vertices.</param>
public sealed record SoldierLoadedGroup(SoldierModelGroup Roster, string Model, Igi1.Player.SoldierView Posed,
    MeshGeometry Geometry, Vertex3D[] StandSkin);

/// <summary>What a soldier is, this tick, seen from the outside: where he is, which way he is
/// facing, and the animation he is in.</summary>
/// <param name="Position">Where his feet are, in the mission's own space.</param>
/// <param name="Facing">His heading.</param>
/// <param name="Animation">Which animation is playing on his body.</param>
/// <param name="UpperBody">The animation on his upper body.</param>
/// <param name="LookPitch">Where he is looking up and down.</param>
/// <param name="Alive">Whether he is still alive.</param>
/// <param name="Shots">The shots he has just fired.</param>
public readonly record struct SoldierPuppet(Vec3 Position, float Facing, int Animation,
    int UpperBody, float LookPitch, bool Alive, byte Shots = 0)
{
    /// <summary>The heading an orientation faces, as an angle about the vertical axis.</summary>
    public static float FacingOf(Matrix3f orientation) => MathF.Atan2(orientation.M21, orientation.M11);
}

/// <summary>A bullet that hit a soldier: who was hit, where, how much it cost him, and whether
/// it killed him.</summary>
/// <param name="Soldier">The soldier who was hit.</param>
/// <param name="Hit">Where the bullet met him, through the part that caught it.</param>
/// <param name="Origin">Where the bullet left the muzzle, in the mission's own frame.</param>
/// <param name="End">Where the bullet met him.</param>
/// <param name="Category">The weapon's category.</param>
/// <param name="Damage">How much it cost him.</param>
/// <param name="Killed">Whether the hit was the one that killed him.</param>
public sealed record SoldierStrike(Igi1.Player.SoldierView Soldier, HumanHit Hit, Vec3 Origin,
    Vec3 End, WeaponCategory Category, float Damage, bool Killed);
