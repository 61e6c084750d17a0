using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Saves;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.Saves;

/// <summary>
/// The mission's player block: position, view angles, health, run counters, the carried weapons, the ammunition and
/// the grenades.
/// </summary>
/// <remarks>
/// Weapons are stored as the carried weapon ids with their clip counts and the ammunition pools by calibre; on load
/// the weapons are carried again, their clips restored, the pools topped up and the wanted weapon requested.
/// </remarks>
internal static class Igi1PlayerSave
{
    /// <summary>Builds the section.</summary>
    public static ISaveSection Section(MissionWorld world)
    {
        return new ExchangedSection("Igi1Player", exchange =>
        {
            var player = world.Player;
            // With no player, default values are exchanged so the section keeps its shape.
            Vector3d position = exchange.Position(player?.PositionUnits ?? default);
            float yaw = exchange.Real(player?.Yaw ?? 0f);
            float pitch = exchange.Real(player?.Pitch ?? 0f);

            // Without a health state the same shape is exchanged: one real and one int.
            IExchangedState? health = world.PlayerLife.Health;
            if (health is not null)
            {
                health.Exchange(exchange);
            }
            else
            {
                // These must match what a health state exchanges, one real then one int, or every
                // later field is misread.
                exchange.Real(0f);
                exchange.Int(0);
            }

            world.IsPlayerDead = exchange.Bool(world.IsPlayerDead);
            world.PlayerLife.HitQuietUntil = exchange.Int(world.PlayerLife.HitQuietUntil);
            // PlayerTicks is stored as an int, so the tick count is truncated to 32 bits.
            world.PlayerTicks = exchange.Int((int)world.PlayerTicks);
            world.SavesUsed = exchange.Int(world.SavesUsed);
            world.GameLoads = exchange.Int(world.GameLoads);
            world.MenusEnabled = exchange.Bool(world.MenusEnabled);

            var weapons = player?.Weapons;

            var carried = weapons?.Carried ?? [];
            (int WeaponId, int RoundsInClip)[] gunStates = exchange.Run(
                [.. carried.Select(c => (c.Weapon.WeaponId, c.Gun.State.RoundsInClip))],
                (e, gun) => (e.Int(gun.WeaponId), e.Int(gun.RoundsInClip)));

            // The pools in ascending calibre order.
            (int CalibreId, int Count)[] ammoStates = exchange.Run(
                [.. (weapons?.Ammunition.Contents ?? new Dictionary<int, int>()).OrderBy(p => p.Key).Select(p => (CalibreId: p.Key, Count: p.Value))],
                (e, ammo) => (e.Int(ammo.CalibreId), e.Int(ammo.Count)));

            // -1 means no weapon is wanted and is skipped on load.
            int wantedWeapon = exchange.Int(weapons?.WantedWeaponId ?? -1);

            if (player is not null)
            {
                player.Grenades.Exchange(exchange);
            }
            else
            {
                // Two ints stand in for the grenade state so reads stay aligned with or without a
                // player.
                exchange.Int(0);
                exchange.Int(0);
            }

            // Everything is exchanged before this point, so writing and reading consume the same
            // fields before any early exit.
            if (!exchange.IsReading || player is null)
            {
                return;
            }

            player.StandAfresh(position, yaw, pitch);

            if (weapons is null || world.WeaponTypes is not { } types)
            {
                return;
            }

            player.ReviveWeapons();
            // The loadout is cleared first, so reading replaces the carried weapons rather than
            // adding to them.
            weapons.Disarm();
            foreach ((int weaponId, int clip) in gunStates)
            {
                // Weapon ids missing from the type table are skipped, along with their clip
                // counts.
                if (!types.TryGet(weaponId, out WeaponType type))
                {
                    continue;
                }

                AmmoType? calibre = world.AmmoTypes is { } calibres && calibres.TryGetByCalibre(type.CalibreId, out AmmoType found) ? found : null;
                if (!player.Carry(type, calibre))
                {
                    continue;
                }

                // Put the saved clip count back on the gun just carried.
                if (weapons.Carried.Count > 0 && weapons.Carried[weapons.Carried.Count - 1].Gun is { } gun && gun.Weapon.WeaponId == weaponId)
                {
                    gun.State.RoundsInClip = clip;
                }
            }

            foreach ((int calibreId, int count) in ammoStates)
            {
                // Bring each pool to its saved count.
                weapons.Ammunition.Add(calibreId, count - weapons.Ammunition.Count(calibreId));
            }
            if (wantedWeapon >= 0)
            {
                weapons.RequestWeapon(wantedWeapon);
            }
        });
    }
}
