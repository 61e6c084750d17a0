namespace FentaTec.Editor.Core.Missions;

using FentaTec.Engine.Tasks;

/// <summary>One declared constructor parameter: its label and the name of its SDK type.</summary>
public sealed record TaskParameterDeclaration(string Name, string TypeName)
{
    /// <summary>
    /// The parameter's kind, when <see cref="TypeName"/> is one the SDK's enum carries;
    /// otherwise <c>null</c>.
    /// </summary>
    public ScriptParamType? Type { get; } =
        ScriptParamTypeInfo.TryParseName(TypeName, out ScriptParamType type) ? type : null;
}

/// <summary>One task class the game constructs: the parameters its constructor asks for, in order.</summary>
/// <param name="TypeName">The registered class name, the key wires are drawn by.</param>
/// <param name="Parameters">The constructor's parameters, as declared.</param>
public sealed record TaskDeclaration(string TypeName, IReadOnlyList<TaskParameterDeclaration> Parameters)
{
    /// <summary>The index of the parameter named <paramref name="name"/>, ordinally, or <c>-1</c>.</summary>
    public int IndexOf(string name)
    {
        // Linear ordinal scan; with repeated names the first match wins.
        for (int index = 0; index < this.Parameters.Count; index++)
            if (string.Equals(this.Parameters[index].Name, name, StringComparison.Ordinal))
                return index;

        // -1 for a missing name, including when the declaration has no parameters.
        return -1;
    }
}
