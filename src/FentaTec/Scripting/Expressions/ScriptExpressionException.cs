/*
 * Carries a lexer or parser error; the line-and-near constructor builds the message as "{message}
 * in line {line}: '{near}'" and keeps both values as properties, while the other constructors
 * leave Line at 0 and Near empty.
 */
using System;

namespace FentaTec.Scripting.Expressions;

public sealed class ScriptExpressionException : Exception
{
    public ScriptExpressionException()
    {
    }

    public ScriptExpressionException(string message)
        : base(message)
    {
    }

    public ScriptExpressionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public ScriptExpressionException(string message, int line, string near)
        : base($"{message} in line {line}: '{near}'")
    {
        Line = line;
        Near = near;
    }

    public int Line { get; }
    public string Near { get; } = string.Empty;
}
