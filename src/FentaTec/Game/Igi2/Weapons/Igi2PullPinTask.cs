/*
 * Holds the pin-pull task's two animation names and its fuse time, reads them from a positional
 * argument reader, and exposes them by name for get and set. The parameter table, the read order
 * in BindScriptParameters and the switch labels have to agree, since a mismatch shifts or hides
 * values. Other names go to Igi2Task.
 */
using System;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Grenade pin-pull task: two animation names and a fuse time in seconds.
/// </summary>
public sealed class Igi2PullPinTask : Igi2Task
{
    public const string TypeName = "PullPin";

    [ScriptParam(ScriptParamType.VarString, "1st Fire Anim")]
    public string FirstFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.VarString, "3rd Fire Anim")]
    public string ThirdFireAnim { get; set; } = string.Empty;

    [ScriptParam(ScriptParamType.Real32, "Explode Time (seconds)")]
    public float ExplodeTimeSeconds { get; set; }

    /// <summary>
    /// Order has to match BindScriptParameters, which reads by position.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("1st Fire Anim", ScriptParamType.VarString),
        new("3rd Fire Anim", ScriptParamType.VarString),
        new("Explode Time (seconds)", ScriptParamType.Real32)
    ];

    protected override System.Collections.Generic.IReadOnlyList<TaskParameter> ScriptParameters
        => GeneratedScriptParameters;

    /// <summary>
    /// The two strings are read before the Real32, matching the table; reading ExplodeTimeSeconds
    /// first would take it from the argument meant for 1st Fire Anim.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws before any property is assigned.
        ArgumentNullException.ThrowIfNull(reader);
        FirstFireAnim = reader.ReadString();
        ThirdFireAnim = reader.ReadString();
        ExplodeTimeSeconds = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        // Matching is exact and case-sensitive; any other name, including null, is answered by the
        // base task.
        switch (name)
        {
            case "1st Fire Anim":
                value = FirstFireAnim;
                return true;

            case "3rd Fire Anim":
                value = ThirdFireAnim;
                return true;

            case "Explode Time (seconds)":
                // Returned boxed as float.
                value = ExplodeTimeSeconds;
                return true;

            default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A mismatched or null value returns false and leaves the property unchanged.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        switch (name)
        {
            case "1st Fire Anim":
                if (value is string firstfireanim)
                {
                    FirstFireAnim = firstfireanim;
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

            case "Explode Time (seconds)":
                // A fuse time given as a double, for example 3.0 instead of 3.0f, fails this test
                // and returns false.
                if (value is float explodetimeseconds)
                {
                    ExplodeTimeSeconds = explodetimeseconds;
                    return true;
                }

                return false;

            default:
                return base.TrySetScriptValue(name, value);
        }
    }
}
