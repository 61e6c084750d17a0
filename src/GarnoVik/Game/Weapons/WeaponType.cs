/*
 * Holds one weapon type's properties as init-only values, filled by WeaponTypeRegistry.Define from
 * the DefineWeaponType arguments in order. When the retail config is applied, the registry calls
 * WithRetailConfig and replaces its stored row with the returned copy, so a row is never edited
 * after creation apart from the internal RetailConfig setter. BallisticProfile.TryCreate later
 * reads Category, MuzzleVelocity and CalibreId to decide whether a shot gets ballistics and how it
 * flies.
 */
using GarnoVik.Core.Weapons;

namespace GarnoVik.Game.Weapons;

/// <summary>
/// One weapon type as declared by LOCAL:weapons/&lt;n&gt;/weapon.qvm, read
/// once at game open and replaced only by the retail config overlay.
/// </summary>
public sealed class WeaponType
{
    /// <summary>
    /// The retail config overlay, attached after the row is defined.
    /// </summary>
    public WeaponConfigTask? RetailConfig { get; internal set; }

    /// <summary>
    /// Builds a fresh row rather than editing this one: every field comes from the config except
    /// Index and the Projectile and Weapon task bindings, which carry over. WeaponId also comes
    /// from the config, while ApplyRetailConfig stores the copy under the row's old id. The three
    /// enum casts do no range check, so an out-of-range config value becomes an unnamed enum value.
    /// </summary>
    internal WeaponType WithRetailConfig(WeaponConfigTask config) => new()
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

    /// <summary>The script's weapon id.</summary>
    public int WeaponId { get; init; }

    /// <summary>
    /// Read from argument 1 of DefineWeaponType; when it is non-empty and not already a native
    /// name, Define also registers it as a script constant equal to the weapon id.
    /// </summary>
    public string ScriptId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Manufacturer { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Only Gun, Pistol and Shotgun get a BallisticProfile; TryCreate returns null for every other
    /// category.
    /// </summary>
    public WeaponCategory Category { get; init; }

    public SightDisplayType SightDisplay { get; init; }

    public AmmoDisplayType AmmoDisplay { get; init; }

    /// <summary>
    /// The weapon's own mass; the drag calculation uses the AmmoType's MassInGrams instead.
    /// </summary>
    public int MassInGrams { get; init; }

    /// <summary>
    /// Keys BallisticProfile.DiameterInMillimetres, where an id missing from its table falls back
    /// to 9 mm, and 12 is the one calibre whose sphere mass is not doubled.
    /// </summary>
    public int CalibreId { get; init; }

    public float DamageFactor { get; init; }

    public float PenetrationPower { get; init; }

    public float ReloadTimeSeconds { get; init; }

    /// <summary>Metres per second.</summary>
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

    /// <summary>
    /// Whole units, read as integers from arguments 27 and 28 like the animation ids after them.
    /// </summary>
    public int WeaponLength { get; init; }

    public int BarrelLength { get; init; }

    public string GunModel { get; init; } = string.Empty;

    public string CasingModel { get; init; } = string.Empty;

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

    /// <summary>
    /// Argument 46, the last one before the task bindings that start at argument 47.
    /// </summary>
    public float AiDetectionRange { get; init; }

    /// <summary>The projectile's task binding.</summary>
    public WeaponTaskBinding Projectile { get; init; } = EmptyBinding;

    /// <summary>The secondary fire's task binding.</summary>
    public WeaponTaskBinding Weapon { get; init; } = EmptyBinding;

    /// <summary>
    /// One static empty binding shared by every row whose initialiser sets no Projectile or Weapon.
    /// </summary>
    private static WeaponTaskBinding EmptyBinding { get; } = new(string.Empty, 0, [], string.Empty, 0);

    /// <summary>
    /// The order of DefineWeaponType calls, 0-based. <see cref="WeaponId"/> is
    /// what the config tasks index by.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Define never sets this, so a row stays true until WithRetailConfig copies the config's
    /// value.
    /// </summary>
    public bool SelectableWhenEmpty { get; init; } = true;

    /// <summary>
    /// ScriptId "rifle", WeaponId 7 and DisplayName "Rifle" give "rifle (#7, Rifle)".
    /// </summary>
    public override string ToString() => $"{ScriptId} (#{WeaponId}, {DisplayName})";
}
