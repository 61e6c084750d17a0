using System.Text;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi2.Scripting;

/// <summary>
/// Evaluates the game-state and mission <c>.qvm</c> scripts as line scripts, an independent model of
/// the formal grammar the engine's compiler accepts.
/// </summary>
/// <remarks>
/// Both files are a sequence of complete expressions, and everything else is a comment.
/// </remarks>
public static class Igi2LineScript
{
    /// <summary>The integer <paramref name="source"/>'s expression yields, or zero.</summary>
    /// <param name="source">The whole <c>.qvm</c> source.</param>
    /// <param name="natives">The registry its symbols resolve against.</param>
    /// <param name="functions">The function table its script functions dispatch through.</param>
    /// <returns>The expression's value, or zero where it is blank or fails to parse.</returns>
    public static int Evaluate(string source, NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        if (string.IsNullOrEmpty(source))
        {
            return 0;
        }

        // Comments go before the blank test, so a file holding only comments yields zero.
        string code = StripComments(source);
        if (ScriptExpressionParser.IsBlank(code))
        {
            return 0;
        }

        ScriptExpression expression;
        try
        {
            // Names that resolve to Int32 data symbols are folded in as constants while parsing;
            // any other name is left for the context at evaluation.
            expression = ScriptExpressionParser.Parse(code, name => Constant(natives, name));
        }
        catch (ScriptExpressionException)
        {
            // Only parse failures become zero here; a failure thrown while evaluating still
            // propagates.
            return 0;
        }

        return new ScriptExpressionEvaluator(new Igi2ScriptContext(natives, functions)).EvaluateInt32(expression);
    }

    /// <summary>The complete text <paramref name="source"/> evaluates to.</summary>
    /// <param name="source">The whole <c>.qvm</c> source.</param>
    /// <param name="natives">The registry its symbols resolve against.</param>
    /// <param name="functions">The function table its script functions dispatch through.</param>
    /// <returns>The engine's return-value register, empty where the line never reaches it.</returns>
    public static string EvaluateText(string source, NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        // A null source counts as blank here, where Evaluate returns zero for it before stripping.
        string code = source == null ? string.Empty : StripComments(source);
        if (ScriptExpressionParser.IsBlank(code))
        {
            return string.Empty;
        }

        // Unlike Evaluate, this try also covers evaluation, so an expression error during the run
        // gives empty text.
        try
        {
            ScriptExpression expression = ScriptExpressionParser.Parse(code, name => Constant(natives, name));
            return new ScriptExpressionEvaluator(new Igi2ScriptContext(natives, functions)).EvaluateText(expression);
        }
        catch (ScriptExpressionException)
        {
            return string.Empty;
        }
    }

    /// <summary>Drops every two-slash comment, keeping each line.</summary>
    public static string StripComments(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var result = new StringBuilder(source.Length);
        // Splitting on the line feed and appending one per piece keeps the line count, so
        // positions in the stripped text still match lines in the source.
        string[] lines = source.Split('\n');
        foreach (string raw in lines)
        {
            // A CRLF ending loses its carriage return; the output always uses bare line feeds.
            string line = raw.TrimEnd('\r');
            result.Append(line, 0, CommentStart(line)).Append('\n');
        }

        return result.ToString();
    }

    // Text is opaque to the comment rule: a slash pair inside a literal belongs to its value.
    private static int CommentStart(string line)
    {
        int index = 0;
        while (index < line.Length)
        {
            if (line[index] == '"')
            {
                index++;
                while (index < line.Length && line[index] != '"')
                {
                    // A backslash skips the character after it, so an escaped quote does not end
                    // the literal.
                    index += line[index] == '\\' && index + 1 < line.Length ? 2 : 1;
                }

                // With an unterminated literal this steps past the end, the loop exits and the
                // rest of the line is kept as code.
                index++;
                continue;
            }

            if (line[index] == '/' && index + 1 < line.Length && line[index + 1] == '/')
            {
                return index;
            }

            index++;
        }

        return line.Length;
    }

    internal static int? Constant(NativeRegistry natives, string name)
    {
        // Only readable Int32 data folds to a constant; functions and other types must be resolved
        // later through the context.
        if (!natives.TryResolve(name, out QvmSymbol symbol) || symbol.Kind != QvmSymbolKind.Constant || symbol.ValueType != QvmValueKind.Integer)
        {
            return null;
        }

        return symbol.Read().Integer;
    }
}

internal sealed class Igi2ScriptContext : IScriptExpressionContext
{
    private readonly NativeRegistry _natives;
    private readonly Igi2ScriptFunctions _functions;

    public Igi2ScriptContext(NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        _natives = natives;
        _functions = functions;
    }

    public bool TryGetValue(string name, out QvmValue value)
    {
        if (_natives.TryResolve(name, out QvmSymbol symbol) && symbol.IsReadable)
        {
            value = symbol.Read();
            return true;
        }

        value = QvmValue.Zero;
        return false;
    }

    public QvmValueKind GetValueKind(string name) => _natives.TryResolve(name, out QvmSymbol symbol) && symbol.IsReadable ? symbol.ValueType : QvmValueKind.None;

    // The line scripts this layer evaluates are read-only.
    public bool TrySetValue(string name, QvmValue value) => false;

    public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
    {
        if (!_functions.TryGet(name, out Igi2ScriptFunction? function))
        {
            result = QvmValue.Zero;
            return false;
        }

        // The body gets the registry symbol's context where the name is also registered there,
        // else null.
        object? context = _natives.TryResolve(name, out QvmSymbol symbol) ? symbol.Context : null;
        result = function(new(arguments, context));
        return true;
    }
}
