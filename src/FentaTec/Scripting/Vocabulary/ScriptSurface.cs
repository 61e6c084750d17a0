using System.Collections.Immutable;

using FentaTec.Core;

namespace FentaTec.Scripting.Vocabulary;

/// <summary>One parameter of a native signature.</summary>
public sealed record NativeParameter(string Name, ScriptType Type, string? Doc = null);

/// <summary>
/// The declared contract of one native function or operator: its arity, parameter and return types,
/// side-effect class, and legal contexts (as dense <see cref="ScriptContexts"/> bits).
/// </summary>
public sealed record NativeSignature(
    string Name,
    IReadOnlyList<NativeParameter> Parameters,
    ScriptType? Returns,
    NativeEffect Effect,
    ScriptContexts Contexts
) {
    /// <summary>Execution domain.</summary>
    public ScriptRuntime Runtime { get; init; }

    /// <summary>True when the tail after <see cref="Parameters"/> is repetition of the last parameter.</summary>
    public bool IsVariadic { get; init; }

    /// <summary>Count of trailing parameters (starting with the last) that may legally be elided.</summary>
    public int OptionalCount { get; init; }

    /// <summary>
    /// Clamped at zero so an OptionalCount larger than the parameter list never yields a negative
    /// minimum. Example: three parameters with one optional give a minimum of 2.
    /// </summary>
    public int MinimumArity => Math.Max(0, Arity - OptionalCount);

    public string? Doc { get; init; }

    /// <summary>Stable symbol group (see <see cref="NativeSymbolCategories"/>); empty means unclassified.</summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>
    /// Counts declared parameters only, not repeated variadic arguments.
    /// </summary>
    public int Arity => Parameters.Count;

    /// <summary>
    /// With IsVariadic the upper bound is dropped, so any count at or above MinimumArity passes.
    /// Example: two parameters with one optional accept 1 or 2 arguments, or 1 and up when
    /// variadic.
    /// </summary>
    public bool Accepts(int count) => count >= MinimumArity && (IsVariadic || count <= Arity);
}

/// <summary>One structured problem found while analyzing a native call (e.g. wrong arity).</summary>
public sealed record ScriptCallProblem(string Native, int Argument, string Message);
