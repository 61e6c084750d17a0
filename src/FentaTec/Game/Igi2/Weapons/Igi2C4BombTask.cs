/*
 * Holds the C4Bomb task's eight script arguments as typed properties and lets scripts read and
 * write them by their display names. BindScriptParameters fills the properties from a
 * ScriptArgumentReader in the order listed in GeneratedScriptParameters, which ScriptParameters
 * hands to the Igi2Task base as the schema. TryGetScriptValue and TrySetScriptValue reach the same
 * properties by name and pass any other name to the base. AmmoInfo looks up whatever AmmoType
 * holds when it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTec.Engine.Events;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The IGI-2 <c>C4Bomb</c> task from <c>C4BombTask.igc</c>.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "Generated IGI-2 task keeps explicit script parameters adjacent to bind/get/set methods.")]
public sealed class Igi2C4BombTask : Igi2Task, IIgi2FireTypeAmmo
{
    public const string TypeName = "C4Bomb";

    /// <summary>
    /// Looks up the current AmmoType through tables.Ammo and passes the result to
    /// Igi2FireTypeAmmo.OneRound. AmmoType is read on each call, so a later
    /// TrySetScriptValue("AmmoType", 3) changes what the next call returns. A null tables throws
    /// ArgumentNullException before any lookup.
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

    [ScriptParam(ScriptParamType.Real32, "Explosion radius (meters)")]
    public float ExplosionRadiusMeters { get; set; }

    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Fire Sound")]
    public string FireSound { get; set; } = string.Empty;

    /// <summary>
    /// Lists the parameters in the same order that BindScriptParameters reads them, using the same
    /// name strings as the attributes and switch labels below. Inserting or moving an entry without
    /// changing the reads misaligns every argument after it.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("AmmoType", ScriptParamType.Int32),
        new("Rounds Per Minute", ScriptParamType.Int32),
        new("Effective Range (meters)", ScriptParamType.Real32),
        new("Time before arming (seconds)", ScriptParamType.Real32),
        new("Explosion radius (meters)", ScriptParamType.Real32),
        new("1st Fire Anim", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("Fire Sound", ScriptParamType.VarString),
    ];

    /// <summary>
    /// Every instance returns the one static array, so the schema object is shared.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Reads by position: two Int32 values, three Real32 values, then three strings. Each call
    /// consumes the next argument, so swapping the two ReadInt32 lines would store the
    /// rounds-per-minute argument in AmmoType.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        AmmoType = reader.ReadInt32();
        RoundsPerMinute = reader.ReadInt32();
        EffectiveRangeMeters = reader.ReadReal32();
        TimeBeforeArmingSeconds = reader.ReadReal32();
        ExplosionRadiusMeters = reader.ReadReal32();
        FirstFireAnim = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        FireSound = reader.ReadString();
    }

    /// <summary>
    /// The string switch compares exactly and is case-sensitive, so "ammotype" is not matched here
    /// and falls through to the base lookup. Numeric values come back boxed as int or float.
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
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Stores a value only when its runtime type is exactly the property's type; nothing is
    /// converted. For "Explosion radius (meters)", 2.5f is stored and returns true, while a boxed
    /// double 2.5 or an int 2 returns false and leaves the property unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "AmmoType":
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
            case "Explosion radius (meters)":
                if (value is float radius)
                {
                    ExplosionRadiusMeters = radius;
                    return true;
                }

                return false;
            // A null value fails the string pattern, so the animation and sound properties can
            // never become null through this method.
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
            // Names this task does not own are settled by Igi2Task, including whether the call
            // succeeds.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
