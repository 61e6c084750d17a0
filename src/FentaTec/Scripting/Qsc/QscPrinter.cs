using System.Globalization;
using System.Text;

namespace FentaTec.Scripting.Qsc;

// A whole script comes out with one statement per line and 'else' on its own line, and a call
// argument that is itself a call with arguments goes on a line of its own.
/// <summary>Writes QSC trees back as source text.</summary>
public static class QscPrinter
{
    /// <summary>
    /// Each block level indents by one tab.
    /// </summary>
    private const char Indent = '\t';

    // assignment is the loosest production in QSC, below 'disjunctiveExpression'.
    private const int AssignmentPrecedence = 1;

    // 'prefixedExpression : value | prefixOperator value', so a sign's operand is 'value' alone
    // and a binary expression under one has to be parenthesized.
    private const int UnaryPrecedence = 12;

    // 'call' and a parenthesized expression are the grammar's 'value'.
    private const int PrimaryPrecedence = 13;

    /// <summary>Prints a script with one statement per line and Allman-style blocks.</summary>
    /// <param name="script">The script to print.</param>
    /// <exception cref="ArgumentNullException"><paramref name="script" />is <see langword="null" />.</exception>
    public static string Print(QscScript script)
    {
        ArgumentNullException.ThrowIfNull(script);

        var text = new StringBuilder();
        PrintStatements(text, script.Statements, depth: 0);
        return text.ToString();
    }

    /// <summary>Prints a single expression with only the parentheses its precedence demands.</summary>
    /// <param name="expression">The expression to print.</param>
    /// <exception cref="ArgumentNullException"><paramref name="expression" />is <see langword="null" />.</exception>
    public static string Print(QscExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        var text = new StringBuilder();
        PrintExpression(text, expression, required: 0, depth: 0);
        return text.ToString();
    }

    // Shortest round trip, so a printed real reparses as the same 'float'. A whole-valued real
    // keeps its '.0' so it does not come back as an integer, and a value that is not finite is
    // refused rather than printed as a literal the grammar has no form for.
    /// <summary>Prints a <see cref="float" /> so that reading it back yields the same value.</summary>
    /// <param name="value">The value to print.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value" />is not finite.</exception>
    public static string FormatReal(float value)
    {
        // Infinity and NaN cannot come from the lexer, but a tree built in code may hold them.
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "QSC has no literal for a value that is not finite.");
        }

        // "R" gives the shortest text that parses back to the same float. For example, 3 gives
        // "3", which becomes "3.0", and 1E+20 already has an 'E' that the lexer reads as an
        // exponent.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        return !text.Contains('.', StringComparison.Ordinal) && !text.Contains('E', StringComparison.Ordinal)
            ? text + ".0"
            : text;
    }

    // A hexadecimal escape is always two digits, because the lexer reads a fixed pair.
    /// <summary>Writes <paramref name="value" /> as a QSC string literal.</summary>
    /// <param name="value">The text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value" />is <see langword="null" />.</exception>
    public static string FormatString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var writer = new StringBuilder(value.Length + 2);
        writer.Append('"');
        foreach (var character in value)
        {
            // Every character below a space is escaped. Any other character, non-ASCII included,
            // is written as is, and the lexer accepts it inside quotes.
            if (character < ' ')
            {
                switch (character)
                {
                    case '\n':
                        writer.Append("\\n");
                        break;
                    case '\r':
                        writer.Append("\\r");
                        break;
                    case '\t':
                        writer.Append("\\t");
                        break;
                    default:
                        // For example, 0x01 becomes "\x01". Every value here is below 0x20, so two
                        // digits are always enough.
                        writer.Append(CultureInfo.InvariantCulture, $"\\x{(int)character:X2}");
                        break;
                }
                continue;
            }
            switch (character)
            {
                case '"':
                    writer.Append("\\\"");
                    break;
                case '\\':
                    writer.Append("\\\\");
                    break;
                default:
                    writer.Append(character);
                    break;
            }
        }
        return writer.Append('"').ToString();
    }

    // "disjunctive < logicalAnd < bitOr < xor < bitAnd < equality < comparison < shift
    //  < additive < multiplicative", each one-sided operand chain one step tighter.
    internal static int Precedence(QscBinaryOperator op) => op switch
    {
        QscBinaryOperator.LogicalOr => 2,
        QscBinaryOperator.LogicalAnd => 3,
        QscBinaryOperator.BitwiseOr => 4,
        QscBinaryOperator.BitwiseXor => 5,
        QscBinaryOperator.BitwiseAnd => 6,
        QscBinaryOperator.Equal or QscBinaryOperator.NotEqual => 7,
        QscBinaryOperator.Less or QscBinaryOperator.LessOrEqual or QscBinaryOperator.Greater or QscBinaryOperator.GreaterOrEqual => 8,
        QscBinaryOperator.ShiftLeft or QscBinaryOperator.ShiftRight => 9,
        QscBinaryOperator.Add or QscBinaryOperator.Subtract => 10,
        QscBinaryOperator.Multiply or QscBinaryOperator.Divide => 11,
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };

    /// <summary>
    /// The parser matches tokens against these strings. Changing one changes what is read.
    /// </summary>
    internal static string Symbol(QscBinaryOperator op) => op switch
    {
        QscBinaryOperator.Add => "+",
        QscBinaryOperator.Subtract => "-",
        QscBinaryOperator.Multiply => "*",
        QscBinaryOperator.Divide => "/",
        QscBinaryOperator.ShiftLeft => "<<",
        QscBinaryOperator.ShiftRight => ">>",
        QscBinaryOperator.BitwiseAnd => "&",
        QscBinaryOperator.BitwiseOr => "|",
        QscBinaryOperator.BitwiseXor => "^",
        QscBinaryOperator.LogicalAnd => "&&",
        QscBinaryOperator.LogicalOr => "||",
        QscBinaryOperator.Equal => "==",
        QscBinaryOperator.NotEqual => "!=",
        QscBinaryOperator.Less => "<",
        QscBinaryOperator.LessOrEqual => "<=",
        QscBinaryOperator.Greater => ">",
        QscBinaryOperator.GreaterOrEqual => ">=",
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };

    /// <summary>
    /// Each prefix is a single character, matching the one-character tokens the parser looks for.
    /// </summary>
    internal static char Symbol(QscUnaryOperator op) => op switch
    {
        QscUnaryOperator.Plus => '+',
        QscUnaryOperator.Minus => '-',
        QscUnaryOperator.BitwiseNot => '~',
        QscUnaryOperator.LogicalNot => '!',
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };

    private static void PrintStatements(StringBuilder text, IEnumerable<QscStatement> statements, int depth)
    {
        foreach (var statement in statements)
        {
            PrintStatement(text, statement, depth);
        }
    }

    private static void PrintStatement(StringBuilder text, QscStatement statement, int depth)
    {
        switch (statement)
        {
            case QscExpressionStatement expressionStatement:
                AppendIndent(text, depth);
                PrintExpression(text, expressionStatement.Expression, 0, depth);
                // Every expression statement ends in ";\n", so the output always ends with a
                // newline unless the script is empty.
                text.Append(";\n");
                break;
            case QscIf conditional:
                AppendIndent(text, depth);
                PrintIf(text, conditional, depth);
                break;
            case QscWhile loop:
                AppendIndent(text, depth);
                text.Append("while (");
                PrintExpression(text, loop.Condition, 0, depth);
                text.Append(")\n");
                // The body is always braced, even when it holds one statement, so an 'else' cannot
                // attach to the wrong 'if' when reparsed.
                PrintBlock(text, loop.Body, depth);
                break;
            default:
                throw new ArgumentException($"Unknown statement node {statement.GetType().Name}.", nameof(statement));
        }
    }

    // An otherwise-branch that is itself one bare 'if' prints as 'else if', so an
    // 'else if a ... else if b ...' chain does not step a level right.
    private static void PrintIf(StringBuilder text, QscIf conditional, int depth)
    {
        text.Append("if (");
        PrintExpression(text, conditional.Condition, 0, depth);
        text.Append(")\n");
        PrintBlock(text, conditional.Then, depth);

        var otherwise = conditional.Else;
        if (otherwise is null)
        {
            return;
        }

        AppendIndent(text, depth);
        // Only an else-list of exactly one 'if' takes this form. The nested 'if' keeps the same
        // depth.
        if (otherwise is [QscIf nested])
        {
            text.Append("else ");
            PrintIf(text, nested, depth);
            return;
        }

        // A non-null but empty else-list still prints "else" and an empty block.
        text.Append("else\n");
        PrintBlock(text, otherwise, depth);
    }

    private static void PrintBlock(StringBuilder text, IEnumerable<QscStatement> statements, int depth)
    {
        AppendIndent(text, depth);
        text.Append("{\n");
        PrintStatements(text, statements, depth + 1);
        AppendIndent(text, depth);
        text.Append("}\n");
    }

    private static void PrintExpression(StringBuilder text, QscExpression expression, int required, int depth)
    {
        // Parentheses are added only when the node binds more loosely than its slot requires.
        // Required 0 never adds any.
        var parenthesize = PrecedenceOf(expression) < required;
        if (parenthesize)
        {
            text.Append('(');
        }

        switch (expression)
        {
            case QscIntLiteral integer:
                text.Append(integer.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case QscRealLiteral real:
                text.Append(FormatReal(real.Value));
                break;
            case QscStringLiteral value:
                text.Append(FormatString(value.Value));
                break;
            case QscSymbol symbol:
                text.Append(symbol.Name);
                break;
            case QscCall call:
                PrintCall(text, call, depth);
                break;
            case QscUnary unary:
                // A sign directly over a sign is parenthesized, so the two stay apart.
                text.Append(Symbol(unary.Operator));
                // A required value of 14 is above every precedence, so a nested prefix is always
                // wrapped: Minus over Minus prints as "-(-x)" and not "--x".
                PrintExpression(text, unary.Operand, PrecedenceOf(unary.Operand) == UnaryPrecedence ? PrimaryPrecedence + 1 : UnaryPrecedence, depth);
                break;
            case QscBinary binary:
                {
                    var level = Precedence(binary.Operator);
                    // The left side accepts the same level. The right side needs one more, so "a -
                    // (b - c)" keeps its parentheses and "(a - b) - c" prints without them.
                    PrintExpression(text, binary.Left, level, depth);
                    text.Append(' ').Append(Symbol(binary.Operator)).Append(' ');
                    PrintExpression(text, binary.Right, level + 1, depth);
                    break;
                }
            case QscAssignment assignment:
                // The target slot is UnaryPrecedence, so a binary or assignment target is
                // parenthesized.
                PrintExpression(text, assignment.Target, UnaryPrecedence, depth);
                text.Append(" = ");
                // The value slot is the loosest one, so "a = b = c" prints without parentheses,
                // matching the right-associative parse.
                PrintExpression(text, assignment.Value, AssignmentPrecedence, depth);
                break;
            default:
                throw new ArgumentException($"Unknown expression node {expression.GetType().Name}.", nameof(expression));
        }

        if (parenthesize)
        {
            text.Append(')');
        }
    }

    // Breaking onto a line is per argument rather than per call: only an argument that is a
    // call with arguments of its own starts a new line.
    private static void PrintCall(StringBuilder text, QscCall call, int depth)
    {
        text.Append(call.Name).Append('(');
        for (var index = 0; index < call.Arguments.Count; index++)
        {
            var argument = call.Arguments[index];
            if (index > 0)
            {
                // The comma comes before any line break, so a broken argument starts its line
                // after "f(a,".
                text.Append(',');
            }
            if (BreaksLine(argument))
            {
                text.Append('\n');
                // A broken argument is indented one level deeper than the statement, and its own
                // nested calls go deeper still.
                AppendIndent(text, depth + 1);
                PrintExpression(text, argument, required: 0, depth + 1);
            }
            else
            {
                if (index > 0)
                {
                    text.Append(' ');
                }
                PrintExpression(text, argument, required: 0, depth);
            }
        }
        text.Append(')');
    }

    private static bool BreaksLine(QscExpression argument) => argument is QscCall call && call.Arguments.Count > 0;

    /// <summary>
    /// Gives the precedence a node prints at, to compare against the slot it sits in.
    /// </summary>
    private static int PrecedenceOf(QscExpression expression) => expression switch
    {
        QscAssignment => AssignmentPrecedence,
        QscBinary binary => Precedence(binary.Operator),
        QscUnary => UnaryPrecedence,
        // A negative literal prints with its sign, so it binds like a unary expression.
        QscIntLiteral { Value: < 0 } => UnaryPrecedence,
        QscRealLiteral { Value: < 0 } => UnaryPrecedence,
        _ => PrimaryPrecedence,
    };

    private static void AppendIndent(StringBuilder text, int depth)
    {
        for (var level = 0; level < depth; level++)
        {
            text.Append(Indent);
        }
    }
}
