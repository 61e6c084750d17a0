/*
 * Stores the fifteen ordered script parameters of a ProjectileLauncher weapon task as typed
 * properties, and converts between a script argument stream, name-based access and those
 * properties. BindScriptParameters reads a bool, two integers, four reals, seven strings and a
 * final integer, in that exact order. The static GeneratedScriptParameters list mirrors that order
 * and those types. TryGetScriptValue and TrySetScriptValue switch on the same names and defer
 * unknown ones to the base class. AmmoInfo uses AmmoType to fetch one ammo object from the weapon
 * tables.
 */
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Ordered script parameters for <c>ProjectileLauncher</c> in <c>weapon.igc</c> (IGI2).
/// </summary>
public sealed class Igi2ProjectileLauncherTask : Igi2Task, IIgi2FireTypeAmmo
{
    /// <summary>Type name used in IGC <c>QTask</c> type columns.</summary>
    public const string TypeName = "ProjectileLauncher";

    /// <summary>
    /// Resolves the <see cref="Igi2FireTypeAmmo"/> for this fire type, using the single ammo object referenced by <see cref="AmmoType"/>.
    /// </summary>
    /// <param name="tables">IGC weapon tables used to look up the ammo object.</param>
    /// <returns>The resolved fire-type ammo information.</returns>
    public Igi2FireTypeAmmo AmmoInfo(Igi2WeaponTables tables)
    {
        // Rejects a null table with ArgumentNullException before the lookup is attempted.
        ArgumentNullException.ThrowIfNull(tables);
        // AmmoType is passed unchanged to the table lookup, and the result is wrapped by OneRound.
        // No bounds check is done here, so an unknown value is handled by whatever the lookup
        // does.
        return Igi2FireTypeAmmo.OneRound(tables.Ammo(AmmoType));
    }

    /// <summary>Script parameter <c>Create On Release</c> (<see cref="ScriptParamType.Bool8"/>).</summary>
    [ScriptParam(ScriptParamType.Bool8, "Create On Release")]
    public bool CreateOnRelease { get; set; }

    /// <summary>Script parameter <c>Ammo Type</c> (<see cref="ScriptParamType.Int32"/>).</summary>
    [ScriptParam(ScriptParamType.Int32, "Ammo Type")]
    public int AmmoType { get; set; }

    /// <summary>Script parameter <c>Rounds Per Minute</c> (<see cref="ScriptParamType.Int32"/>).</summary>
    [ScriptParam(ScriptParamType.Int32, "Rounds Per Minute")]
    public int RoundsPerMinute { get; set; }

    /// <summary>Script parameter <c>Speed (m/s)</c> (<see cref="ScriptParamType.Real32"/>).</summary>
    [ScriptParam(ScriptParamType.Real32, "Speed (m/s)")]
    public float SpeedMps { get; set; }

    /// <summary>Script parameter <c>Effective Range (meters)</c> (<see cref="ScriptParamType.Real32"/>).</summary>
    [ScriptParam(ScriptParamType.Real32, "Effective Range (meters)")]
    public float EffectiveRangeMeters { get; set; }

    /// <summary>Script parameter <c>Max Hold Time (seconds)</c> (<see cref="ScriptParamType.Real32"/>).</summary>
    [ScriptParam(ScriptParamType.Real32, "Max Hold Time (seconds)")]
    public float MaxHoldTimeSeconds { get; set; }

    /// <summary>Script parameter <c>Explode Time (seconds)</c> (<see cref="ScriptParamType.Real32"/>).</summary>
    [ScriptParam(ScriptParamType.Real32, "Explode Time (seconds)")]
    public float ExplodeTimeSeconds { get; set; }

    /// <summary>Script parameter <c>1st Fire Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>1st Fire Last Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Last Anim")]
    public string FirstFireLastAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>3rd Fire Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>3rd Fire Last Anim</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "3rd Fire Last Anim")]
    public string ThirdFireLastAnim { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Fire Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Fire Sound")]
    public string FireSound { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Fire Hold Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Fire Hold Sound")]
    public string FireHoldSound { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Fire Release Sound</c> (<see cref="ScriptParamType.VarString"/>).</summary>
    [ScriptParam(ScriptParamType.VarString, "Fire Release Sound")]
    public string FireReleaseSound { get; set; } = string.Empty;

    /// <summary>Script parameter <c>Projectile QTaskType</c> (<see cref="ScriptParamType.Int32"/>).</summary>
    [ScriptParam(ScriptParamType.Int32, "Projectile QTaskType")]
    public int ProjectileQTaskType { get; set; }

    /// <inheritdoc/>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <inheritdoc/>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Checks for null before the first read, so no property is changed when the reader is
        // missing.
        ArgumentNullException.ThrowIfNull(reader);

        // The order here must match the stream byte for byte. One Bool8 comes first, then AmmoType
        // before RoundsPerMinute, which is the reverse of the Medipack layout.
        CreateOnRelease = reader.ReadBool8();
        AmmoType = reader.ReadInt32();
        RoundsPerMinute = reader.ReadInt32();
        // The four Real32 values follow: speed, effective range, max hold time and explode time.
        SpeedMps = reader.ReadReal32();
        EffectiveRangeMeters = reader.ReadReal32();
        MaxHoldTimeSeconds = reader.ReadReal32();
        ExplodeTimeSeconds = reader.ReadReal32();
        // Seven VarString values are read with ReadString. Because they vary in length, the
        // position of the final integer depends on each one being consumed in full.
        FirstFireAnim = reader.ReadString();
        FirstFireLastAnim = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        ThirdFireLastAnim = reader.ReadString();
        FireSound = reader.ReadString();
        FireHoldSound = reader.ReadString();
        FireReleaseSound = reader.ReadString();
        // ProjectileQTaskType is the only value after the strings. Moving it earlier would shift
        // every string read by one parameter.
        ProjectileQTaskType = reader.ReadInt32();
    }

    /// <inheritdoc/>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Names are matched exactly, including case and spaces. For example, "AmmoType" without a
        // space matches nothing here and goes to the base class, even though the Medipack task
        // uses that spelling.
        switch (name)
        {
            // The Bool8 parameter comes back as a boxed bool, and the numeric ones come back as
            // boxed int or float.
            case "Create On Release":
                value = CreateOnRelease;
                return true;
            case "Ammo Type":
                value = AmmoType;
                return true;
            case "Rounds Per Minute":
                value = RoundsPerMinute;
                return true;
            case "Speed (m/s)":
                value = SpeedMps;
                return true;
            case "Effective Range (meters)":
                value = EffectiveRangeMeters;
                return true;
            case "Max Hold Time (seconds)":
                value = MaxHoldTimeSeconds;
                return true;
            case "Explode Time (seconds)":
                value = ExplodeTimeSeconds;
                return true;
            case "1st Fire Anim":
                value = FirstFireAnim;
                return true;
            case "1st Fire Last Anim":
                value = FirstFireLastAnim;
                return true;
            case "3rd Fire Anim":
                value = ThirdFireAnim;
                return true;
            case "3rd Fire Last Anim":
                value = ThirdFireLastAnim;
                return true;
            case "Fire Sound":
                value = FireSound;
                return true;
            case "Fire Hold Sound":
                value = FireHoldSound;
                return true;
            case "Fire Release Sound":
                value = FireReleaseSound;
                return true;
            case "Projectile QTaskType":
                value = ProjectileQTaskType;
                return true;
            default:
                // Any name not listed above gets its result and out value from the base class.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <inheritdoc/>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each case first checks that the value's runtime type is exactly the property's type. On
        // a mismatch, or on null, it returns false and leaves the stored value as it was.
        switch (name)
        {
            // Only a boxed bool is accepted. For example, the integer 1 or the string "true"
            // returns false.
            case "Create On Release":
                if (value is bool bCreateOnRelease)
                {
                    CreateOnRelease = bCreateOnRelease;
                    return true;
                }

                return false;
            case "Ammo Type":
                if (value is int iAmmoType)
                {
                    AmmoType = iAmmoType;
                    return true;
                }

                return false;
            case "Rounds Per Minute":
                if (value is int iRoundsPerMinute)
                {
                    RoundsPerMinute = iRoundsPerMinute;
                    return true;
                }

                return false;
            case "Speed (m/s)":
                // A boxed float is required. For example, 30f is stored, while 30 (an int) or 30.0
                // (a double) returns false.
                if (value is float fSpeedMps)
                {
                    SpeedMps = fSpeedMps;
                    return true;
                }

                return false;
            case "Effective Range (meters)":
                if (value is float fEffectiveRangeMeters)
                {
                    EffectiveRangeMeters = fEffectiveRangeMeters;
                    return true;
                }

                return false;
            case "Max Hold Time (seconds)":
                if (value is float fMaxHoldTimeSeconds)
                {
                    MaxHoldTimeSeconds = fMaxHoldTimeSeconds;
                    return true;
                }

                return false;
            case "Explode Time (seconds)":
                if (value is float fExplodeTimeSeconds)
                {
                    ExplodeTimeSeconds = fExplodeTimeSeconds;
                    return true;
                }

                return false;
            case "1st Fire Anim":
                // Null fails the string pattern, so the string parameters cannot be set to null
                // through this method.
                if (value is string s1stFireAnim)
                {
                    FirstFireAnim = s1stFireAnim;
                    return true;
                }

                return false;
            case "1st Fire Last Anim":
                if (value is string s1stFireLastAnim)
                {
                    FirstFireLastAnim = s1stFireLastAnim;
                    return true;
                }

                return false;
            case "3rd Fire Anim":
                if (value is string s3rdFireAnim)
                {
                    ThirdFireAnim = s3rdFireAnim;
                    return true;
                }

                return false;
            case "3rd Fire Last Anim":
                if (value is string s3rdFireLastAnim)
                {
                    ThirdFireLastAnim = s3rdFireLastAnim;
                    return true;
                }

                return false;
            case "Fire Sound":
                if (value is string sFireSound)
                {
                    FireSound = sFireSound;
                    return true;
                }

                return false;
            case "Fire Hold Sound":
                if (value is string sFireHoldSound)
                {
                    FireHoldSound = sFireHoldSound;
                    return true;
                }

                return false;
            case "Fire Release Sound":
                if (value is string sFireReleaseSound)
                {
                    FireReleaseSound = sFireReleaseSound;
                    return true;
                }

                return false;
            case "Projectile QTaskType":
                // Takes only a boxed int. The value is stored as given, with no check against any
                // known task type.
                if (value is int iProjectileQTaskType)
                {
                    ProjectileQTaskType = iProjectileQTaskType;
                    return true;
                }

                return false;
            default:
                // Names not handled here are passed to the base implementation, which decides
                // whether they are accepted.
                return base.TrySetScriptValue(name, value);
        }
    }

    /// <summary>
    /// Gives name and type for each parameter in the exact order BindScriptParameters reads them
    /// and the attributes declare them. Changing a parameter means updating the attribute, this
    /// list, the reads and both switches together, or they fall out of step. The field is static
    /// and shared by all instances through ScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Create On Release", ScriptParamType.Bool8),
        new("Ammo Type", ScriptParamType.Int32),
        new("Rounds Per Minute", ScriptParamType.Int32),
        new("Speed (m/s)", ScriptParamType.Real32),
        new("Effective Range (meters)", ScriptParamType.Real32),
        new("Max Hold Time (seconds)", ScriptParamType.Real32),
        new("Explode Time (seconds)", ScriptParamType.Real32),
        new("1st Fire Anim", ScriptParamType.VarString),
        new("1st Fire Last Anim", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("3rd Fire Last Anim", ScriptParamType.VarString),
        new("Fire Sound", ScriptParamType.VarString),
        new("Fire Hold Sound", ScriptParamType.VarString),
        new("Fire Release Sound", ScriptParamType.VarString),
        new("Projectile QTaskType", ScriptParamType.Int32)
    ];
}
