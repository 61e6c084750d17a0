using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Saves;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The weapon and ammo inventory of one soldier (humanArmoury.c), every weapon a
/// <see cref="Igi2WeaponItem"/> and every ammo type an <see cref="Igi2AmmoItem"/>.
/// </summary>
public sealed partial class Igi2Inventory
{
    private readonly Igi2WeaponTables _tables;
    private readonly Igi2WeaponItem[] _weapons;
    private readonly Igi2AmmoItem[] _ammo;

    /// <summary>
    /// The rocket launcher (weapons.c WEAPON_ID_RPG18): it is spent when the player switches
    /// away once its last round is gone.
    /// </summary>
    public const string Rpg18 = "WEAPON_ID_RPG18";

    /// <summary>Builds the inventory from the <see cref="Igi2WeaponTables"/>.</summary>
    public Igi2Inventory(Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        _tables = tables;
        // Ammo items are built before weapons and take the table row index as their number, so
        // WriteState and ReadState can address a pool by that number.
        _ammo = tables.AmmoTypes.Select((a, i) => new Igi2AmmoItem(a, i)).ToArray();
        // A weapon's number is its row in WeaponTypes, which is what WeaponByNumber, CurrentIndex
        // and the saved state index by.
        _weapons = tables.WeaponTypes.Select((w, i) => new Igi2WeaponItem(w, i)).ToArray();
    }

    /// <summary>The tables the inventory was built from.</summary>
    public Igi2WeaponTables Tables => _tables;

    /// <summary>Every weapon, in weapon-type number order ([humanArmoury]).</summary>
    public IReadOnlyList<Igi2WeaponItem> Weapons => _weapons;

    /// <summary>Every ammo type, in ammo-type number order ([humanArmoury]).</summary>
    public IReadOnlyList<Igi2AmmoItem> Ammo => _ammo;

    /// <summary>
    /// The weapon currently in hand (armoury.currentWeapon), <see langword="null"/> while none
    /// is held.
    /// </summary>
    public Igi2WeaponItem? Current { get; private set; }

    /// <summary>
    /// The weapon whose settings drive the status display (armoury.statusDisplay): only a
    /// switch sets it, so a dropped weapon keeps showing until the next switch.
    /// </summary>
    public Igi2WeaponItem? StatusDisplay { get; private set; }

    /// <summary>
    /// The index of the weapon the player last switched to (armoury.currentIndex); a drop of
    /// another weapon leaves it untouched.
    /// </summary>
    public int CurrentIndex { get; private set; }

    /// <summary>The state of the one weapon in hand (weapon.status).</summary>
    public Igi2WeaponStatus Status { get; set; }

    /// <summary>The 30 Hz ticks before the in-hand weapon may fire again (weapon.delay).</summary>
    public int Delay { get; set; }

    /// <summary>True while a throwable's pin is pulled (weapon.pin_pulled).</summary>
    public bool IsPinPulled { get; set; }

    /// <summary>The in-hand weapon's spare counter (weaponList[index].timer).</summary>
    public int Timer { get; set; }

    /// <summary>Rounds fired with this weapon since it was pulled out (weapon.total_bullets_fired).</summary>
    public int TotalBulletsFired { get; set; }

    /// <summary>The weapon with this weapon-type number, <see langword="null"/> if there is none.</summary>
    public Igi2WeaponItem? WeaponByNumber(int number)
        => (uint)number < _weapons.Length ? _weapons[number] : null;

    /// <summary>The weapon with this weapon id, <see langword="null"/> if there is none.</summary>
    public Igi2WeaponItem? FindWeapon(string weaponId)
        => Array.Find(_weapons, w => string.Equals(w.WeaponType.WeaponId, weaponId, StringComparison.Ordinal));

    /// <summary>The ammo type with this ammo id, <see langword="null"/> if there is none.</summary>
    public Igi2AmmoItem? FindAmmo(string ammoId)
        => Array.Find(_ammo, a => string.Equals(a.AmmoType.AmmoId, ammoId, StringComparison.Ordinal));

    /// <summary>
    /// Resizes the ammo pools to the level's limits (armoury_setAmmoLimits). Limits of ammo
    /// types without a table row are ignored.
    /// </summary>
    public void ApplyAmmoLimits(IEnumerable<Igi2AmmoLimit> limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        foreach (var limit in limits)
        {
            // Limits name ammo by table number; a number with no row is skipped instead of
            // throwing.
            var type = _tables.Ammo(limit.AmmoNumber);
            if (type is null)
            {
                continue;
            }
            FindAmmo(type.AmmoId)?.SetLimit(limit.Max);
        }
    }

    /// <summary>
    /// Gives the player a weapon (armoury_enableWeaponType): activates it once, setting each
    /// clip to one round for the force-reload fire types and to none otherwise, and — with
    /// addAmmo — tops up from the weapon's pickup amount. Switches to it when nothing is in
    /// hand and its category is neither 11 nor 12. Returns whether the weapon was not already
    /// active.
    /// </summary>
    public bool EnableWeaponType(string weaponId, bool addAmmo)
    {
        var weapon = FindWeapon(weaponId);
        if (weapon is null)
        {
            return false;
        }
        // Clips are seeded and pickup ammo given only on the first enable, so enabling an owned
        // weapon again neither refills nor resets it.
        var newlyEnabled = !weapon.IsActive;
        weapon.IsActive = true;
        if (newlyEnabled)
        {
            // A force-reload slot starts with one round loaded and any other slot with none;
            // AddAmmoForWeapon then fills only the empty non-forced slots.
            for (int slot = 0; slot < 2; slot++)
            {
                weapon.SetLoaded(slot, weapon.WeaponType.IsForceReload(slot) ? 1 : 0);
            }
            if (addAmmo)
            {
                AddAmmoForWeapon(weapon, PickupAmmo(weapon.WeaponType, 1f));
            }
        }
        // A weapon is auto-drawn only when the hands are empty; categories 11 and 12 never become
        // the in-hand weapon this way, even as the first weapon given.
        if (Current is null && weapon.WeaponType.WeaponCategory is not (11 or 12))
        {
            Current = StatusDisplay = weapon;
            CurrentIndex = Array.IndexOf(_weapons, weapon);
        }
        return newlyEnabled;
    }

    /// <summary>
    /// Switches to a weapon (armoury_changeWeapon): the current weapon, when its last round is
    /// gone and it is of a spend-on-empty kind, is dropped with no ammo; the new weapon becomes
    /// the in-hand weapon with <see cref="StatusDisplay"/> and <see cref="CurrentIndex"/>
    /// updated; and the in-hand state is reset. Returns false when the weapon is not active.
    /// </summary>
    public bool Activate(Igi2WeaponItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsActive)
        {
            return false;
        }
        var holding = Current;
        // The old weapon is dropped only when its pool is empty too; the rocket launcher also
        // needs its loaded round spent, so switching away from a loaded launcher keeps it.
        if (holding is not null && IsSpentWhenEmpty(holding.WeaponType)
            && FireTypeRounds(holding, 0).Available == 0
            && (!IsRpg18(holding.WeaponType) || holding.Loaded(0) == 0))
        {
            // Dropping a spent weapon also empties the pools its slots draw from, which other
            // weapons sharing that ammo type lose as well.
            Disable(holding, removeCarriedAmmo: true);
        }
        Current = StatusDisplay = item;
        CurrentIndex = Array.IndexOf(_weapons, item);
        // The in-hand timing and pin state belong to the weapon being drawn, so they are cleared
        // on every switch, including a switch to the weapon already held.
        Delay = 0;
        IsPinPulled = false;
        Timer = 0;
        TotalBulletsFired = 0;
        Status = Igi2WeaponStatus.Ready;
        return true;
    }

    /// <summary>
    /// True for a weapon kind that is dropped once its last round is fired and the player
    /// switches away: weapon types 4 and 7, and the rocket launcher.
    /// </summary>
    public static bool IsSpentWhenEmpty(Igi2WeaponTypeTask weaponType)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        return weaponType.WeaponType is 4 or 7 || IsRpg18(weaponType);
    }

    /// <summary>True for the rocket launcher.</summary>
    public static bool IsRpg18(Igi2WeaponTypeTask weaponType)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        return string.Equals(weaponType.WeaponId, Rpg18, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives a weapon ammo from a pickup (armoury_addAmmoForWeapon): an empty clip that is not
    /// forced to reload is filled (capped at the clip size) before the rest goes to the ammo
    /// pool.
    /// </summary>
    public void AddAmmoForWeapon(Igi2WeaponItem item, ReadOnlySpan<int> rounds)
    {
        ArgumentNullException.ThrowIfNull(item);
        for (int slot = 0; slot < 2; slot++)
        {
            var ammo = item.WeaponType.AmmoInfo(slot, _tables);
            var left = rounds[slot];
            // Only an empty clip is topped up, so a partly loaded clip stays as it is and every
            // pickup round above the clip size goes to the pool.
            if (item.Loaded(slot) == 0 && !item.WeaponType.IsForceReload(slot))
            {
                // For example, a pickup of 45 rounds into an empty 30-round clip loads 30 and adds
                // 15 to the pool.
                var loaded = Math.Min(left, ammo.RoundsPerClip);
                item.SetLoaded(slot, loaded);
                left -= loaded;
            }
            var type = ammo.AmmoType;
            // Rounds for a slot with no ammo type, or left at zero, are discarded.
            if (type is not null && left > 0)
            {
                FindAmmo(type.AmmoId)?.Add(left);
            }
        }
    }

    /// <summary>
    /// Loads a weapon with an exact number of rounds (armoury_setAmmoForWeapon): slot 0 gets
    /// the clip (capped at its size), slot 1 one round, and each carried ammo pool gains its
    /// rounds.
    /// </summary>
    public void SetAmmoForWeapon(Igi2WeaponItem item, int ammoInClip, IReadOnlyList<int> rounds)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(rounds);
        var clipSize = item.WeaponType.AmmoInfo(0, _tables).RoundsPerClip;
        // The clip count is capped at the clip size, but a negative count is stored as given.
        item.SetLoaded(0, ammoInClip < clipSize ? ammoInClip : clipSize);
        // Slot 1 is always set to one round, whatever its clip size or ammo.
        item.SetLoaded(1, 1);
        for (int slot = 0; slot < 2; slot++)
        {
            var type = item.WeaponType.AmmoInfo(slot, _tables).AmmoType;
            var ammo = type is null ? null : FindAmmo(type.AmmoId);
            ammo?.Add(rounds[slot]);
        }
    }

    /// <summary>Adds rounds to the player's pool of the named ammo type (armoury_addAmmo).</summary>
    public void AddAmmo(string ammoId, int rounds)
        => FindAmmo(ammoId)?.Add(rounds);

    /// <summary>
    /// The slowdown of the player's movement from the weapons carried (armoury_getSummedMovementSlowDown):
    /// the in-hand weapon's modifier in full, plus half of each other active weapon's, summed
    /// at x87 precision.
    /// </summary>
    public float SummedMovementSlowDown
    {
        get
        {
            // Summing in X87Single keeps the intermediate precision of the x87 sum, so the float
            // result matches bit for bit; plain float addition could differ in the last bit.
            var sum = (X87Single)0d;
            foreach (var weapon in _weapons)
            {
                if (weapon.IsActive)
                {
                    // For example, a held weapon at 0.2 plus two others at 0.1 each gives 0.2 +
                    // 0.05 + 0.05 = 0.3.
                    sum += weapon == Current
                        ? (X87Single)weapon.WeaponType.MovementSpeedModifier
                        : (X87Single)weapon.WeaponType.MovementSpeedModifier * (X87Single)0.5;
                }
            }
            return sum.F;
        }
    }

    /// <summary>
    /// The round counts for one slot of an item: the source ammo type, the loaded rounds and
    /// the carried pool (zero when there is no pool).
    /// </summary>
    public Igi2FireTypeRounds FireTypeRounds(Igi2WeaponItem item, int slot)
    {
        ArgumentNullException.ThrowIfNull(item);
        var ammo = item.WeaponType.AmmoInfo(slot, _tables);
        var available = ammo.AmmoType is not null && FindAmmo(ammo.AmmoType.AmmoId) is { } pool
            ? pool.Count
            : 0;
        return new Igi2FireTypeRounds(ammo.AmmoType, item.Loaded(slot), available,
            ammo.BulletsPerRound, ammo.RoundsPerClip);
    }

    /// <summary>
    /// True when the item may be switched to (armoury_isSelectable): active, and some fire type
    /// either needs no ammo, has rounds still in the clip, or — for an empty clip — ammo carried
    /// in a pool of at least one round.
    /// </summary>
    public bool IsSelectable(Igi2WeaponItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsActive)
        {
            return false;
        }
        if (item.WeaponType.SelectableWhenEmpty)
        {
            return true;
        }
        for (int slot = 0; slot < 2; slot++)
        {
            // Fire task type 512 is skipped when scanning, so that slot alone never makes the
            // weapon selectable.
            if (item.WeaponType.FireTaskType(slot) == 512)
            {
                continue;
            }
            var ammo = item.WeaponType.AmmoInfo(slot, _tables);
            // A slot that needs no rounds to fire, or still has a loaded round, makes the weapon
            // selectable at once.
            if (ammo.RoundsToFire != 0 && item.Loaded(slot) == 0)
            {
                var type = ammo.AmmoType;
                var count = type is null ? 0 : FindAmmo(type.AmmoId)?.Count ?? 0;
                if (count == 0)
                {
                    continue;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The next active weapon of a category (armoury_findCategoryWeapon), scanning from the one
    /// after <paramref name="after"/> or from the start; <see langword="null"/> when there is
    /// none.
    /// </summary>
    public Igi2WeaponItem? NextInCategory(int category, Igi2WeaponTypeTask? after)
    {
        foreach (var weapon in _weapons)
        {
            // Every weapon up to and including the one matching after is skipped; an after that
            // matches no weapon makes the scan return null.
            if (after is not null)
            {
                if (weapon.WeaponType == after)
                {
                    after = null;
                }
                continue;
            }
            if (weapon.IsActive && weapon.WeaponType.WeaponCategory == category)
            {
                return weapon;
            }
        }
        return null;
    }

    /// <summary>
    /// Drops a weapon (armoury_disableWeapon): deactivated, its loaded clips emptied, and —
    /// on request — its carried ammo emptied too.
    /// </summary>
    public void Disable(Igi2WeaponItem item, bool removeCarriedAmmo)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.IsActive = false;
        for (int slot = 0; slot < 2; slot++)
        {
            item.SetLoaded(slot, 0);
            if (removeCarriedAmmo)
            {
                var type = item.WeaponType.AmmoInfo(slot, _tables).AmmoType;
                if (type is not null)
                {
                    FindAmmo(type.AmmoId)?.Empty();
                }
            }
        }
    }

    /// <summary>
    /// The hard reset's inventory half (game_resetData): nothing in hand, every weapon dropped
    /// and emptied, every pool empty.
    /// </summary>
    public void ClearAll()
    {
        Current = null;
        StatusDisplay = null;
        // CurrentIndex falls back to zero, which is the first weapon's number, not a marker for no
        // weapon.
        CurrentIndex = 0;
        foreach (var weapon in _weapons)
        {
            weapon.IsActive = false;
            weapon.SetLoaded(0, 0);
            weapon.SetLoaded(1, 0);
        }
        foreach (var ammo in _ammo)
        {
            ammo.Empty();
        }
    }

    /// <summary>
    /// The per-slot round counts one ammo pickup of this weapon yields: the weapon's full clip
    /// fills, scaled by the fraction at x87 precision, truncated, floored at one round.
    /// </summary>
    public int[] PickupAmmo(Igi2WeaponTypeTask weaponType, float fraction)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        var result = new int[2];
        for (int slot = 0; slot < result.Length; slot++)
        {
            // The clip size is scaled at x87 precision and then truncated; for example, 30 rounds
            // at a fraction of 0.5 gives 15, and 1 round at 0.5 gives 0, which is raised to 1.
            var fromType = X87Single.ToInt32(
                new X87Single((double)weaponType.AmmoInfo(slot, _tables).RoundsPerClip) * (X87Single)fraction);
            // Every slot yields at least one round, even one whose clip size is zero.
            result[slot] = Math.Max(fromType, 1);
        }
        return result;
    }

    /// <summary>
    /// Saves the inventory (armoury_saveState): the ammo pools, the per-type loaded rounds and
    /// state, and the current index.
    /// </summary>
    public void WriteState(Igi2StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The field order written here must match the tuple order read back in ReadState.
        writer.List(_ammo, (w, a) =>
        {
            w.Int(a.Count);
            w.Int(a.Limit);
            w.Int(a.Number);
        });
        writer.List(_weapons, (w, item) =>
        {
            w.Int(item.Loaded(0));
            w.Int(item.Loaded(1));
            w.Int(item.Number);
            w.Int(item.ActiveFireMode);
            w.Bool(item.IsActive);
            w.Bool(item.IsLaserDotOn);
        });
        writer.Int(CurrentIndex);
    }

    /// <summary>
    /// Restores the inventory (armoury_loadState). The saved weapon is switched to again when
    /// it is active; each ammo pool is lifted off its limit, refilled, then limited again.
    /// </summary>
    public void ReadState(Igi2StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // Saved pool and weapon numbers outside the current tables are skipped, so a save from
        // larger tables still loads.
        foreach (var (count, limit, number) in reader.List(r => (r.Int(), r.Int(), r.Int())))
        {
            if ((uint)number >= _ammo.Length)
            {
                continue;
            }
            var ammo = _ammo[number];
            // The limit is lifted first so that Add is not clipped by the limit still in place
            // from before; the saved limit is put back afterwards.
            ammo.SetLimit(-1);
            ammo.Empty();
            ammo.Add(count);
            ammo.SetLimit(limit);
        }
        foreach (var (slot0, slot1, number, fireMode, active, laserDotOn) in reader.List(
            r => (r.Int(), r.Int(), r.Int(), r.Int(), r.Bool(), r.Bool())))
        {
            if ((uint)number >= _weapons.Length)
            {
                continue;
            }
            var weapon = _weapons[number];
            // Loaded rounds are restored as saved, with no cap at the clip size.
            weapon.SetLoaded(0, slot0);
            weapon.SetLoaded(1, slot1);
            weapon.ActiveFireMode = fireMode;
            weapon.IsActive = active;
            weapon.IsLaserDotOn = laserDotOn;
        }
        var held = reader.Int();
        // The held weapon is switched back through Activate, which also resets the in-hand state.
        // The hands are emptied just before, so no spent weapon is dropped.
        if ((uint)held < _weapons.Length && _weapons[held].IsActive)
        {
            // Current and StatusDisplay are changed only here, so if the saved index is out of
            // range or that weapon is inactive, they keep their values from before the load.
            Current = null;
            _ = Activate(_weapons[held]);
        }
    }
}
