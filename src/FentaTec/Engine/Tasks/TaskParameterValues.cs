/*
 * Holds one value per declared task parameter, matched by position to the parameter list.
 * Instances are built in one of two ways: From takes values keyed by name, and Read consumes
 * script arguments in declared order. Name lookups and TrySet scan the list with ordinal
 * comparison. Copy clones only the value array, so the copy shares the parameter list but can be
 * written independently.
 */
namespace FentaTec.Engine.Tasks;

/// <summary>
/// An instance's parameters by type: the declared types in order, and a value
/// for each, in a title's own representation.
/// </summary>
public sealed class TaskParameterValues
{
    /// <summary>
    /// Every constructor call passes an array sized to the parameter count, so slot i holds the
    /// value for Parameters[i].
    /// </summary>
    private readonly object?[] _values;

    private TaskParameterValues(IReadOnlyList<TaskParameter> parameters, object?[] values)
    {
        Parameters = parameters;
        _values = values;
    }

    public IReadOnlyList<TaskParameter> Parameters { get; }

    public int Count => _values.Length;

    public object? this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _values.Length);
            return _values[index];
        }
    }

    public bool TryGetValue(string name, out object? value)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Both lengths bound the scan. The first match wins, so a duplicated parameter name always
        // resolves to its earliest slot.
        for (int i = 0; i < Parameters.Count && i < _values.Length; i++)
        {
            if (string.Equals(Parameters[i].Name, name, StringComparison.Ordinal))
            {
                value = _values[i];
                return true;
            }
        }

        value = null;
        return false;
    }

    public bool TryGet<T>(string name, out T? value)
    {
        // A stored null or a value of another runtime type fails like a missing name. For example,
        // a boxed Int32 read with TryGet<long> returns false, because a boxed int is not a long.
        if (TryGetValue(name, out object? raw) && raw is T typed)
        {
            value = typed;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// An owned copy of the values.
    /// </summary>
    internal TaskParameterValues Copy() => new(Parameters, (object?[])_values.Clone());

    /// <summary>
    /// Writes a named value. False when the type declares no such name.
    /// </summary>
    internal bool TrySet(string name, object? value)
    {
        // Only the first slot with the name is overwritten; later duplicates keep their values.
        for (int i = 0; i < Parameters.Count && i < _values.Length; i++)
        {
            if (string.Equals(Parameters[i].Name, name, StringComparison.Ordinal))
            {
                _values[i] = value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keys must name declared parameters: a misspelled name is a host bug the
    /// author should hear about, not a value to drop.
    /// </summary>
    internal static TaskParameterValues From(
        IReadOnlyList<TaskParameter> parameters,
        IReadOnlyDictionary<string, object?> values
    )
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(values);

        // Parameters the dictionary leaves out keep null in their slot.
        object?[] resolved = new object?[parameters.Count];

        foreach ((string name, object? value) in values)
        {
            int index = -1;
            // The index < 0 condition stops the scan at the first match, in the same way the
            // lookups do.
            for (int i = 0; i < parameters.Count && index < 0; i++)
            {
                if (string.Equals(parameters[i].Name, name, StringComparison.Ordinal))
                    index = i;
            }

            if (index < 0)
            {
                throw new ArgumentException(
                    $"The type has no parameter '{name}'.",
                    nameof(values)
                );
            }

            // A duplicate key cannot occur in a dictionary, so each slot is written at most once
            // here.
            resolved[index] = value;
        }

        return new TaskParameterValues(parameters, resolved);
    }

    internal static TaskParameterValues Read(
        ScriptArgumentReader reader,
        IReadOnlyList<TaskParameter> parameters
    )
    {
        ArgumentNullException.ThrowIfNull(reader);

        object?[] values = new object?[parameters.Count];

        // Each read advances the reader's position. Reading in declared order keeps every value
        // aligned with its parameter and leaves the reader just past the last one.
        for (int i = 0; i < parameters.Count; i++)
            values[i] = ReadValue(reader, parameters[i].Type);

        return new TaskParameterValues(parameters, values);
    }

    /// <summary>
    /// Dispatch uses the base type, so types that share a base type read alike, and any base type
    /// not listed falls through to ReadString.
    /// </summary>
    private static object? ReadValue(ScriptArgumentReader reader, ScriptParamType type) =>
        ScriptParamTypeInfo.GetBaseType(type) switch
        {
            ScriptParamType.Int32 => reader.ReadInt32(),
            ScriptParamType.Int16 => reader.ReadInt16(),
            ScriptParamType.Bool8 => reader.ReadBool8(),
            ScriptParamType.Real32 => reader.ReadReal32(),
            ScriptParamType.Real64 => reader.ReadReal64(),
            ScriptParamType.Real32x3 => reader.ReadReal32x3(),
            ScriptParamType.Real64x3 => reader.ReadReal64x3(),
            ScriptParamType.Real32x9 => reader.ReadReal32x9(),
            ScriptParamType.Quat32 => reader.ReadQuat32(),
            ScriptParamType.GraphEnvelope => reader.ReadGraphEnvelope(),
            ScriptParamType.Graph => reader.ReadGraph(),
            ScriptParamType.AnimData => reader.ReadAnimData(),
            // Carries no payload: reading one here would misalign every
            // argument after it.
            ScriptParamType.QTaskNote => null,
            _ => reader.ReadString(),
        };
}
