using System.Collections.ObjectModel;

namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// One decoded instruction: where it lives in the code section, what it is, and how wide it is.
/// </summary>
/// <remarks>
/// Instances are produced by <see cref="QvmDisassembler"/>.
/// </remarks>
public sealed class QvmInstruction
{
    /// <summary>An empty, non-null argument list, shared by instructions that have none.</summary>
    private static readonly ReadOnlyCollection<int> NoArguments = new ReadOnlyCollection<int>(new List<int>());

    /// <summary>
    /// Initializes a new instance of the <see cref="QvmInstruction"/> class.
    /// </summary>
    /// <param name="offset">The byte offset of the opcode within the code section.</param>
    /// <param name="opcode">The decoded opcode.</param>
    /// <param name="length">The byte length of the instruction, operands included.</param>
    /// <param name="integer">The integer operand, branch adjustment, symbol index, or block size.</param>
    /// <param name="single">The floating-point operand of <see cref="QvmOpcode.PushF"/>.</param>
    /// <param name="text">The inline string of a string-pushing instruction, or the symbol name of a call.</param>
    /// <param name="argumentOffsets">The argument offsets of a <see cref="QvmOpcode.Call"/>.</param>
    internal QvmInstruction(
        int offset,
        QvmOpcode opcode,
        int length,
        int integer = 0,
        float single = 0f,
        string? text = null,
        ReadOnlyCollection<int>? argumentOffsets = null)
    {
        // Only Offset, Opcode and Length matter for every instruction; the other operands keep
        // their defaults when the opcode has none.
        Offset = offset;
        Opcode = opcode;
        Length = length;
        Integer = integer;
        Single = single;
        Text = text;
        // The shared empty list stands in for a missing argument list, so ArgumentOffsets is never
        // null.
        ArgumentOffsets = argumentOffsets ?? NoArguments;
    }

    /// <summary>
    /// Gets the byte offset of the opcode within the code section.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the opcode.
    /// </summary>
    public QvmOpcode Opcode { get; }

    /// <summary>
    /// Gets the byte length of the instruction, operands included.
    /// </summary>
    public int Length { get; }

    /// <summary>
    /// Gets the integer operand, branch adjustment, symbol index, or block size.
    /// </summary>
    /// <remarks>
    /// For a branch or a <see cref="QvmOpcode.Blk"/> this is the distance from the end of the
    /// instruction, as <see cref="NextOffset"/> applies it.
    /// </remarks>
    public int Integer { get; }

    /// <summary>
    /// Gets the operand of a <see cref="QvmOpcode.PushF"/>.
    /// </summary>
    public float Single { get; }

    /// <summary>
    /// Gets the inline string of a string-pushing instruction, or the symbol name of a
    /// <see cref="QvmOpcode.Call"/>, when it resolves to one.
    /// </summary>
    public string? Text { get; }

    /// <summary>
    /// Gets the argument offsets of a <see cref="QvmOpcode.Call"/>, or an empty list for an
    /// instruction that has none.
    /// </summary>
    public IReadOnlyList<int> ArgumentOffsets { get; }

    /// <summary>
    /// Gets the offset this instruction leads to.
    /// </summary>
    /// <remarks>
    /// For a branch or a <see cref="QvmOpcode.Blk"/> this adds <see cref="Integer"/> to the end of
    /// the instruction, so a block's own bytes are skipped.
    /// </remarks>
    public int NextOffset => Opcode switch
    {
        QvmOpcode.Bra or QvmOpcode.Bf or QvmOpcode.Bt or QvmOpcode.Blk => Offset + Length + Integer,
        _ => Offset + Length,
    };

    /// <inheritdoc/>
    public override string ToString() => QvmDisassembler.Format(this);
}
