using System;
using System.Text;
using GarnoVik.Scripting.Expressions;
using GarnoVik.Scripting.Qvm;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Scripting;

/// <summary>
/// Evaluates I.G.I. 2's line scripts of bare calls as expressions rather than as QVM bytecode.
/// </summary>
public static class Igi2LineScript
{
    /// <summary>
    /// Removes <c>//</c> comments except inside a string literal.
    /// </summary>
    public static string StripComments(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var output = new StringBuilder(source.Length);
        foreach (string line in source.Split('\n'))
        {
            // Handles CRLF input. Every kept line, including the last, is rejoined with a bare \n.
            string stripped = line.TrimEnd('\r');
            output.Append(stripped, 0, CommentStart(stripped)).Append('\n');
        }

        return output.ToString();
    }

    /// <summary>Evaluates a script to an integer, or zero when it is blank or not an expression.</summary>
    public static int Evaluate(string source, NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        if (string.IsNullOrEmpty(source))
        {
            return 0;
        }

        // A script left blank by stripped comments evaluates to zero.
        string residue = StripComments(source);
        if (ScriptExpressionParser.IsBlank(residue))
        {
            return 0;
        }

        ScriptExpression expression;
        try
        {
            // Integer variable symbols resolve as constants at parse time. Other names stay for
            // the context to resolve at evaluation.
            expression = ScriptExpressionParser.Parse(residue, name => Constant(natives, name));
        }
        catch (ScriptExpressionException)
        {
            // Text that is not an expression evaluates to zero.
            return 0;
        }

        // Only parse errors map to zero. Errors raised while evaluating propagate to the caller.
        return new ScriptExpressionEvaluator(new Igi2ScriptContext(natives, functions)).EvaluateInt32(expression);
    }

    /// <summary>Evaluates a script to text, or empty when it is blank or not an expression.</summary>
    public static string EvaluateText(string source, NativeRegistry natives, Igi2ScriptFunctions functions)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(functions);
        // Unlike Evaluate, a null source is accepted here and reads as empty.
        string residue = source is null ? string.Empty : StripComments(source);
        if (ScriptExpressionParser.IsBlank(residue))
        {
            return string.Empty;
        }

        try
        {
            var expression = ScriptExpressionParser.Parse(residue, name => Constant(natives, name));
            // Evaluation sits inside the try, so a ScriptExpressionException from evaluating also
            // reads as empty.
            return new ScriptExpressionEvaluator(new Igi2ScriptContext(natives, functions)).EvaluateText(expression);
        }
        catch (ScriptExpressionException)
        {
            // Text that is not an expression reads as empty.
            return string.Empty;
        }
    }

    /// <summary>The offset a line's comment begins at, or the line's length.</summary>
    private static int CommentStart(string line)
    {
        // A quote toggles into literal mode until the matching quote. A // found there is text,
        // not a comment.
        for (int index = 0; index < line.Length; index++)
        {
            if (line[index] == '"')
            {
                // Skip the literal: its escapes and any // inside are text.
                index++;
                while (index < line.Length && line[index] != '"')
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // literal. A trailing backslash is counted as text.
                    if (line[index] == '\\' && index + 1 < line.Length)
                    {
                        index++;
                    }

                    index++;
                }
            }
            else if (line[index] == '/' && index + 1 < line.Length && line[index + 1] == '/')
            {
                // Everything from the first // outside a literal is dropped. "a(\"//x\") // c"
                // keeps a("//x") plus a trailing space.
                return index;
            }
        }

        // An unterminated literal runs to the end of the line, so that line loses no comment.
        return line.Length;
    }

    /// <summary>The value of a registered integer variable symbol.</summary>
    internal static int? Constant(NativeRegistry natives, string name)
    {
        // Functions, non-integer values and unknown names return null, so the parser does not fold
        // them.
        if (!natives.TryResolve(name, out var symbol) ||
            symbol.Kind != QvmSymbolKind.Variable ||
            symbol.ValueType != QvmValueKind.Integer)
        {
            return null;
        }

        return symbol.Read().Integer;
    }
}

/// <summary>
/// The expression context a script's names resolve in: values from registered symbols,
/// calls through the native table.
/// </summary>
internal sealed class Igi2ScriptContext(NativeRegistry natives, Igi2ScriptFunctions functions) : IScriptExpressionContext
{
    public bool TryGetValue(string name, out QvmValue value)
    {
        if (natives.TryResolve(name, out var symbol) && symbol.IsReadable)
        {
            value = symbol.Read();
            return true;
        }

        value = QvmValue.Zero;
        return false;
    }

    public QvmValueKind GetValueKind(string name) =>
        natives.TryResolve(name, out var symbol) && symbol.IsReadable ? symbol.ValueType : default;

    /// <summary>
    /// Line scripts can never assign. Every write is refused.
    /// </summary>
    public bool TrySetValue(string name, QvmValue value) => false;

    public bool TryInvoke(string name, ScriptArguments arguments, out QvmValue result)
    {
        if (!functions.TryGet(name, out var function))
        {
            result = QvmValue.Zero;
            return false;
        }

        // The call receives the context of the symbol registered under the same name, or null if
        // none is registered.
        object? context = natives.TryResolve(name, out var symbol) ? symbol.Context : null;
        result = function(new Igi2ScriptCall(arguments, context));
        return true;
    }
}

/// <summary>
/// A registered native's call, over either the compiled machine's or the line script's arguments.
/// </summary>
public sealed class Igi2ScriptCall
{
    private readonly QvmCallContext? _compiled;
    private readonly ScriptArguments _expression;

    public Igi2ScriptCall(QvmCallContext call)
    {
        ArgumentNullException.ThrowIfNull(call);
        _compiled = call;
        Count = call.ArgumentCount;
        Context = call.Context;
    }

    public Igi2ScriptCall(ScriptArguments arguments, object? context)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        _expression = arguments;
        Count = arguments.Count;
        Context = context;
    }

    public int Count { get; }

    public object? Context { get; }

    /// <summary>
    /// A compiled call reads only from the machine's arguments. When it returns null, the
    /// expression arguments are the fallback.
    /// </summary>
    public int GetInt32(int index) => _compiled?.GetInt32(index) ?? _expression.GetInt32(index);

    public double GetReal(int index) =>
        _compiled is { } call && call.GetSingle(index) is { } value
            ? value
            : _expression.GetReal(index);

    /// <summary>An argument read as text.</summary>
    public string GetText(int index) => _compiled?.GetString(index) ?? _expression.GetText(index);

    public float GetSingle(int index) => (float)GetReal(index);

    public string GetString(int index) => GetText(index);

    /// <summary>
    /// Registers <paramref name="function"/> under <paramref name="name"/> on either runtime:
    /// the script table when this session brings one, the registry's own natives otherwise.
    /// </summary>
    public static void Register(
        NativeRegistry natives,
        Igi2ScriptFunctions? functions,
        string name,
        Igi2ScriptFunction function,
        int argumentCount)
    {
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(function);
        // With a table, the native can be reached both from line scripts and from the machine.
        // Without one, only the machine can call it.
        if (functions is not null)
        {
            functions.Register(natives, name, function, argumentCount);
        }
        else
        {
            natives.RegisterFunction(name, call => function(new Igi2ScriptCall(call)), argumentCount);
        }
    }
}
