/*
 * Describes the knife task's nine script parameters and moves their values in three ways.
 * BindScriptParameters fills the properties from a positional argument reader. TryGetScriptValue
 * and TrySetScriptValue read and write single properties by parameter name. The static
 * GeneratedScriptParameters table, the ScriptParam attributes, the read order and the switch
 * labels all use the same name strings and types, so a change to one parameter has to be made in
 * all four places. Names not handled here are passed to Igi2Task.
 */
using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Knife task; the parameters are bound by position in the order of GeneratedScriptParameters.
/// </summary>
public sealed class Igi2KnifeTask : Igi2Task
{
    /// <summary>
    /// As a const, this string is copied into any code that references it when that code is
    /// compiled.
    /// </summary>
    public const string TypeName = "Knife";

    /// <summary>
    /// The name string in each attribute is the same text used in the parameter table and in both
    /// switches; a name spelled differently in one of them is no longer found by that path.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Traces")]
    public int Traces { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Trace FOV")]
    public float TraceFOV { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Delay (seconds)")]
    public float DelaySeconds { get; set; }

    [ScriptParam(ScriptParamType.Real32, "Damage Factor")]
    public float DamageFactor { get; set; }

    /// <summary>
    /// String properties start as empty rather than null, and TrySetScriptValue only assigns values
    /// that pass an is-string test.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim1")]
    public string FirstFireAnim1 { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim2")]
    public string FirstFireAnim2 { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "Fire Sound")]
    public string FireSound { get; set; } = string.Empty;

    /// <summary>
    /// Must stay in the same order as the reads in BindScriptParameters, because the reader is
    /// positional.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Traces", ScriptParamType.Int32),
        new("Trace FOV", ScriptParamType.Real32),
        new("Delay (seconds)", ScriptParamType.Real32),
        new("Damage Factor", ScriptParamType.Real32),
        new("1st Fire Anim", ScriptParamType.VarString),
        new("1st Fire Anim1", ScriptParamType.VarString),
        new("1st Fire Anim2", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("Fire Sound", ScriptParamType.VarString)
    ];

    /// <summary>
    /// Every instance returns the same static array, which callers see as a read-only list.
    /// </summary>
    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// Each read consumes the next argument; no count or range check is made, so Traces may come in
    /// as zero or negative.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any read, so no property has been changed when it fails.
        ArgumentNullException.ThrowIfNull(reader);
        // Reads go Int32, then three Real32, then five strings; if one Real32 read were dropped,
        // DelaySeconds would receive the Damage Factor value and every later property would shift
        // by one.
        Traces = reader.ReadInt32();
        // Trace FOV and Damage Factor are Real32Alt but are read with the same ReadReal32 call.
        TraceFOV = reader.ReadReal32();
        DelaySeconds = reader.ReadReal32();
        DamageFactor = reader.ReadReal32();
        FirstFireAnim = reader.ReadString();
        FirstFireAnim1 = reader.ReadString();
        FirstFireAnim2 = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        // No check follows the last read, so arguments left in the reader are not noticed here.
        FireSound = reader.ReadString();
    }

    /// <summary>
    /// Exact, case-sensitive name match; unknown names are passed on to the base task.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // A null name matches no case label and reaches the default branch.
        switch (name)
        {
            case "Traces":
                // Values come back boxed as their property type: int for Traces, float for the
                // three reals, string for the rest.
                value = Traces;
                return true;

            case "Trace FOV":
                value = TraceFOV;
                return true;

            case "Delay (seconds)":
                value = DelaySeconds;
                return true;

            case "Damage Factor":
                value = DamageFactor;
                return true;

            case "1st Fire Anim":
                value = FirstFireAnim;
                return true;

            case "1st Fire Anim1":
                value = FirstFireAnim1;
                return true;

            case "1st Fire Anim2":
                value = FirstFireAnim2;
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
    /// A value of the wrong boxed type returns false without assigning, so an int will not set a
    /// float and null will not set a string.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "Traces":
                // The is-int pattern needs a boxed int exactly; a boxed long such as 3L does not
                // match even though its value fits, and the method returns false.
                if (value is int traces)
                {
                    Traces = traces;
                    return true;
                }

                // A known name with the wrong type returns false here and is not passed on to the
                // base task.
                return false;

            case "Trace FOV":
                // A boxed double such as 0.5 fails this test, so the caller must pass 0.5f.
                if (value is float tracefov)
                {
                    TraceFOV = tracefov;
                    return true;
                }

                return false;

            case "Delay (seconds)":
                if (value is float delayseconds)
                {
                    DelaySeconds = delayseconds;
                    return true;
                }

                return false;

            case "Damage Factor":
                if (value is float damagefactor)
                {
                    DamageFactor = damagefactor;
                    return true;
                }

                return false;

            case "1st Fire Anim":
                if (value is string firstfireanim)
                {
                    FirstFireAnim = firstfireanim;
                    return true;
                }

                return false;

            case "1st Fire Anim1":
                if (value is string firstfireanim1)
                {
                    FirstFireAnim1 = firstfireanim1;
                    return true;
                }

                return false;

            case "1st Fire Anim2":
                if (value is string firstfireanim2)
                {
                    FirstFireAnim2 = firstfireanim2;
                    return true;
                }

                return false;

            case "3rd Fire Anim":
                if (value is string thirdfireanim)
                {
                    ThirdFireAnim = thirdfireanim;
                    return true;
                }

                return false;

            case "Fire Sound":
                if (value is string firesound)
                {
                    FireSound = firesound;
                    return true;
                }

                return false;

            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
