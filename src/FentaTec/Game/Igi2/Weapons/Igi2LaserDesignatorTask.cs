/*
 * Holds the laser designator's four script parameters and moves them between a positional argument
 * reader and name-based get and set calls. BindScriptParameters reads in the same order as
 * GeneratedScriptParameters, and the switch labels repeat the attribute names exactly, so all of
 * these must change together. Other names go to Igi2Task.
 */
using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Laser designator task with one range value and three first-person animation names.
/// </summary>
public sealed class Igi2LaserDesignatorTask : Igi2Task
{
    public const string TypeName = "LaserDesignator";

    /// <summary>
    /// Range is a single-precision float, and this class applies no unit or range check to it.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Range")]
    public float Range { get; set; }

    /// <summary>
    /// The three animation names start as empty strings, so reading one before binding yields an
    /// empty string rather than null.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "1st person fire anim")]
    public string FirstPersonFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "1st person fire hold anim")]
    public string FirstPersonFireHoldAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "1st person fire release anim")]
    public string FirstPersonFireReleaseAnim { get; set; } = string.Empty;

    /// <summary>
    /// Positional layout; keep it in step with the read order in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Range", ScriptParamType.Real32),
        new("1st person fire anim", ScriptParamType.VarString),
        new("1st person fire hold anim", ScriptParamType.VarString),
        new("1st person fire release anim", ScriptParamType.VarString)
    ];

    /// <summary>
    /// Every instance exposes the same static array.
    /// </summary>
    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Reads Range first, then the three animation names; changing this order shifts every value
    /// that follows.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // Throws on a null reader before Range is read, leaving all four properties as they were.
        ArgumentNullException.ThrowIfNull(reader);
        Range = reader.ReadReal32();
        // If the Real32 read above were removed, FirstPersonFireAnim would be read from the
        // argument meant for Range.
        FirstPersonFireAnim = reader.ReadString();
        FirstPersonFireHoldAnim = reader.ReadString();
        FirstPersonFireReleaseAnim = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Matching is exact and case-sensitive, so "range" in lower case falls through to the base
        // task.
        switch (name)
        {
            case "Range":
                // Range is returned boxed as float, so a caller must unbox it as float, not
                // double.
                value = Range;
                return true;

            case "1st person fire anim":
                value = FirstPersonFireAnim;
                return true;

            case "1st person fire hold anim":
                value = FirstPersonFireHoldAnim;
                return true;

            case "1st person fire release anim":
                value = FirstPersonFireReleaseAnim;
                return true;

            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// Returns false and keeps the old value if the type does not match exactly; null is rejected
    /// for the string parameters.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Range":
                // Only a boxed float matches; a double, or an int such as 100, returns false even
                // if the value could be held as a float.
                if (value is float range)
                {
                    Range = range;
                    return true;
                }

                return false;

            case "1st person fire anim":
                if (value is string firstpersonfireanim)
                {
                    FirstPersonFireAnim = firstpersonfireanim;
                    return true;
                }

                return false;

            case "1st person fire hold anim":
                if (value is string firstpersonfireholdanim)
                {
                    FirstPersonFireHoldAnim = firstpersonfireholdanim;
                    return true;
                }

                return false;

            case "1st person fire release anim":
                if (value is string firstpersonfirereleaseanim)
                {
                    FirstPersonFireReleaseAnim = firstpersonfirereleaseanim;
                    return true;
                }

                return false;

            // Unknown names, including null, are decided by the base task.
            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
