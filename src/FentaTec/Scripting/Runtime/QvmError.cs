namespace FentaTec.Scripting.Runtime;

/// <summary>
///     The faults the VM raises.
/// </summary>
public enum QvmError
{
    /// <summary>
    /// Value 4 is unused; these values are fixed codes, so new faults must take fresh numbers.
    /// </summary>
    None = 0,

    /// <summary>Too few operands on the VM stack.</summary>
    StackUnderflow = 1,

    /// <summary>The VM stack overflowed.</summary>
    StackOverflow = 2,
    InternalError = 3,
    IllegalInstruction = 5,
    IllegalOperand = 6,
    UnknownIdentifier = 7,
    IdentifierNotVariable = 8,
    IdentifierNotFunction = 9,
    NoFunctionOnStack = 10,
    SyntaxError = 11,
    /// <summary>
    /// Raised when Bf or Bt finds a non-numeric value to test.
    /// </summary>
    BranchOperandNotNumeric = 12,
    ArgumentOverflow = 13,
    DatablockNotPresent = 14,

    /// <summary>Past the array's end.</summary>
    IndexOutOfRange = 15
}
