namespace FentaTec.Scripting.Qvm;

/// <summary>
/// Translates between the opcodes-enum values and the bytes found in a
/// compiled code block. The byte value of an opcode differs per format
/// version, while the enum stays contiguous; this type holds the
/// bidirectional mapping for each supported version.
/// </summary>
/// <remarks>
/// Use <see cref="ForVersion"/> with the version read from the program
/// header to pick the matching encoding.
/// </remarks>
public sealed class QvmOpcodeEncoding
{
    private readonly QvmOpcode?[] _fromByte;
    private readonly byte?[] _toByte;

    private QvmOpcodeEncoding(int version, IEnumerable<(byte Byte, QvmOpcode Opcode)> map)
    {
        this.Version = version;
        // 256 slots so that any raw byte indexes the table directly; bytes this version does not
        // define stay null.
        this._fromByte = new QvmOpcode?[256];
        // Indexed by enum value, which runs contiguously from 0 to Count - 1.
        this._toByte = new byte?[QvmOpcodeInfo.Count];

        foreach ((byte value, QvmOpcode opcode) in map)
        {
            // A later pair with the same byte or opcode overwrites the earlier one, so each map
            // must list every byte and opcode at most once.
            this._fromByte[value] = opcode;
            // The (byte) cast relies on every opcode value staying below 256 and below Count.
            this._toByte[(byte)opcode] = value;
        }
    }

    /// <summary>The QVM format version this encoding belongs to.</summary>
    public int Version { get; }

    /// <summary>Encoding for format version 5 (IGI): byte value equals the opcode value.</summary>
    public static QvmOpcodeEncoding Version5 { get; } = new(
        version: 5,
        map: Enumerable.Range(0, QvmOpcodeInfo.Count).Select(v => ((byte)v, (QvmOpcode)v)));

    /// <summary>
    /// Encoding for format version 7 (IGI 2). This is the same instruction
    /// set as version 5 with different byte values; <see cref="QvmOpcode.Ret"/>
    /// and <see cref="QvmOpcode.Jsr"/> have no byte value.
    /// </summary>
    public static QvmOpcodeEncoding Version7 { get; } = new(
        version: 7,
        map:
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

    /// <summary>Returns the encoding for a QVM format version.</summary>
    /// <exception cref="QvmFormatException">No encoding is known for <paramref name="version"/>.</exception>
    public static QvmOpcodeEncoding ForVersion(int version) => version switch
    {
        QvmProgram.IgiVersion => Version5,
        QvmProgram.Igi2Version => Version7,
        _ => throw new QvmFormatException(
            $"No opcode encoding is known for QVM version {version}; this port reads {QvmProgram.IgiVersion} and {QvmProgram.Igi2Version}."),
    };

    /// <summary>
    /// Decodes a byte value into an <see cref="QvmOpcode"/>.
    /// </summary>
    /// <param name="value">Raw byte from the code block.</param>
    /// <param name="opcode">
    /// The decoded opcode, or <see cref="QvmOpcode.Brk"/> when this version
    /// does not define the value.
    /// </param>
    /// <returns>True when the byte maps to a known opcode.</returns>
    public bool TryDecode(byte value, out QvmOpcode opcode)
    {
        // Any byte is a valid index, so unknown bytes cost no range check and simply read as null.
        QvmOpcode? mapped = this._fromByte[value];
        // On failure the out value is default, which is Brk (value 0), as the docs promise.
        opcode = mapped ?? default;
        return mapped is not null;
    }

    /// <summary>
    /// Encodes an <see cref="QvmOpcode"/> into its byte value.
    /// </summary>
    /// <param name="opcode">Opcode to encode.</param>
    /// <param name="value">
    /// The byte value, or 0 when this version gives the opcode no value
    /// (e.g. <see cref="QvmOpcode.Ret"/> has no value in version 7).
    /// </param>
    /// <returns>True when a value exists.</returns>
    public bool TryEncode(QvmOpcode opcode, out byte value)
    {
        // Guards opcodes cast from values outside the catalog; for example (QvmOpcode)200 reports
        // false instead of throwing.
        byte? encoded = (byte)opcode < this._toByte.Length ? this._toByte[(byte)opcode] : null;
        value = encoded ?? 0;
        return encoded is not null;
    }
}
