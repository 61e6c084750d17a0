/*
 * Maps a fixed block of six computer objectives onto named properties that scripts can read and
 * write. The base class owns the Objectives slots, sized by the constructor. Every numbered
 * property reads and writes one field of one slot, so the positional binder and the by-name get
 * and set methods all share that single storage. ValidExpression is the one value held in this
 * class itself. BindScriptParameters reads arguments in the same order as the static parameter
 * table returned by ScriptParameters. TryGetScriptValue and TrySetScriptValue match those same
 * names exactly and pass any other name to the base class.
 */
using System.Collections.Generic;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Flow;

namespace FentaTec.Game.World;

/// <summary>
/// Carries IGI 1's computer objective-block arguments.  The generic
/// task supplies the contiguous block; this subclass gives the six
/// objectives stable names for callers and script parameters.
/// </summary>
public sealed class Igi1DefineComputerObjectiveTask : DefineComputerObjectiveTask
{
    /// <summary>
    /// A public const is a compile-time constant, so code in other assemblies that refers to it
    /// embeds this text when it is built and must be rebuilt to see a change.
    /// </summary>
    public const string TypeName = "DefineComputerObjective";
    /// <summary>
    /// This is both the size passed to the base block and the number of numbered property groups
    /// below. Lowering it below 6 would make the Objectives[5] accessors index past the block.
    /// Raising it would leave the extra slots with no named properties and no script parameters.
    /// </summary>
    public const int Count = 6;

    /// <summary>
    /// Re-declared only to attach the script parameter metadata; the value is stored here.
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Objectives Valid")]
    public override string ValidExpression { get; set; } = string.Empty;

    /// <summary>
    /// Count sizes the base Objectives block. The properties below index slots 0 to 5 and rely on
    /// that size.
    /// </summary>
    public Igi1DefineComputerObjectiveTask() : base(Count) { }

    /// <summary>
    /// Each objective property forwards to its Objectives slot and has no storage of its own.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 1 Text Resource")]
    public string Text1
    {
        // The slot index is the objective number minus one, so Text1 uses Objectives[0] and Text6
        // uses Objectives[5].
        get => Objectives[0].TextResource;
        set => Objectives[0].TextResource = value;
    }

    /// <summary>
    /// The link is the only integer field of an objective. BindScriptParameters fills it with
    /// ReadInt32, and TrySetScriptValue accepts it only as a boxed int.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Objective 1 Link To Position")]
    public int Link1
    {
        get => Objectives[0].LinkToPosition;
        set => Objectives[0].LinkToPosition = value;
    }

    /// <summary>
    /// Complete and failed expressions are held as plain strings. Their LevelExpression type is
    /// recorded only on the attribute and in the parameter table.
    /// </summary>
    [ScriptParam(ScriptParamType.LevelExpression, "Objective 1 Complete Expression")]
    public string Complete1
    {
        get => Objectives[0].CompleteExpression;
        set => Objectives[0].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 1 Failed Expression")]
    public string Failed1
    {
        get => Objectives[0].FailedExpression;
        set => Objectives[0].FailedExpression = value;
    }

    /// <summary>
    /// Objective 2 repeats the four-property pattern at slot 1. Each later group moves one slot
    /// higher, so Link4 writes Objectives[3].LinkToPosition.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 2 Text Resource")]
    public string Text2
    {
        get => Objectives[1].TextResource;
        set => Objectives[1].TextResource = value;
    }

    [ScriptParam(ScriptParamType.Int32, "Objective 2 Link To Position")]
    public int Link2
    {
        get => Objectives[1].LinkToPosition;
        set => Objectives[1].LinkToPosition = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 2 Complete Expression")]
    public string Complete2
    {
        get => Objectives[1].CompleteExpression;
        set => Objectives[1].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 2 Failed Expression")]
    public string Failed2
    {
        get => Objectives[1].FailedExpression;
        set => Objectives[1].FailedExpression = value;
    }

    [ScriptParam(ScriptParamType.VarString, "Objective 3 Text Resource")]
    public string Text3
    {
        get => Objectives[2].TextResource;
        set => Objectives[2].TextResource = value;
    }

    [ScriptParam(ScriptParamType.Int32, "Objective 3 Link To Position")]
    public int Link3
    {
        get => Objectives[2].LinkToPosition;
        set => Objectives[2].LinkToPosition = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 3 Complete Expression")]
    public string Complete3
    {
        get => Objectives[2].CompleteExpression;
        set => Objectives[2].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 3 Failed Expression")]
    public string Failed3
    {
        get => Objectives[2].FailedExpression;
        set => Objectives[2].FailedExpression = value;
    }

    [ScriptParam(ScriptParamType.VarString, "Objective 4 Text Resource")]
    public string Text4
    {
        get => Objectives[3].TextResource;
        set => Objectives[3].TextResource = value;
    }

    [ScriptParam(ScriptParamType.Int32, "Objective 4 Link To Position")]
    public int Link4
    {
        get => Objectives[3].LinkToPosition;
        set => Objectives[3].LinkToPosition = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 4 Complete Expression")]
    public string Complete4
    {
        get => Objectives[3].CompleteExpression;
        set => Objectives[3].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 4 Failed Expression")]
    public string Failed4
    {
        get => Objectives[3].FailedExpression;
        set => Objectives[3].FailedExpression = value;
    }

    [ScriptParam(ScriptParamType.VarString, "Objective 5 Text Resource")]
    public string Text5
    {
        get => Objectives[4].TextResource;
        set => Objectives[4].TextResource = value;
    }

    [ScriptParam(ScriptParamType.Int32, "Objective 5 Link To Position")]
    public int Link5
    {
        get => Objectives[4].LinkToPosition;
        set => Objectives[4].LinkToPosition = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 5 Complete Expression")]
    public string Complete5
    {
        get => Objectives[4].CompleteExpression;
        set => Objectives[4].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 5 Failed Expression")]
    public string Failed5
    {
        get => Objectives[4].FailedExpression;
        set => Objectives[4].FailedExpression = value;
    }

    /// <summary>
    /// The last group uses slot 5, the highest index that a block of Count = 6 provides.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Objective 6 Text Resource")]
    public string Text6
    {
        get => Objectives[5].TextResource;
        set => Objectives[5].TextResource = value;
    }

    [ScriptParam(ScriptParamType.Int32, "Objective 6 Link To Position")]
    public int Link6
    {
        get => Objectives[5].LinkToPosition;
        set => Objectives[5].LinkToPosition = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 6 Complete Expression")]
    public string Complete6
    {
        get => Objectives[5].CompleteExpression;
        set => Objectives[5].CompleteExpression = value;
    }

    [ScriptParam(ScriptParamType.LevelExpression, "Objective 6 Failed Expression")]
    public string Failed6
    {
        get => Objectives[5].FailedExpression;
        set => Objectives[5].FailedExpression = value;
    }


    /// <summary>
    /// The order must match the reads in BindScriptParameters. The names must match the ScriptParam
    /// attributes and the switch cases, or lookups and binding fall out of step.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters =
    [
        new("Objectives Valid", ScriptParamType.LevelExpression),
        new("Objective 1 Text Resource", ScriptParamType.VarString),
        new("Objective 1 Link To Position", ScriptParamType.Int32),
        new("Objective 1 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 1 Failed Expression", ScriptParamType.LevelExpression),
        new("Objective 2 Text Resource", ScriptParamType.VarString),
        new("Objective 2 Link To Position", ScriptParamType.Int32),
        new("Objective 2 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 2 Failed Expression", ScriptParamType.LevelExpression),
        new("Objective 3 Text Resource", ScriptParamType.VarString),
        new("Objective 3 Link To Position", ScriptParamType.Int32),
        new("Objective 3 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 3 Failed Expression", ScriptParamType.LevelExpression),
        new("Objective 4 Text Resource", ScriptParamType.VarString),
        new("Objective 4 Link To Position", ScriptParamType.Int32),
        new("Objective 4 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 4 Failed Expression", ScriptParamType.LevelExpression),
        new("Objective 5 Text Resource", ScriptParamType.VarString),
        new("Objective 5 Link To Position", ScriptParamType.Int32),
        new("Objective 5 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 5 Failed Expression", ScriptParamType.LevelExpression),
        new("Objective 6 Text Resource", ScriptParamType.VarString),
        new("Objective 6 Link To Position", ScriptParamType.Int32),
        new("Objective 6 Complete Expression", ScriptParamType.LevelExpression),
        new("Objective 6 Failed Expression", ScriptParamType.LevelExpression)
    ];

    /// <summary>
    /// Returns the same static array for every instance, typed as a read-only list. It holds 25
    /// entries: one valid expression plus four entries for each of six objectives.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    /// <summary>
    /// Fills the task from a positional argument stream containing 19 strings and 6 ints. For
    /// example, a stream that begins "V", "T1", 3, "C1", "F1" sets ValidExpression to "V", Text1 to
    /// "T1", Link1 to 3, Complete1 to "C1" and Failed1 to "F1", and the next value becomes Text2.
    /// </summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // This check runs before any property is assigned, so a null reader leaves the task
        // unchanged. If a later read throws, the properties assigned before it keep their new
        // values.
        ArgumentNullException.ThrowIfNull(reader);
        // The read order is the argument layout: first the valid expression, then for each
        // objective its text, link (int), complete expression and failed expression.
        ValidExpression = reader.ReadString();
        // Each value goes through the property setter and so lands directly in the base slot, here
        // Objectives[0].TextResource.
        Text1 = reader.ReadString();
        // This is the only kind of read that is not ReadString. Reading the wrong type at this
        // position would shift every later value onto the wrong property.
        Link1 = reader.ReadInt32();
        Complete1 = reader.ReadString();
        Failed1 = reader.ReadString();
        Text2 = reader.ReadString();
        Link2 = reader.ReadInt32();
        Complete2 = reader.ReadString();
        Failed2 = reader.ReadString();
        Text3 = reader.ReadString();
        Link3 = reader.ReadInt32();
        Complete3 = reader.ReadString();
        Failed3 = reader.ReadString();
        Text4 = reader.ReadString();
        Link4 = reader.ReadInt32();
        Complete4 = reader.ReadString();
        Failed4 = reader.ReadString();
        Text5 = reader.ReadString();
        Link5 = reader.ReadInt32();
        Complete5 = reader.ReadString();
        Failed5 = reader.ReadString();
        Text6 = reader.ReadString();
        Link6 = reader.ReadInt32();
        Complete6 = reader.ReadString();
        Failed6 = reader.ReadString();
    }

    /// <summary>
    /// Names not listed here go to the base class.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        // A C# string switch compares names exactly and case-sensitively. A null name matches no
        // case and falls through to the base class.
        switch (name)
        {
            // Each case returns the current property value, which for slot properties is read live
            // from the Objectives block.
            case "Objectives Valid":
                value = ValidExpression;
                return true;
case "Objective 1 Text Resource":
                value = Text1;
                return true;
            case "Objective 1 Link To Position":
                // The int is boxed into the object out parameter, so callers receive a boxed int
                // for every link entry.
                value = Link1;
                return true;
            case "Objective 1 Complete Expression":
                value = Complete1;
                return true;
            case "Objective 1 Failed Expression":
                value = Failed1;
                return true;

// The cases for objectives 2 to 6 repeat the same four names, with the number shifted to read the
// matching slot.
case "Objective 2 Text Resource":
                value = Text2;
                return true;
            case "Objective 2 Link To Position":
                value = Link2;
                return true;
            case "Objective 2 Complete Expression":
                value = Complete2;
                return true;
            case "Objective 2 Failed Expression":
                value = Failed2;
                return true;

case "Objective 3 Text Resource":
                value = Text3;
                return true;
            case "Objective 3 Link To Position":
                value = Link3;
                return true;
            case "Objective 3 Complete Expression":
                value = Complete3;
                return true;
            case "Objective 3 Failed Expression":
                value = Failed3;
                return true;

case "Objective 4 Text Resource":
                value = Text4;
                return true;
            case "Objective 4 Link To Position":
                value = Link4;
                return true;
            case "Objective 4 Complete Expression":
                value = Complete4;
                return true;
            case "Objective 4 Failed Expression":
                value = Failed4;
                return true;

case "Objective 5 Text Resource":
                value = Text5;
                return true;
            case "Objective 5 Link To Position":
                value = Link5;
                return true;
            case "Objective 5 Complete Expression":
                value = Complete5;
                return true;
            case "Objective 5 Failed Expression":
                value = Failed5;
                return true;

case "Objective 6 Text Resource":
                value = Text6;
                return true;
            case "Objective 6 Link To Position":
                value = Link6;
                return true;
            case "Objective 6 Complete Expression":
                value = Complete6;
                return true;
            case "Objective 6 Failed Expression":
                value = Failed6;
                return true;

// Only names not handled above reach the base class, which then decides both the result and the
// value assigned to the out parameter.
default:
                return base.TryGetScriptValue(name, out value);
        }
    }

    /// <summary>
    /// A value of the wrong type, including null, returns false and leaves the property unchanged.
    /// Links accept only a boxed int, not other numeric types.
    /// </summary>
    public override bool TrySetScriptValue(string name, object? value)
    {
        // Each case writes through the same properties as BindScriptParameters. Setting "Objective
        // 2 Text Resource" therefore changes Objectives[1].TextResource.
        switch (name)
        {
            case "Objectives Valid":
                // A type pattern accepts any string, including an empty one. Only non-string
                // values are refused.
                if (value is string vOv_0)
                {
                    ValidExpression = vOv_0;
                    return true;
                }
                return false;
            case "Objective 1 Text Resource":
                if (value is string vO1Tx_0)
                {
                    Text1 = vO1Tx_0;
                    return true;
                }
                return false;
            case "Objective 1 Link To Position":
                // For example, a boxed int 3 stores 3 and returns true. A boxed long 3L, a double
                // 3.0 or the string "3" all return false, and Link1 keeps its old value.
                if (value is int vO1Li_1)
                {
                    Link1 = vO1Li_1;
                    return true;
                }
                return false;
            case "Objective 1 Complete Expression":
                if (value is string vO1Co_2)
                {
                    Complete1 = vO1Co_2;
                    return true;
                }
                return false;
            case "Objective 1 Failed Expression":
                if (value is string vO1Fa_3)
                {
                    Failed1 = vO1Fa_3;
                    return true;
                }
                return false;
            case "Objective 2 Text Resource":
                if (value is string vO2Tx_4)
                {
                    Text2 = vO2Tx_4;
                    return true;
                }
                return false;
            case "Objective 2 Link To Position":
                if (value is int vO2Li_5)
                {
                    Link2 = vO2Li_5;
                    return true;
                }
                return false;
            case "Objective 2 Complete Expression":
                if (value is string vO2Co_6)
                {
                    Complete2 = vO2Co_6;
                    return true;
                }
                return false;
            case "Objective 2 Failed Expression":
                if (value is string vO2Fa_7)
                {
                    Failed2 = vO2Fa_7;
                    return true;
                }
                return false;
            // The cases for objective 3 use slot 2. The numbered suffixes on the pattern variables
            // only keep each name unique within the switch.
            case "Objective 3 Text Resource":
                if (value is string vO3Tx_8)
                {
                    Text3 = vO3Tx_8;
                    return true;
                }
                return false;
            case "Objective 3 Link To Position":
                if (value is int vO3Li_9)
                {
                    Link3 = vO3Li_9;
                    return true;
                }
                return false;
            case "Objective 3 Complete Expression":
                if (value is string vO3Co_10)
                {
                    Complete3 = vO3Co_10;
                    return true;
                }
                return false;
            case "Objective 3 Failed Expression":
                if (value is string vO3Fa_11)
                {
                    Failed3 = vO3Fa_11;
                    return true;
                }
                return false;
            case "Objective 4 Text Resource":
                if (value is string vO4Tx_12)
                {
                    Text4 = vO4Tx_12;
                    return true;
                }
                return false;
            case "Objective 4 Link To Position":
                if (value is int vO4Li_13)
                {
                    Link4 = vO4Li_13;
                    return true;
                }
                return false;
            case "Objective 4 Complete Expression":
                if (value is string vO4Co_14)
                {
                    Complete4 = vO4Co_14;
                    return true;
                }
                return false;
            case "Objective 4 Failed Expression":
                if (value is string vO4Fa_15)
                {
                    Failed4 = vO4Fa_15;
                    return true;
                }
                return false;
            case "Objective 5 Text Resource":
                if (value is string vO5Tx_16)
                {
                    Text5 = vO5Tx_16;
                    return true;
                }
                return false;
            case "Objective 5 Link To Position":
                if (value is int vO5Li_17)
                {
                    Link5 = vO5Li_17;
                    return true;
                }
                return false;
            case "Objective 5 Complete Expression":
                if (value is string vO5Co_18)
                {
                    Complete5 = vO5Co_18;
                    return true;
                }
                return false;
            case "Objective 5 Failed Expression":
                if (value is string vO5Fa_19)
                {
                    Failed5 = vO5Fa_19;
                    return true;
                }
                return false;
            case "Objective 6 Text Resource":
                if (value is string vO6Tx_20)
                {
                    Text6 = vO6Tx_20;
                    return true;
                }
                return false;
            // The last link case follows the same rule: only a boxed int updates
            // Objectives[5].LinkToPosition.
            case "Objective 6 Link To Position":
                if (value is int vO6Li_21)
                {
                    Link6 = vO6Li_21;
                    return true;
                }
                return false;
            case "Objective 6 Complete Expression":
                if (value is string vO6Co_22)
                {
                    Complete6 = vO6Co_22;
                    return true;
                }
                return false;
            case "Objective 6 Failed Expression":
                if (value is string vO6Fa_23)
                {
                    Failed6 = vO6Fa_23;
                    return true;
                }
                return false;

// A name listed above never reaches the base class, even when its value has the wrong type. That
// case returns false on its own.
default:
                // Whatever the base class returns for an unknown name is passed straight back to
                // the caller.
                return base.TrySetScriptValue(name, value);
        }
    }

}
