using System.Collections.Frozen;
using System.Collections.Generic;

namespace FentaTec.Scripting.Qvm;

/// <summary>
/// Static facts about one opcode of the QVM instruction set: its mnemonic
/// and the shape of its immediate/inline operand.
/// </summary>
/// <param name="Opcode">The opcode this entry describes.</param>
/// <param name="Mnemonic">Assembler mnemonic, e.g. <c>"PUSH"</c>.</param>
/// <param name="OperandKind">Shape of the immediate operand.</param>
public readonly record struct QvmOpcodeInfo(QvmOpcode Opcode, string Mnemonic, QvmOperandKind OperandKind)
{
    /// <summary>Lowest opcode value of the catalog (<see cref="QvmOpcode.Brk"/>).</summary>
    public const int MinimumOpcode = 0;

    /// <summary>Highest opcode value of the catalog (<see cref="QvmOpcode.Blk"/>).</summary>
    public const int MaximumOpcode = 47;

    /// <summary>Number of defined opcodes (<see cref="MinimumOpcode"/>..<see cref="MaximumOpcode"/>).</summary>
    public const int Count = MaximumOpcode - MinimumOpcode + 1;

    /// <summary>
    /// Built once; each entry sits at the index equal to its opcode value, which TryGet relies on.
    /// </summary>
    private static readonly QvmOpcodeInfo[] Table = BuildTable();

    /// <summary>
    /// Case-insensitive, so "push" and "PUSH" both parse; a duplicate mnemonic in the table would
    /// make this initializer throw.
    /// </summary>
    private static readonly FrozenDictionary<string, QvmOpcode> ByMnemonic =
        Table.ToFrozenDictionary(entry => entry.Mnemonic, entry => entry.Opcode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Encoded size in bytes of an instruction without variable (inline)
    /// payload; variable-length opcodes are at least this long.
    /// </summary>
    public int FixedLength => this.OperandKind switch
    {
        QvmOperandKind.None => 1,
        QvmOperandKind.SByte or QvmOperandKind.Index8 => 2,
        QvmOperandKind.Int16 or QvmOperandKind.Index16 => 3,
        QvmOperandKind.InlineString => 1,
        _ => 4 + 1, // int32/single/block-size immediate or call argument count
    };

    /// <summary>Gets the catalog entry of <paramref name="opcode"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">No such opcode in this catalog.</exception>
    public static QvmOpcodeInfo Get(QvmOpcode opcode)
    {
        // Delegates the range check so Get and TryGet agree on which values count as valid.
        if (!TryGet(opcode, out QvmOpcodeInfo info))
        {
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, "There is no such QVM opcode.");
        }

        return info;
    }

    /// <summary>Tries to get the catalog entry of <paramref name="opcode"/>.</summary>
    public static bool TryGet(QvmOpcode opcode, out QvmOpcodeInfo info)
    {
        // The byte cast maps only the low byte of a larger enum value; values from 0 to 47 pass
        // and index Table directly.
        if ((byte)opcode > MaximumOpcode)
        {
            info = default;
            return false;
        }

        info = Table[(byte)opcode];
        return true;
    }

    /// <summary>
    /// Finds an opcode by its assembler mnemonic, ignoring case. Returns
    /// false when <paramref name="mnemonic"/> is unknown.
    /// </summary>
    public static bool TryParseMnemonic(string mnemonic, out QvmOpcode opcode)
    {
        // A null mnemonic throws rather than returning false, unlike an unknown one.
        ArgumentNullException.ThrowIfNull(mnemonic);
        return ByMnemonic.TryGetValue(mnemonic, out opcode);
    }

    /// <summary>All opcodes, ordered by opcode value (index == opcode value).</summary>
    public static IReadOnlyList<QvmOpcodeInfo> All() => Table;

    /// <summary>
    /// Entries may be added in any order, since each is stored at its own opcode index.
    /// </summary>
    private static QvmOpcodeInfo[] BuildTable()
    {
        var table = new QvmOpcodeInfo[Count];

        void Add(QvmOpcode opcode, string mnemonic, QvmOperandKind operand)
        {
            // An opcode left without an Add call would keep a default entry with a null mnemonic,
            // which breaks the mnemonic dictionary, so every opcode needs one call.
            table[(byte)opcode] = new QvmOpcodeInfo(opcode, mnemonic, operand);
        }

        Add(QvmOpcode.Brk, "BRK", QvmOperandKind.None);
        Add(QvmOpcode.Nop, "NOP", QvmOperandKind.None);
        Add(QvmOpcode.Push, "PUSH", QvmOperandKind.Int32);
        Add(QvmOpcode.PushB, "PUSHB", QvmOperandKind.SByte);
        Add(QvmOpcode.PushW, "PUSHW", QvmOperandKind.Int16);
        Add(QvmOpcode.PushF, "PUSHF", QvmOperandKind.Single);
        Add(QvmOpcode.PushA, "PUSHA", QvmOperandKind.Int32);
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
