using FentaTec.Core.Diagnostics;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// A task whose type's parameters are declared rather than the engine's:
/// the type's <see cref="TaskType.Parameters"/> is the whole parameter surface,
/// so the vocabulary has one definition and a content script references
/// <c>self.&lt;name&gt;</c> without a factory handler per field. Factories that
/// need the bytes directly still derive their own task class and
/// translate them.
/// </summary>
public class DeclaredTask : GameTask
{
    private TaskParameterValues _values;

    /// <summary>
    /// The type's declared parameters — a content pack's fields appear here
    /// after its module registers.
    /// </summary>
    /// <remarks>
    /// Derived tasks with factory-specific numeric layouts override this discovery
    /// surface directly: their integer positions and float-channel table are the
    /// parameter order, never a mod's appended field names.
    /// </remarks>
    protected override IReadOnlyList<TaskParameter> ScriptParameters => Type.Parameters;

    /// <summary>The value of the parameter at <paramref name="index"/> (declaration order).</summary>
    /// <exception cref="ArgumentOutOfRangeException">The index is out of range, or no parameters are bound.</exception>
    public object GetValue(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Before any binding the count is zero, so every index throws.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _values?.Count ?? 0);

        return _values[index];
    }

    /// <summary>
    /// Returns a declared parameter value by exact name — the natives' read path,
    /// valid whatever the module appends.
    /// </summary>
    public bool TryGetValue(string name, out object value) => TryGetScriptValue(name, out value);

    /// <summary>
    /// The statically typed read the factories share: the value of
    /// <paramref name="name"/> when bound and of type <typeparamref name="T"/>, the
    /// default otherwise.
    /// </summary>
    public bool TryGet<T>(string name, out T value)
    {
        if (TryGetScriptValue(name, out object? raw) && raw is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }

    /// <summary>Declared-parameter reads by name; unbound names miss.</summary>
    public override bool TryGetScriptValue(string name, out object value)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Before binding or Assign, every read misses.
        if (_values is null)
        {
            value = null;
            return false;
        }

        return _values.TryGetValue(name, out value);
    }

    /// <summary>Sets from the complete declared surface, defaulting an omitted optional.</summary>
    public void Assign(IReadOnlyDictionary<string, object> values) => _values = TaskParameterValues.From(ScriptParameters, values);

    /// <summary>Unknown names are declined — <see cref="TaskParameterValues.TrySet"/>'s closed surface.</summary>
    public override bool TrySetScriptValue(string name, object value)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Before binding, every set is declined.
        return _values?.TrySet(name, value) ?? false;
    }

    /// <summary>
    /// A copy of this task's type with this task's identity, built under
    /// <paramref name="parent"/>: the parameter values, the label, and the
    /// SP_ID binding all carry. An id outside SP_ID's 0..4095 range is left
    /// unbound.
    /// </summary>
    /// <remarks>
    /// Refuses non-declared task types: their payload is private fields the
    /// generic copy cannot carry.
    /// </remarks>
    public DeclaredTask CopyUnder(GameTask parent, int id)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // Tree.New builds the class registered for the type. A type registered with a class that
        // is not a DeclaredTask fails here.
        if (Tree.New(parent, Type) is not DeclaredTask copy)
        {
            throw new InvalidOperationException(
                $"A '{Type.Name}' is made by a class of its own, not copied as a declared task.");
        }

        copy._values = _values?.Copy();
        copy.Label = Label;

        // Ids outside 0..4095 still produce a copy, only without a binding.
        if (id >= 0 && id < 4096)
        {
            Tree.TryBindId(id, copy);
        }

        // Parsed is sent last, after the values, label and id are in place.
        copy.Receive(TaskMessage.Parsed);
        return copy;
    }

    /// <summary>Reads the complete declared surface against the type's ORDERED binding contract.</summary>
    protected override void BindScriptParameters(ScriptArgumentReader reader) => _values = TaskParameterValues.Read(reader, ScriptParameters);
}
