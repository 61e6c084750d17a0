using System.Runtime.CompilerServices;

namespace GarnoVik.Engine.Tasks;

/// <summary>
/// A task for a declared type: it answers name lookups from the values read under the
/// declaration's own parameter names, so a freshly declared type runs with no engine-side change.
/// </summary>
public sealed class DeclaredTask : GameTask
{
    protected override IReadOnlyList<TaskParameter> ScriptParameters => Type.Parameters;

    private TaskParameterValues? _values;

    public object GetValue(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Before binding the count is zero, so any index throws here rather than dereferencing
        // null.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _values?.Count ?? 0);
        return _values![index];
    }

    /// <summary>The value under a parameter name.</summary>
    public bool TryGetValue(string name, out object? value) => TryGetScriptValue(name, out value);

    /// <summary>Typed lookup by parameter name.</summary>
    public bool TryGet<T>(string name, out T value)
    {
        // A value of the wrong type is reported as absent rather than thrown.
        if (TryGetScriptValue(name, out object? found) && found is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }

    public override bool TryGetScriptValue(string name, out object? value)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (_values is null)
        {
            value = null;
            return false;
        }

        return _values.TryGetValue(name, out value);
    }

    protected override void BindScriptParameters(ScriptArgumentReader reader) =>
        _values = TaskParameterValues.Read(reader, ScriptParameters);
}
