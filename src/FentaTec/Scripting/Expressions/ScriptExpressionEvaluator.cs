/*
 * Computes the value of a parsed ScriptExpression tree in integer, double or text mode. The public
 * entry point picks the mode, and an assignment switches it to match its target. Names and calls
 * are read through the IScriptExpressionContext, and assignments write back through it. Errors
 * never throw: Fail sets HasError and keeps the first message, and the failing node yields 0 or an
 * empty string so evaluation runs to the end. Evaluate, EvaluateReal and EvaluateText clear the
 * error state first; EvaluateInt32 does not.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Scripting.Expressions;

public sealed class ScriptExpressionEvaluator
{
    private readonly IScriptExpressionContext _context;
    /// <summary>
    /// Value from the latest successful Assign, in its stored kind, converted by each mode when
    /// read; a failed Assign leaves it unchanged, so it is read only when Assign returns true.
    /// </summary>
    private QvmValue _assigned = QvmValue.FromInt32(0);

    public ScriptExpressionEvaluator(IScriptExpressionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
    }

    public bool HasError { get; private set; }
    public string ErrorMessage { get; private set; } = string.Empty;

    public int Evaluate(ScriptExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        HasError = false;
        ErrorMessage = string.Empty;
        return EvalInt(expression);
    }

    public double EvaluateReal(ScriptExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        HasError = false;
        ErrorMessage = string.Empty;
        return EvalReal(expression);
    }

    public string EvaluateText(ScriptExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        HasError = false;
        ErrorMessage = string.Empty;
        return EvalText(expression);
    }

    /// <summary>
    /// Runs in integer mode, so a string literal condition counts as 0 and is false; the error
    /// state is reset as in Evaluate.
    /// </summary>
    public bool EvaluateCondition(ScriptExpression expression) => Evaluate(expression) != 0;

    /// <summary>
    /// Leaves HasError and ErrorMessage as they are, so an error raised here joins an evaluation
    /// already in progress instead of clearing it.
    /// </summary>
    public int EvaluateInt32(ScriptExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        return EvalInt(expression);
    }

    /// <summary>
    /// A missing child counts as 0. For a Conditional, Left is the test, Right the value when
    /// non-zero and Extra the value when zero; only the chosen branch runs. Kinds not listed yield
    /// 0 without an error.
    /// </summary>
    private int EvalInt(ScriptExpression? node) => node is null ? 0 : node.Kind switch
    {
        ScriptExpressionKind.Constant => node.Constant,
        ScriptExpressionKind.Number => IgiMath.TruncToInt32(node.Number),
        ScriptExpressionKind.String => 0,
        ScriptExpressionKind.Group => EvalInt(node.Left),
        ScriptExpressionKind.Identifier => Resolve(node).ToInt32(),
        ScriptExpressionKind.Conditional => EvalInt(node.Left) != 0 ? EvalInt(node.Right) : EvalInt(node.Extra),
        ScriptExpressionKind.Operator => EvalIntOperator(node),
        _ => 0
    };

    private int EvalIntOperator(ScriptExpression node)
    {
        switch (node.Operator)
        {
            case ScriptOperator.UnaryPlus:
                return EvalInt(node.Right);
            case ScriptOperator.UnaryMinus:
                return -EvalInt(node.Right);
            case ScriptOperator.BitwiseNot:
                return ~EvalInt(node.Right);
            case ScriptOperator.Not:
                return EvalInt(node.Right) == 0 ? 1 : 0;
            // && and || short-circuit, so the right operand, with any assignment or call in it, is
            // skipped once the left decides: 0 && (x = 5) leaves x unchanged.
            case ScriptOperator.LogicalAnd:
                return EvalInt(node.Left) != 0 && EvalInt(node.Right) != 0 ? 1 : 0;
            case ScriptOperator.LogicalOr:
                return EvalInt(node.Left) != 0 || EvalInt(node.Right) != 0 ? 1 : 0;
            case ScriptOperator.Comma:
                EvalInt(node.Left);
                return EvalInt(node.Right);
            case ScriptOperator.Assign:
                // If the assignment fails, the result is 0. If it succeeds, the result is the
                // value that was stored, so the right side runs only once.
                return Assign(node) ? _assigned.ToInt32() : 0;
            case ScriptOperator.Divide:
            {
                // The divisor is evaluated before the dividend. Division truncates toward zero, so
                // 7 / -2 gives -3. Dividing by -1 negates, so the lowest integer wraps to itself.
                var divisor = EvalInt(node.Right);
                return divisor == 0 ? FailInt("Division by zero in expression")
                    : divisor == -1 ? unchecked(-EvalInt(node.Left)) : EvalInt(node.Left) / divisor;
            }
        }

        // The right operand is evaluated before the left, which matters when both sides assign or
        // call. Shift counts use only the low five bits, as in C#, so 1 << 33 gives 2. Unsupported
        // operators give 0 with no error.
        var right = EvalInt(node.Right);
        var left = EvalInt(node.Left);
        return node.Operator switch
        {
            ScriptOperator.Add => left + right,
            ScriptOperator.Subtract => left - right,
            ScriptOperator.Multiply => left * right,
            ScriptOperator.BitwiseOr => left | right,
            ScriptOperator.BitwiseXor => left ^ right,
            ScriptOperator.BitwiseAnd => left & right,
            ScriptOperator.ShiftLeft => left << right,
            ScriptOperator.ShiftRight => left >> right,
            ScriptOperator.Equal => left == right ? 1 : 0,
            ScriptOperator.NotEqual => left != right ? 1 : 0,
            ScriptOperator.Less => left < right ? 1 : 0,
            ScriptOperator.Greater => left > right ? 1 : 0,
            ScriptOperator.LessOrEqual => left <= right ? 1 : 0,
            ScriptOperator.GreaterOrEqual => left >= right ? 1 : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Double mode: integer constants widen and strings count as 0. The Conditional test passes
    /// through IgiMath.TruncToInt32 before it is compared with zero, while Not, LogicalAnd and
    /// LogicalOr compare the raw double.
    /// </summary>
    private double EvalReal(ScriptExpression? node) => node is null ? 0 : node.Kind switch
    {
        ScriptExpressionKind.Constant => node.Constant,
        ScriptExpressionKind.Number => node.Number,
        ScriptExpressionKind.String => 0,
        ScriptExpressionKind.Group => EvalReal(node.Left),
        ScriptExpressionKind.Identifier => Resolve(node).ToDouble(),
        ScriptExpressionKind.Conditional => IgiMath.TruncToInt32(EvalReal(node.Left)) != 0 ? EvalReal(node.Right) : EvalReal(node.Extra),
        ScriptExpressionKind.Operator => EvalRealOperator(node),
        _ => 0
    };

    private double EvalRealOperator(ScriptExpression node)
    {
        switch (node.Operator)
        {
            case ScriptOperator.UnaryPlus:
                return EvalReal(node.Right);
            case ScriptOperator.UnaryMinus:
                return -EvalReal(node.Right);
            case ScriptOperator.Not:
                return EvalReal(node.Right) == 0 ? 1 : 0;
            case ScriptOperator.LogicalAnd:
                return EvalReal(node.Left) != 0 && EvalReal(node.Right) != 0 ? 1 : 0;
            case ScriptOperator.LogicalOr:
                return EvalReal(node.Left) != 0 || EvalReal(node.Right) != 0 ? 1 : 0;
            case ScriptOperator.Comma:
                EvalInt(node.Left);
                return EvalInt(node.Right);
            case ScriptOperator.Assign:
                return Assign(node) ? _assigned.ToDouble() : 0;
            case ScriptOperator.Subtract:
                return EvalReal(node.Left) - EvalReal(node.Right);
            // The dividend is evaluated only when the divisor is non-zero. A zero divisor records
            // an error and yields 0 rather than the infinity or NaN of double division.
            case ScriptOperator.Divide:
            {
                var divisor = EvalReal(node.Right);
                return divisor == 0 ? FailReal("Division by zero in expression") : EvalReal(node.Left) / divisor;
            }
        }

        // Bitwise and shift operators have no double form here and reach the default arm, giving 0
        // with no error.
        var right = EvalReal(node.Right);
        var left = EvalReal(node.Left);
        return node.Operator switch
        {
            ScriptOperator.Add => left + right,
            ScriptOperator.Multiply => left * right,
            ScriptOperator.Equal => left == right ? 1 : 0,
            ScriptOperator.NotEqual => left != right ? 1 : 0,
            ScriptOperator.Less => left < right ? 1 : 0,
            ScriptOperator.Greater => left > right ? 1 : 0,
            ScriptOperator.LessOrEqual => left <= right ? 1 : 0,
            ScriptOperator.GreaterOrEqual => left >= right ? 1 : 0,
            _ => 0
        };
    }

    /// <summary>
    /// The valid text forms are literals, groups, identifiers, calls, and the Add, Comma and Assign
    /// operators; Add concatenates left then right. Numeric literals and every other operator,
    /// conditionals included, record an error and yield an empty string.
    /// </summary>
    private string EvalText(ScriptExpression? node) => node is null ? string.Empty : node.Kind switch
    {
        ScriptExpressionKind.String => node.Text,
        ScriptExpressionKind.Group => EvalText(node.Left),
        ScriptExpressionKind.Identifier => Resolve(node).ToText(),
        ScriptExpressionKind.Constant or ScriptExpressionKind.Number => FailText($"Numeric member in string expression. Line {node.Line}."),
        ScriptExpressionKind.Operator when node.Operator == ScriptOperator.Add => EvalText(node.Left) + EvalText(node.Right),
        ScriptExpressionKind.Operator when node.Operator == ScriptOperator.Comma => EvaluateTextComma(node),
        ScriptExpressionKind.Operator when node.Operator == ScriptOperator.Assign => Assign(node) ? _assigned.ToText() : string.Empty,
        _ => FailText($"Syntax error in string expression, line {node.Line}")
    };

    private string EvaluateTextComma(ScriptExpression node)
    {
        EvalText(node.Left);
        return EvalText(node.Right);
    }

    /// <summary>
    /// Calls go to TryInvoke with a ScriptArguments over this evaluator and the argument nodes;
    /// plain names go to TryGetValue. A failed lookup of either records an error and returns
    /// integer 0, which each mode then converts.
    /// </summary>
    private QvmValue Resolve(ScriptExpression node)
    {
        if (node.IsCall && _context.TryInvoke(node.Text, new ScriptArguments(this, node.Arguments), out var result))
        {
            return result;
        }

        if (!node.IsCall && _context.TryGetValue(node.Text, out var value))
        {
            return value;
        }

        Fail($"Unknown identifier '{node.Text}' in expression, line {node.Line}");
        return QvmValue.FromInt32(0);
    }

    /// <summary>
    /// The right side is evaluated in the mode of the target's kind from GetValueKind: double for
    /// Float, text for String, integer for anything else. With x a float variable, x = 7 / 2 stores
    /// 3.5, while in integer mode the same division gives 3. The right side runs before
    /// TrySetValue, so its side effects happen even when the store fails.
    /// </summary>
    private bool Assign(ScriptExpression node)
    {
        var target = node.Left;
        if (target is null || !target.IsAssignable)
        {
            Fail($"Expression: Cannot assign to constant, line {node.Line}");
            return false;
        }

        var value = _context.GetValueKind(target.Text) switch
        {
            QvmValueKind.Float => QvmValue.FromDouble(EvalReal(node.Right)),
            QvmValueKind.String => QvmValue.FromString(EvalText(node.Right)),
            _ => QvmValue.FromInt32(EvalInt(node.Right))
        };
        if (_context.TrySetValue(target.Text, value))
        {
            _assigned = value;
            return true;
        }

        Fail($"Unknown identifier '{target.Text}' in expression, line {node.Line}");
        return false;
    }

    private int FailInt(string message)
    {
        Fail(message);
        return 0;
    }

    private double FailReal(string message)
    {
        Fail(message);
        return 0;
    }

    private string FailText(string message)
    {
        Fail(message);
        return string.Empty;
    }

    /// <summary>
    /// Only the first message is kept, so ErrorMessage names the earliest failure.
    /// </summary>
    private void Fail(string message)
    {
        HasError = true;
        if (ErrorMessage.Length == 0)
        {
            ErrorMessage = message;
        }
    }
}
