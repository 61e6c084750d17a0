/*
 * Turns a QVM code section into instruction records and then into text lines. Decode walks the
 * section from offset 0, calls DecodeAt at each offset and advances by the decoded length.
 * DecodeAt reads the opcode byte through the version's opcode table, then reads the operand
 * according to that opcode's operand kind, with Require checking that fixed-size operands fit.
 * Format renders a record as offset, mnemonic and operand; when a program is supplied, it adds a
 * trailing comment that resolves string and symbol table indexes.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace FentaTec.Scripting.Qvm;

/// <summary>Decodes and renders a QVM code section.</summary>
/// <remarks>
/// Unknown opcodes decode as one-byte illegal instructions; operands that
/// run past the end of the code section raise a
/// <see cref="QvmFormatException"/>.
/// </remarks>
public static class QvmDisassembler
{
    /// <summary>Mnemonic used for opcode bytes with no table entry.</summary>
    public const string IllegalMnemonic = "ILLEGAL";

    /// <summary>
    /// Column where a trailing comment starts: a 17-character line gets 21 spaces before "; ",
    /// while a line already at or past this column gets the comment right after its text.
    /// </summary>
    private const int CommentColumn = 38;

    /// <summary>Decodes a whole code section with the opcode table of the program's version.</summary>
    public static IEnumerable<QvmInstruction> Decode(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);

        // The opcode table is picked from the program's version, so the same bytes can decode to
        // different opcodes in different versions.
        return Decode(program.Code, QvmOpcodeEncoding.ForVersion(program.Version));
    }

    /// <summary>Decodes a code section with the version 5 opcode table.</summary>
    public static IEnumerable<QvmInstruction> Decode(ReadOnlyMemory<byte> code) => Decode(code, QvmOpcodeEncoding.Version5);

    /// <summary>Decodes a code section with the given opcode table.</summary>
    public static IEnumerable<QvmInstruction> Decode(ReadOnlyMemory<byte> code, QvmOpcodeEncoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);

        // Decoding is eager: every instruction is collected before returning, so a
        // QvmFormatException anywhere in the section comes from this call rather than during
        // enumeration.
        var instructions = new List<QvmInstruction>();
        int offset = 0;

        while (offset < code.Length)
        {
            QvmInstruction instruction = DecodeAt(code.Span, offset, encoding);
            instructions.Add(instruction);
            // Every returned length is at least one byte, so the offset always grows and the loop
            // ends; a truncated operand throws instead of returning a shorter length.
            offset += instruction.Length;
        }

        return instructions;
    }

    /// <summary>Decodes the instruction starting at <paramref name="offset" /> with the version 5 opcode table.</summary>
    public static QvmInstruction DecodeAt(ReadOnlySpan<byte> code, int offset) => DecodeAt(code, offset, QvmOpcodeEncoding.Version5);

    /// <summary>Decodes the instruction starting at <paramref name="offset" /> with the given opcode table.</summary>
    public static QvmInstruction DecodeAt(ReadOnlySpan<byte> code, int offset, QvmOpcodeEncoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // The offset must point at a byte inside the section, so an empty section rejects every
        // offset.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(offset, code.Length);

        if (!encoding.TryDecode(code[offset], out QvmOpcode opcode))
        {
            // A byte with no entry in this version's table becomes a one-byte instruction whose
            // opcode is the raw byte value, so decoding resumes at the next byte.
            return new QvmInstruction(offset, (QvmOpcode)code[offset], 1, 0, 0, null, null);
        }

        if (!QvmOpcodeInfo.TryGet(opcode, out QvmOpcodeInfo info))
        {
            // An opcode the table knows but that has no operand metadata is also treated as one
            // byte long.
            return new QvmInstruction(offset, opcode, 1, 0, 0, null, null);
        }

        // Operand bytes start right after the one-byte opcode; each case below calls Require for
        // the whole instruction length before it reads.
        ReadOnlySpan<byte> operand = code[(offset + 1)..];

        switch (info.OperandKind)
        {
            case QvmOperandKind.None:
                return new QvmInstruction(offset, opcode, 1, 0, 0, null, null);

            case QvmOperandKind.SByte:
                Require(code, offset, 2, opcode);
                // The byte is sign-extended, so 0xFF gives -1.
                return new QvmInstruction(offset, opcode, 2, unchecked((sbyte)operand[0]), 0, null, null);

            case QvmOperandKind.Index8:
                Require(code, offset, 2, opcode);
                // Index operands are read unsigned, so 0xFF gives 255 rather than -1.
                return new QvmInstruction(offset, opcode, 2, operand[0], 0, null, null);

            case QvmOperandKind.Int16:
                Require(code, offset, 3, opcode);
                return new QvmInstruction(offset, opcode, 3, BinaryPrimitives.ReadInt16LittleEndian(operand), 0, null, null);

            case QvmOperandKind.Index16:
                Require(code, offset, 3, opcode);
                return new QvmInstruction(offset, opcode, 3, BinaryPrimitives.ReadUInt16LittleEndian(operand), 0, null, null);

            case QvmOperandKind.Single:
                Require(code, offset, 5, opcode);
                // A real operand goes into the Single field and leaves Integer at zero.
                return new QvmInstruction(offset, opcode, 5, 0, BinaryPrimitives.ReadSingleLittleEndian(operand), null, null);

            case QvmOperandKind.InlineString:
                return DecodeInlineString(code, offset, opcode);

            case QvmOperandKind.CallArguments:
                return DecodeCall(code, offset, opcode);

            default:
                // Any operand kind without its own case above is read as a 4-byte little-endian
                // signed value, which makes the instruction five bytes long.
                Require(code, offset, 5, opcode);
                return new QvmInstruction(offset, opcode, 5, BinaryPrimitives.ReadInt32LittleEndian(operand), 0, null, null);
        }
    }

    /// <summary>
    /// Renders a program as one text line per instruction, with string table
    /// entries and external symbols resolved as comments.
    /// </summary>
    public static IEnumerable<string> Disassemble(QvmProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);

        // The collection expression builds every line up front, so decoding errors surface here.
        return [.. Decode(program).Select(instruction => Format(instruction, program))];
    }

    /// <summary>Renders a single instruction without resolving table references.</summary>
    public static string Format(QvmInstruction instruction) => Format(instruction, program: null);

    /// <summary>
    /// Renders a single instruction, resolving table references through
    /// <paramref name="program" /> when one is given.
    /// </summary>
    public static string Format(QvmInstruction instruction, QvmProgram? program)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // Any opcode without operand metadata is shown with the illegal mnemonic.
        string mnemonic = QvmOpcodeInfo.TryGet(instruction.Opcode, out QvmOpcodeInfo info)
            ? info.Mnemonic
            : IllegalMnemonic;

        var line = new StringBuilder();
        // The offset is right-aligned in six columns and the mnemonic is padded to eight, so the
        // operand starts at column 16 when both fit those widths.
        line.Append(CultureInfo.InvariantCulture, $"{instruction.Offset,6}: ");
        line.Append(mnemonic.PadRight(8));
        line.Append(FormatOperand(instruction, info));

        string? comment = FormatComment(instruction, program);

        if (comment != null)
        {
            while (line.Length < CommentColumn)
            {
                line.Append(' ');
            }

            line.Append("; ").Append(comment);
        }

        // TrimEnd drops the padding that PadRight leaves when there is neither an operand nor a
        // comment.
        return line.ToString().TrimEnd();
    }

    private static QvmInstruction DecodeInlineString(ReadOnlySpan<byte> code, int offset, QvmOpcode opcode)
    {
        ReadOnlySpan<byte> rest = code[(offset + 1)..];
        int terminator = rest.IndexOf((byte)0);

        if (terminator < 0)
        {
            throw new QvmFormatException($"The inline string of the {opcode} at offset {offset} is not terminated before the end of the code section.");
        }

        // PUSHS and PUSHI hold the string as Latin-1.
        string value = Encoding.Latin1.GetString(rest[..terminator]);

        // The length counts the opcode byte, the text bytes and the terminator: an inline "ab" is
        // stored as opcode, 'a', 'b', 0, so the terminator index is 2 and the length is 4.
        return new QvmInstruction(offset, opcode, length: terminator + 2, 0, 0, value, null);
    }

    private static QvmInstruction DecodeCall(ReadOnlySpan<byte> code, int offset, QvmOpcode opcode)
    {
        Require(code, offset, 5, opcode);

        uint argumentCount = BinaryPrimitives.ReadUInt32LittleEndian(code[(offset + 1)..]);
        // The count is read unsigned and the length is computed in 64 bits, so a huge count cannot
        // wrap to a small length; 3 arguments give 5 + 12 = 17 bytes.
        long length = 5 + (4L * argumentCount);

        if (length > code.Length - offset)
        {
            throw new QvmFormatException($"The CALL at offset {offset} declares {argumentCount} arguments, which run past the end of the code section.");
        }

        // The bound check above keeps the length within the remaining bytes, so the count fits in
        // an int here.
        var arguments = new int[(int)argumentCount];

        for (int i = 0; i < arguments.Length; i++)
        {
            uint argumentOffset = BinaryPrimitives.ReadUInt32LittleEndian(code[(offset + 5 + (i * 4))..]);

            // An offset above int.MaxValue cannot be addressed.
            if (argumentOffset > int.MaxValue)
            {
                throw new QvmFormatException($"Argument {i} of the CALL at offset {offset} points to offset {argumentOffset}, which is not addressable.");
            }

            arguments[i] = (int)argumentOffset;
        }

        // Integer carries the argument count, and ArgumentOffsets carries the absolute code
        // offsets read after it.
        return new QvmInstruction(offset, opcode, (int)length, (int)argumentCount, 0, null, new ReadOnlyCollection<int>(arguments));
    }

    private static void Require(ReadOnlySpan<byte> code, int offset, int length, QvmOpcode opcode)
    {
        if (code.Length - offset < length)
        {
            throw new QvmFormatException($"The {opcode} at offset {offset} needs {length} bytes but only {code.Length - offset} remain in the code section.");
        }
    }

    private static string FormatOperand(QvmInstruction instruction, QvmOpcodeInfo info)
    {
        // Plain integers are printed as they are, table indexes get a '#' prefix, reals use
        // round-trip form and inline text is quoted and escaped.
        return info.OperandKind switch
        {
            QvmOperandKind.SByte or QvmOperandKind.Int16 or QvmOperandKind.Int32 => instruction.Integer.ToString(CultureInfo.InvariantCulture),
            QvmOperandKind.Index8 or QvmOperandKind.Index16 or QvmOperandKind.Index32 => string.Create(CultureInfo.InvariantCulture, $"#{instruction.Integer}"),
            QvmOperandKind.Single => instruction.Single.ToString("R", CultureInfo.InvariantCulture),
            QvmOperandKind.InlineString => Quote(instruction.Text ?? string.Empty),
            QvmOperandKind.BranchOffset => instruction.Integer.ToString("+0;-0;+0", CultureInfo.InvariantCulture),
            QvmOperandKind.CallArguments => string.Create(CultureInfo.InvariantCulture, $"argc={instruction.Integer}"),
            QvmOperandKind.BlockSize => string.Create(CultureInfo.InvariantCulture, $"size={instruction.Integer}"),
            _ => string.Empty,
        };
    }

    private static string? FormatComment(QvmInstruction instruction, QvmProgram? program)
    {
        switch (instruction.Opcode)
        {
            case QvmOpcode.Bra:
            case QvmOpcode.Bf:
            case QvmOpcode.Bt:
            case QvmOpcode.Blk:
                return string.Create(CultureInfo.InvariantCulture, $"-> {instruction.NextOffset}");

            // A CALL with arguments lists each absolute offset as @n; a CALL with none falls
            // through to default and gets no comment.
            case QvmOpcode.Call when instruction.ArgumentOffsets.Count > 0:
                return "args " + string.Join(", ", instruction.ArgumentOffsets.Select(argument => string.Create(CultureInfo.InvariantCulture, $"@{argument}")));

            case QvmOpcode.PushSI:
            case QvmOpcode.PushSIB:
            case QvmOpcode.PushSIW:
                // Without a program there is no string table to look in, so no comment is written.
                if (program == null)
                {
                    return null;
                }

                // An out-of-range index is reported in the comment instead of throwing, so a
                // damaged program still disassembles.
                return program.TryGetString(instruction.Integer, out string? value)
                    ? "string " + Quote(value)
                    : "string index out of range";

            case QvmOpcode.PushII:
            case QvmOpcode.PushIIB:
            case QvmOpcode.PushIIW:
                if (program == null)
                {
                    return null;
                }

                return program.TryGetSymbolName(instruction.Integer, out string? name)
                    ? "symbol " + Quote(name)
                    : "symbol index out of range";

            default:
                return null;
        }
    }

    /// <summary>
    /// Quotes and backslashes, plus newline, carriage return and tab, get backslash escapes; any
    /// other control character becomes \x followed by its code in upper-case hex, for example \x01
    /// for character 1.
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');

        foreach (char c in value)
        {
            switch (c)
            {
                case '"':
                    builder.Append("\\\"");
                    break;

                case '\\':
                    builder.Append("\\\\");
                    break;

                case '\n':
                    builder.Append("\\n");
                    break;

                case '\r':
                    builder.Append("\\r");
                    break;

                case '\t':
                    builder.Append("\\t");
                    break;

                default:
                    if (char.IsControl(c))
                    {
                        builder.Append(CultureInfo.InvariantCulture, $"\\x{(int)c:X2}");
                    }
                    else
                    {
                        builder.Append(c);
                    }

                    break;
            }
        }

        builder.Append('"');

        return builder.ToString();
    }
}
