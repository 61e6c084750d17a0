namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// The bytecode instruction set of one QVM format version, and how its opcodes encode on disk.
/// </summary>
/// <remarks>
/// <para>
/// The opcodes are numbered differently in each instruction set, so a disassembler without the
/// right table reads the wrong mnemonics.
/// </para>
/// <para>
/// Only the two versions this port reads are modelled: <see cref="Version5"/> for the legacy
/// v5/IGI1 format, in which the byte <i>is</i> the opcode, and <see cref="Version7"/> for the
/// v7/IGI2 format, which has a different instruction set.
/// </para>
/// <para>
/// Instances are immutable, and <see cref="Version5"/> and <see cref="Version7"/> are the only two
/// that can exist; both are computed once and shared.
/// </para>
/// </remarks>
public sealed class QvmOpcodeEncoding
{
    /// <summary>
    /// Indexed by the raw byte; a null slot means the byte is not an opcode in this version.
    /// </summary>
    private readonly QvmOpcode?[] _fromByte;
    /// <summary>
    /// Indexed by the opcode value; a null slot means this version has no byte for that opcode.
    /// </summary>
    private readonly byte?[] _toByte;

    /// <summary>
    /// If two entries in the map share a byte or an opcode, the later one wins in that direction
    /// without any error.
    /// </summary>
    private QvmOpcodeEncoding(int version, IEnumerable<(byte Value, QvmOpcode Opcode)> map)
    {
        // The array size is 256, so every byte value has a slot and TryDecode never needs a range
        // check.
        _fromByte = new QvmOpcode?[256];
        _toByte = new byte?[QvmOpcodeInfo.Count];
        Version = version;

        foreach ((byte value, QvmOpcode opcode) in map)
        {
            _fromByte[value] = opcode;
            // This index assumes every opcode value is below QvmOpcodeInfo.Count, which holds
            // because the enum runs from Brk to Blk.
            _toByte[(byte)opcode] = value;
        }
    }

    /// <summary>
    /// Gets the format version this encoding belongs to.
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// Gets the encoding for a format version, throwing for one whose encoding is unknown.
    /// </summary>
    /// <param name="version">The <see cref="QvmProgram.Version"/> value.</param>
    /// <returns>The instruction set for that version.</returns>
    /// <exception cref="QvmFormatException"><paramref name="version"/> is neither 5 nor 7.</exception>
    public static QvmOpcodeEncoding ForVersion(int version) => version switch
    {
        5 => Version5,
        7 => Version7,
        _ => throw new QvmFormatException(
            $"No opcode encoding is known for QVM version {version}; this port reads {Version5.Version} and {Version7.Version}."),
    };

    /// <summary>Gets the legacy v5/IGI1 instruction set, whose bytes <i>are</i> opcodes.</summary>
    public static QvmOpcodeEncoding Version5 { get; } =
        new(5, Enumerable.Range(0, QvmOpcodeInfo.Count).Select(v => ((byte)v, (QvmOpcode)v)));

    /// <summary>Gets the v7/IGI2 instruction set.</summary>
    public static QvmOpcodeEncoding Version7 { get; } = new(7,
    [
        (0, QvmOpcode.Brk),
        (1, QvmOpcode.Nop),
        (3, QvmOpcode.Bra),
        (4, QvmOpcode.Bf),
        (5, QvmOpcode.Bt),
        (7, QvmOpcode.Call),
        (8, QvmOpcode.Push),
        (9, QvmOpcode.PushB),
        (10, QvmOpcode.PushW),
        (11, QvmOpcode.PushF),
        (12, QvmOpcode.PushA),
        (13, QvmOpcode.PushS),
        (14, QvmOpcode.PushSI),
        (15, QvmOpcode.PushSIB),
        (16, QvmOpcode.PushSIW),
        (17, QvmOpcode.PushI),
        (18, QvmOpcode.PushII),
        (19, QvmOpcode.PushIIB),
        (20, QvmOpcode.PushIIW),
        (21, QvmOpcode.Push0),
        (22, QvmOpcode.Push1),
        (23, QvmOpcode.PushM),
        (24, QvmOpcode.Pop),
        (25, QvmOpcode.Add),
        (26, QvmOpcode.Sub),
        (27, QvmOpcode.Mul),
        (28, QvmOpcode.Div),
        (29, QvmOpcode.Shl),
        (30, QvmOpcode.Shr),
        (31, QvmOpcode.And),
        (32, QvmOpcode.Or),
        (33, QvmOpcode.Xor),
        (34, QvmOpcode.LAnd),
        (35, QvmOpcode.LOr),
        (36, QvmOpcode.Eq),
        (37, QvmOpcode.Ne),
        (38, QvmOpcode.Lt),
        (39, QvmOpcode.Le),
        (40, QvmOpcode.Gt),
        (41, QvmOpcode.Ge),
        (42, QvmOpcode.Assign),
        (43, QvmOpcode.Plus),
        (44, QvmOpcode.Minus),
        (45, QvmOpcode.Inv),
        (46, QvmOpcode.Not),
        (47, QvmOpcode.Blk),
    ]);

    /// <summary>
    /// Decodes a bytecode byte into an opcode.
    /// </summary>
    /// <param name="value">The byte as it appears in the bytecode stream.</param>
    /// <param name="opcode">The decoded opcode when the method returns <see langword="true"/>.</param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="value"/> names an opcode of this version;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public bool TryDecode(byte value, out QvmOpcode opcode)
    {
        // An unmapped byte gives false and default(QvmOpcode), which callers must not read as a
        // decoded opcode.
        QvmOpcode? decoded = _fromByte[value];
        opcode = decoded ?? default;
        return decoded is not null;
    }

    /// <summary>
    /// Encodes an opcode into its byte for this version.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the version has a byte for <paramref name="opcode"/>;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public bool TryEncode(QvmOpcode opcode, out byte value)
    {
        // The bounds check makes an undefined opcode value report false instead of throwing.
        byte? encoded = (byte)opcode < _toByte.Length ? _toByte[(byte)opcode] : null;
        value = encoded ?? default;
        return encoded is not null;
    }
}
