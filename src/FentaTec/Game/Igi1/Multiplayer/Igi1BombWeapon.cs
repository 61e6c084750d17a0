using FentaTec.Core.Graphics;
using FentaTec.Formats;
using FentaTec.Formats.World;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Physics;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Multiplayer;

/// The C4 as a weapon: `03_wpn.wpn` binds slot 200 to model `113` with animations `900-903`, and
/// Sceliar gives it at bomb-site entry, holsters it on death, and takes that weapon for the bomb
/// (Calc.c:4533-4620). Its secondary values are all zero and no `WPN_ID_C4_BOMB*` check exists
/// (2001.md), so this renders and carries only; it never fires or throws.
public static class Igi1BombWeapon
{
    /// Classic IGI's -255 it isn't, and no challenge writes 200 (`04_bot.chl` uses the retail-discord
    /// 12 for it), so the id carries nothing.
    public const int Id = 200;
    public const string ScriptId = "WEAPON_ID_C4BOMB";

    /// <summary>
    /// Every -1 animation means "none", so the bomb never plays a fire or reload animation.
    /// </summary>
    public static FentaTec.Game.Weapons.WeaponType Type { get; } = new()
    {
        WeaponId = Id, ScriptId = ScriptId, DisplayName = "C4 BOMB",
        Description = "Plant it at a bomb site: hold fire or use there with it in hand.",
        Category = WeaponCategory.Bomb,
        AmmoDisplay = AmmoDisplayType.None,
        // 10100-10104 are all zero: an Igi2WeaponAmmoConfig inflates to no record, so the shared pool
        // hands out nothing for it and both magazine dot grids draw empty.
        CalibreId = -1,
        // 900/901 are place/defuse's clips, and both are full-body.
        StandAnimation = Igi1BombAnimations.FirstPersonHold, MoveAnimation = Igi1BombAnimations.FirstPersonWalk,
        FireAnimation1 = -1, FireAnimation2 = -1, FireAnimation3 = -1, ReloadAnimation = -1,
        UpperBodyStandAnimation = Igi1BombAnimations.Hold, UpperBodyWalkAnimation = Igi1BombAnimations.Hold,
        UpperBodyRunAnimation = Igi1BombAnimations.Hold, UpperBodyCrouchAnimation = Igi1BombAnimations.Hold,
        UpperBodyCrouchRunAnimation = Igi1BombAnimations.Hold,
        UpperBodyFireAnimation = -1, UpperBodyReloadAnimation = -1,
        Index = -1,
    };

    // Extent of the shipped original, which has no hand prop (1001.md:406).
    private static readonly Lazy<DroppedGunCollider?> Shape = new(() =>
    {
        // Only format and argument errors are swallowed, leaving the bomb without a collider; Lazy
        // also caches that null, so a bad model is never retried.
        try
        {
            var data = BombKit.Model("113_01_1");
            var mesh = data is null ? null : MefMeshBuilder.Build(MefModel.Read(data, AssetFormatProfile.Igi2));
            // A model that builds to no vertices gives no collider rather than an empty shape.
            return mesh is { Vertices.Length: > 0 }
                ? new DroppedGunCollider(mesh.Vertices.Select(v => v.Position))
                : null;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidDataException) { return null; }
    });

    public static FentaTec.Game.Physics.DroppedGunCollider? Collider => Shape.Value;

    /// <summary>
    /// False for a null player, an absent inventory or an empty hand.
    /// </summary>
    public static bool Holds(PlayerCamera? player) => player?.Weapons?.InHand?.Weapon.WeaponId == Id;

    /// Keep the one pointer aligned with the bomb's state rather than letting either side also
    /// cover for it: a missing prop carries none of BombEspionage's presentation, and deploying
    /// past a death would hand the restored body a rifle in-hand pointer (2001.md:401).
    public static void Keep(PlayerCamera player, bool carries)
    {
        ArgumentNullException.ThrowIfNull(player);
        // A player without an inventory can neither gain nor lose the bomb.
        if (player.Weapons is not { } pockets) return;
        var has = pockets.HasWeapon(Id);
        // Acts only when the inventory disagrees with carries, so calling this every tick adds or
        // drops the bomb at most once per change.
        if (carries && !has)
        {
            player.Carry(Type);
            // Carry adds the weapon first; the cycle is only made to include it afterwards, so
            // switching can reach it.
            pockets.EnsureCycleContains(Id);
        }
        else if (!carries && has) pockets.Drop(Id);
    }
}
