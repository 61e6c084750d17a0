/*
 * Executes a loaded QVM bytecode program on a value stack, one instruction per Step, until BRK, a
 * Break request or a fault stops the loop. Step decodes the opcode byte through the encoding
 * chosen for the program's version and checks that enough operand bytes remain. It then dispatches
 * to helpers that pop operands, push results and advance the program counter. Identifiers and
 * symbol-table entries are resolved through the NativeRegistry. Call passes a QvmCallContext built
 * from this interpreter, the argument-table offset and the argument count; TryEvaluateArgument
 * re-enters Execute on the same stack to evaluate one argument expression. Faults record the error
 * and the current code offset; Fail also rolls the stack back to its depth at the start of the
 * faulting instruction.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using FentaTec.Scripting.Qvm;

namespace FentaTec.Scripting.Runtime;

/// <summary>Stack interpreter for one already-loaded QVM program.</summary>
public sealed class QvmInterpreter
{
    private readonly QvmProgram _program;
    private readonly QvmOpcodeEncoding _encoding;
    private readonly NativeRegistry _natives;
    /// <summary>
    /// One slot per program symbol name, filled the first time PushSymbol resolves that index;
    /// unresolved names are not stored, so the registry is asked again on the next attempt.
    /// </summary>
    private readonly QvmSymbol?[] _symbolCache;
    /// <summary>
    /// Hard stack limit taken from the program's MaxLocals. Push faults with StackOverflow once the
    /// depth reaches it, so a capacity of zero makes every push fail.
    /// </summary>
    private readonly int _capacity;
    private QvmValue[] _values;
    private int _depth;
    /// <summary>
    /// Stack depth captured at the start of each Step; Fail restores it so that operands popped by
    /// a faulting instruction reappear on the stack.
    /// </summary>
    private int _rollbackDepth;
    private int _programCounter;
    /// <summary>
    /// Set by BRK; ends the current Execute loop without recording an error.
    /// </summary>
    private bool _halted;
    private bool _isBreakRequested;
    private QvmError _error = QvmError.None;
    private int _errorOffset;
    private string _errorIdentifier = string.Empty;

    /// <summary>Creates an interpreter. Both arguments must outlive the interpreter; no process-wide registry is created.</summary>
    public QvmInterpreter(QvmProgram program, NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(natives);
        _program = program;
        // The encoding maps raw opcode bytes to QvmOpcode values, so the same byte can mean
        // different instructions in different program versions.
        _encoding = QvmOpcodeEncoding.ForVersion(program.Version);
        _natives = natives;
        _symbolCache = new QvmSymbol?[program.SymbolNames.Count];
        _capacity = program.MaxLocals;
        // The backing array starts at no more than 64 slots and grows on demand in Push, up to
        // _capacity.
        _values = new QvmValue[Math.Min(_capacity, 64)];
    }

    /// <summary>The immutable program being executed.</summary>
    public QvmProgram Program => _program;
    /// <summary>The native registry used to resolve program symbols.</summary>
    public NativeRegistry Natives => _natives;
    /// <summary>The most recent execution result.</summary>
    public QvmError Error => _error;
    /// <summary>Code offset of the most recent fault.</summary>
    public int ErrorOffset => _errorOffset;
    /// <summary>Identifier associated with the most recent symbol fault, if any.</summary>
    public string ErrorIdentifier => _errorIdentifier;
    /// <summary>Current code offset, primarily useful to natives called directly by tests.</summary>
    public int ProgramCounter => _programCounter;
    /// <summary>Number of values currently on the stack.</summary>
    public int StackDepth => _depth;

    /// <summary>Human-readable description of the most recent execution result.</summary>
    public string ErrorMessage => _error switch
    {
        QvmError.None => string.Empty,
        QvmError.StackUnderflow => "Stack underflow",
        QvmError.StackOverflow => "Stack overflow",
        QvmError.InternalError => "Internal error (read: BUG!!!).",
        QvmError.IllegalInstruction => "Illegal instruction",
        QvmError.IllegalOperand => "Illegal operand(s) for instruction",
        QvmError.UnknownIdentifier => "Unknown identifier: " + _errorIdentifier,
        QvmError.IdentifierNotVariable => "Identifier not a variable",
        QvmError.IdentifierNotFunction => "Identifier not a function",
        QvmError.NoFunctionOnStack => "No function on stack",
        QvmError.SyntaxError => "Syntax error",
        QvmError.ArgumentOverflow => string.Create(CultureInfo.InvariantCulture, $"Function argument overflow: {FaultingArgumentCount()} arguments."),
        QvmError.DatablockNotPresent => "Datablock not present",
        QvmError.IndexOutOfRange => "Index out of range",
        _ => "Undefined error",
    };

    /// <summary>Runs from code offset zero until BRK, a break request, or a VM fault.</summary>
    public QvmError Run()
    {
        // Resets every piece of per-run state, so Run can be called repeatedly on the same
        // interpreter; the symbol cache is kept between runs.
        _programCounter = 0;
        _depth = 0;
        _rollbackDepth = 0;
        _error = QvmError.None;
        _errorOffset = 0;
        _errorIdentifier = string.Empty;
        Execute();
        return _error;
    }

    /// <summary>Returns a stack value without popping it; zero is the top.</summary>
    public QvmValue Peek(int depthFromTop = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(depthFromTop);
        // Valid range is 0 to StackDepth - 1; for example, with depth 3, Peek(2) returns the
        // bottom value.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(depthFromTop, _depth);
        return _values[_depth - 1 - depthFromTop];
    }

    /// <summary>
    /// Argument tables hold 4-byte little-endian code offsets, one per argument; entry 2 of a table
    /// at offset 100 is read from offset 108.
    /// </summary>
    internal int ReadArgumentOffset(int tableOffset, int index)
    {
        return ReadInt32(_program.Code.Span, tableOffset + index * 4);
    }

    /// <summary>
    /// Runs a nested Execute from the given offset, which shares this stack; the expression must
    /// stop with BRK and leave at least one value above the saved depth.
    /// </summary>
    internal bool TryEvaluateArgument(int offset, QvmValueKind want, out QvmValue value)
    {
        var savedPc = _programCounter;
        var savedDepth = _depth;
        _programCounter = offset;
        Execute();
        var succeeded = false;
        value = default;
        // A nested fault leaves _error set and makes this method return false; the error is not
        // cleared here.
        if (_depth > savedDepth && _error == QvmError.None)
        {
            switch (want)
            {
                case QvmValueKind.None:
                {
                    // With no requested kind, the top value is returned as it stands, except that
                    // a readable symbol is replaced by its current value.
                    var produced = _values[_depth - 1];
                    _depth--;
                    if (produced.Kind == QvmValueKind.Symbol && produced.Symbol is { IsReadable: true })
                    {
                        produced = produced.Symbol.Read();
                    }
                    value = produced;
                    succeeded = true;
                    break;
                }
                // Float and integer requests go through TryPopNumber, which also reads numeric
                // symbols; the value is then converted to the requested kind.
                case QvmValueKind.Float:
                    succeeded = TryPopNumber(out var number);
                    value = QvmValue.FromSingle(number.ToSingle());
                    break;
                case QvmValueKind.String:
                    succeeded = TryPopText(out var text);
                    value = QvmValue.FromString(text);
                    break;
                default:
                    succeeded = TryPopNumber(out var integral);
                    value = QvmValue.FromInt32(integral.ToInt32());
                    break;
            }
        }
        // The program counter and depth are restored whether or not evaluation succeeded, which
        // discards anything else the expression left on the stack.
        _programCounter = savedPc;
        _depth = savedDepth;
        return succeeded;
    }

    /// <summary>Requests a graceful stop after the current instruction.</summary>
    public void Break()
    {
        // The flag is checked only between instructions. Execute clears it on entry, so a request
        // made before Run or before a nested evaluation is discarded.
        _isBreakRequested = true;
    }

    private void Execute()
    {
        _halted = false;
        _isBreakRequested = false;
        while (_error == QvmError.None && !_halted && !_isBreakRequested)
        {
            Step();
        }
    }

    private void Step()
    {
        var code = _program.Code.Span;
        // The unsigned comparison also rejects negative offsets, which a backward branch can
        // produce.
        if ((uint)_programCounter >= (uint)code.Length)
        {
            SetError(QvmError.IllegalInstruction);
            return;
        }
        // Recorded before decoding so that Fail can undo partial pops made by this instruction.
        _rollbackDepth = _depth;
        if (!_encoding.TryDecode(code[_programCounter], out var opcode))
        {
            SetError(QvmError.IllegalInstruction);
            return;
        }
        // Prevents operand reads from running past the end of the code span; opcodes without an
        // info entry skip this check.
        if (QvmOpcodeInfo.TryGet(opcode, out var info) && code.Length - _programCounter < info.FixedLength)
        {
            SetError(QvmError.IllegalOperand);
            return;
        }

        switch (opcode)
        {
            case QvmOpcode.Brk:
                _halted = true;
                return;
            case QvmOpcode.Nop:
                _programCounter++;
                return;
            case QvmOpcode.Push:
                // Instruction lengths include the opcode byte: 1 + 4 operand bytes here, 1 + 1 for
                // PushB, 1 + 2 for PushW.
                PushAndAdvance(QvmValue.FromInt32(ReadInt32(code, _programCounter + 1)), 5);
                return;
            case QvmOpcode.PushB:
                // The cast sign-extends the byte, so an operand byte of 0xFF pushes -1.
                PushAndAdvance(QvmValue.FromInt32((sbyte)code[_programCounter + 1]), 2);
                return;
            case QvmOpcode.PushW:
                PushAndAdvance(
                    QvmValue.FromInt32(BinaryPrimitives.ReadInt16LittleEndian(code.Slice(_programCounter + 1))), 3);
                return;
            case QvmOpcode.PushF:
                PushAndAdvance(
                    QvmValue.FromSingle(
                        BinaryPrimitives.ReadSingleLittleEndian(code.Slice(_programCounter + 1))), 5);
                return;
            case QvmOpcode.PushA:
                PushAndAdvance(QvmValue.FromAddress(ReadInt32(code, _programCounter + 1)), 5);
                return;
            case QvmOpcode.PushS:
            case QvmOpcode.PushI:
            {
                // The operand is a zero-terminated Latin-1 string, one byte per character. The
                // advance of text.Length + 2 covers the opcode, the characters and the terminator;
                // without a terminator the rest of the code is taken, and the next Step faults
                // with IllegalInstruction.
                var text = ReadInlineString(code, _programCounter + 1);
                PushAndAdvance(
                    opcode == QvmOpcode.PushS ? QvmValue.FromString(text) : QvmValue.FromIdentifier(text),
                    text.Length + 2);
                return;
            }
            case QvmOpcode.PushSI:
            case QvmOpcode.PushSIB:
            case QvmOpcode.PushSIW:
                PushStringConstant(code, opcode);
                return;
            case QvmOpcode.PushII:
            case QvmOpcode.PushIIB:
            case QvmOpcode.PushIIW:
                PushSymbol(code, opcode);
                return;
            case QvmOpcode.Push0:
                PushAndAdvance(QvmValue.FromInt32(0), 1);
                return;
            case QvmOpcode.Push1:
                PushAndAdvance(QvmValue.FromInt32(1), 1);
                return;
            case QvmOpcode.PushM:
                PushAndAdvance(QvmValue.FromInt32(-1), 1);
                return;
            case QvmOpcode.Pop:
                // Underflow here goes through Fail, so the depth is restored before the loop
                // stops.
                if (_depth == 0)
                {
                    Fail(QvmError.StackUnderflow);
                    return;
                }
                _depth--;
                _programCounter++;
                return;
            case QvmOpcode.Ret:
            case QvmOpcode.Jsr:
                SetError(QvmError.IllegalInstruction);
                return;
            case QvmOpcode.Bra:
                // The offset is relative to the end of the 5-byte instruction: a Bra at offset 10
                // with operand 3 continues at 18.
                _programCounter += 5 + ReadInt32(code, _programCounter + 1);
                return;
            case QvmOpcode.Bf:
            case QvmOpcode.Bt:
                Branch(code, opcode);
                return;
            case QvmOpcode.Call:
                Call(code);
                return;
            case QvmOpcode.Add:
            case QvmOpcode.Sub:
            case QvmOpcode.Mul:
            case QvmOpcode.Div:
            case QvmOpcode.Shl:
            case QvmOpcode.Shr:
            case QvmOpcode.And:
            case QvmOpcode.Or:
            case QvmOpcode.Xor:
            case QvmOpcode.LAnd:
            case QvmOpcode.LOr:
            case QvmOpcode.Eq:
            case QvmOpcode.Ne:
            case QvmOpcode.Lt:
            case QvmOpcode.Le:
            case QvmOpcode.Gt:
            case QvmOpcode.Ge:
                Binary(opcode);
                return;
            case QvmOpcode.Assign:
                Assign();
                return;
            case QvmOpcode.Inv:
            case QvmOpcode.Minus:
            case QvmOpcode.Plus:
            case QvmOpcode.Not:
                Unary(opcode);
                return;
            case QvmOpcode.Blk:
                // Blk skips over an inline block whose byte length is the operand, resuming after
                // it the same way as Bra.
                _programCounter += 5 + ReadInt32(code, _programCounter + 1);
                return;
            default:
                SetError(QvmError.IllegalInstruction);
                return;
        }
    }

    private void PushStringConstant(ReadOnlySpan<byte> code, QvmOpcode opcode)
    {
        // The index width depends on the opcode variant; the instruction length is that width plus
        // the opcode byte.
        var (index, consumedBytes) = ReadIndex(code, opcode);
        if (!_program.TryGetString(index, out var text))
        {
            SetError(QvmError.IndexOutOfRange);
            return;
        }
        PushAndAdvance(QvmValue.FromString(text), consumedBytes + 1);
    }

    private void PushSymbol(ReadOnlySpan<byte> code, QvmOpcode opcode)
    {
        var (index, consumedBytes) = ReadIndex(code, opcode);
        // Indexes outside the cache are not looked up there and go straight to the program's name
        // table.
        var symbol = index >= 0 && (uint)index < (uint)_symbolCache.Length ? _symbolCache[index] : null;
        if (symbol is null)
        {
            if (!_program.TryGetSymbolName(index, out var name))
            {
                SetError(QvmError.IndexOutOfRange);
                return;
            }
            if (!_natives.TryResolve(name, out symbol))
            {
                // The name is stored before SetError so that ErrorMessage can include it.
                _errorIdentifier = name;
                SetError(QvmError.UnknownIdentifier);
                return;
            }
            _symbolCache[index] = symbol;
        }
        PushAndAdvance(QvmValue.FromSymbol(symbol), consumedBytes + 1);
    }

    private void Branch(ReadOnlySpan<byte> code, QvmOpcode opcode)
    {
        var delta = ReadInt32(code, _programCounter + 1);
        // The 4-byte offset is read before popping. If the condition is not numeric, the
        // instruction is still stepped over before the error stops the loop.
        if (!TryPopNumber(out var condition))
        {
            SetError(QvmError.BranchOperandNotNumeric);
            _programCounter += 5;
            return;
        }
        // Floats are true when nonzero and integers when nonzero; Bt branches on true and Bf on
        // false.
        var truthy = condition.Kind == QvmValueKind.Float
            ? condition.ToSingle() != 0f
            : condition.Integer != 0;
        var shouldBranch = opcode == QvmOpcode.Bt ? truthy : !truthy;
        _programCounter += shouldBranch ? 5 + delta : 5;
    }

    private void Call(ReadOnlySpan<byte> code)
    {
        if (!TryPopSymbol(out var function))
        {
            // TryPopSymbol may already have set a more specific error, such as an unknown
            // identifier, which is kept.
            if (_error == QvmError.None)
            {
                Fail(QvmError.NoFunctionOnStack);
            }
            return;
        }
        if (function.Kind != QvmSymbolKind.Function)
        {
            SetError(QvmError.IdentifierNotFunction);
            return;
        }
        var callPc = _programCounter;
        var declaredArgc = ReadInt32(code, callPc + 1);
        // Layout after the opcode is a 4-byte count followed by that many 4-byte argument offsets.
        // The check uses long arithmetic so that a huge count cannot overflow; for example, a
        // count of 2 needs 13 bytes from callPc.
        if (declaredArgc < 0 || 5L + 4L * declaredArgc > code.Length - callPc)
        {
            SetError(QvmError.IllegalOperand);
            return;
        }
        var depthBeforeCall = _depth;
        // The context points at the argument table, callPc + 5, so the callee can evaluate
        // arguments through the interpreter.
        var result = function.Invoke(new QvmCallContext(this, function, callPc + 5, declaredArgc));
        if (_error != QvmError.None)
        {
            return;
        }
        // Nested argument evaluation ends by setting _halted at BRK. Clearing it here keeps the
        // outer loop running, and resetting the depth drops anything the callee left behind.
        _halted = false;
        _depth = depthBeforeCall;
        _programCounter = callPc + 5 + 4 * declaredArgc;
        // The result is converted to the function's declared value type; types other than Float
        // and String become Int32.
        var returned = function.ValueType switch
        {
            QvmValueKind.Float => QvmValue.FromSingle(result.ToSingle()),
            QvmValueKind.String => QvmValue.FromString(result.ToText()),
            _ => QvmValue.FromInt32(result.ToInt32()),
        };
        Push(returned);
    }

    private void Binary(QvmOpcode opcode)
    {
        // Numeric operands are tried first. If they cannot be popped as numbers, the values are
        // left on the stack and both are retried as text.
        if (TryPopTwoNumbers(out var left, out var right, out var isFloat))
        {
            // Mixed operands are promoted to float: 3 plus 1.5 gives 4.5 as a float.
            if (isFloat)
            {
                BinaryFloat(opcode, left.ToSingle(), right.ToSingle());
            }
            else
            {
                BinaryInteger(opcode, left.Integer, right.Integer);
            }
            return;
        }
        BinaryText(opcode);
    }

    private void BinaryInteger(QvmOpcode opcode, int left, int right)
    {
        switch (opcode)
        {
            case QvmOpcode.Add:
                // Integer arithmetic wraps, so int.MaxValue + 1 yields int.MinValue.
                Push(QvmValue.FromInt32(unchecked(left + right)));
                break;
            case QvmOpcode.Sub:
                Push(QvmValue.FromInt32(unchecked(left - right)));
                break;
            case QvmOpcode.Mul:
                Push(QvmValue.FromInt32(unchecked(left * right)));
                break;
            case QvmOpcode.Div:
                if (right == 0)
                {
                    Fail(QvmError.InternalError);
                    return;
                }
                // In C#, int.MinValue / -1 throws OverflowException, so division by -1 is done as
                // a wrapping negation instead; other divisors truncate toward zero, so -7 / 2
                // gives -3.
                Push(QvmValue.FromInt32(right == -1 ? unchecked(-left) : left / right));
                break;
            case QvmOpcode.Shl:
                // In C#, only the low five bits of the shift count are used, so a shift by 33 acts
                // as a shift by 1.
                Push(QvmValue.FromInt32(left << right));
                break;
            case QvmOpcode.Shr:
                Push(QvmValue.FromInt32(left >> right));
                break;
            case QvmOpcode.And:
                Push(QvmValue.FromInt32(left & right));
                break;
            case QvmOpcode.Or:
                Push(QvmValue.FromInt32(left | right));
                break;
            case QvmOpcode.Xor:
                Push(QvmValue.FromInt32(left ^ right));
                break;
            case QvmOpcode.LAnd:
                // Logical and comparison results are pushed as integer 1 or 0.
                PushBoolean(left != 0 && right != 0);
                break;
            case QvmOpcode.LOr:
                PushBoolean(left != 0 || right != 0);
                break;
            case QvmOpcode.Eq:
                PushBoolean(left == right);
                break;
            case QvmOpcode.Ne:
                PushBoolean(left != right);
                break;
            case QvmOpcode.Lt:
                PushBoolean(left < right);
                break;
            case QvmOpcode.Le:
                PushBoolean(left <= right);
                break;
            case QvmOpcode.Gt:
                PushBoolean(left > right);
                break;
            default:
                PushBoolean(left >= right);
                break;
        }
        _programCounter++;
    }

    private void BinaryFloat(QvmOpcode opcode, float left, float right)
    {
        switch (opcode)
        {
            case QvmOpcode.Add:
                Push(QvmValue.FromSingle(left + right));
                break;
            case QvmOpcode.Sub:
                Push(QvmValue.FromSingle(left - right));
                break;
            case QvmOpcode.Mul:
                Push(QvmValue.FromSingle(left * right));
                break;
            case QvmOpcode.Div:
                // Float division follows IEEE rules, so dividing by zero produces infinity or NaN
                // rather than a fault.
                Push(QvmValue.FromSingle(left / right));
                break;
            case QvmOpcode.LAnd:
                PushBoolean(left != 0 && right != 0);
                break;
            case QvmOpcode.LOr:
                PushBoolean(left != 0 || right != 0);
                break;
            case QvmOpcode.Eq:
                PushBoolean(left == right);
                break;
            case QvmOpcode.Ne:
                PushBoolean(left != right);
                break;
            case QvmOpcode.Lt:
                PushBoolean(left < right);
                break;
            case QvmOpcode.Le:
                PushBoolean(left <= right);
                break;
            case QvmOpcode.Gt:
                PushBoolean(left > right);
                break;
            case QvmOpcode.Ge:
                PushBoolean(left >= right);
                break;
            // Bitwise and shift opcodes have no float form and fault here.
            default:
                Fail(QvmError.IllegalOperand);
                break;
        }
        _programCounter++;
    }

    private void BinaryText(QvmOpcode opcode)
    {
        // Right is popped first because it is on top. If an earlier numeric attempt already set an
        // error, such as underflow, that error is kept.
        if (!TryPopText(out var right) || !TryPopText(out var left))
        {
            if (_error == QvmError.None)
            {
                Fail(QvmError.IllegalOperand);
            }
            _programCounter++;
            return;
        }
        switch (opcode)
        {
            case QvmOpcode.Add:
                // Add concatenates; the other supported text operations compare ordinally, by
                // UTF-16 code unit.
                Push(QvmValue.FromString(left + right));
                break;
            case QvmOpcode.Eq:
                PushBoolean(string.Equals(left, right, StringComparison.Ordinal));
                break;
            case QvmOpcode.Ne:
                PushBoolean(!string.Equals(left, right, StringComparison.Ordinal));
                break;
            case QvmOpcode.Lt:
                PushBoolean(string.CompareOrdinal(left, right) < 0);
                break;
            case QvmOpcode.Le:
                PushBoolean(string.CompareOrdinal(left, right) <= 0);
                break;
            case QvmOpcode.Gt:
                PushBoolean(string.CompareOrdinal(left, right) > 0);
                break;
            case QvmOpcode.Ge:
                PushBoolean(string.CompareOrdinal(left, right) >= 0);
                break;
            default:
                Fail(QvmError.IllegalOperand);
                break;
        }
        _programCounter++;
    }

    private void Unary(QvmOpcode opcode)
    {
        // A failed pop leaves the program counter on this instruction, so the recorded error
        // offset points at it.
        if (!TryPopNumber(out var operand))
        {
            if (_error == QvmError.None)
            {
                Fail(QvmError.IllegalOperand);
            }
            return;
        }
        if (operand.Kind == QvmValueKind.Float)
        {
            switch (opcode)
            {
                case QvmOpcode.Plus:
                    Push(QvmValue.FromSingle(operand.ToSingle()));
                    break;
                case QvmOpcode.Minus:
                    Push(QvmValue.FromSingle(-operand.ToSingle()));
                    break;
                // Float operands support only Plus and Minus; Inv and Not fault with
                // IllegalOperand.
                default:
                    Fail(QvmError.IllegalOperand);
                    break;
            }
        }
        else switch (opcode)
        {
            case QvmOpcode.Plus:
                Push(QvmValue.FromInt32(operand.Integer));
                break;
            case QvmOpcode.Minus:
                Push(QvmValue.FromInt32(unchecked(-operand.Integer)));
                break;
            case QvmOpcode.Inv:
                Push(QvmValue.FromInt32(~operand.Integer));
                break;
            default:
                // Not yields 1 for zero and 0 for any other integer.
                PushBoolean(operand.Integer == 0);
                break;
        }
        _programCounter++;
    }

    private void Assign()
    {
        QvmValue value;
        // The value is on top and the destination below it, so the value is popped first, as a
        // number if possible and otherwise as text.
        if (TryPopNumber(out var number))
        {
            value = number;
        }
        else if (TryPopText(out var text))
        {
            value = QvmValue.FromString(text);
        }
        else
        {
            FailAssignment();
            return;
        }
        if (!TryPopSymbol(out var destination))
        {
            FailAssignment();
            return;
        }
        if (destination.Kind != QvmSymbolKind.Variable)
        {
            Fail(QvmError.IdentifierNotVariable);
            return;
        }
        // The variable may change the value before storing it; for example, QvmStringVariable
        // truncates to Capacity - 1 characters. The stored form is what gets pushed, so an
        // assignment also yields a value.
        if (!destination.Variable.TryWrite(value, out var stored))
        {
            FailAssignment();
            return;
        }
        Push(stored);
        _programCounter++;
    }

    private void FailAssignment()
    {
        // Keeps an error that an earlier pop already reported, such as an underflow or an unknown
        // identifier.
        if (_error == QvmError.None)
        {
            Fail(QvmError.SyntaxError);
        }
    }

    private bool TryPopNumber(out QvmValue value)
    {
        if (_depth == 0)
        {
            SetError(QvmError.StackUnderflow);
            value = default;
            return false;
        }
        var top = _values[_depth - 1];
        if (top.IsNumber)
        {
            _depth--;
            value = top;
            return true;
        }
        value = default;
        // A readable symbol whose value is not a number fails this pop and is put back, so a text
        // fallback still sees it.
        if (!TryPopSymbol(out var symbol) || !symbol.IsReadable)
        {
            return false;
        }
        var read = symbol.Read();
        if (!read.IsNumber)
        {
            // Only the depth was decremented, so the symbol is still in its slot and incrementing
            // the depth restores it.
            _depth++;
            return false;
        }
        value = read;
        return true;
    }

    private bool TryPopText(out string text)
    {
        text = string.Empty;
        if (_depth == 0)
        {
            SetError(QvmError.StackUnderflow);
            return false;
        }
        var top = _values[_depth - 1];
        if (top.Kind is QvmValueKind.String or QvmValueKind.Buffer)
        {
            _depth--;
            text = top.Text;
            return true;
        }
        if (!TryPopSymbol(out var symbol) || !symbol.IsReadable)
        {
            return false;
        }
        // A readable symbol of another value type is still consumed and reported as success, with
        // empty text.
        if (symbol.ValueType == QvmValueKind.String)
        {
            text = symbol.Read().Text;
        }
        return true;
    }

    private bool TryPopSymbol([NotNullWhen(true)] out QvmSymbol? symbol)
    {
        symbol = null;
        if (_depth == 0)
        {
            SetError(QvmError.StackUnderflow);
            return false;
        }
        var top = _values[_depth - 1];
        if (top.Kind == QvmValueKind.Identifier)
        {
            _depth--;
            // Identifiers are resolved by name on every pop and are not stored in the symbol
            // cache.
            if (_natives.TryResolve(top.Text, out symbol))
            {
                return true;
            }
            // Put the identifier back before reporting its name.
            Push(top);
            _errorIdentifier = top.Text;
            SetError(QvmError.UnknownIdentifier);
            return false;
        }
        if (top.Kind == QvmValueKind.Symbol)
        {
            _depth--;
            symbol = top.Symbol;
            return true;
        }
        // Any other kind leaves the stack untouched and sets no error, so callers choose the fault
        // to report.
        return false;
    }

    private bool TryPopTwoNumbers(out QvmValue left, out QvmValue right, out bool isFloat)
    {
        left = default;
        isFloat = false;
        if (!TryPopNumber(out right))
        {
            return false;
        }
        var rightWasFloat = right.Kind == QvmValueKind.Float;
        if (!TryPopNumber(out left))
        {
            // Restores the right operand so that the text fallback sees both values. A symbol that
            // supplied it is pushed back as its numeric value, not as the symbol.
            Push(rightWasFloat ? QvmValue.FromSingle(right.ToSingle()) : QvmValue.FromInt32(right.Integer));
            return false;
        }
        isFloat = rightWasFloat || left.Kind == QvmValueKind.Float;
        return true;
    }

    private void Push(QvmValue value)
    {
        if (_depth == _capacity)
        {
            SetError(QvmError.StackOverflow);
            return;
        }
        if (_depth == _values.Length)
        {
            // Capacity doubles, is at least 4 and never exceeds _capacity; with 64 slots and a
            // capacity of 100, the array grows to 100.
            Array.Resize(ref _values, Math.Min(_capacity, Math.Max(_values.Length * 2, 4)));
        }
        _values[_depth++] = value;
    }

    private void PushBoolean(bool value) => Push(QvmValue.FromInt32(value ? 1 : 0));

    private void PushAndAdvance(QvmValue value, int length)
    {
        Push(value);
        _programCounter += length;
    }

    /// <summary>
    /// Byte and word indexes are zero-extended, giving 0 to 255 and 0 to 65535; the plain variant
    /// reads a signed 4-byte index.
    /// </summary>
    private (int index, int consumedBytes) ReadIndex(ReadOnlySpan<byte> code, QvmOpcode opcode) => opcode switch
    {
        QvmOpcode.PushSIB or QvmOpcode.PushIIB => (code[_programCounter + 1], 1),
        QvmOpcode.PushSIW or QvmOpcode.PushIIW => (BinaryPrimitives.ReadUInt16LittleEndian(code.Slice(_programCounter + 1)), 2),
        _ => (ReadInt32(code, _programCounter + 1), 4),
    };

    private void Fail(QvmError error)
    {
        SetError(error);
        // Unlike SetError, this also restores the stack depth recorded at the start of the current
        // Step.
        _depth = _rollbackDepth;
    }

    private void SetError(QvmError error)
    {
        _error = error;
        _errorOffset = _programCounter;
    }

    private int FaultingArgumentCount()
    {
        var code = _program.Code.Span;
        // Reads the 4-byte operand after the opcode at the fault offset, or 0 when fewer than 5
        // bytes remain there.
        return _errorOffset < 0 || code.Length - _errorOffset < 5
            ? 0
            : ReadInt32(code, _errorOffset + 1);
    }

    private static int ReadInt32(ReadOnlySpan<byte> code, int offset)
        => BinaryPrimitives.ReadInt32LittleEndian(code.Slice(offset));

    private static string ReadInlineString(ReadOnlySpan<byte> code, int offset)
    {
        var remaining = code.Slice(offset);
        var length = remaining.IndexOf((byte)0);
        return Encoding.Latin1.GetString(length < 0 ? remaining : remaining.Slice(0, length));
    }
}
