/*
 * Four sealed task types each bind a named tag to one typed value: a 32-bit integer, a 32-bit
 * real, a string or an 8-bit boolean. Every class declares the same two-entry parameter list, Name
 * then Value, and reads its arguments from a ScriptArgumentReader in that same order. Each class
 * also exposes both fields by script name through TryGetScriptValue and TrySetScriptValue, and
 * passes any other name on to Igi2Task. Apart from the Value type, the reader call and the
 * accepted boxed type, the four classes are identical.
 */
using System;
using System.Collections.Generic;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// Tag item that binds an <c>__int32</c> named tag.
/// </summary>
public sealed class Igi2TagItemInt32Task : Igi2Task
{
    /// <summary>
    /// Table type name.
    /// </summary>
    public const string TypeName = "TagItemInt32";

    /// <summary>
    /// Gets or sets the bound value.
    /// </summary>
    [ScriptParam(ScriptParamType.Int32, "Value")]
    public int Value { get; set; }

    /// <summary>
    /// Gets or sets the tag name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Name")]
    public string TagName { get; set; } = string.Empty;

    /// <summary>
    /// Returns one shared static array, so every instance reports the same list. Its order, Name
    /// then Value, matches the order in which BindScriptParameters consumes arguments.
    /// </summary>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        // A null reader throws here, before either property is touched.
        ArgumentNullException.ThrowIfNull(reader);
        // The reader is consumed in sequence, so Name must be read before Value. Swapping these
        // two reads would give each property the other's argument.
        TagName = reader.ReadString();
        Value = reader.ReadInt32();
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "name" falls through to the base. "Value" yields
    /// the int boxed as an object. A null name matches no case and also reaches the base.
    /// </summary>
    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Name":
                value = TagName;
                return true;
            case "Value":
                value = Value;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    /// <summary>
    /// A known name with the wrong runtime type returns false without reaching the base, and the
    /// property keeps its old value. For example, a boxed long 5 or the string "5" sent to "Value"
    /// fails, because the pattern needs exactly an int. A null value fails both patterns.
    /// </summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Name":
                if (value is string text)
                {
                    TagName = text;
                    return true;
                }
                return false;
            case "Value":
                if (value is int typed)
                {
                    Value = typed;
                    return true;
                }
                return false;
        }

        return base.TrySetScriptValue(name, value);
    }

    /// <summary>
    /// Names and types here must stay in step with the ScriptParam attributes and with the read
    /// order in BindScriptParameters.
    /// </summary>
    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Name", ScriptParamType.VarString),
        new TaskParameter("Value", ScriptParamType.Int32),
    };
}

/// <summary>
/// Tag item that binds a <c>__real32</c> named tag.
/// </summary>
public sealed class Igi2TagItemReal32Task : Igi2Task
{
    /// <summary>
    /// Table type name.
    /// </summary>
    public const string TypeName = "TagItemReal32";

    /// <summary>
    /// Gets or sets the bound value.
    /// </summary>
    [ScriptParam(ScriptParamType.Real32, "Value")]
    public float Value { get; set; }

    /// <summary>
    /// Gets or sets the tag name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Name")]
    public string TagName { get; set; } = string.Empty;

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TagName = reader.ReadString();
        // The float is read second, after the tag name, just as in the Int32 variant.
        Value = reader.ReadReal32();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Name":
                value = TagName;
                return true;
            case "Value":
                // The float is boxed, so a caller must unbox it as float, not as double.
                value = Value;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Name":
                if (value is string text)
                {
                    TagName = text;
                    return true;
                }
                return false;
            case "Value":
                // Only a boxed float is accepted. A boxed double 1.5 returns false, so callers
                // must convert before setting.
                if (value is float typed)
                {
                    Value = typed;
                    return true;
                }
                return false;
        }

        return base.TrySetScriptValue(name, value);
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Name", ScriptParamType.VarString),
        new TaskParameter("Value", ScriptParamType.Real32),
    };
}

/// <summary>
/// Tag item that binds a <c>__string16</c> named tag.
/// </summary>
public sealed class Igi2TagItemString16Task : Igi2Task
{
    /// <summary>
    /// Table type name.
    /// </summary>
    public const string TypeName = "TagItemString16";

    /// <summary>
    /// Gets or sets the bound value.
    /// </summary>
    [ScriptParam(ScriptParamType.String16, "Value")]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tag name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Name")]
    public string TagName { get; set; } = string.Empty;

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TagName = reader.ReadString();
        // The value is read with the same ReadString call as the name. The VarString and String16
        // kinds differ only in the parameter list and the attributes, not in how this method reads
        // them.
        Value = reader.ReadString();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Name":
                value = TagName;
                return true;
            case "Value":
                value = Value;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Name":
                if (value is string text)
                {
                    TagName = text;
                    return true;
                }
                return false;
            case "Value":
                // Any string is stored as given, including an empty one. This method checks no
                // length.
                if (value is string typed)
                {
                    Value = typed;
                    return true;
                }
                return false;
        }

        return base.TrySetScriptValue(name, value);
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Name", ScriptParamType.VarString),
        new TaskParameter("Value", ScriptParamType.String16),
    };
}

/// <summary>
/// Tag item that binds a <c>__bool8</c> named tag.
/// </summary>
public sealed class Igi2TagItemBool8Task : Igi2Task
{
    /// <summary>
    /// Table type name.
    /// </summary>
    public const string TypeName = "TagItemBool8";

    /// <summary>
    /// Gets or sets the bound value.
    /// </summary>
    [ScriptParam(ScriptParamType.Bool8, "Value")]
    public bool Value { get; set; }

    /// <summary>
    /// Gets or sets the tag name.
    /// </summary>
    [ScriptParam(ScriptParamType.VarString, "Name")]
    public string TagName { get; set; } = string.Empty;

    protected override IReadOnlyList<TaskParameter> ScriptParameters => GeneratedScriptParameters;

    protected override void BindScriptParameters(ScriptArgumentReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        TagName = reader.ReadString();
        // The boolean follows the name, just as the value does in the other three variants.
        Value = reader.ReadBool8();
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        switch (name)
        {
            case "Name":
                value = TagName;
                return true;
            case "Value":
                value = Value;
                return true;
        }

        return base.TryGetScriptValue(name, out value);
    }

    public override bool TrySetScriptValue(string name, object value)
    {
        switch (name)
        {
            case "Name":
                if (value is string text)
                {
                    TagName = text;
                    return true;
                }
                return false;
            case "Value":
                // Only a boxed bool is accepted. An int 1 or 0 returns false and leaves Value
                // unchanged.
                if (value is bool typed)
                {
                    Value = typed;
                    return true;
                }
                return false;
        }

        // Names other than "Name" and "Value", such as parameters the base type may define, are
        // resolved by Igi2Task.
        return base.TrySetScriptValue(name, value);
    }

    private static readonly TaskParameter[] GeneratedScriptParameters = new TaskParameter[]
    {
        new TaskParameter("Name", ScriptParamType.VarString),
        new TaskParameter("Value", ScriptParamType.Bool8),
    };
}
