using FentaTec.Core.Numerics;
using FentaTec.Game.Saves;

using static FentaTec.Game.Igi2.Weapons.Igi2WeaponConstants;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// IGI 2's inventory - the player's carried weapons and ammo.
///
/// It keeps <b>its own arrays</b> of items parallel to the weapon tables,
/// never the tables themselves.
/// </summary>
public sealed partial class Igi2Inventory : ISavedState
{
    public Igi2Inventory(Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        _tables = tables;
        // Each item is built with its table index, which later serves as its number in saves and
        // in WeaponByNumber.
        _ammo = tables.AmmoTypes.Select((a, i) => new Igi2AmmoItem(a, i)).ToArray();
        _weapons = tables.WeaponTypes.Select((w, i) => new Igi2WeaponItem(w, i)).ToArray();
    }

    public Igi2WeaponTables Tables { get => _tables; }

    public IReadOnlyList<Igi2WeaponItem> Weapons { get => _weapons; }

    public IReadOnlyList<Igi2AmmoItem> Ammo { get => _ammo; }

    /// <summary>
    /// The unsigned compare rejects negative numbers as well as too-large ones.
    /// </summary>
    public Igi2WeaponItem? WeaponByNumber(int number) =>
        (uint) number >= (uint) _weapons.Length ? null : _weapons[number];

    public Igi2WeaponItem? FindWeapon(string weaponId) =>
        Array.Find(_weapons, w => string.Equals(w.WeaponType.WeaponId, weaponId, StringComparison.Ordinal));

    public Igi2AmmoItem? FindAmmo(string ammoId) =>
        Array.Find(_ammo, a => string.Equals(a.AmmoType.AmmoId, ammoId, StringComparison.Ordinal));

    public void ApplyAmmoLimits(IEnumerable<Igi2AmmoLimit> limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        foreach (Igi2AmmoLimit limit in limits)
        {
            // Limits naming an unknown ammo number are ignored.
            Igi2AmmoTypeTask? task = _tables.Ammo(limit.AmmoNumber);
            if (task is null) continue;
            FindAmmo(task.AmmoId)?.SetLimit(limit.Max);
        }
    }

    /// <summary>Enables a weapon type - a newly picked up weapon gets its
    /// pickup ammo, and the first pickup becomes the current weapon unless
    /// it is of category 11 or 12.</summary>
    public bool EnableWeaponType(string weaponId, bool addAmmo)
    {
        Igi2WeaponItem? item = FindWeapon(weaponId);
        if (item is null) return false;

        // Only the first activation resets the clips and grants pickup ammo; enabling an already
        // carried weapon keeps its loaded rounds.
        bool justActivated = !item.IsActive;
        item.IsActive = true;
        if (justActivated)
        {
            // Force-reload guns start with one round loaded.
            for (int fireType = 0; fireType < 2; fireType++)
                item.SetLoaded(fireType, item.WeaponType.IsForceReload(fireType) ? 1 : 0);
            if (addAmmo)
                AddAmmoForWeapon(item, PickupAmmo(item.WeaponType, 1f));
        }

        // This runs whether or not the weapon was just activated, so any enable call fills an
        // empty selection.
        if (Current is null &&
            item.WeaponType.WeaponCategory is not (11 or 12))
        {
            Current = item;
            StatusDisplay = item;
            CurrentIndex = Array.IndexOf(_weapons, item);
        }

        return justActivated;
    }

    /// <summary>Selects a carried weapon; spent throwables and the rocket
    /// launcher are dropped from the carried set when their last round has gone.</summary>
    public bool Activate(Igi2WeaponItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsActive) return false;

        Igi2WeaponItem? previous = Current;
        // The previous weapon is checked before Current is replaced, since the spent-weapon check
        // needs the outgoing weapon.
        if (previous is not null && IsSpentWhenEmpty(previous.WeaponType) &&
            FireTypeRounds(previous, 0).Available == 0)
        {
            // A spent RPG-18 stays carried while its standing round is still loaded.
            if (!IsRpg18(previous.WeaponType) || previous.Loaded(0) == 0)
                Disable(previous, removeCarriedAmmo: true);
        }

        Current = item;
        StatusDisplay = item;
        CurrentIndex = Array.IndexOf(_weapons, item);
        // Per-selection firing state starts fresh for every switch.
        Delay = 0;
        IsPinPulled = false;
        Timer = 0;
        TotalBulletsFired = 0;
        Status = Igi2WeaponStatus.Ready;
        return true;
    }

    /// <summary>Weapon types 4 and 7 and the RPG-18 are dropped once spent.</summary>
    public static bool IsSpentWhenEmpty(Igi2WeaponTypeTask weaponType)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        int category = weaponType.WeaponType;
        return category is 4 or 7 ||
            IsRpg18(weaponType);
    }

    /// <summary>Whether the weapon type is the RPG-18 tube launcher.</summary>
    public static bool IsRpg18(Igi2WeaponTypeTask weaponType)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        return string.Equals(weaponType.WeaponId, Rpg18, StringComparison.Ordinal);
    }

    public void AddAmmoForWeapon(Igi2WeaponItem item, ReadOnlySpan<int> rounds)
    {
        ArgumentNullException.ThrowIfNull(item);
        for (int fireType = 0; fireType < 2; fireType++)
        {
            Igi2FireTypeAmmo fireAmmo = item.WeaponType.AmmoInfo(fireType, _tables);
            int amount = rounds[fireType];
            // An empty clip is filled first, the rest goes to the carried ammo.
            if (item.Loaded(fireType) == 0 && !item.WeaponType.IsForceReload(fireType))
            {
                // For example, with a 30-round clip and 45 rounds picked up, 30 go into the clip
                // and 15 to the carried ammo.
                int toClip = Math.Min(amount, fireAmmo.RoundsPerClip);
                item.SetLoaded(fireType, toClip);
                amount -= toClip;
            }
            // The remainder is dropped when the fire type has no carried ammo type.
            if (fireAmmo.AmmoType is { } carriedType && amount > 0)
                FindAmmo(carriedType.AmmoId)?.Add(amount);
        }
    }

    /// <summary>Sets the primary clip (capped at its size), loads one
    /// alternate round and adds the carried rounds per fire type.</summary>
    public void SetAmmoForWeapon(Igi2WeaponItem item, int ammoInClip, IReadOnlyList<int> rounds)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(rounds);
        int clipMax = item.WeaponType.AmmoInfo(0, _tables).RoundsPerClip;
        // Only the primary clip is capped. The alternate fire type always gets exactly one round.
        item.SetLoaded(0, ammoInClip < clipMax ? ammoInClip : clipMax);
        item.SetLoaded(1, 1);
        for (int fireType = 0; fireType < 2; fireType++)
        {
            Igi2AmmoTypeTask? carriedType = item.WeaponType.AmmoInfo(fireType, _tables).AmmoType;
            if (carriedType is not null)
                FindAmmo(carriedType.AmmoId)?.Add(rounds[fireType]);
        }
    }

    public void AddAmmo(string ammoId, int rounds) => FindAmmo(ammoId)?.Add(rounds);

    /// <summary>The sum of the carried weapons' movement modifiers, holstered
    /// guns counted at half.</summary>
    public float SummedMovementSlowDown
    {
        get
        {
            X87Single speed = (X87Single) 0.0;
            foreach (Igi2WeaponItem item in _weapons)
            {
                if (!item.IsActive) continue;
                // The current weapon counts in full and every other active one at half. For
                // example, a current 0.2 plus a holstered 0.4 sums to 0.2 + 0.2 = 0.4.
                speed = ReferenceEquals(item, Current)
                    ? speed + (X87Single) item.WeaponType.MovementSpeedModifier
                    : speed + (X87Single) item.WeaponType.MovementSpeedModifier * (X87Single) 0.5;
            }
            return speed.F;
        }
    }

    public Igi2FireTypeRounds FireTypeRounds(Igi2WeaponItem item, int slot)
    {
        ArgumentNullException.ThrowIfNull(item);
        Igi2FireTypeAmmo fireAmmo = item.WeaponType.AmmoInfo(slot, _tables);
        int available = fireAmmo.AmmoType is { } carriedType
            ? FindAmmo(carriedType.AmmoId)?.Count ?? 0
            : 0;
        return new Igi2FireTypeRounds(fireAmmo.AmmoType, item.Loaded(slot), available,
            fireAmmo.BulletsPerRound, fireAmmo.RoundsPerClip);
    }

    public bool IsSelectable(Igi2WeaponItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsActive) return false;
        if (item.WeaponType.SelectableWhenEmpty) return true;
        // Either barrel with rounds (to fire or to load) keeps it selectable.
        for (int fireType = 0; fireType < 2; fireType++)
        {
            // Fire types without a task never count toward selectability.
            if (item.WeaponType.FireTaskType(fireType) == Igi2WeaponTasks.None) continue;
            Igi2FireTypeAmmo fireAmmo = item.WeaponType.AmmoInfo(fireType, _tables);
            // A fire type that needs no rounds to fire makes the weapon selectable on its own.
            if (fireAmmo.RoundsToFire == 0 || item.Loaded(fireType) != 0) return true;
            if (fireAmmo.AmmoType is { } carriedType &&
                FindAmmo(carriedType.AmmoId) is { Count: not 0 }) return true;
        }
        return false;
    }

    public Igi2WeaponItem? NextInCategory(int category, Igi2WeaponTypeTask? after)
    {
        foreach (Igi2WeaponItem item in _weapons)
        {
            if (after is not null)
            {
                // The matching item itself is skipped and the search starts at the next one. If
                // after is never found, the result is null.
                if (ReferenceEquals(item.WeaponType, after)) after = null;
                continue;
            }
            // Inactive weapons are passed over, so only carried weapons are returned.
            if (item.IsActive && item.WeaponType.WeaponCategory == category) return item;
        }
        return null;
    }

    public void Disable(Igi2WeaponItem item, bool removeCarriedAmmo)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.IsActive = false;
        for (int fireType = 0; fireType < 2; fireType++)
        {
            item.SetLoaded(fireType, 0);
            // Without removeCarriedAmmo the shared carried pool is kept for other weapons using
            // the same ammo type.
            if (removeCarriedAmmo &&
                item.WeaponType.AmmoInfo(fireType, _tables).AmmoType is { } carriedType)
                FindAmmo(carriedType.AmmoId)?.Empty();
        }
    }

    public void ClearAll()
    {
        Current = null;
        StatusDisplay = null;
        // The index is reset to zero while Current is null, so the two disagree until the next
        // selection.
        CurrentIndex = 0;
        foreach (Igi2WeaponItem item in _weapons)
        {
            item.IsActive = false;
            item.SetLoaded(0, 0);
            item.SetLoaded(1, 0);
        }
        foreach (Igi2AmmoItem ammo in _ammo) ammo.Empty();
    }

    /// <summary>The pickup rounds per fire type - a clip's rounds times the
    /// fraction, at least one.</summary>
    public int[] PickupAmmo(Igi2WeaponTypeTask weaponType, float fraction)
    {
        ArgumentNullException.ThrowIfNull(weaponType);
        // Computed in the FPU's 80-bit extended format.
        var pickups = new int[2];
        for (int fireType = 0; fireType < pickups.Length; fireType++)
        {
            // The product is truncated or rounded by X87Single.ToInt32, not by a C# cast.
            int rounds = X87Single.ToInt32(
                new X87Single(weaponType.AmmoInfo(fireType, _tables).RoundsPerClip) *
                (X87Single) fraction);
            // Never below one, so a zero fraction or zero clip size still yields a round. For
            // example, a 30-round clip at fraction 0.5 gives 15.
            pickups[fireType] = Math.Max(rounds, 1);
        }
        return pickups;
    }

    // ===== save/load =====

    /// <summary>
    /// Stores structured records keyed by number, then the selected weapon.
    /// </summary>
    public void WriteState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // The field order here (count, limit, number) must match the tuple read back in ReadState,
        // or values land in the wrong fields.
        writer.List(_ammo, (w, a) => { w.Int(a.Count); w.Int(a.Limit); w.Int(a.Number); });
        // Same rule: the six fields must stay in the order ReadState reads them.
        writer.List(_weapons, (w, item) =>
        {
            w.Int(item.Loaded(0));
            w.Int(item.Loaded(1));
            w.Int(item.Number);
            w.Int(item.ActiveFireMode);
            w.Bool(item.IsActive);
            w.Bool(item.IsLaserDotOn);
        });
        // Written after both lists because ReadState reads it last.
        writer.Int(CurrentIndex);
    }

    public void ReadState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        foreach ((int count, int limit, int number) in
            reader.List(r => (r.Int(), r.Int(), r.Int())))
        {
            // Records whose number falls outside the current table are skipped, so a save from a
            // larger table still loads.
            if ((uint) number >= (uint) _ammo.Length) continue;
            // Emptying before adding makes the count the saved value rather than a sum with what
            // was already held; the saved limit is only put back once the count is in.
            Igi2AmmoItem item = _ammo[number];
            item.SetLimit(-1);   // lifted while the saved count is restored
            item.Empty();
            item.Add(count);
            item.SetLimit(limit);
        }
        foreach ((int load0, int load1, int number, int fireMode, bool active, bool laser) in
            reader.List(r => (r.Int(), r.Int(), r.Int(), r.Int(), r.Bool(), r.Bool())))
        {
            if ((uint) number >= (uint) _weapons.Length) continue;
            Igi2WeaponItem item = _weapons[number];
            item.SetLoaded(0, load0);
            item.SetLoaded(1, load1);
            item.ActiveFireMode = fireMode;
            item.IsActive = active;
            item.IsLaserDotOn = laser;
        }
        // If the index is out of range or the weapon is no longer active, the current selection is
        // left as it was.
        int selected = reader.Int();
        // Re-selects the saved weapon directly.
        if ((uint) selected < (uint) _weapons.Length && _weapons[selected].IsActive)
            Activate(_weapons[selected]);
    }
}
