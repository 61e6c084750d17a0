/*
 * Holds one gun's tunable values as script parameters, and exposes them three ways: read in a
 * fixed order from a script argument stream, read and written by display name, and described by a
 * static table of names and types. BindScriptParameters reads the values in the same order as
 * GeneratedScriptParameters lists them. TryGetScriptValue and TrySetScriptValue map each display
 * name to its property and hand any other name to the base class. FireSound and IsFireSoundLooped
 * pick one of three sound slots by mode, and AmmoInfo builds the ammo description from the weapon
 * tables and the ammo-related properties.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Sealed task type that also serves as an IIgi2FireTypeAmmo source. Each ScriptParam property here
/// has four matching entries elsewhere in the class: a table entry, a read call, a getter case and
/// a setter case.
/// </summary>
public sealed class Igi2GunTask : Igi2Task, IIgi2FireTypeAmmo
{
    /// <summary>
    /// Compile-time constant: code in other assemblies that uses it keeps the value it was built
    /// with until it is rebuilt.
    /// </summary>
    public const string TypeName = "Gun";

    /// <summary>
    /// Maps a mode number to one of the three fire sound properties. Only 0 and 1 have their own
    /// arms, and every other value, negative or large, falls to the last arm.
    /// </summary>
    public string FireSound(int mode)
    {
        // Example: mode 0 gives FireSound1, mode 1 gives FireSound11, and modes 2, 7 or -1 all
        // give FireSound12. Any of these may be the empty string if no value was bound or set.
        return mode switch
        {
            0 => FireSound1,
            1 => FireSound11,
            _ => FireSound12
        };
    }

    /// <summary>
    /// Uses the same mode arms as FireSound, so a mode's sound and its looped flag stay paired.
    /// Changing the arms in one method without the other would pair a sound with another slot's
    /// flag.
    /// </summary>
    public bool IsFireSoundLooped(int mode)
    {
        // Example: mode 1 pairs FireSound11 with PlayFireSoundLooped1, and mode 3 falls through to
        // PlayFireSoundLooped2, matching FireSound12.
        return mode switch
        {
            0 => PlayFireSoundLooped,
            1 => PlayFireSoundLooped1,
            _ => PlayFireSoundLooped2
        };
    }

    /// <summary>
    /// Builds the ammo description for this gun. tables.Ammo resolves AmmoTypeId, the second
    /// argument is always the constant 1, and BulletsPerRound and RoundsPerClip are passed through
    /// unchanged. Example: AmmoTypeId 4, BulletsPerRound 1 and RoundsPerClip 30 give
    /// new(tables.Ammo(4), 1, 1, 30).
    /// </summary>
    public Igi2FireTypeAmmo AmmoInfo(Igi2WeaponTables tables)
    {
        // Throws ArgumentNullException before any lookup is made, so a null tables never reaches
        // the Ammo call.
        ArgumentNullException.ThrowIfNull(tables);
        // CountBulletsPerRoundAsRounds is not read here, so its setting does not change the values
        // passed in.
        return new(tables.Ammo(AmmoTypeId), 1, BulletsPerRound, RoundsPerClip);
    }

    /// <summary>
    /// The display name in each attribute must match its table entry and its two switch labels
    /// character for character. The switch comparisons are exact and case-sensitive, so a
    /// one-letter difference makes the getter and setter miss the property.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "AmmoType ID")]
    public int AmmoTypeId { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Ammo Display Type")]
    public int AmmoDisplayType { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Bullets Per Round")]
    public int BulletsPerRound { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Rounds Per Clip")]
    public int RoundsPerClip { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Rounds Per Minute")]
    public int RoundsPerMinute { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Effective Range (Meters)")]
    public float EffectiveRangeMeters { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Reload Time (In Seconds)")]
    public float ReloadTimeSeconds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Muzzle Velocity (m/s)")]
    public float MuzzleVelocityMps { get; set; }

    /// <summary>
    /// The string properties start as string.Empty, so reading one by name before binding returns
    /// an empty string rather than null.
    /// </summary>
    [ScriptParam(ScriptParamType.String256, "Muzzle flash front sprite")]
    public string MuzzleFlashFrontSprite { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "Muzzle flash side sprite")]
    public string MuzzleFlashSideSprite { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Muzzle flash size")]
    public float MuzzleFlashSize { get; set; }

    /// <summary>
    /// The min and max pairs are stored as given. Nothing in this class checks that the min is not
    /// above the max.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Min Alpha Kickback (In Degress)")]
    public float MinAlphaKickbackDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Max Alpha Kickback (In Degress)")]
    public float MaxAlphaKickbackDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Min Gamma Kickback (In Degress)")]
    public float MinGammaKickbackDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Max Gamma Kickback (In Degress)")]
    public float MaxGammaKickbackDegrees { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Kickback factor floor")]
    public float KickbackFactorFloor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Kickback factor attack time")]
    public float KickbackFactorAttackTime { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Kickback factor acceleration")]
    public float KickbackFactorAcceleration { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Kickback damping factor")]
    public float KickbackDampingFactor { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Crosshair damping factor")]
    public float CrosshairDampingFactor { get; set; }

    /// <summary>
    /// Stored as an Int32 like the ammo id; this class does not look it up.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Projectile TaskType")]
    public int ProjectileTaskType { get; set; }

    [ScriptParam(ScriptParamType.String256, "Bullet casing model")]
    public string BulletCasingModel { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Fire Anim")]
    public string FirstPersonFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Fire Hold Anim")]
    public string FirstPersonFireHoldAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Fire Release Anim")]
    public string FirstPersonFireReleaseAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Reload Start Anim")]
    public string FirstPersonReloadStartAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Reload Hold Anim")]
    public string FirstPersonReloadHoldAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "1st Person Reload End Anim")]
    public string FirstPersonReloadEndAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Fire Anim")]
    public string ThirdPersonFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Fire Hold Anim")]
    public string ThirdPersonFireHoldAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Fire Release Anim")]
    public string ThirdPersonFireReleaseAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Reload Start Anim")]
    public string ThirdPersonReloadStartAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Reload Hold Anim")]
    public string ThirdPersonReloadHoldAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "3rd Person Reload End Anim")]
    public string ThirdPersonReloadEndAnim { get; set; } = string.Empty;

    /// <summary>
    /// The three numbered fire sounds are the slots FireSound picks from, in the order mode 0, mode
    /// 1, then any other mode.
    /// </summary>
    [ScriptParam(ScriptParamType.String256, "Fire Sound 1")]
    public string FireSound1 { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "Fire Sound 11")]
    public string FireSound11 { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.String256, "Fire Sound 12")]
    public string FireSound12 { get; set; } = string.Empty;

    /// <summary>
    /// The three looped flags pair by position with FireSound1, FireSound11 and FireSound12 through
    /// IsFireSoundLooped.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Play Fire Sound Looped")]
    public bool PlayFireSoundLooped { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Play Fire Sound Looped1")]
    public bool PlayFireSoundLooped1 { get; set; }

    [ScriptParam(ScriptParamType.Bool8, "Play Fire Sound Looped2")]
    public bool PlayFireSoundLooped2 { get; set; }

    /// <summary>
    /// Sits after the looped flags in the table and the stream, not next to the other fire sounds.
    /// FireSound does not return this property for any mode.
    /// </summary>
    [ScriptParam(ScriptParamType.String256, "Fire Sound 2")]
    public string FireSound2 { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "AI Detection Range")]
    public float AIdetectionRange { get; set; }

    /// <summary>
    /// Default is false. This is a stored flag only; no shown method reads it.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Count bullets per round as rounds")]
    public bool CountBulletsPerRoundAsRounds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Bullets per round Spread (In Degrees)")]
    public float BulletsPerRoundSpreadDegrees { get; set; }

    /// <summary>
    /// Returns the same static array for every instance. Callers see it through IReadOnlyList,
    /// which has no mutating members.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads values by position, not by name, so the order of the reads must match the order of
    /// GeneratedScriptParameters and of the data being read. Swapping two lines, or inserting a
    /// read in the wrong place, shifts every later value. For example, a Real32 would be read where
    /// an Int32 was written.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before anything is read, so no property is left half-bound in that
        // case.
        ArgumentNullException.ThrowIfNull(reader);
        // The first five reads are Int32, matching the first five table entries, which run from
        // AmmoType ID to Rounds Per Minute.
        AmmoTypeId = reader.ReadInt32();
        AmmoDisplayType = reader.ReadInt32();
        BulletsPerRound = reader.ReadInt32();
        RoundsPerClip = reader.ReadInt32();
        RoundsPerMinute = reader.ReadInt32();
        // From here to Crosshair damping factor the stream holds Real32 values, apart from the
        // sprite strings in between.
        EffectiveRangeMeters = reader.ReadReal32();
        ReloadTimeSeconds = reader.ReadReal32();
        MuzzleVelocityMps = reader.ReadReal32();
        // Each string read here lines up with a String256 table entry. Keep it a ReadString call
        // so the reader's position stays in step.
        MuzzleFlashFrontSprite = reader.ReadString();
        MuzzleFlashSideSprite = reader.ReadString();
        MuzzleFlashSize = reader.ReadReal32();
        MinAlphaKickbackDegrees = reader.ReadReal32();
        MaxAlphaKickbackDegrees = reader.ReadReal32();
        MinGammaKickbackDegrees = reader.ReadReal32();
        MaxGammaKickbackDegrees = reader.ReadReal32();
        KickbackFactorFloor = reader.ReadReal32();
        KickbackFactorAttackTime = reader.ReadReal32();
        KickbackFactorAcceleration = reader.ReadReal32();
        KickbackDampingFactor = reader.ReadReal32();
        CrosshairDampingFactor = reader.ReadReal32();
        // An Int32 sits in the middle of the strings and reals. Changing it to another read method
        // would shift every value after it.
        ProjectileTaskType = reader.ReadInt32();
        BulletCasingModel = reader.ReadString();
        FirstPersonFireAnim = reader.ReadString();
        FirstPersonFireHoldAnim = reader.ReadString();
        FirstPersonFireReleaseAnim = reader.ReadString();
        FirstPersonReloadStartAnim = reader.ReadString();
        FirstPersonReloadHoldAnim = reader.ReadString();
        FirstPersonReloadEndAnim = reader.ReadString();
        ThirdPersonFireAnim = reader.ReadString();
        ThirdPersonFireHoldAnim = reader.ReadString();
        ThirdPersonFireReleaseAnim = reader.ReadString();
        ThirdPersonReloadStartAnim = reader.ReadString();
        ThirdPersonReloadHoldAnim = reader.ReadString();
        ThirdPersonReloadEndAnim = reader.ReadString();
        // The fire sounds are read in the same order FireSound's arms use them.
        FireSound1 = reader.ReadString();
        FireSound11 = reader.ReadString();
        FireSound12 = reader.ReadString();
        // The three Bool8 reads come right after the three fire sound strings and before
        // FireSound2, matching the table.
        PlayFireSoundLooped = reader.ReadBool8();
        PlayFireSoundLooped1 = reader.ReadBool8();
        PlayFireSoundLooped2 = reader.ReadBool8();
        // FireSound2 is read after the looped flags, matching its place in the table. Moving this
        // line next to the other sounds would shift every value after it.
        FireSound2 = reader.ReadString();
        AIdetectionRange = reader.ReadReal32();
        CountBulletsPerRoundAsRounds = reader.ReadBool8();
        // The last read matches the last table entry. Any new parameter must be read in the same
        // position it takes in the table.
        BulletsPerRoundSpreadDegrees = reader.ReadReal32();
    }

    /// <summary>
    /// Looks up a property by its exact display name and returns its current value as an object,
    /// boxing int, float and bool values. Names not handled here go to the base class. A null name
    /// matches no case label and so also goes to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            // Example: name "AmmoType ID" with AmmoTypeId 4 sets value to a boxed int 4 and
            // returns true.
            case "AmmoType ID":
                value = AmmoTypeId;
                return true;
            case "Ammo Display Type":
                value = AmmoDisplayType;
                return true;
            case "Bullets Per Round":
                value = BulletsPerRound;
                return true;
            case "Rounds Per Clip":
                value = RoundsPerClip;
                return true;
            case "Rounds Per Minute":
                value = RoundsPerMinute;
                return true;
            // Float properties come back as boxed float, so callers must unbox to float, not
            // double.
            case "Effective Range (Meters)":
                value = EffectiveRangeMeters;
                return true;
            case "Reload Time (In Seconds)":
                value = ReloadTimeSeconds;
                return true;
            case "Muzzle Velocity (m/s)":
                value = MuzzleVelocityMps;
                return true;
            case "Muzzle flash front sprite":
                value = MuzzleFlashFrontSprite;
                return true;
            case "Muzzle flash side sprite":
                value = MuzzleFlashSideSprite;
                return true;
            case "Muzzle flash size":
                value = MuzzleFlashSize;
                return true;
            case "Min Alpha Kickback (In Degress)":
                value = MinAlphaKickbackDegrees;
                return true;
            case "Max Alpha Kickback (In Degress)":
                value = MaxAlphaKickbackDegrees;
                return true;
            case "Min Gamma Kickback (In Degress)":
                value = MinGammaKickbackDegrees;
                return true;
            case "Max Gamma Kickback (In Degress)":
                value = MaxGammaKickbackDegrees;
                return true;
            case "Kickback factor floor":
                value = KickbackFactorFloor;
                return true;
            case "Kickback factor attack time":
                value = KickbackFactorAttackTime;
                return true;
            case "Kickback factor acceleration":
                value = KickbackFactorAcceleration;
                return true;
            case "Kickback damping factor":
                value = KickbackDampingFactor;
                return true;
            case "Crosshair damping factor":
                value = CrosshairDampingFactor;
                return true;
            case "Projectile TaskType":
                value = ProjectileTaskType;
                return true;
            case "Bullet casing model":
                value = BulletCasingModel;
                return true;
            case "1st Person Fire Anim":
                value = FirstPersonFireAnim;
                return true;
            case "1st Person Fire Hold Anim":
                value = FirstPersonFireHoldAnim;
                return true;
            case "1st Person Fire Release Anim":
                value = FirstPersonFireReleaseAnim;
                return true;
            case "1st Person Reload Start Anim":
                value = FirstPersonReloadStartAnim;
                return true;
            case "1st Person Reload Hold Anim":
                value = FirstPersonReloadHoldAnim;
                return true;
            case "1st Person Reload End Anim":
                value = FirstPersonReloadEndAnim;
                return true;
            case "3rd Person Fire Anim":
                value = ThirdPersonFireAnim;
                return true;
            case "3rd Person Fire Hold Anim":
                value = ThirdPersonFireHoldAnim;
                return true;
            case "3rd Person Fire Release Anim":
                value = ThirdPersonFireReleaseAnim;
                return true;
            case "3rd Person Reload Start Anim":
                value = ThirdPersonReloadStartAnim;
                return true;
            case "3rd Person Reload Hold Anim":
                value = ThirdPersonReloadHoldAnim;
                return true;
            case "3rd Person Reload End Anim":
                value = ThirdPersonReloadEndAnim;
                return true;
            case "Fire Sound 1":
                value = FireSound1;
                return true;
            case "Fire Sound 11":
                value = FireSound11;
                return true;
            case "Fire Sound 12":
                value = FireSound12;
                return true;
            // Bool8 parameters come back as boxed bool.
            case "Play Fire Sound Looped":
                value = PlayFireSoundLooped;
                return true;
            case "Play Fire Sound Looped1":
                value = PlayFireSoundLooped1;
                return true;
            case "Play Fire Sound Looped2":
                value = PlayFireSoundLooped2;
                return true;
            case "Fire Sound 2":
                value = FireSound2;
                return true;
            case "AI Detection Range":
                value = AIdetectionRange;
                return true;
            case "Count bullets per round as rounds":
                value = CountBulletsPerRoundAsRounds;
                return true;
            case "Bullets per round Spread (In Degrees)":
                value = BulletsPerRoundSpreadDegrees;
                return true;
            // Every name not listed above is resolved by the base class, which also sets value and
            // decides the result.
            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Sets a property by display name only when the value's runtime type matches the property
    /// exactly. On a type mismatch it returns false and leaves the property unchanged, and it does
    /// not fall through to the base class for a known name. Unknown names go to the base class.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "AmmoType ID":
                // The int pattern matches only a boxed int. A boxed long 30L or a short is
                // rejected with false, even though it would fit.
                if (value is int ammoTypeId) { AmmoTypeId = ammoTypeId; return true; }
                return false;
            case "Ammo Display Type":
                if (value is int ammoDisplayType) { AmmoDisplayType = ammoDisplayType; return true; }
                return false;
            case "Bullets Per Round":
                if (value is int bulletsPerRound) { BulletsPerRound = bulletsPerRound; return true; }
                return false;
            case "Rounds Per Clip":
                if (value is int roundsPerClip) { RoundsPerClip = roundsPerClip; return true; }
                return false;
            case "Rounds Per Minute":
                if (value is int roundsPerMinute) { RoundsPerMinute = roundsPerMinute; return true; }
                return false;
            case "Effective Range (Meters)":
                // The float pattern does not convert, so a boxed double 1.5 is rejected. The
                // caller must pass 1.5f for this to return true.
                if (value is float effectiveRange) { EffectiveRangeMeters = effectiveRange; return true; }
                return false;
            case "Reload Time (In Seconds)":
                if (value is float reloadTime) { ReloadTimeSeconds = reloadTime; return true; }
                return false;
            case "Muzzle Velocity (m/s)":
                if (value is float muzzleVelocity) { MuzzleVelocityMps = muzzleVelocity; return true; }
                return false;
            case "Muzzle flash front sprite":
                // A null value fails the string pattern, so a string property cannot be set to
                // null this way. The call returns false and the old string stays.
                if (value is string frontSprite) { MuzzleFlashFrontSprite = frontSprite; return true; }
                return false;
            case "Muzzle flash side sprite":
                if (value is string sideSprite) { MuzzleFlashSideSprite = sideSprite; return true; }
                return false;
            case "Muzzle flash size":
                if (value is float flashSize) { MuzzleFlashSize = flashSize; return true; }
                return false;
            case "Min Alpha Kickback (In Degress)":
                if (value is float minAlpha) { MinAlphaKickbackDegrees = minAlpha; return true; }
                return false;
            case "Max Alpha Kickback (In Degress)":
                if (value is float maxAlpha) { MaxAlphaKickbackDegrees = maxAlpha; return true; }
                return false;
            case "Min Gamma Kickback (In Degress)":
                if (value is float minGamma) { MinGammaKickbackDegrees = minGamma; return true; }
                return false;
            case "Max Gamma Kickback (In Degress)":
                if (value is float maxGamma) { MaxGammaKickbackDegrees = maxGamma; return true; }
                return false;
            case "Kickback factor floor":
                if (value is float factorFloor) { KickbackFactorFloor = factorFloor; return true; }
                return false;
            case "Kickback factor attack time":
                if (value is float attackTime) { KickbackFactorAttackTime = attackTime; return true; }
                return false;
            case "Kickback factor acceleration":
                if (value is float acceleration) { KickbackFactorAcceleration = acceleration; return true; }
                return false;
            case "Kickback damping factor":
                if (value is float kickbackDamping) { KickbackDampingFactor = kickbackDamping; return true; }
                return false;
            case "Crosshair damping factor":
                if (value is float crosshairDamping) { CrosshairDampingFactor = crosshairDamping; return true; }
                return false;
            case "Projectile TaskType":
                if (value is int projectileTaskType) { ProjectileTaskType = projectileTaskType; return true; }
                return false;
            case "Bullet casing model":
                if (value is string casingModel) { BulletCasingModel = casingModel; return true; }
                return false;
            case "1st Person Fire Anim":
                if (value is string firstFire) { FirstPersonFireAnim = firstFire; return true; }
                return false;
            case "1st Person Fire Hold Anim":
                if (value is string firstFireHold) { FirstPersonFireHoldAnim = firstFireHold; return true; }
                return false;
            case "1st Person Fire Release Anim":
                if (value is string firstFireRelease) { FirstPersonFireReleaseAnim = firstFireRelease; return true; }
                return false;
            case "1st Person Reload Start Anim":
                if (value is string firstReloadStart) { FirstPersonReloadStartAnim = firstReloadStart; return true; }
                return false;
            case "1st Person Reload Hold Anim":
                if (value is string firstReloadHold) { FirstPersonReloadHoldAnim = firstReloadHold; return true; }
                return false;
            case "1st Person Reload End Anim":
                if (value is string firstReloadEnd) { FirstPersonReloadEndAnim = firstReloadEnd; return true; }
                return false;
            case "3rd Person Fire Anim":
                if (value is string thirdFire) { ThirdPersonFireAnim = thirdFire; return true; }
                return false;
            case "3rd Person Fire Hold Anim":
                if (value is string thirdFireHold) { ThirdPersonFireHoldAnim = thirdFireHold; return true; }
                return false;
            case "3rd Person Fire Release Anim":
                if (value is string thirdFireRelease) { ThirdPersonFireReleaseAnim = thirdFireRelease; return true; }
                return false;
            case "3rd Person Reload Start Anim":
                if (value is string thirdReloadStart) { ThirdPersonReloadStartAnim = thirdReloadStart; return true; }
                return false;
            case "3rd Person Reload Hold Anim":
                if (value is string thirdReloadHold) { ThirdPersonReloadHoldAnim = thirdReloadHold; return true; }
                return false;
            case "3rd Person Reload End Anim":
                if (value is string thirdReloadEnd) { ThirdPersonReloadEndAnim = thirdReloadEnd; return true; }
                return false;
            case "Fire Sound 1":
                if (value is string fireSound1) { FireSound1 = fireSound1; return true; }
                return false;
            case "Fire Sound 11":
                if (value is string fireSound11) { FireSound11 = fireSound11; return true; }
                return false;
            case "Fire Sound 12":
                if (value is string fireSound12) { FireSound12 = fireSound12; return true; }
                return false;
            case "Play Fire Sound Looped":
                // Only a boxed bool matches. The int 1 or the string "true" returns false.
                if (value is bool looped) { PlayFireSoundLooped = looped; return true; }
                return false;
            case "Play Fire Sound Looped1":
                if (value is bool looped1) { PlayFireSoundLooped1 = looped1; return true; }
                return false;
            case "Play Fire Sound Looped2":
                if (value is bool looped2) { PlayFireSoundLooped2 = looped2; return true; }
                return false;
            case "Fire Sound 2":
                if (value is string fireSound2) { FireSound2 = fireSound2; return true; }
                return false;
            case "AI Detection Range":
                if (value is float detectionRange) { AIdetectionRange = detectionRange; return true; }
                return false;
            case "Count bullets per round as rounds":
                if (value is bool countAsRounds) { CountBulletsPerRoundAsRounds = countAsRounds; return true; }
                return false;
            case "Bullets per round Spread (In Degrees)":
                if (value is float spread) { BulletsPerRoundSpreadDegrees = spread; return true; }
                return false;
            // Reached only for names not listed above. A known name with the wrong value type has
            // already returned false.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Shared table of this class's parameter names and wire types, built once for the type. Its
    /// order is the stream order used by BindScriptParameters. Int32 entries pair with int
    /// properties, Real32 with float, String256 with string, and Bool8 with bool. Adding a
    /// parameter needs a property with its attribute, an entry here, a read call at the same
    /// position, and a case in both switches.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("AmmoType ID", ScriptParamType.Int32),
        new("Ammo Display Type", ScriptParamType.Int32),
        new("Bullets Per Round", ScriptParamType.Int32),
        new("Rounds Per Clip", ScriptParamType.Int32),
        new("Rounds Per Minute", ScriptParamType.Int32),
        new("Effective Range (Meters)", ScriptParamType.Real32),
        new("Reload Time (In Seconds)", ScriptParamType.Real32),
        new("Muzzle Velocity (m/s)", ScriptParamType.Real32),
        new("Muzzle flash front sprite", ScriptParamType.String256),
        new("Muzzle flash side sprite", ScriptParamType.String256),
        new("Muzzle flash size", ScriptParamType.Real32),
        new("Min Alpha Kickback (In Degress)", ScriptParamType.Real32),
        new("Max Alpha Kickback (In Degress)", ScriptParamType.Real32),
        new("Min Gamma Kickback (In Degress)", ScriptParamType.Real32),
        new("Max Gamma Kickback (In Degress)", ScriptParamType.Real32),
        new("Kickback factor floor", ScriptParamType.Real32),
        new("Kickback factor attack time", ScriptParamType.Real32),
        new("Kickback factor acceleration", ScriptParamType.Real32),
        new("Kickback damping factor", ScriptParamType.Real32),
        new("Crosshair damping factor", ScriptParamType.Real32),
        new("Projectile TaskType", ScriptParamType.Int32),
        new("Bullet casing model", ScriptParamType.String256),
        new("1st Person Fire Anim", ScriptParamType.String256),
        new("1st Person Fire Hold Anim", ScriptParamType.String256),
        new("1st Person Fire Release Anim", ScriptParamType.String256),
        new("1st Person Reload Start Anim", ScriptParamType.String256),
        new("1st Person Reload Hold Anim", ScriptParamType.String256),
        new("1st Person Reload End Anim", ScriptParamType.String256),
        new("3rd Person Fire Anim", ScriptParamType.String256),
        new("3rd Person Fire Hold Anim", ScriptParamType.String256),
        new("3rd Person Fire Release Anim", ScriptParamType.String256),
        new("3rd Person Reload Start Anim", ScriptParamType.String256),
        new("3rd Person Reload Hold Anim", ScriptParamType.String256),
        new("3rd Person Reload End Anim", ScriptParamType.String256),
        new("Fire Sound 1", ScriptParamType.String256),
        new("Fire Sound 11", ScriptParamType.String256),
        new("Fire Sound 12", ScriptParamType.String256),
        new("Play Fire Sound Looped", ScriptParamType.Bool8),
        new("Play Fire Sound Looped1", ScriptParamType.Bool8),
        new("Play Fire Sound Looped2", ScriptParamType.Bool8),
        new("Fire Sound 2", ScriptParamType.String256),
        new("AI Detection Range", ScriptParamType.Real32),
        new("Count bullets per round as rounds", ScriptParamType.Bool8),
        new("Bullets per round Spread (In Degrees)", ScriptParamType.Real32)
    ];
}
