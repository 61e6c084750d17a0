namespace FentaTec.Scripting.Vocabulary;

/// <summary>
///     Identity of the engine that compiles scripts and runs the resulting bytecode:
///     <see cref="Retail" /> for the original engine, or the managed replacement.
/// </summary>
public enum ScriptRuntime
{
    /// <summary>
    /// Retail is first and so the default value.
    /// </summary>
    Retail, FentaTec
}

/// <summary>
///     Which script contexts a primitive is visible in. Some primitives span more than one
///     context, so a vocabulary "context" can legitimately be a set.
/// </summary>
[Flags]
public enum ScriptContexts
{
    /// <summary>
    /// Flags: a primitive visible in Mission and Ai has value 3; None means visible nowhere.
    /// </summary>
    None = 0,
    Mission = 1 << 0,
    Ai = 1 << 1,
    Squad = 1 << 2,

    /// <summary>The structured config-file language, never a flow context.</summary>
    Config = 1 << 3,
    Objects = 1 << 4,
}
