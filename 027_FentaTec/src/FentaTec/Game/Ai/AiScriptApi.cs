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
    /// <summary>
    /// Each value equals its vocabulary type handle, so a handle casts straight to this enum.
    /// </summary>
    Nothing = VocabularyTypeHandles.Void,
    Integer = VocabularyTypeHandles.Int,
    Real = VocabularyTypeHandles.Real,

    /// <summary>An actor, for the natives that answer who bumped or who shot.</summary>
    Actor = VocabularyTypeHandles.AiActor,
}
