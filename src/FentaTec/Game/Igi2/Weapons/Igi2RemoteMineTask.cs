/*
 * Holds the RemoteMine task's ten script arguments as typed properties and exposes them to scripts
 * by display name. Its parameter list, types and order are the same as the proximity mine task's,
 * so the two classes bind identical argument sequences. BindScriptParameters reads the arguments
 * in the order set by GeneratedScriptParameters, and the get/set switches address the same
 * properties by the same strings, passing other names to Igi2Task. AmmoInfo resolves the bound
 * AmmoType through the weapon tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Events;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The IGI-2 <c>RemoteMine</c> task from <c>RemoteMineTask.igc</c>.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "Generated IGI-2 task keeps explicit script parameters adjacent to bind/get/set methods.")]
public sealed class Igi2RemoteMineTask : Igi2Task, IIgi2FireTypeAmmo
{
    public const string TypeName = "RemoteMine";

    /// <summary>
    /// Resolves the AmmoType current at call time via tables.Ammo and passes it to
    /// Igi2FireTypeAmmo.OneRound. A null tables throws ArgumentNullException.
    /// </summary>
    public Igi2FireTypeAmmo AmmoInfo(Igi2WeaponTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        return Igi2FireTypeAmmo.OneRound(tables.Ammo(AmmoType));
    }

    [ScriptParam(ScriptParamType.Int32, "AmmoType")]
    public int AmmoType { get; set; }

    [ScriptParam(ScriptParamType.Int32, "Rounds Per Minute")]
    public int RoundsPerMinute { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Effective Range (meters)")]
    public float EffectiveRangeMeters { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Time before arming (seconds)")]
    public float TimeBeforeArmingSeconds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Countdown time (seconds)")]
    public float CountdownTimeSeconds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Activate radius (meters)")]
    public float ActivateRadiusMeters { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Explosion radius (meters)")]
    public float ExplosionRadiusMeters { get; set; }

    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Fire Sound")]
    public string FireSound { get; set; } = string.Empty;

    /// <summary>
    /// The schema order is the binding order: entry n describes the nth argument read in
    /// BindScriptParameters. The names are also the keys matched by TryGetScriptValue and
    /// TrySetScriptValue.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("AmmoType", ScriptParamType.Int32),
        new("Rounds Per Minute", ScriptParamType.Int32),
        new("Effective Range (meters)", ScriptParamType.Real32),
        new("Time before arming (seconds)", ScriptParamType.Real32),
        new("Countdown time (seconds)", ScriptParamType.Real32),
        new("Activate radius (meters)", ScriptParamType.Real32),
        new("Explosion radius (meters)", ScriptParamType.Real32),
        new("1st Fire Anim", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("Fire Sound", ScriptParamType.VarString),
    ];

    /// <summary>
    /// A single static array serves every instance.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Sequential reads, two Int32 values, five Real32 values and three strings, each consuming the
    /// next argument. If the script supplies its reals in the order effective range 40, arming 2,
    /// countdown 10, activate 0, explosion 6, the properties take exactly those values. Reordering
    /// these lines would assign them to the wrong properties without any error.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        AmmoType = reader.ReadInt32();
        RoundsPerMinute = reader.ReadInt32();
        EffectiveRangeMeters = reader.ReadReal32();
        TimeBeforeArmingSeconds = reader.ReadReal32();
        CountdownTimeSeconds = reader.ReadReal32();
        ActivateRadiusMeters = reader.ReadReal32();
        ExplosionRadiusMeters = reader.ReadReal32();
        FirstFireAnim = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        FireSound = reader.ReadString();
    }

    /// <summary>
    /// Matches names exactly and case-sensitively, boxing the int and float properties. An
    /// unmatched name gets the base class's answer and value.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "AmmoType":
                value = AmmoType;
                return true;
            case "Rounds Per Minute":
                value = RoundsPerMinute;
                return true;
            case "Effective Range (meters)":
                value = EffectiveRangeMeters;
                return true;
            case "Time before arming (seconds)":
                value = TimeBeforeArmingSeconds;
                return true;
            case "Countdown time (seconds)":
                value = CountdownTimeSeconds;
                return true;
            case "Activate radius (meters)":
                value = ActivateRadiusMeters;
                return true;
            case "Explosion radius (meters)":
                value = ExplosionRadiusMeters;
                return true;
            case "1st Fire Anim":
                value = FirstFireAnim;
                return true;
            case "3rd Fire Anim":
                value = ThirdFireAnim;
                return true;
            case "Fire Sound":
                value = FireSound;
                return true;
            default:
                // Passes any name outside this task's ten to the base lookup.
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// No conversion is done: each property accepts only its own runtime type. Setting "Activate
    /// radius (meters)" to 3f stores 3 and returns true, while a boxed double 3.0 returns false and
    /// leaves ActivateRadiusMeters as it was.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "AmmoType":
                // Only a boxed int passes, so a long or short holding a small number is still
                // rejected.
                if (value is int ammoType)
                {
                    AmmoType = ammoType;
                    return true;
                }

                return false;
            case "Rounds Per Minute":
                if (value is int rpm)
                {
                    RoundsPerMinute = rpm;
                    return true;
                }

                return false;
            case "Effective Range (meters)":
                if (value is float effectiveRange)
                {
                    EffectiveRangeMeters = effectiveRange;
                    return true;
                }

                return false;
            case "Time before arming (seconds)":
                if (value is float arming)
                {
                    TimeBeforeArmingSeconds = arming;
                    return true;
                }

                return false;
            case "Countdown time (seconds)":
                if (value is float countdown)
                {
                    CountdownTimeSeconds = countdown;
                    return true;
                }

                return false;
            case "Activate radius (meters)":
                if (value is float activateRadius)
                {
                    ActivateRadiusMeters = activateRadius;
                    return true;
                }

                return false;
            case "Explosion radius (meters)":
                if (value is float explosionRadius)
                {
                    ExplosionRadiusMeters = explosionRadius;
                    return true;
                }

                return false;
            // Null fails the string pattern, so FirstFireAnim, ThirdFireAnim and FireSound stay
            // non-null.
            case "1st Fire Anim":
                if (value is string firstAnim)
                {
                    FirstFireAnim = firstAnim;
                    return true;
                }

                return false;
            case "3rd Fire Anim":
                if (value is string thirdAnim)
                {
                    ThirdFireAnim = thirdAnim;
                    return true;
                }

                return false;
            case "Fire Sound":
                if (value is string sound)
                {
                    FireSound = sound;
                    return true;
                }

                return false;
            // The base class handles names this task does not declare, including whether the set
            // succeeds.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
