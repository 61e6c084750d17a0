using System;
using System.Collections.Generic;

namespace FentaTec.Core.Configuration;

/// <summary>
/// Turns console input into commands, and commands into tokens.
///
/// The word COMMAND means two things here, and this is where they are told apart: a STATEMENT is
/// what one line of input is (possibly several - a bind can be a whole script), and a COMMAND is
/// what a console object has. <see cref="SplitStatements"/> handles the first.
/// </summary>
public static class CommandTokenizer
{
    /// <summary>
    /// Splits a line into statements on ';', so that
    /// <c>bind "TAB" "inc vanilla.skill; toggle vanilla.preview"</c> is one key with TWO commands.
    /// A semicolon inside quotes belongs to the argument it appears in - "open a;b" is one command.
    ///
    /// A comment (//) ends the input outright. A comment INSIDE quotes is an argument, not a comment.
    /// </summary>
    public static IReadOnlyList<string> SplitStatements(string line)
    {
        var statements = new List<string>();
        if (string.IsNullOrEmpty(line))
            return statements;

        var start = 0;
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var character = line[i];
            if (character == '"')
            {
                // A quote toggles the state and is kept in the statement; Tokenize removes it
                // later, and an unmatched quote hides every ';' and '//' after it.
                quoted = !quoted;
                continue;
            }
            if (quoted)
                continue;

            // Both '//' and ';' are checked only outside quotes, which is what lets quoted
            // arguments carry them.
            if (character == '/' && i + 1 < line.Length && line[i + 1] == '/')
            {
                Emit(statements, line, start, i);
                return statements;
            }
            if (character == ';')
            {
                Emit(statements, line, start, i);
                start = i + 1;
            }
        }
        // The remainder after the last ';' is emitted here; Emit drops empty pieces, so ";;" and
        // trailing ';' add nothing.
        Emit(statements, line, start, line.Length);
        return statements;
    }

    /// <summary>
    /// Splits one statement into a command name and arguments. Quoting groups words into one token
    /// with the quotes removed: <c>alias greet "say hello world"</c> is three tokens, not five.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string statement)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(statement))
            return tokens;

        var index = 0;
        while (index < statement.Length)
        {
            while (index < statement.Length && char.IsWhiteSpace(statement[index]))
                index++;
            if (index >= statement.Length)
                break;

            if (statement[index] == '"')
            {
                var close = statement.IndexOf('"', index + 1);
                if (close < 0)
                {
                    // An unterminated quote takes the rest of the line, rather than failing - a
                    // half-typed line should still complete against what it has.
                    tokens.Add(statement[(index + 1)..]);
                    break;
                }
                tokens.Add(statement[(index + 1)..close]);
                index = close + 1;
            }
            else
            {
                var end = index;
                // A quote directly after a word ends that word, so a"b c" gives two tokens, "a"
                // and "b c".
                while (end < statement.Length && !char.IsWhiteSpace(statement[end]) && statement[end] != '"')
                    end++;
                tokens.Add(statement[index..end]);
                index = end;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Re-serialises a token so that <see cref="Tokenize"/> gets it back: the form an alias needs
    /// when it stores the line it ran, and a binding needs to store its script.
    /// </summary>
    public static string Quote(string token)
    {
        var value = token ?? string.Empty;
        // Any character that would split or cut the token forces quotes, and an empty token is
        // quoted so it survives as "".
        if (value.Length == 0 || value.AsSpan().ContainsAny(" \t\";/"))
            return '"' + value.Replace("\"", string.Empty, StringComparison.Ordinal) + '"';
        return value;
    }

    static void Emit(List<string> statements, string line, int start, int end)
    {
        // Each statement is trimmed, so leading and trailing whitespace never reaches Tokenize.
        var trimmed = line[start..end].Trim();
        if (trimmed.Length > 0)
            statements.Add(trimmed);
    }
}
