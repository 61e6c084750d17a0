using System.Collections.ObjectModel;

namespace FentaTec.Scripting.Qvm;

/// <summary>
/// One decoded instruction: its opcode, byte offset and immediate operand.
/// Exactly one of the value properties is meaningful, depending on the
/// opcode's <see cref="QvmOpcodeInfo.OperandKind"/>.
/// </summary>
public sealed class QvmInstruction
{
    /// <summary>
    /// One shared empty list, so instructions without inline arguments never allocate their own.
    /// </summary>
    private static readonly ReadOnlyCollection<int> NoArguments = new([]);

    internal QvmInstruction(
        int offset,
        QvmOpcode opcode,
        int length,
        int integer = 0,
        float single = 0f,
        string? text = null,
        ReadOnlyCollection<int>? argumentOffsets = null)
    {
        // Only the operand matching the opcode's operand kind is filled by the caller; the others
        // keep their zero or null defaults.
        this.Offset = offset;
        this.Opcode = opcode;
        this.Length = length;
        this.Integer = integer;
        this.Single = single;
        this.Text = text;
        // A null argument list becomes the shared empty list, so ArgumentOffsets is never null.
        this.ArgumentOffsets = argumentOffsets ?? NoArguments;
    }

    /// <summary>Byte offset of the instruction within the code section.</summary>
    public int Offset { get; }

    /// <summary>The decoded opcode.</summary>
    public QvmOpcode Opcode { get; }

    /// <summary>Total encoded length; variable-length opcodes may exceed
    /// <see cref="QvmOpcodeInfo.FixedLength"/> due to inline payloads.</summary>
    public int Length { get; }

    /// <summary>
    /// The integer operand: a constant, a branch offset, an argument count,
    /// a pool index or a block size, depending on
    /// <see cref="QvmOpcodeInfo.OperandKind"/>.
    /// </summary>
    public int Integer { get; }

    /// <summary>The float operand of <see cref="QvmOpcode.PushF"/>.</summary>
    public float Single { get; }

    /// <summary>The decoded payload of an inline string operand, if any.</summary>
    public string? Text { get; }

    /// <summary>
    /// Absolute byte offsets of a <see cref="QvmOpcode.Call"/> instruction's
    /// inline argument instructions, in declaration order. Empty for every
    /// other opcode.
    /// </summary>
    public IReadOnlyList<int> ArgumentOffsets { get; }

    /// <summary>Byte offset just past this instruction.</summary>
    public int NextOffset => Offset + Length + Opcode switch
    {
        // Branch and block operands are relative to the end of the
        // instruction, so the result is the branch target or the offset
        // just past the block.
        QvmOpcode.Bra or QvmOpcode.Bf or QvmOpcode.Bt or QvmOpcode.Blk => Integer,
        _ => 0,
    };

    /// <inheritdoc/>
    public override string ToString() => QvmDisassembler.Format(this);
}
