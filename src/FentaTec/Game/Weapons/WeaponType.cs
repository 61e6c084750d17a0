/*
 * Holds one weapon's definition as init-only values. WeaponTypeRegistry builds it from the
 * arguments of one DefineWeaponType call. After the retail config is merged, the registry swaps it
 * for the copy made by WithRetailConfig. That copy takes nearly every value from the config entry
 * but keeps Index and both task bindings from the script-built instance, so registration order and
 * the projectile and weapon task setup survive the merge. Category, SightDisplay and AmmoDisplay
 * are plain casts of script or config integers, so they can hold values that have no named member.
 */
using System;

namespace FentaTec.Game.Weapons;

/// <summary>One registered weapon — the LISTWEAPONS entry of <c>DefineWeaponType</c>.</summary>
public sealed class WeaponType
{
    /// <summary>The retail config values merged in for this weapon, or null until they are applied
    /// by <see cref="WeaponTypeRegistry"/>.</summary>
    public WeaponConfigTask? RetailConfig { get; internal set; }

    /// <summary>A copy whose values come from the retail config. The registration index and the
    /// task bindings are kept from this weapon.</summary>
    internal WeaponType WithRetailConfig(WeaponConfigTask config) =>
        new()
        {
            RetailConfig = config,
            Index = Index,
            WeaponId = config.WeaponId,
            ScriptId = config.ScriptId,
            DisplayName = config.DisplayName,
            Manufacturer = config.Manufacturer,
            Description = config.Description,
            Category = (WeaponCategory)config.WeaponType,
            SightDisplay = (SightDisplayType)config.SightDisplayType,
            AmmoDisplay = (AmmoDisplayType)config.AmmoDisplayType,
            MassInGrams = config.MassInGrams,
            CalibreId = config.CalibreId,
            DamageFactor = config.DamageFactor,
            PenetrationPower = config.PenetrationPower,
            ReloadTimeSeconds = config.ReloadTimeSeconds,
            MuzzleVelocity = config.MuzzleVelocity,
            BulletsPerRound = config.BulletsPerRound,
            RoundsPerMinute = config.RoundsPerMinute,
            RoundsPerClip = config.RoundsPerClip,
            MaximumRoundsPerBurst = config.MaximumRoundsPerBurst,
            MinimumSpread = config.MinimumSpread,
            MaximumSpread = config.MaximumSpread,
            FixedRecoilX = config.FixedRecoilX,
            FixedRecoilZ = config.FixedRecoilZ,
            RandomRecoilX = config.RandomRecoilX,
            RandomRecoilZ = config.RandomRecoilZ,
            TypeOfWeapon = config.TypeOfWeapon,
            EffectiveRange = config.EffectiveRange,
            WeaponUsers = config.WeaponUsers,
            WeaponLength = config.WeaponLength,
            BarrelLength = config.BarrelLength,
            GunModel = config.GunModel,
            CasingModel = config.CasingModel,
            StandAnimation = config.StandAnimation,
            MoveAnimation = config.MoveAnimation,
            FireAnimation1 = config.FireAnimation1,
            FireAnimation2 = config.FireAnimation2,
            FireAnimation3 = config.FireAnimation3,
            ReloadAnimation = config.ReloadAnimation,
            UpperBodyStandAnimation = config.UpperBodyStandAnimation,
            UpperBodyWalkAnimation = config.UpperBodyWalkAnimation,
            UpperBodyCrouchAnimation = config.UpperBodyCrouchAnimation,
            UpperBodyCrouchRunAnimation = config.UpperBodyCrouchRunAnimation,
            UpperBodyRunAnimation = config.UpperBodyRunAnimation,
            UpperBodyFireAnimation = config.UpperBodyFireAnimation,
            UpperBodyReloadAnimation = config.UpperBodyReloadAnimation,
            FireSound = config.FireSound,
            FireLoopEndSound = config.FireLoopEndSound,
            AiDetectionRange = config.AiDetectionRange,
            Projectile = Projectile,
            Weapon = Weapon,
            SelectableWhenEmpty = config.SelectableWhenEmpty,
        };

    /// <summary>Numeric gun identifier shared with player profiles and other scripts.</summary>
    public int WeaponId { get; init; }

    /// <summary>
    /// The registry also registers ScriptId as a script constant holding WeaponId when the weapon
    /// is defined, unless it is empty or the name is already taken. Lookups by ScriptId compare
    /// ordinally, so case matters.
    /// </summary>
    public string ScriptId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// These three are unchecked casts. The registry's constants run from 0 to 7 for WEAPONTYPE_*,
    /// 0 to 1 for SIGHTDISPLAYTYPE_* and 0 to 5 for AMMODISPLAYTYPE_*, but any other integer a
    /// script or config passes is stored as it is.
    /// </summary>
    public WeaponCategory Category { get; init; }
    public SightDisplayType SightDisplay { get; init; }
    public AmmoDisplayType AmmoDisplay { get; init; }
    public int MassInGrams { get; init; }
    public int CalibreId { get; init; }
    /// <summary>
    /// The numeric stats are stored exactly as the script or config supplied them, with no range
    /// checks, so zero or negative values pass through unchanged.
    /// </summary>
    public float DamageFactor { get; init; }
    public float PenetrationPower { get; init; }
    public float ReloadTimeSeconds { get; init; }
    public float MuzzleVelocity { get; init; }
    public int BulletsPerRound { get; init; }
    public int RoundsPerMinute { get; init; }
    public int RoundsPerClip { get; init; }
    public int MaximumRoundsPerBurst { get; init; }
    public float MinimumSpread { get; init; }
    public float MaximumSpread { get; init; }
    public float FixedRecoilX { get; init; }
    public float FixedRecoilZ { get; init; }
    public float RandomRecoilX { get; init; }
    public float RandomRecoilZ { get; init; }
    public string TypeOfWeapon { get; init; } = string.Empty;
    public float EffectiveRange { get; init; }
    public string WeaponUsers { get; init; } = string.Empty;
    public int WeaponLength { get; init; }
    public int BarrelLength { get; init; }
    /// <summary>
    /// TryGetByGunModel matches this value ordinally and returns the first weapon in registration
    /// order that has it, so a duplicated model resolves to the earlier weapon.
    /// </summary>
    public string GunModel { get; init; } = string.Empty;
    public string CasingModel { get; init; } = string.Empty;
    /// <summary>
    /// The animation fields keep the raw integers passed at argument positions 31 to 43 of
    /// DefineWeaponType, and later the integers from the retail config.
    /// </summary>
    public int StandAnimation { get; init; }
    public int MoveAnimation { get; init; }
    public int FireAnimation1 { get; init; }
    public int FireAnimation2 { get; init; }
    public int FireAnimation3 { get; init; }
    public int ReloadAnimation { get; init; }
    public int UpperBodyStandAnimation { get; init; }
    public int UpperBodyWalkAnimation { get; init; }
    public int UpperBodyCrouchAnimation { get; init; }
    public int UpperBodyCrouchRunAnimation { get; init; }
    public int UpperBodyRunAnimation { get; init; }
    public int UpperBodyFireAnimation { get; init; }
    public int UpperBodyReloadAnimation { get; init; }
    public string FireSound { get; init; } = string.Empty;
    public string FireLoopEndSound { get; init; } = string.Empty;
    public float AiDetectionRange { get; init; }

    /// <summary>Task configuration of the fired projectile.</summary>
    public WeaponTaskBinding Projectile { get; init; } = EmptyBinding;

    /// <summary>Task configuration of the weapon itself.</summary>
    public WeaponTaskBinding Weapon { get; init; } = EmptyBinding;

    /// <summary>
    /// Defaults to true and is never set by the registry's Define. A script-built weapon is
    /// therefore selectable when empty until ApplyRetailConfig replaces it with a copy that takes
    /// this flag from the config.
    /// </summary>
    public bool SelectableWhenEmpty { get; init; } = true;

    /// <summary>Zero-based registration order.</summary>
    public int Index { get; init; }

    /// <summary>
    /// One shared binding built from empty strings, zeros and an empty array. It is the starting
    /// value of both bindings, though the registry's Define always replaces them with bindings read
    /// from the script.
    /// </summary>
    private static WeaponTaskBinding EmptyBinding { get; } = new(string.Empty, 0, Array.Empty<float>(), string.Empty, 0);

    /// <summary>
    /// For example, ScriptId GUN01, WeaponId 3 and DisplayName Rifle format as "GUN01 (#3, Rifle)".
    /// Strings that were never set appear empty, not null.
    /// </summary>
    public override string ToString() => $"{ScriptId} (#{WeaponId}, {DisplayName})";
}
