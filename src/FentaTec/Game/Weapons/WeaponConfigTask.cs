/*
 * Holds one weapon's configuration as a script task: about fifty typed values covering identity
 * text, ballistics, fire rate, spread, recoil, models, animation indices, sounds and task-type
 * codes, which a script can load, read and change. Values enter through BindScriptParameters,
 * which pulls them from a ScriptArgumentReader one after another in declaration order. They are
 * read or changed through TryGetScriptValue and TrySetScriptValue, which find a property by its
 * script label. The static GeneratedScriptParameters table, served through ScriptParameters, lists
 * the same labels and types in the same order, so attribute labels, switch cases and table entries
 * must stay identical character for character.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Weapons;

/// <summary>
/// Properties are plain get/set with no validation, so negative masses, zero fire rates or a
/// minimum spread above the maximum are stored as given. Strings start as string.Empty, so a task
/// that was never bound or set reads empty text rather than null. Numbers start at zero and the
/// bool at false.
/// </summary>
public class WeaponConfigTask : GameTask
{
    /// <summary>
    /// Each ScriptParam attribute pairs a property with a wire type and a label. The label, not the
    /// property name, is the key that TryGetScriptValue and TrySetScriptValue match, and it must
    /// equal the case text exactly, including spaces, slashes and parentheses.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Weapon ID")]
    public int WeaponId { get; set; }

    /// <summary>
    /// VarString parameters are read with ReadString and accept only a boxed string in
    /// TrySetScriptValue.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Script ID")]
    public string ScriptId { get; set; } = string.Empty;

    /// <summary>
    /// The script key is "Name", so TrySetScriptValue("DisplayName", ...) matches no case here and
    /// goes to the base class.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Name")]
    public string DisplayName { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Manufacturer")]
    public string Manufacturer { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// EnumInt32 parameters are kept as plain int. BindScriptParameters reads them with ReadInt32,
    /// and TrySetScriptValue accepts only a boxed int, so a boxed enum value returns false even
    /// when its underlying type is int. The same holds for SightDisplayType, AmmoDisplayType,
    /// ProjectileTaskType and WeaponTaskType.
    /// </summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Weapon Type")]
    public int WeaponType { get; set; }

    [ScriptParam(ScriptParamType.EnumInt32, "Sight Display Type")]
    public int SightDisplayType { get; set; }

    [ScriptParam(ScriptParamType.EnumInt32, "Ammo Display Type")]
    public int AmmoDisplayType { get; set; }

    /// <summary>
    /// Stored as a whole number of grams, as the label states; 3.5 kg is 3500.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Mass of Weapon (grams)")]
    public int MassInGrams { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Calibre ID")]
    public int CalibreId { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Damage Factor")]
    public float DamageFactor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Penetration Power")]
    public float PenetrationPower { get; set; }

    /// <summary>
    /// The label is just "Reload Time". The value is stored exactly as ReadReal32 returns it, with
    /// no conversion.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Reload Time")]
    public float ReloadTimeSeconds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Muzzle Velocity")]
    public float MuzzleVelocity { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Bullets/Round")]
    public int BulletsPerRound { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Rounds/Minute")]
    public int RoundsPerMinute { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Rounds/Clip")]
    public int RoundsPerClip { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Maximum Rounds/Burst")]
    public int MaximumRoundsPerBurst { get; set; }

    /// <summary>
    /// The two spread bounds are independent Real32 values and nothing orders them. A caller
    /// setting them one at a time can pass through a state where the minimum exceeds the maximum.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Minimum random spread")]
    public float MinimumSpread { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Maximum random spread")]
    public float MaximumSpread { get; set; }

    /// <summary>
    /// Recoil is four Real32 values, a fixed and a random part about each of two axes. They are
    /// read in the order fixed X, fixed Z, random X, random Z, so the reader's data must follow
    /// that order.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Fixed view change around X axis (degrees)")]
    public float FixedRecoilX { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Fixed view change around Z axis (degrees)")]
    public float FixedRecoilZ { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Random view change around X axis (degrees)")]
    public float RandomRecoilX { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Random view change around Z axis (degrees)")]
    public float RandomRecoilZ { get; set; }

    /// <summary>
    /// A free-text string, stored apart from the EnumInt32 WeaponType above; the code never ties
    /// the two together.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Type of weapon")]
    public string TypeOfWeapon { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Effective Range of Weapon")]
    public float EffectiveRange { get; set; }

    [ScriptParam(ScriptParamType.VarString, "Weapon Users")]
    public string WeaponUsers { get; set; } = string.Empty;

    /// <summary>
    /// Both lengths are Int32 values with no unit in their labels; they are read one after the
    /// other, weapon length first.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Weapon Length")]
    public int WeaponLength { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Barrel Length")]
    public int BarrelLength { get; set; }

    /// <summary>
    /// Model names are VarString and are read right after BarrelLength, gun model before casing
    /// model.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Gun Model")]
    public string GunModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Casing Model")]
    public string CasingModel { get; set; } = string.Empty;

    /// <summary>
    /// Animation labels have no spaces, unlike most labels here. Script keys such as "StandAnim"
    /// differ from property names such as StandAnimation.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "StandAnim")]
    public int StandAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "MoveAnim")]
    public int MoveAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "FireAnim1")]
    public int FireAnimation1 { get; set; }

    [ScriptParam(ScriptParamType.Int32, "FireAnim2")]
    public int FireAnimation2 { get; set; }

    [ScriptParam(ScriptParamType.Int32, "FireAnim3")]
    public int FireAnimation3 { get; set; }

    [ScriptParam(ScriptParamType.Int32, "ReloadAnim")]
    public int ReloadAnimation { get; set; }

    /// <summary>
    /// Seven upper-body indices follow the six full-body ones. They are read in this order: stand,
    /// walk, crouch, crouch-run, run, fire, reload.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "UpperBodyStandAnim")]
    public int UpperBodyStandAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyWalkAnim")]
    public int UpperBodyWalkAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyCrouchAnim")]
    public int UpperBodyCrouchAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyCrouchRunAnim")]
    public int UpperBodyCrouchRunAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyRunAnim")]
    public int UpperBodyRunAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyFireAnim")]
    public int UpperBodyFireAnimation { get; set; }

    [ScriptParam(ScriptParamType.Int32, "UpperBodyReloadAnim")]
    public int UpperBodyReloadAnimation { get; set; }

    /// <summary>
    /// Both sound names are VarString and are read after the animation block and before
    /// AiDetectionRange.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Fire Sound Loop/Single Sample")]
    public string FireSound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Fire Sound Loop End Sample")]
    public string FireLoopEndSound { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "AI Detection Event Range")]
    public float AiDetectionRange { get; set; }

    /// <summary>
    /// Two EnumInt32 codes stored as int, read in the order projectile task type then weapon task
    /// type.
    /// </summary>
    [ScriptParam(ScriptParamType.EnumInt32, "Projectile Task Type")]
    public int ProjectileTaskType { get; set; }

    [ScriptParam(ScriptParamType.EnumInt32, "Weapon Task Type")]
    public int WeaponTaskType { get; set; }

    /// <summary>
    /// The only Bool8 parameter and the last value read; TrySetScriptValue accepts only a boxed
    /// bool for it.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Is weapon selectable when empty")]
    public bool SelectableWhenEmpty { get; set; }

    /// <summary>
    /// Returns one shared static array, so every instance reports the same descriptor list and no
    /// array is allocated per call.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads values by position: the reader carries no labels, so each call consumes the next
    /// value. The order of these fifty reads must match the order the data was written and the
    /// order of GeneratedScriptParameters. Swapping two reads of the same type would put values in
    /// the wrong properties without error, and swapping reads of different types would shift every
    /// read after them.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Throws before any property changes. If a later read throws, properties assigned before
        // it keep their new values and the rest keep their old ones.
        ArgumentNullException.ThrowIfNull(reader);
        WeaponId = reader.ReadInt32();
        ScriptId = reader.ReadString();
        DisplayName = reader.ReadString();
        Manufacturer = reader.ReadString();
        Description = reader.ReadString();
        // EnumInt32 parameters go through ReadInt32, the same as Int32 ones.
        WeaponType = reader.ReadInt32();
        SightDisplayType = reader.ReadInt32();
        AmmoDisplayType = reader.ReadInt32();
        MassInGrams = reader.ReadInt32();
        CalibreId = reader.ReadInt32();
        // Real32 parameters map to float through ReadReal32.
        DamageFactor = reader.ReadReal32();
        PenetrationPower = reader.ReadReal32();
        ReloadTimeSeconds = reader.ReadReal32();
        MuzzleVelocity = reader.ReadReal32();
        BulletsPerRound = reader.ReadInt32();
        RoundsPerMinute = reader.ReadInt32();
        RoundsPerClip = reader.ReadInt32();
        MaximumRoundsPerBurst = reader.ReadInt32();
        MinimumSpread = reader.ReadReal32();
        MaximumSpread = reader.ReadReal32();
        FixedRecoilX = reader.ReadReal32();
        FixedRecoilZ = reader.ReadReal32();
        RandomRecoilX = reader.ReadReal32();
        RandomRecoilZ = reader.ReadReal32();
        TypeOfWeapon = reader.ReadString();
        EffectiveRange = reader.ReadReal32();
        WeaponUsers = reader.ReadString();
        WeaponLength = reader.ReadInt32();
        BarrelLength = reader.ReadInt32();
        GunModel = reader.ReadString();
        CasingModel = reader.ReadString();
        StandAnimation = reader.ReadInt32();
        MoveAnimation = reader.ReadInt32();
        FireAnimation1 = reader.ReadInt32();
        FireAnimation2 = reader.ReadInt32();
        FireAnimation3 = reader.ReadInt32();
        ReloadAnimation = reader.ReadInt32();
        UpperBodyStandAnimation = reader.ReadInt32();
        UpperBodyWalkAnimation = reader.ReadInt32();
        UpperBodyCrouchAnimation = reader.ReadInt32();
        UpperBodyCrouchRunAnimation = reader.ReadInt32();
        UpperBodyRunAnimation = reader.ReadInt32();
        UpperBodyFireAnimation = reader.ReadInt32();
        UpperBodyReloadAnimation = reader.ReadInt32();
        FireSound = reader.ReadString();
        FireLoopEndSound = reader.ReadString();
        AiDetectionRange = reader.ReadReal32();
        ProjectileTaskType = reader.ReadInt32();
        WeaponTaskType = reader.ReadInt32();
        // Last read; after it returns, all fifty properties hold freshly bound values.
        SelectableWhenEmpty = reader.ReadBool8();
    }

    /// <summary>
    /// Maps a script label to its property and boxes the current value into value. Matching uses C#
    /// string switch equality, which is exact and case-sensitive, so "weapon id" does not match
    /// "Weapon ID". Any unmatched label is passed to GameTask.TryGetScriptValue, and that call's
    /// result and out value are returned as they are.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Weapon ID":
                // Value types are boxed here, so callers get an object and must unbox to the exact
                // type. Casting this boxed int straight to long throws InvalidCastException; unbox
                // to int first.
                value = WeaponId;
                return true;
            case "Script ID":
                // String cases hand back the reference the property holds; a property never bound
                // or set yields string.Empty.
                value = ScriptId;
                return true;
            case "Name":
                value = DisplayName;
                return true;
            case "Manufacturer":
                value = Manufacturer;
                return true;
            case "Description":
                value = Description;
                return true;
            case "Weapon Type":
                value = WeaponType;
                return true;
            case "Sight Display Type":
                value = SightDisplayType;
                return true;
            case "Ammo Display Type":
                value = AmmoDisplayType;
                return true;
            case "Mass of Weapon (grams)":
                value = MassInGrams;
                return true;
            case "Calibre ID":
                value = CalibreId;
                return true;
            case "Damage Factor":
                // Float cases box a float, so a caller reading "Damage Factor" must unbox as
                // float, not double.
                value = DamageFactor;
                return true;
            case "Penetration Power":
                value = PenetrationPower;
                return true;
            case "Reload Time":
                value = ReloadTimeSeconds;
                return true;
            case "Muzzle Velocity":
                value = MuzzleVelocity;
                return true;
            case "Bullets/Round":
                value = BulletsPerRound;
                return true;
            case "Rounds/Minute":
                value = RoundsPerMinute;
                return true;
            case "Rounds/Clip":
                value = RoundsPerClip;
                return true;
            case "Maximum Rounds/Burst":
                value = MaximumRoundsPerBurst;
                return true;
            case "Minimum random spread":
                value = MinimumSpread;
                return true;
            case "Maximum random spread":
                value = MaximumSpread;
                return true;
            case "Fixed view change around X axis (degrees)":
                value = FixedRecoilX;
                return true;
            case "Fixed view change around Z axis (degrees)":
                value = FixedRecoilZ;
                return true;
            case "Random view change around X axis (degrees)":
                value = RandomRecoilX;
                return true;
            case "Random view change around Z axis (degrees)":
                value = RandomRecoilZ;
                return true;
            case "Type of weapon":
                value = TypeOfWeapon;
                return true;
            case "Effective Range of Weapon":
                value = EffectiveRange;
                return true;
            case "Weapon Users":
                value = WeaponUsers;
                return true;
            case "Weapon Length":
                value = WeaponLength;
                return true;
            case "Barrel Length":
                value = BarrelLength;
                return true;
            case "Gun Model":
                value = GunModel;
                return true;
            case "Casing Model":
                value = CasingModel;
                return true;
            case "StandAnim":
                value = StandAnimation;
                return true;
            case "MoveAnim":
                value = MoveAnimation;
                return true;
            case "FireAnim1":
                value = FireAnimation1;
                return true;
            case "FireAnim2":
                value = FireAnimation2;
                return true;
            case "FireAnim3":
                value = FireAnimation3;
                return true;
            case "ReloadAnim":
                value = ReloadAnimation;
                return true;
            case "UpperBodyStandAnim":
                value = UpperBodyStandAnimation;
                return true;
            case "UpperBodyWalkAnim":
                value = UpperBodyWalkAnimation;
                return true;
            case "UpperBodyCrouchAnim":
                value = UpperBodyCrouchAnimation;
                return true;
            case "UpperBodyCrouchRunAnim":
                value = UpperBodyCrouchRunAnimation;
                return true;
            case "UpperBodyRunAnim":
                value = UpperBodyRunAnimation;
                return true;
            case "UpperBodyFireAnim":
                value = UpperBodyFireAnimation;
                return true;
            case "UpperBodyReloadAnim":
                value = UpperBodyReloadAnimation;
                return true;
            case "Fire Sound Loop/Single Sample":
                value = FireSound;
                return true;
            case "Fire Sound Loop End Sample":
                value = FireLoopEndSound;
                return true;
            case "AI Detection Event Range":
                value = AiDetectionRange;
                return true;
            case "Projectile Task Type":
                value = ProjectileTaskType;
                return true;
            case "Weapon Task Type":
                value = WeaponTaskType;
                return true;
            case "Is weapon selectable when empty":
                // Boxes a bool; callers checking it with an is int pattern would see false.
                value = SelectableWhenEmpty;
                return true;
            default:
                // Reached for every label not listed above.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Sets a property by label only when value's runtime type is exactly the property's type. On a
    /// mismatch it returns false and leaves the property as it was. For example, a boxed double 2.5
    /// for "Damage Factor" fails because the float pattern does no conversion, while 2.5f succeeds.
    /// Null matches no type pattern, so it returns false for every label here and a string property
    /// cannot be set to null through this method.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Weapon ID":
                // The int pattern also fails for a boxed long, short or enum, so 7L for "Weapon
                // ID" returns false and WeaponId keeps its old value.
                if (value is int weaponId) { WeaponId = weaponId; return true; }
                return false;
            case "Script ID":
                // Any non-null string is accepted, including "", which stores empty text.
                if (value is string scriptId) { ScriptId = scriptId; return true; }
                return false;
            case "Name":
                if (value is string displayName) { DisplayName = displayName; return true; }
                return false;
            case "Manufacturer":
                if (value is string manufacturer) { Manufacturer = manufacturer; return true; }
                return false;
            case "Description":
                if (value is string description) { Description = description; return true; }
                return false;
            case "Weapon Type":
                // A boxed enum fails this pattern even if its underlying type is int; callers must
                // pass (int) of the enum value.
                if (value is int weaponType) { WeaponType = weaponType; return true; }
                return false;
            case "Sight Display Type":
                if (value is int sightDisplayType) { SightDisplayType = sightDisplayType; return true; }
                return false;
            case "Ammo Display Type":
                if (value is int ammoDisplayType) { AmmoDisplayType = ammoDisplayType; return true; }
                return false;
            case "Mass of Weapon (grams)":
                if (value is int massInGrams) { MassInGrams = massInGrams; return true; }
                return false;
            case "Calibre ID":
                if (value is int calibreId) { CalibreId = calibreId; return true; }
                return false;
            case "Damage Factor":
                // Float cases reject boxed int and double, so a script passing 1 for "Damage
                // Factor" must send 1f instead.
                if (value is float damageFactor) { DamageFactor = damageFactor; return true; }
                return false;
            case "Penetration Power":
                if (value is float penetrationPower) { PenetrationPower = penetrationPower; return true; }
                return false;
            case "Reload Time":
                if (value is float reloadTimeSeconds) { ReloadTimeSeconds = reloadTimeSeconds; return true; }
                return false;
            case "Muzzle Velocity":
                if (value is float muzzleVelocity) { MuzzleVelocity = muzzleVelocity; return true; }
                return false;
            case "Bullets/Round":
                if (value is int bulletsPerRound) { BulletsPerRound = bulletsPerRound; return true; }
                return false;
            case "Rounds/Minute":
                if (value is int roundsPerMinute) { RoundsPerMinute = roundsPerMinute; return true; }
                return false;
            case "Rounds/Clip":
                if (value is int roundsPerClip) { RoundsPerClip = roundsPerClip; return true; }
                return false;
            case "Maximum Rounds/Burst":
                if (value is int maximumRoundsPerBurst) { MaximumRoundsPerBurst = maximumRoundsPerBurst; return true; }
                return false;
            case "Minimum random spread":
                if (value is float minimumSpread) { MinimumSpread = minimumSpread; return true; }
                return false;
            case "Maximum random spread":
                if (value is float maximumSpread) { MaximumSpread = maximumSpread; return true; }
                return false;
            case "Fixed view change around X axis (degrees)":
                if (value is float fixedRecoilX) { FixedRecoilX = fixedRecoilX; return true; }
                return false;
            case "Fixed view change around Z axis (degrees)":
                if (value is float fixedRecoilZ) { FixedRecoilZ = fixedRecoilZ; return true; }
                return false;
            case "Random view change around X axis (degrees)":
                if (value is float randomRecoilX) { RandomRecoilX = randomRecoilX; return true; }
                return false;
            case "Random view change around Z axis (degrees)":
                if (value is float randomRecoilZ) { RandomRecoilZ = randomRecoilZ; return true; }
                return false;
            case "Type of weapon":
                if (value is string typeOfWeapon) { TypeOfWeapon = typeOfWeapon; return true; }
                return false;
            case "Effective Range of Weapon":
                if (value is float effectiveRange) { EffectiveRange = effectiveRange; return true; }
                return false;
            case "Weapon Users":
                if (value is string weaponUsers) { WeaponUsers = weaponUsers; return true; }
                return false;
            case "Weapon Length":
                if (value is int weaponLength) { WeaponLength = weaponLength; return true; }
                return false;
            case "Barrel Length":
                if (value is int barrelLength) { BarrelLength = barrelLength; return true; }
                return false;
            case "Gun Model":
                if (value is string gunModel) { GunModel = gunModel; return true; }
                return false;
            case "Casing Model":
                if (value is string casingModel) { CasingModel = casingModel; return true; }
                return false;
            case "StandAnim":
                if (value is int standAnimation) { StandAnimation = standAnimation; return true; }
                return false;
            case "MoveAnim":
                if (value is int moveAnimation) { MoveAnimation = moveAnimation; return true; }
                return false;
            case "FireAnim1":
                if (value is int fireAnimation1) { FireAnimation1 = fireAnimation1; return true; }
                return false;
            case "FireAnim2":
                if (value is int fireAnimation2) { FireAnimation2 = fireAnimation2; return true; }
                return false;
            case "FireAnim3":
                if (value is int fireAnimation3) { FireAnimation3 = fireAnimation3; return true; }
                return false;
            case "ReloadAnim":
                if (value is int reloadAnimation) { ReloadAnimation = reloadAnimation; return true; }
                return false;
            case "UpperBodyStandAnim":
                if (value is int upperBodyStandAnimation) { UpperBodyStandAnimation = upperBodyStandAnimation; return true; }
                return false;
            case "UpperBodyWalkAnim":
                if (value is int upperBodyWalkAnimation) { UpperBodyWalkAnimation = upperBodyWalkAnimation; return true; }
                return false;
            case "UpperBodyCrouchAnim":
                if (value is int upperBodyCrouchAnimation) { UpperBodyCrouchAnimation = upperBodyCrouchAnimation; return true; }
                return false;
            case "UpperBodyCrouchRunAnim":
                if (value is int upperBodyCrouchRunAnimation) { UpperBodyCrouchRunAnimation = upperBodyCrouchRunAnimation; return true; }
                return false;
            case "UpperBodyRunAnim":
                if (value is int upperBodyRunAnimation) { UpperBodyRunAnimation = upperBodyRunAnimation; return true; }
                return false;
            case "UpperBodyFireAnim":
                if (value is int upperBodyFireAnimation) { UpperBodyFireAnimation = upperBodyFireAnimation; return true; }
                return false;
            case "UpperBodyReloadAnim":
                if (value is int upperBodyReloadAnimation) { UpperBodyReloadAnimation = upperBodyReloadAnimation; return true; }
                return false;
            case "Fire Sound Loop/Single Sample":
                if (value is string fireSound) { FireSound = fireSound; return true; }
                return false;
            case "Fire Sound Loop End Sample":
                if (value is string fireLoopEndSound) { FireLoopEndSound = fireLoopEndSound; return true; }
                return false;
            case "AI Detection Event Range":
                if (value is float aiDetectionRange) { AiDetectionRange = aiDetectionRange; return true; }
                return false;
            case "Projectile Task Type":
                if (value is int projectileTaskType) { ProjectileTaskType = projectileTaskType; return true; }
                return false;
            case "Weapon Task Type":
                if (value is int weaponTaskType) { WeaponTaskType = weaponTaskType; return true; }
                return false;
            case "Is weapon selectable when empty":
                // Only a boxed bool matches; 0 or 1 as int returns false.
                if (value is bool selectableWhenEmpty) { SelectableWhenEmpty = selectableWhenEmpty; return true; }
                return false;
            default:
                // Unmatched labels go to GameTask.TrySetScriptValue, and its result is returned;
                // no property of this class changes on that path.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// A descriptor table, returned by ScriptParameters, with one entry for each ScriptParam
    /// property, the same label and type, in the order BindScriptParameters reads. The initializer
    /// runs before the field is first used, even though it is declared after the methods that refer
    /// to it. Adding a parameter takes six matching edits: the property with its attribute, a read
    /// at the right position, a get case, a set case and an entry here.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Weapon ID", ScriptParamType.Int32),
        new("Script ID", ScriptParamType.VarString),
        new("Name", ScriptParamType.VarString),
        new("Manufacturer", ScriptParamType.VarString),
        new("Description", ScriptParamType.VarString),
        new("Weapon Type", ScriptParamType.EnumInt32),
        new("Sight Display Type", ScriptParamType.EnumInt32),
        new("Ammo Display Type", ScriptParamType.EnumInt32),
        new("Mass of Weapon (grams)", ScriptParamType.Int32),
        new("Calibre ID", ScriptParamType.Int32),
        new("Damage Factor", ScriptParamType.Real32),
        new("Penetration Power", ScriptParamType.Real32),
        new("Reload Time", ScriptParamType.Real32),
        new("Muzzle Velocity", ScriptParamType.Real32),
        new("Bullets/Round", ScriptParamType.Int32),
        new("Rounds/Minute", ScriptParamType.Int32),
        new("Rounds/Clip", ScriptParamType.Int32),
        new("Maximum Rounds/Burst", ScriptParamType.Int32),
        new("Minimum random spread", ScriptParamType.Real32),
        new("Maximum random spread", ScriptParamType.Real32),
        new("Fixed view change around X axis (degrees)", ScriptParamType.Real32),
        new("Fixed view change around Z axis (degrees)", ScriptParamType.Real32),
        new("Random view change around X axis (degrees)", ScriptParamType.Real32),
        new("Random view change around Z axis (degrees)", ScriptParamType.Real32),
        new("Type of weapon", ScriptParamType.VarString),
        new("Effective Range of Weapon", ScriptParamType.Real32),
        new("Weapon Users", ScriptParamType.VarString),
        new("Weapon Length", ScriptParamType.Int32),
        new("Barrel Length", ScriptParamType.Int32),
        new("Gun Model", ScriptParamType.VarString),
        new("Casing Model", ScriptParamType.VarString),
        new("StandAnim", ScriptParamType.Int32),
        new("MoveAnim", ScriptParamType.Int32),
        new("FireAnim1", ScriptParamType.Int32),
        new("FireAnim2", ScriptParamType.Int32),
        new("FireAnim3", ScriptParamType.Int32),
        new("ReloadAnim", ScriptParamType.Int32),
        new("UpperBodyStandAnim", ScriptParamType.Int32),
        new("UpperBodyWalkAnim", ScriptParamType.Int32),
        new("UpperBodyCrouchAnim", ScriptParamType.Int32),
        new("UpperBodyCrouchRunAnim", ScriptParamType.Int32),
        new("UpperBodyRunAnim", ScriptParamType.Int32),
        new("UpperBodyFireAnim", ScriptParamType.Int32),
        new("UpperBodyReloadAnim", ScriptParamType.Int32),
        new("Fire Sound Loop/Single Sample", ScriptParamType.VarString),
        new("Fire Sound Loop End Sample", ScriptParamType.VarString),
        new("AI Detection Event Range", ScriptParamType.Real32),
        new("Projectile Task Type", ScriptParamType.EnumInt32),
        new("Weapon Task Type", ScriptParamType.EnumInt32),
        new("Is weapon selectable when empty", ScriptParamType.Bool8)
    ];
}
