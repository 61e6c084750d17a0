using System.Collections.Frozen;
using System.Collections.Immutable;

namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// The shape of one <see cref="QvmOpcode"/>: its surface name and what its operand, if any, looks
/// like on disk.
/// </summary>
/// <remarks>
/// The disassembler and the assembler both go through this table, so the only version-specific
/// part left is the byte table in <see cref="QvmOpcodeEncoding"/>.
/// </remarks>
/// <param name="Opcode">The opcode this entry describes.</param>
/// <param name="Mnemonic">The surface name used in assembly and disassembly.</param>
/// <param name="OperandKind">The binary operand of the instruction.</param>
public readonly record struct QvmOpcodeInfo(QvmOpcode Opcode, string Mnemonic, QvmOperandKind OperandKind)
{
    /// <summary>
    /// Gets the number of bytes the opcode byte and its fixed-size operand take.
    /// </summary>
    /// <remarks>
    /// An inline string follows the opcode byte and is not counted.
    /// </remarks>
    public int FixedLength => OperandKind switch
    {
        QvmOperandKind.None => 1,
        QvmOperandKind.SByte or QvmOperandKind.Index8 => 1 + sizeof(sbyte),
        QvmOperandKind.Int16 or QvmOperandKind.Index16 => 1 + sizeof(short),
        QvmOperandKind.InlineString => 1,
        QvmOperandKind.CallArguments => 1 + sizeof(int),
        _ => 1 + sizeof(int),
    };

    /// <summary>The lowest opcode name in the table.</summary>
    public const int MinimumOpcode = (int)QvmOpcode.Brk;

    /// <summary>The highest opcode name in the table.</summary>
    public const int MaximumOpcode = (int)QvmOpcode.Blk;

    /// <summary>The number of opcodes in the table.</summary>
    public const int Count = MaximumOpcode - MinimumOpcode + 1;

    /// <summary>
    /// BuildTable has to run before ByMnemonic, since static initialisers run in the order they are
    /// written.
    /// </summary>
    private static readonly QvmOpcodeInfo[] Table = BuildTable();

    // Case-insensitive, so a mnemonic is accepted in any letter case.
    private static readonly FrozenDictionary<string, QvmOpcode> ByMnemonic = Table.ToFrozenDictionary(
        entry => entry.Mnemonic,
        entry => entry.Opcode,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the entry for <paramref name="opcode"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="opcode"/> is not a defined <see cref="QvmOpcode"/> value.
    /// </exception>
    public static QvmOpcodeInfo Get(QvmOpcode opcode)
    {
        // Get and TryGet share one range test, so they accept the same values and differ only in
        // how a miss is reported.
        if (!TryGet(opcode, out QvmOpcodeInfo info))
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, "There is no such QVM opcode.");
        }

        return info;
    }

    /// <summary>
    /// Gets the entry for <paramref name="opcode"/> when it names an instruction.
    /// </summary>
    /// <param name="opcode">The key of the entry.</param>
    /// <param name="info">The entry when the method returns <see langword="true"/>.</param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="opcode"/> is in the range of the table;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public static bool TryGet(QvmOpcode opcode, out QvmOpcodeInfo info)
    {
        // Only the upper bound is checked here; an opcode whose byte value is below MinimumOpcode
        // would still index the table, so the table is assumed to start at opcode 0.
        if ((byte)opcode > MaximumOpcode)
        {
            info = default;
            return false;
        }

        // A value inside the range but never passed to Add returns a default entry with a null
        // Mnemonic rather than false.
        info = Table[(int)opcode];
        return true;
    }

    /// <summary>
    /// Gets the opcode for a surface mnemonic.
    /// </summary>
    /// <param name="mnemonic">The mnemonic to look up.</param>
    /// <param name="opcode">The opcode when the method returns <see langword="true"/>.</param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="mnemonic"/> spells an opcode in any letter
    /// case; otherwise <see langword="false"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="mnemonic"/> is <see langword="null"/>.</exception>
    public static bool TryParseMnemonic(string mnemonic, out QvmOpcode opcode)
    {
        ArgumentNullException.ThrowIfNull(mnemonic);
        return ByMnemonic.TryGetValue(mnemonic, out opcode);
    }

    /// <summary>
    /// Gets every entry in opcode order.
    /// </summary>
    public static IReadOnlyList<QvmOpcodeInfo> All() => Table;

    /// <summary>
    /// Builds the lookup once; the result is then treated as immutable.
    /// </summary>
    private static QvmOpcodeInfo[] BuildTable()
    {
        // Indexed by the opcode itself, so a lookup is one array access.
        var table = new QvmOpcodeInfo[Count];

        // Each entry is stored at the index of its own opcode, so the table stays in opcode order
        // whatever order these calls are in.
        void Add(QvmOpcode opcode, string mnemonic, QvmOperandKind operand) =>
            table[(int)opcode] = new(opcode, mnemonic, operand);

        // Every opcode needs exactly one Add call; a missing one leaves a default entry that
        // TryGet still reports as found.
        Add(QvmOpcode.Brk, "BRK", QvmOperandKind.None);
        Add(QvmOpcode.Nop, "NOP", QvmOperandKind.None);
        // The 32-bit operand kinds (Int32, Single, Index32, BranchOffset, BlockSize) all reach
        // FixedLength's default arm and give five bytes.
        Add(QvmOpcode.Push, "PUSH", QvmOperandKind.Int32);
        Add(QvmOpcode.PushB, "PUSHB", QvmOperandKind.SByte);
        Add(QvmOpcode.PushW, "PUSHW", QvmOperandKind.Int16);
        Add(QvmOpcode.PushF, "PUSHF", QvmOperandKind.Single);
        Add(QvmOpcode.PushA, "PUSHA", QvmOperandKind.Int32);
        // For InlineString the bytes of the string follow the opcode but are not counted in
        // FixedLength, which is 1.
        Add(QvmOpcode.PushS, "PUSHS", QvmOperandKind.InlineString);
        Add(QvmOpcode.PushSI, "PUSHSI", QvmOperandKind.Index32);
        Add(QvmOpcode.PushSIB, "PUSHSIB", QvmOperandKind.Index8);
        Add(QvmOpcode.PushSIW, "PUSHSIW", QvmOperandKind.Index16);
        Add(QvmOpcode.PushI, "PUSHI", QvmOperandKind.InlineString);
        Add(QvmOpcode.PushII, "PUSHII", QvmOperandKind.Index32);
        Add(QvmOpcode.PushIIB, "PUSHIIB", QvmOperandKind.Index8);
        Add(QvmOpcode.PushIIW, "PUSHIIW", QvmOperandKind.Index16);
        Add(QvmOpcode.Push0, "PUSH0", QvmOperandKind.None);
        Add(QvmOpcode.Push1, "PUSH1", QvmOperandKind.None);
        Add(QvmOpcode.PushM, "PUSHM", QvmOperandKind.None);
        Add(QvmOpcode.Pop, "POP", QvmOperandKind.None);
        // Ret and Jsr are described here but have no byte in Version7, so TryEncode fails for them
        // under that encoding.
        Add(QvmOpcode.Ret, "RET", QvmOperandKind.None);
        Add(QvmOpcode.Bra, "BRA", QvmOperandKind.BranchOffset);
        Add(QvmOpcode.Bf, "BF", QvmOperandKind.BranchOffset);
        Add(QvmOpcode.Bt, "BT", QvmOperandKind.BranchOffset);
        Add(QvmOpcode.Jsr, "JSR", QvmOperandKind.None);
        Add(QvmOpcode.Call, "CALL", QvmOperandKind.CallArguments);
        Add(QvmOpcode.Add, "ADD", QvmOperandKind.None);
        Add(QvmOpcode.Sub, "SUB", QvmOperandKind.None);
        Add(QvmOpcode.Mul, "MUL", QvmOperandKind.None);
        Add(QvmOpcode.Div, "DIV", QvmOperandKind.None);
        Add(QvmOpcode.Shl, "SHL", QvmOperandKind.None);
        Add(QvmOpcode.Shr, "SHR", QvmOperandKind.None);
        Add(QvmOpcode.And, "AND", QvmOperandKind.None);
        Add(QvmOpcode.Or, "OR", QvmOperandKind.None);
        Add(QvmOpcode.Xor, "XOR", QvmOperandKind.None);
        Add(QvmOpcode.LAnd, "LAND", QvmOperandKind.None);
        Add(QvmOpcode.LOr, "LOR", QvmOperandKind.None);
        Add(QvmOpcode.Eq, "EQ", QvmOperandKind.None);
        Add(QvmOpcode.Ne, "NE", QvmOperandKind.None);
        Add(QvmOpcode.Lt, "LT", QvmOperandKind.None);
        Add(QvmOpcode.Le, "LE", QvmOperandKind.None);
        Add(QvmOpcode.Gt, "GT", QvmOperandKind.None);
        Add(QvmOpcode.Ge, "GE", QvmOperandKind.None);
        Add(QvmOpcode.Assign, "ASSIGN", QvmOperandKind.None);
        Add(QvmOpcode.Plus, "PLUS", QvmOperandKind.None);
        Add(QvmOpcode.Minus, "MINUS", QvmOperandKind.None);
        Add(QvmOpcode.Inv, "INV", QvmOperandKind.None);
        Add(QvmOpcode.Not, "NOT", QvmOperandKind.None);
        Add(QvmOpcode.Blk, "BLK", QvmOperandKind.BlockSize);
        return table;
    }
}
