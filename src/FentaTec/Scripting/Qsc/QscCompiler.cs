/*
 * Lowers a script tree to a QVM image by a recursive walk. Compile sets up a QvmWriter from the
 * script's version and header settings, emits each statement in order, appends a closing Brk and
 * has the writer assemble the image. Expressions become postfix code, with operands emitted before
 * their operator; statements add labels and branches around them. Calls put each argument into its
 * own body ending in Brk, placed inline after the call and jumped over. Symbols and strings are
 * interned through the one writer, so a repeated name reuses its table index.
 */
using FentaTec.Scripting.Qvm;

namespace FentaTec.Scripting.Qsc;

/// <summary>
/// Lowers a <see cref="QscScript"/> AST to a QVM image that loads through
/// <see cref="QvmProgram"/>.
/// </summary>
public static class QscCompiler
{
    /// <summary>Compile a script to a QVM image.</summary>
    public static byte[] Compile(QscScript script)
    {
        ArgumentNullException.ThrowIfNull(script);

        // The version picks the opcode encoding the code writer uses, so it must be known before
        // any code is emitted; the other settings only reach the header at Build.
        var writer = new QvmWriter(script.Version)
        {
            StackSizeBytes = script.RequestedStackSizeBytes,
            MaxLocals = script.RequestedMaxLocals,
            FileInfo = script.FileInfo,
        };

        EmitStatements(writer, script.Statements);
        // Terminates the main routine after the last statement, the same way each call argument
        // body below is terminated.
        writer.Code.Emit(QvmOpcode.Brk);
        return writer.Build();
    }

    /// <summary>
    /// Emit one expression's postfix tokens into <paramref name="writer"/>'s
    /// code stream.
    /// </summary>
    public static void EmitExpression(QvmWriter writer, QscExpression expression)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(expression);
        // Emits into whatever writer the caller supplies, sharing its symbol and string tables and
        // its current code position.
        Emit(writer, expression);
    }

    private static void EmitStatements(QvmWriter writer, IEnumerable<QscStatement> statements)
    {
        foreach (var statement in statements)
        {
            EmitStatement(writer, statement);
        }
    }

    private static void EmitStatement(QvmWriter writer, QscStatement statement)
    {
        var code = writer.Code;
        switch (statement)
        {
            case QscExpressionStatement expressionStatement:
                Emit(writer, expressionStatement.Expression);
                code.Emit(QvmOpcode.Pop);             // every statement balances the stack
                break;

            case QscIf ifStatement:
            {
                var elseLabel = code.CreateLabel();
                Emit(writer, ifStatement.Condition);
                // Bf goes to elseLabel, passing over the Then statements.
                code.Branch(QvmOpcode.Bf, elseLabel);
                EmitStatements(writer, ifStatement.Then);

                if (ifStatement.Else == null)
                {
                    // With no Else, elseLabel sits directly after Then, so the branch skips only
                    // the Then body.
                    code.MarkLabel(elseLabel);
                }
                else
                {
                    var end = code.CreateLabel();
                    // Ends the Then path by jumping past the Else body, which follows immediately.
                    code.Branch(QvmOpcode.Bra, end);
                    code.MarkLabel(elseLabel);
                    EmitStatements(writer, ifStatement.Else);
                    code.MarkLabel(end);
                }

                break;
            }

            case QscWhile whileStatement:
            {
                var top = code.CreateLabel();
                var end = code.CreateLabel();
                // Marked before the condition so each pass re-evaluates it; the Bra at the end of
                // the body returns here, and Bf exits to end.
                code.MarkLabel(top);
                Emit(writer, whileStatement.Condition);
                code.Branch(QvmOpcode.Bf, end);
                EmitStatements(writer, whileStatement.Body);
                code.Branch(QvmOpcode.Bra, top);
                code.MarkLabel(end);
                break;
            }

            default:
                throw new ArgumentException($"Unknown statement node {statement.GetType().Name}.", nameof(statement));
        }
    }

    private static void Emit(QvmWriter writer, QscExpression expression)
    {
        var code = writer.Code;
        switch (expression)
        {
            case QscIntLiteral integer:
                EmitInteger(code, integer.Value);
                break;

            case QscRealLiteral real:
                code.PushF(real.Value);
                break;

            case QscStringLiteral text:
                writer.PushString(text.Value);
                break;

            case QscSymbol symbol:
                writer.PushSymbol(symbol.Name);
                break;

            case QscCall call:
                EmitCall(writer, call);
                break;

            case QscUnary unary:
                Emit(writer, unary.Operand);
                code.Emit(Opcode(unary.Operator));
                break;

            case QscBinary binary:
                Emit(writer, binary.Left);
                // Left is emitted first, so the right operand is on top of the stack when the
                // operator runs.
                Emit(writer, binary.Right);
                code.Emit(Opcode(binary.Operator));
                break;

            case QscAssignment assignment:
                // Target is pushed before the value, so Assign finds the value on top and the
                // target beneath it.
                Emit(writer, assignment.Target);
                Emit(writer, assignment.Value);
                code.Emit(QvmOpcode.Assign);
                break;

            default:
                throw new ArgumentException($"Unknown expression node {expression.GetType().Name}.", nameof(expression));
        }
    }

    private static void EmitCall(QvmWriter writer, QscCall call)
    {
        var code = writer.Code;
        // One label per argument; a call with no arguments gets an empty array and passes no
        // bodies to Call.
        var bodies = new QvmLabel[call.Arguments.Count];
        for (int i = 0; i < bodies.Length; i++)
        {
            bodies[i] = code.CreateLabel();
        }

        var end = code.CreateLabel();
        // The callee's symbol is pushed before Call, so it is interned even if it appears nowhere
        // else.
        writer.PushSymbol(call.Name);
        code.Call(bodies);
        code.Branch(QvmOpcode.Bra, end);          // skip every argument body after the call returns

        // Callee bodies: each evaluates its sub-expression, then ends with BRK.
        for (int i = 0; i < bodies.Length; i++)
        {
            // Bodies are laid out in argument order, matching the order of the labels handed to
            // Call.
            code.MarkLabel(bodies[i]);
            Emit(writer, call.Arguments[i]);
            code.Emit(QvmOpcode.Brk);
        }

        code.MarkLabel(end);
    }

    private static void EmitInteger(QvmCodeWriter code, int value)
    {
        switch (value)
        {
            case 0:
                code.Emit(QvmOpcode.Push0);
                break;
            case 1:
                code.Emit(QvmOpcode.Push1);
                break;
            default:
                // For example, -5 fits a signed byte and uses PushB, 200 does not but fits a short
                // and uses PushW, and 70000 needs the full Push.
                if (value >= -128 && value <= 127)
                {
                    code.PushB((sbyte)value);
                }
                else if (value >= -32768 && value <= 32767)
                {
                    code.PushW((short)value);
                }
                else
                {
                    code.Push(value);
                }
                break;
        }
    }

    /// <summary>
    /// An operator value with no mapping throws instead of emitting an opcode.
    /// </summary>
    private static QvmOpcode Opcode(QscUnaryOperator op) => op switch
    {
        QscUnaryOperator.Plus => QvmOpcode.Plus,
        QscUnaryOperator.Minus => QvmOpcode.Minus,
        QscUnaryOperator.BitwiseNot => QvmOpcode.Inv,
        QscUnaryOperator.LogicalNot => QvmOpcode.Not,
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };

    /// <summary>
    /// Each operator maps to exactly one opcode; LogicalAnd and LogicalOr also compile to a single
    /// opcode after both operands, with no branches.
    /// </summary>
    private static QvmOpcode Opcode(QscBinaryOperator op) => op switch
    {
        QscBinaryOperator.Add => QvmOpcode.Add,
        QscBinaryOperator.Subtract => QvmOpcode.Sub,
        QscBinaryOperator.Multiply => QvmOpcode.Mul,
        QscBinaryOperator.Divide => QvmOpcode.Div,
        QscBinaryOperator.ShiftLeft => QvmOpcode.Shl,
        QscBinaryOperator.ShiftRight => QvmOpcode.Shr,
        QscBinaryOperator.BitwiseAnd => QvmOpcode.And,
        QscBinaryOperator.BitwiseOr => QvmOpcode.Or,
        QscBinaryOperator.BitwiseXor => QvmOpcode.Xor,
        QscBinaryOperator.LogicalAnd => QvmOpcode.LAnd,
        QscBinaryOperator.LogicalOr => QvmOpcode.LOr,
        QscBinaryOperator.Equal => QvmOpcode.Eq,
        QscBinaryOperator.NotEqual => QvmOpcode.Ne,
        QscBinaryOperator.Less => QvmOpcode.Lt,
        QscBinaryOperator.LessOrEqual => QvmOpcode.Le,
        QscBinaryOperator.Greater => QvmOpcode.Gt,
        QscBinaryOperator.GreaterOrEqual => QvmOpcode.Ge,
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };
}
