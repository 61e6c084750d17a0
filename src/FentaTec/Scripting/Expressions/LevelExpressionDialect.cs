namespace FentaTec.Scripting.Expressions;

/// <summary>
///     The level dialect the arithmetic parser supports.
/// </summary>
public enum LevelExpressionDialect
{
    /// <summary>The original arithmetic parser.</summary>
    Igi1 = 0,

    /// <summary>The extended parser.</summary>
    Igi2 = 1
}
