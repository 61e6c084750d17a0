using FentaTec.Scripting.Qvm;

namespace FentaTec.Scripting.Qsc;

/// <summary>
/// Rebuilds a QSC script from a QVM program by reading the stack program back.
/// </summary>
/// <remarks>
/// <para>
/// The compiler's statements are stack programs with three fixed shapes, so decompiling is a
/// single pass with an operand stack of expressions: a statement starts empty, operands and
/// operators push, <c>pop</c> turns one entry into a statement and <c>brk</c> ends the block.
/// Branches are the one part that needs the instruction list rather than a linear pass, because
/// a loop jumps backwards; the forward branches the compiler writes are
/// read structurally as <c>if</c>, <c>while</c> and the two-armed <c>if</c>/<c>else</c>.
/// </para>
/// <para>
/// Every read checks the stack and the stream and throws <see cref="QscDecompileException"/> on
/// anything the compiler never writes, so nothing is reinterpreted into a valid-looking but
/// wrong script.
/// </para>
/// </remarks>
public static class QscDecompiler
{
    /// <summary>
    /// Reads a loaded image's program back into a script.
    /// </summary>
    /// <param name="image">A 32-bit game image the compiler wrote.</param>
    /// <exception cref="FentaTec.Core.FormatReadException">The image is not a 32-bit QVM program.</exception>
    /// <exception cref="QscDecompileException">The program is malformed or is not compiler output.</exception>
    public static QscScript Decompile(ReadOnlyMemory<byte> image) => Decompile(QvmProgram.Read(image));

    /// <summary>
    /// Reads a program back into a script.
    /// </summary>
    /// <exception cref="QscDecompileException">The program is malformed or is not compiler output.</exception>
    public static QscScript Decompile(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);

        Reader reader = new(program);

        return new(reader.ReadProgram(), program.Version)
        {
            RequestedStackSizeBytes = program.RequestedStackSizeBytes,
            RequestedMaxLocals = program.RequestedMaxLocals,
            FileInfo = program.FileInfo,
        };
    }

    /// <summary>
    /// The next instruction's offset, where the block that ends at this one resumes.
    /// </summary>
    private static int End(this QvmInstruction instruction) => instruction.Offset + instruction.Length;

    /// <summary>
    /// Maps a unary opcode to its operator, or null for one that is not unary.
    /// </summary>
    internal static QscUnaryOperator? UnaryOperator(QvmOpcode opcode) => opcode switch
    {
        QvmOpcode.Plus => QscUnaryOperator.Plus,
        QvmOpcode.Minus => QscUnaryOperator.Minus,
        QvmOpcode.Inv => QscUnaryOperator.BitwiseNot,
        QvmOpcode.Not => QscUnaryOperator.LogicalNot,
        _ => null,
    };

    /// <summary>
    /// Maps a binary opcode to its operator, or null for one that is not binary.
    /// </summary>
    internal static QscBinaryOperator? BinaryOperator(QvmOpcode opcode) => opcode switch
    {
        QvmOpcode.Add => QscBinaryOperator.Add,
        QvmOpcode.Sub => QscBinaryOperator.Subtract,
        QvmOpcode.Mul => QscBinaryOperator.Multiply,
        QvmOpcode.Div => QscBinaryOperator.Divide,
        QvmOpcode.Shl => QscBinaryOperator.ShiftLeft,
        QvmOpcode.Shr => QscBinaryOperator.ShiftRight,
        QvmOpcode.And => QscBinaryOperator.BitwiseAnd,
        QvmOpcode.Or => QscBinaryOperator.BitwiseOr,
        QvmOpcode.Xor => QscBinaryOperator.BitwiseXor,
        QvmOpcode.LAnd => QscBinaryOperator.LogicalAnd,
        QvmOpcode.LOr => QscBinaryOperator.LogicalOr,
        QvmOpcode.Eq => QscBinaryOperator.Equal,
        QvmOpcode.Ne => QscBinaryOperator.NotEqual,
        QvmOpcode.Lt => QscBinaryOperator.Less,
        QvmOpcode.Le => QscBinaryOperator.LessOrEqual,
        QvmOpcode.Gt => QscBinaryOperator.Greater,
        QvmOpcode.Ge => QscBinaryOperator.GreaterOrEqual,
        _ => null,
    };

    /// <summary>
    /// Reads a decoded stream back into statements.
    /// </summary>
    private sealed class Reader
    {
        private readonly QvmProgram _program;
        private readonly QvmInstruction[] _instructions;
        private readonly int _codeLength;
        private readonly Dictionary<int, int> _indexByOffset = new();

        public Reader(QvmProgram program)
        {
            _program = program;
            // The decoded list is copied once so branch targets and call arguments can be looked
            // up by index in any order.
            _instructions = [.. QvmDisassembler.Decode(program)];
            _codeLength = program.Code.Length;

            for (int i = 0; i < _instructions.Length; i++)
            {
                // Every instruction start is recorded, so any offset missing from this map lies
                // inside an instruction and At and Before reject it.
                _indexByOffset[_instructions[i].Offset] = i;
            }
        }

        /// <summary>
        /// Reads the whole program, which the compiler writes as one block ended by <c>brk</c>.
        /// </summary>
        public List<QscStatement> ReadProgram()
        {
            // An empty program fails here too, since there is no last instruction to be brk.
            if (_instructions.Length is 0 || _instructions[^1].Opcode != QvmOpcode.Brk)
            {
                throw new QscDecompileException(_codeLength, "the program does not end with BRK");
            }

            // The final brk is excluded from the block, so the top-level read stops just before
            // it.
            return ReadStatements(0, _instructions[^1].Offset);
        }

        /// <summary>
        /// Reads a block's statements and its value-stack program.
        /// </summary>
        private List<QscStatement> ReadStatements(int start, int end)
        {
            List<QscStatement> statements = [];
            // Each entry keeps the offset of the instruction that began it, which lets a while
            // loop match its back jump to where its condition started.
            Stack<(QscExpression Value, int Offset)> stack = [];
            int position = start;

            while (position < end)
            {
                QvmInstruction instruction = At(position);

                switch (instruction.Opcode)
                {
                    case QvmOpcode.Pop:
                        statements.Add(new QscExpressionStatement(PopOnly(stack, position)));
                        position = instruction.End();
                        break;

                    case QvmOpcode.Bf:
                        // The condition is popped before the body is read, so the body starts on
                        // an empty stack.
                        position = ReadConditional(instruction, PopEntry(stack, position), end, statements);
                        // A bf must begin the statement's only value; anything still on the stack
                        // under the condition is rejected.
                        RequireEmpty(stack, position);
                        break;

                    default:
                        position = ReadOperation(instruction, stack, end);
                        break;
                }
            }

            // A call or conditional can return a resume point beyond the block, so reaching the
            // exact end is checked instead of assumed.
            if (position != end)
            {
                throw new QscDecompileException(position, "a statement runs past the end of its block");
            }

            RequireEmpty(stack, end);
            return statements;
        }

        /// <summary>
        /// Reads an <c>if</c>, a two-armed <c>if</c>/<c>else</c> or a <c>while</c>.
        /// </summary>
        /// <remarks>
        /// Returns where control resumes, so an <c>if</c>/<c>else</c> reads both arms off one
        /// pass over its condition.
        /// </remarks>
        private int ReadConditional(
            QvmInstruction branch,
            (QscExpression Condition, int ConditionOffset) condition,
            int end,
            List<QscStatement> statements)
        {
            int bodyStart = branch.End();
            int target = BranchTarget(branch);

            // A target equal to bodyStart gives an empty if body; a target before it would be a
            // backward bf, which the compiler never writes.
            if (target < bodyStart || target > end)
            {
                throw new QscDecompileException(branch.Offset, "a BF leaves its block");
            }

            // `while` is an unconditional jump back at the start of its condition, and nothing
            // else in a well-formed stream jumps back while a jump forward carries the `if`s.
            QvmInstruction? before = target > bodyStart ? Before(target) : null;

            // Only a bra right before the bf target can close a while loop or jump over an else
            // arm; any other instruction there means a plain if.
            if (before is { Opcode: QvmOpcode.Bra } back)
            {
                int loopTarget = BranchTarget(back);

                // A bra back to the first instruction of the condition marks a while; the bra
                // itself is left out of the body.
                if (loopTarget == condition.ConditionOffset)
                {
                    statements.Add(new QscWhile(condition.Condition, ReadStatements(bodyStart, back.Offset)));
                    return target;
                }

                // A forward bra inside the block marks an else: the true arm runs up to the bra,
                // and the false arm runs from the bf target to the bra target.
                if (loopTarget >= target && loopTarget <= end)
                {
                    List<QscStatement> whenTrue = ReadStatements(bodyStart, back.Offset);
                    List<QscStatement> whenFalse = ReadStatements(target, loopTarget);

                    statements.Add(new QscIf(condition.Condition, whenTrue, whenFalse));
                    return loopTarget;
                }
            }

            // A forward bra whose target is outside the block falls through to here and stays
            // inside the if body, where reading it as an operation throws.
            statements.Add(new QscIf(condition.Condition, ReadStatements(bodyStart, target), null));
            return target;
        }

        /// <summary>
        /// Reads a call's <c>int_to_arg</c> block, which holds exactly its one expression.
        /// </summary>
        private QscExpression ReadArgument(int start, int end)
        {
            Stack<(QscExpression Value, int Offset)> stack = [];
            int position = start;

            while (true)
            {
                if (position >= end)
                {
                    throw new QscDecompileException(position, "a call argument does not end with BRK");
                }

                QvmInstruction instruction = At(position);

                if (instruction.Opcode == QvmOpcode.Brk)
                {
                    // The brk must be the block's last instruction; code after it would be a
                    // second expression.
                    if (instruction.End() != end)
                    {
                        throw new QscDecompileException(position, "a call argument block holds more than one expression");
                    }

                    // A block with a brk and nothing before it underflows here instead of giving
                    // an empty argument.
                    return PopOnly(stack, position);
                }

                position = ReadOperation(instruction, stack, end);
            }
        }

        /// <summary>
        /// Reads one operator, literal or variable reference, returning where control resumes.
        /// </summary>
        /// <remarks>
        /// A call returns early, past its argument block, so the caller resumes right after it.
        /// </remarks>
        private int ReadOperation(QvmInstruction instruction, Stack<(QscExpression Value, int Offset)> stack, int end)
        {
            int offset = instruction.Offset;

            switch (instruction.Opcode)
            {
                case QvmOpcode.Push0:
                    stack.Push((new QscIntLiteral(0), offset));
                    break;

                case QvmOpcode.Push1:
                    stack.Push((new QscIntLiteral(1), offset));
                    break;

                case QvmOpcode.Push or QvmOpcode.PushB or QvmOpcode.PushW:
                    stack.Push((new QscIntLiteral(instruction.Integer), offset));
                    break;

                case QvmOpcode.PushF:
                    stack.Push((new QscRealLiteral(instruction.Single), offset));
                    break;

                case QvmOpcode.PushSI or QvmOpcode.PushSIB or QvmOpcode.PushSIW:
                    stack.Push((new QscStringLiteral(TableEntry(_program.Strings, instruction, "string")), offset));
                    break;

                case QvmOpcode.PushII or QvmOpcode.PushIIB or QvmOpcode.PushIIW:
                    stack.Push((new QscSymbol(TableEntry(_program.SymbolNames, instruction, "symbol")), offset));
                    break;

                case QvmOpcode.Call:
                    // ReadCall returns the end of the skipped argument blocks, not the instruction
                    // after call, so it must bypass the shared return below.
                    return ReadCall(instruction, stack, end);

                case QvmOpcode.Assign:
                {
                    (QscExpression value, _) = PopEntry(stack, offset);
                    (QscExpression target, int targetOffset) = PopEntry(stack, offset);

                    // Compound expressions take the offset of their leftmost part, so an
                    // expression's recorded offset is always where its first instruction sits.
                    stack.Push((new QscAssignment(target, value), targetOffset));
                    break;
                }

                default:
                {
                    if (UnaryOperator(instruction.Opcode) is { } unary)
                    {
                        (QscExpression operand, int operandOffset) = PopEntry(stack, offset);
                        stack.Push((new QscUnary(unary, operand), operandOffset));
                    }
                    else if (BinaryOperator(instruction.Opcode) is { } binary)
                    {
                        (QscExpression right, _) = PopEntry(stack, offset);
                        (QscExpression left, int leftOffset) = PopEntry(stack, offset);

                        stack.Push((new QscBinary(binary, left, right), leftOffset));
                    }
                    else
                    {
                        throw new QscDecompileException(offset, $"{instruction.Opcode} is not part of any shape the compiler emits");
                    }

                    break;
                }
            }

            return instruction.End();
        }

        /// <summary>
        /// Reads a call: its symbol-name callee and the one-argument blocks its skip bounds.
        /// </summary>
        /// <remarks>
        /// The arguments start right after the <c>bra</c> and end at its target. Each argument
        /// stops at the next one's start, the last at the <c>bra</c>'s target.
        /// </remarks>
        private int ReadCall(QvmInstruction call, Stack<(QscExpression Value, int Offset)> stack, int end)
        {
            (QscExpression callee, int calleeOffset) = PopEntry(stack, call.Offset);

            if (callee is not QscSymbol { Name: var name })
            {
                throw new QscDecompileException(call.Offset, "a CALL whose callee is not a symbol");
            }

            // At fails if the call is the last instruction, so a missing bra gives a boundary
            // error instead of an index error.
            QvmInstruction bra = At(call.End());

            if (bra.Opcode != QvmOpcode.Bra)
            {
                throw new QscDecompileException(bra.Offset, "a CALL is not followed by a BRA over its arguments");
            }

            int argumentsEnd = BranchTarget(bra);

            // The bra may land right after itself, which gives a call with no arguments.
            if (argumentsEnd < bra.End() || argumentsEnd > end)
            {
                throw new QscDecompileException(bra.Offset, "a call's BRA leaves the enclosing block");
            }

            IReadOnlyList<int> offsets = call.ArgumentOffsets;
            QscExpression[] arguments = new QscExpression[offsets.Count];
            int position = bra.End();

            for (int i = 0; i < offsets.Count; i++)
            {
                // Argument blocks must be back to back from the bra on; a gap or overlap would
                // skip or reread instructions.
                if (offsets[i] != position)
                {
                    throw new QscDecompileException(call.Offset, $"argument {i} is not where the previous one ended");
                }

                // For example, with offsets 20 and 28 and a bra landing at 40, argument 0 reads 20
                // to 28 and argument 1 reads 28 to 40.
                int next = i + 1 < offsets.Count ? offsets[i + 1] : argumentsEnd;

                arguments[i] = ReadArgument(offsets[i], next);
                position = next;
            }

            // With no arguments, position stays at bra.End(), so the bra must jump zero bytes.
            if (position != argumentsEnd)
            {
                throw new QscDecompileException(bra.Offset, "a call's BRA does not land just past its arguments");
            }

            stack.Push((new QscCall(name, arguments), calleeOffset));
            return argumentsEnd;
        }

        /// <summary>
        /// The instruction at an offset, failing when the offset is not an instruction boundary.
        /// </summary>
        private QvmInstruction At(int offset)
        {
            if (!_indexByOffset.TryGetValue(offset, out int index))
            {
                throw new QscDecompileException(offset, "control reaches an offset that is not an instruction boundary");
            }

            return _instructions[index];
        }

        /// <summary>
        /// Reads the instruction immediately before an offset, or fails for the program start.
        /// </summary>
        private QvmInstruction Before(int offset)
        {
            // Index 0 has no predecessor; a target at the program's start has nothing before it to
            // test for a back jump.
            if (!_indexByOffset.TryGetValue(offset, out int index) || index <= 0)
            {
                throw new QscDecompileException(offset, "a branch target is not an instruction boundary");
            }

            return _instructions[index - 1];
        }

        /// <summary>
        /// Removes and returns the innermost operand, failing on an empty stack.
        /// </summary>
        private static (QscExpression Value, int Offset) PopEntry(Stack<(QscExpression Value, int Offset)> stack, int offset)
        {
            if (stack.Count <= 0)
            {
                throw new QscDecompileException(offset, "the operand stack underflows");
            }

            return stack.Pop();
        }

        /// <summary>
        /// Removes a statement's one expression and checks nothing else was left behind.
        /// </summary>
        private static QscExpression PopOnly(Stack<(QscExpression Value, int Offset)> stack, int offset)
        {
            QscExpression expression = PopEntry(stack, offset).Value;

            RequireEmpty(stack, offset);
            return expression;
        }

        /// <summary>
        /// Fails when a block left a value on the stack between statements.
        /// </summary>
        private static void RequireEmpty(Stack<(QscExpression Value, int Offset)> stack, int offset)
        {
            if (stack.Count != 0)
            {
                throw new QscDecompileException(offset, "a value is left on the stack between statements");
            }
        }

        /// <summary>
        /// The branch's target: the next instruction's offset plus its signed distance.
        /// </summary>
        private static int BranchTarget(QvmInstruction branch) => branch.Offset + branch.Length + branch.Integer;

        /// <summary>
        /// Resolves an index instruction's index against a name table.
        /// </summary>
        private static string TableEntry(IReadOnlyList<string> table, QvmInstruction instruction, string what)
        {
            int index = instruction.Integer;

            // A null table slot is treated as out of range, so a literal or symbol never carries a
            // null name.
            if (index < 0 || index >= table.Count || table[index] is not { } name)
            {
                throw new QscDecompileException(instruction.Offset, $"{what} index {index} is outside the table");
            }

            return name;
        }
    }
}
