namespace FentaTec.Scripting.Runtime;

/// <summary>
///     The kind of an entry in the engine's global symbol table.
/// </summary>
public enum QvmSymbolKind
{
    /// <summary>A global variable backed by an <see cref="IQvmVariable" /> cell.</summary>
    Variable,

    /// <summary>A bytecode function or a registered native one.</summary>
    Function,

    /// <summary>A constant.</summary>
    Constant
}
