using System.Buffers.Binary;

namespace FentaTec.Scripting.Qvm;

/// <summary>Writes a function's bytecode and resolves its branch targets.</summary>
/// <remarks>
/// Opcodes are emitted at the given <see cref="QvmOpcodeEncoding"/>, so a
/// function written for a version 4 table uses its opcode bytes. Forward
/// references are written as zero placeholders and patched by
/// <see cref="ToArray"/> once every label has its offset.
/// </remarks>
public sealed class QvmCodeWriter
{
    private readonly QvmOpcodeEncoding _encoding;
    private readonly List<byte> _code = [];
    /// <summary>
    /// Each entry records where a 4-byte placeholder sits and which label fills it; Relative marks
    /// branches as opposed to CALL arguments.
    /// </summary>
    private readonly List<(int OperandOffset, QvmLabel Label, bool Relative)> _fixups = [];
    private int _labelCount;

    public QvmCodeWriter() : this(QvmOpcodeEncoding.Version5)
    {
    }

    /// <summary>Writes bytecode with the given opcode encoding.</summary>
    public QvmCodeWriter(QvmOpcodeEncoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);

        _encoding = encoding;
    }

    /// <summary>The opcode encoding this writer emits.</summary>
    public QvmOpcodeEncoding OpcodeEncoding => _encoding;

    public int Position => _code.Count;

    /// <summary>
    /// Ids are unique only within this writer; a label from another writer would be patched with a
    /// position from that writer's code.
    /// </summary>
    public QvmLabel CreateLabel() => new(_labelCount++);

    public QvmCodeWriter MarkLabel(QvmLabel label)
    {
        ArgumentNullException.ThrowIfNull(label);

        // Marking again moves the label; ToArray uses the last position, so every reference points
        // there.
        label.Position = _code.Count;

        return this;
    }

    public QvmCodeWriter Emit(QvmOpcode opcode)
    {
        AddOpcode(opcode);

        return this;
    }

    /// <summary>Push a 32-bit integer.</summary>
    public QvmCodeWriter Push(int value) => EmitInt32(QvmOpcode.Push, value);

    public QvmCodeWriter PushB(sbyte value)
    {
        AddOpcode(QvmOpcode.PushB);
        // unchecked keeps the two's-complement byte, so -1 is written as 0xFF.
        _code.Add(unchecked((byte)value));

        return this;
    }

    public QvmCodeWriter PushW(short value)
    {
        AddOpcode(QvmOpcode.PushW);
        AddInt16(value);

        return this;
    }

    public QvmCodeWriter PushF(float value)
    {
        AddOpcode(QvmOpcode.PushF);

        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(bytes, value);
        _code.AddRange(bytes);

        return this;
    }

    public QvmCodeWriter PushA(int value) => EmitInt32(QvmOpcode.PushA, value);

    /// <summary>Push an inline string constant.</summary>
    public QvmCodeWriter PushS(string value) => EmitInline(QvmOpcode.PushS, value);

    /// <summary>Push a symbol by its inline name.</summary>
    public QvmCodeWriter PushI(string name) => EmitInline(QvmOpcode.PushI, name);

    /// <summary>Push a string constant by its index in the string table.</summary>
    public QvmCodeWriter PushStringIndex(int index) => EmitIndex(index, QvmOpcode.PushSIB, QvmOpcode.PushSIW, QvmOpcode.PushSI);

    /// <summary>Push a symbol by its index in the external symbol table.</summary>
    public QvmCodeWriter PushSymbolIndex(int index) => EmitIndex(index, QvmOpcode.PushIIB, QvmOpcode.PushIIW, QvmOpcode.PushII);

    public QvmCodeWriter Branch(QvmOpcode opcode, QvmLabel target)
    {
        ArgumentNullException.ThrowIfNull(target);

        if (opcode is not (QvmOpcode.Bra or QvmOpcode.Bf or QvmOpcode.Bt))
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, "Only BRA, BF and BT take a branch target.");
        }

        AddOpcode(opcode);
        // The fixup records the offset before the placeholder is added, which is exactly where the
        // operand's four bytes begin.
        _fixups.Add((_code.Count, target, Relative: true));
        AddInt32(0);

        return this;
    }

    /// <summary>
    /// CALL with the absolute code offsets of the given labels as its
    /// arguments.
    /// </summary>
    public QvmCodeWriter Call(params QvmLabel[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        AddOpcode(QvmOpcode.Call);
        // The count is written first, then one absolute-offset placeholder per label, so a CALL is
        // 5 + 4 × count bytes.
        AddInt32(arguments.Length);

        foreach (QvmLabel argument in arguments)
        {
            _fixups.Add((_code.Count, argument, Relative: false));
            AddInt32(0);
        }

        return this;
    }

    /// <summary>Reserve a block of locals in the current frame.</summary>
    public QvmCodeWriter Blk(int size) => EmitInt32(QvmOpcode.Blk, size);

    /// <summary>Emit raw operand or literal bytes.</summary>
    public QvmCodeWriter Raw(params byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        _code.AddRange(bytes);

        return this;
    }

    /// <summary>Resolve every branch target and return the finished code section.</summary>
    public byte[] ToArray()
    {
        // The fixups are patched into a copy, so the writer's own buffer keeps its placeholders
        // and ToArray can be called again.
        byte[] code = _code.ToArray();

        foreach ((int operandOffset, QvmLabel label, bool relative) in _fixups)
        {
            if (!label.IsMarked)
            {
                throw new InvalidOperationException($"Label {label.Id} is referenced by the code but was never marked.");
            }

            // Branches are relative to the instruction after the operand,
            // CALL argument offsets are absolute.
            int value = relative ? label.Position - (operandOffset + 4) : label.Position;
            BinaryPrimitives.WriteInt32LittleEndian(code.AsSpan(operandOffset), value);
        }

        return code;
    }

    private QvmCodeWriter EmitIndex(int index, QvmOpcode narrow, QvmOpcode medium, QvmOpcode wide)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);

        // The narrowest form that fits is chosen: 200 takes one byte, 300 two bytes, 70000 the
        // four-byte form.
        if (index <= byte.MaxValue)
        {
            AddOpcode(narrow);
            _code.Add(unchecked((byte)index));
        }
        else if (index <= ushort.MaxValue)
        {
            AddOpcode(medium);
            // Indexes from 32768 to 65535 wrap to negative shorts, but the bytes written are the
            // same unsigned value.
            AddInt16(unchecked((short)index));
        }
        else
        {
            EmitInt32(wide, index);
        }

        return this;
    }

    private QvmCodeWriter EmitInline(QvmOpcode opcode, string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        AddOpcode(opcode);
        // Characters above U+00FF cannot be represented in Latin-1 and come out as '?'; an
        // embedded NUL would end the string early on decode.
        _code.AddRange(System.Text.Encoding.Latin1.GetBytes(value));
        _code.Add(0);

        return this;
    }

    private QvmCodeWriter EmitInt32(QvmOpcode opcode, int value)
    {
        AddOpcode(opcode);
        AddInt32(value);

        return this;
    }

    private void AddOpcode(QvmOpcode opcode)
    {
        // A version's table can lack an opcode, so emitting it fails at once rather than writing a
        // byte another opcode owns.
        if (!_encoding.TryEncode(opcode, out byte encoded))
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, $"QVM version {_encoding.Version} has no encoding for {opcode}.");
        }

        _code.Add(encoded);
    }

    private void AddInt16(short value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
        _code.AddRange(bytes);
    }

    private void AddInt32(int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        _code.AddRange(bytes);
    }
}
