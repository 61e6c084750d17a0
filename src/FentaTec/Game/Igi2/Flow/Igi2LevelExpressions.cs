using FentaTec.Game.Igi2.Scripting;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Flow;

/// <summary>
/// The level tasks' compiled scripts: <see cref="LevelExpression"/> in the
/// IGI-2 dialect, compiled once against the level's natives.
/// </summary>
internal static class Igi2LevelExpressions
{
    public static LevelExpression Create(string source, string owner, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(natives);
        // Names in the script resolve to level constants at compile time.
        return new LevelExpression(source, owner, name => Igi2LineScript.Constant(natives, name),
            LevelExpressionDialect.Igi2, null);
    }

    /// <summary>
    /// Evaluates a task script expression against the level's natives and
    /// gameplay functions.
    /// </summary>
    public static double Run(this LevelExpression expression, NativeRegistry natives,
        Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        // Each evaluation builds a fresh context over the given natives and functions.
        return expression.Evaluate(new Igi2.Scripting.Igi2ScriptContext(natives, functions));
    }
}
