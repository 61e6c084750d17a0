using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Game.Ai;

/// <summary>One native the scripting layer can call without an instance, with its signature.</summary>
public readonly record struct AiNative(
    string Name,
    IReadOnlyList<NativeParameter> Parameters,
    AiNativeReturn Return,
    uint Address)
{
    /// <summary>
    /// Counts declared parameters only; nothing here checks the count against a call site.
    /// </summary>
    public int ArgumentCount => Parameters.Count;
    public bool IsAction => Name.StartsWith("AIAction_", StringComparison.Ordinal);

    public override string ToString() => $"{Name}/{ArgumentCount} -> {Return} (0x{Address:X})";
}

/// <summary>What a native's return value is read as.</summary>
public enum AiNativeReturn
{
    /// <summary>The native pushes nothing back.</summary>
    Void,
    Int,
    Real,

    /// <summary>An actor, for the natives that answer who bumped or who shot.</summary>
    Actor,
}
