namespace FentaTec.Scripting.Qvm;

/// <summary>
///     The bytecode instruction encodings of the stack engine.
/// </summary>
public enum QvmOpcode : byte
{
    /// <summary>
    /// Opcode bytes are written into bytecode, so values must stay fixed; Brk is 0, so zeroed
    /// memory decodes as a break.
    /// </summary>
    Brk = 0,
    Nop = 1,
    Push = 2,
    PushB = 3,
    PushW = 4,
    PushF = 5,
    PushA = 6,
    PushS = 7,
    /// <summary>
    /// The B and W suffixes pick a narrower index operand (byte, word) for the same push.
    /// </summary>
    PushSI = 8,
    PushSIB = 9,
    PushSIW = 10,
    PushI = 11,
    PushII = 12,
    PushIIB = 13,
    PushIIW = 14,
    Push0 = 15,
    Push1 = 16,
    PushM = 17,
    Pop = 18,
    Ret = 19,
    /// <summary>
    /// Bra, Bf and Bt take a signed branch offset; Bf and Bt branch on false or true.
    /// </summary>
    Bra = 20,
    Bf = 21,
    Bt = 22,
    Jsr = 23,
    Call = 24,
    Add = 25,
    Sub = 26,
    Mul = 27,
    Div = 28,
    Shl = 29,
    Shr = 30,
    And = 31,
    Or = 32,
    Xor = 33,
    LAnd = 34,
    LOr = 35,
    Eq = 36,
    Ne = 37,
    Lt = 38,
    Le = 39,
    Gt = 40,
    Ge = 41,
    Assign = 42,
    Plus = 43,
    Minus = 44,
    Inv = 45,
    Not = 46,
    /// <summary>
    /// Blk carries a leading block size so the block can be skipped as a unit.
    /// </summary>
    Blk = 47
}

/// <summary>
///     How an instruction's operand bytes are laid out following its opcode byte.
/// </summary>
public enum QvmOperandKind
{
    None,

    /// <summary>One raw signed byte.</summary>
    SByte,
    Int16,
    Int32,
    Single,
    /// <summary>
    /// Index widths 8, 16 and 32 let small tables use one-byte operands.
    /// </summary>
    Index8,
    Index16,
    Index32,

    /// <summary>A NUL-terminated inline string.</summary>
    InlineString,

    /// <summary>A signed branch offset.</summary>
    BranchOffset,

    /// <summary>A byte count followed by the call's arguments.</summary>
    CallArguments,

    /// <summary>A leading byte count of a block.</summary>
    BlockSize
}
