using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using GarnoVik.Core;

namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// A parsed QVM object file: the header plus the two string tables and the code section it
/// points at.
/// </summary>
/// <remarks>
/// <para>
/// Every offset in the header is file-relative, so a parsed program still references that buffer
/// for its entire lifetime. Construct one through <see cref="Read"/> and treat instances as
/// immutable; the collections and <see cref="Code"/> are safe to share.
/// </para>
/// <para>
/// The string tables are resolved eagerly, so <see cref="TryGetSymbolName"/> and
/// <see cref="TryGetString"/> are plain lookups rather than requiring another view of the file.
/// </para>
/// </remarks>
public sealed class QvmProgram
{
    /// <summary>
    /// The smallest header size, that of version 5; every QVM program is at least this long.
    /// </summary>
    public const int HeaderSize = 0x3c;

    /// <summary>The header size for the legacy v5/IGI1 format.</summary>
    public const int Version5HeaderSize = 0x3c;

    /// <summary>The header size for v7 and newer, which append a 4-byte file-info-block pointer.</summary>
    public const int Version7HeaderSize = 0x40;

    /// <summary>The format version from which <see cref="FileInfoOffset"/> exists.</summary>
    public const int FirstVersionWithFileInfo = 7;

    /// <summary>The instruction set id every QVM program declares.</summary>
    public const int RequiredInstructionSetId = 8;

    /// <summary>The oldest format version this port reads.</summary>
    public const int MinimumVersion = 5;

    /// <summary>The format version of IGI 1 scripts.</summary>
    public const int IgiVersion = 5;

    /// <summary>The format version of IGI 2 scripts.</summary>
    public const int Igi2Version = 7;

    /// <summary>The operand stack size, in bytes, used when the header gives 0.</summary>
    public const int DefaultStackSizeBytes = 2048;

    /// <summary>The number of local variable slots used when the header gives 0.</summary>
    public const int DefaultMaxLocals = 256;

    /// <summary>
    /// The header's first four bytes must read 'LOOP'; IsQvm and Read both compare against this one
    /// value.
    /// </summary>
    private static readonly FourCc LoopMagic = FourCc.FromString("LOOP");

    /// <summary>
    /// Entries may be null where a table offset fell outside its pool; TryGet turns those into
    /// misses.
    /// </summary>
    private readonly ReadOnlyCollection<string> _symbolNames;
    private readonly ReadOnlyCollection<string> _strings;

    private QvmProgram(
        int instructionSetId,
        int version,
        int fileInfoOffset,
        ReadOnlyMemory<byte> code,
        int stackSizeBytes,
        int maxLocals,
        ReadOnlyCollection<string> symbolNames,
        ReadOnlyCollection<string> strings)
    {
        // Plain assignment only: every range and consistency check has already run in Read, so no
        // instance exists for a rejected header.
        InstructionSetId = instructionSetId;
        Version = version;
        FileInfoOffset = fileInfoOffset;
        // Code is a slice of the caller's buffer, not a copy, so changing that buffer later
        // changes what this program executes.
        Code = code;
        StackSizeBytes = stackSizeBytes;
        MaxLocals = maxLocals;
        _symbolNames = symbolNames;
        _strings = strings;
    }

    /// <summary>Gets the instruction set id the program declares.</summary>
    public int InstructionSetId { get; }

    /// <summary>Gets the format version: 5 for IGI 1 scripts, 7 for IGI 2 scripts.</summary>
    public int Version { get; }

    /// <summary>
    /// Gets the file offset of the program's file-info block, or <c>0</c> when the program has
    /// none.
    /// </summary>
    public int FileInfoOffset { get; }

    /// <summary>Gets the bytecode stream the program interpreter executes.</summary>
    /// <remarks>
    /// This is a range into the original buffer, positions within it
    /// are code offsets, and a branch or jump target is an index into this. The instruction
    /// pointer is a position within it, so a branch target points at an opcode byte.
    /// </remarks>
    public ReadOnlyMemory<byte> Code { get; }

    /// <summary>
    /// Gets the maximum operand stack depth, in bytes, the program needs
    /// (<see cref="DefaultStackSizeBytes"/> when the header gives 0).
    /// </summary>
    public int StackSizeBytes { get; }

    /// <summary>
    /// Gets the number of local variable slots the program uses
    /// (<see cref="DefaultMaxLocals"/> when the header gives 0).
    /// </summary>
    public int MaxLocals { get; }

    /// <summary>
    /// Gets one name per symbol the bytecode can reference; a call-site index is an index into
    /// this list.
    /// </summary>
    /// <remarks>
    /// An entry whose offset lies outside its pool is <see langword="null"/>. Use
    /// <see cref="TryGetSymbolName"/>, which reports such entries and out-of-range indices as
    /// missing instead.
    /// </remarks>
    public IReadOnlyList<string> SymbolNames => _symbolNames;

    /// <summary>
    /// Gets the string constants, indexed by the operand of the string-pushing opcodes.
    /// </summary>
    public IReadOnlyList<string> Strings => _strings;

    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="data"/> carries the QVM magic, without
    /// committing to a full parse.
    /// </summary>
    /// <remarks>
    /// Only the length of the header, the 'LOOP' marker and the instruction-set id are checked.
    /// </remarks>
    public static bool IsQvm(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize
        && FourCc.FromBytes(data) == LoopMagic
        && BinaryPrimitives.ReadUInt32LittleEndian(data[4..]) == RequiredInstructionSetId;

    /// <summary>
    /// Parses <paramref name="data"/> as a QVM program.
    /// </summary>
    /// <param name="data">The program, starting at its header.</param>
    /// <returns>The parsed program, viewing <paramref name="data"/> for its code.</returns>
    /// <exception cref="QvmFormatException">
    /// The data is truncated, not a QVM program, or its header is inconsistent.
    /// </exception>
    public static QvmProgram Read(ReadOnlyMemory<byte> data)
    {
        // Every check below runs on the span, but the code is sliced from the memory so the
        // program keeps the buffer alive after Read returns.
        ReadOnlySpan<byte> span = data.Span;
        // The v5 size is checked first because the version field at 0x08 cannot be read until at
        // least this much is known to exist.
        if (span.Length < HeaderSize)
        {
            throw new QvmFormatException($"A QVM program needs at least {HeaderSize} bytes, got {span.Length}.");
        }

        FourCc magic = FourCc.FromBytes(span);
        if (magic != LoopMagic)
        {
            throw new QvmFormatException($"Expected magic 'LOOP', found '{magic}'.");
        }

        // Goes through ReadHeaderField rather than a raw read, so an id of 2^31 or more is
        // reported as too large instead of as a wrong id.
        int instructionSetId = ReadHeaderField(span, 0x04, "instruction set id");
        if (instructionSetId != RequiredInstructionSetId)
        {
            throw new QvmFormatException($"Expected instruction set id {RequiredInstructionSetId}, found {instructionSetId}.");
        }

        // This port reads both the legacy v5/IGI1 layout (60-byte header) and the v7/IGI2 layout
        // (64-byte header).
        int version = ReadHeaderField(span, 0x08, "version");
        // Anything from 5 up is accepted here, including 6 and versions past 7; only
        // QvmOpcodeEncoding.ForVersion limits decoding to 5 and 7.
        if (version < MinimumVersion)
        {
            throw new QvmFormatException(
                $"QVM version {version} is older than the minimum supported version {MinimumVersion}.");
        }

        // Re-checked against the version's own header size: a 60-byte v7 file passes the first
        // check but lacks the 4-byte file-info field at 0x3C.
        int headerSize = HeaderSizeFor(version);
        if (span.Length < headerSize)
        {
            throw new QvmFormatException($"A version {version} QVM header is {headerSize} bytes, got {span.Length}.");
        }

        // Offsets are absolute within the file.
        int symbolNameTableOffset = ReadHeaderField(span, 0x0c, "symbol name table offset");
        // Table sizes are in bytes, four per entry, so a size of 12 means three strings.
        int symbolNamePoolOffset = ReadHeaderField(span, 0x10, "symbol name pool offset");
        int symbolNameTableSize = ReadHeaderField(span, 0x14, "symbol name table size");
        int symbolNamePoolSize = ReadHeaderField(span, 0x18, "symbol name pool size");

        int stringTableOffset = ReadHeaderField(span, 0x1c, "string table offset");
        int stringPoolOffset = ReadHeaderField(span, 0x20, "string pool offset");
        int stringTableSize = ReadHeaderField(span, 0x24, "string table size");
        int stringPoolSize = ReadHeaderField(span, 0x28, "string pool size");

        int codeOffset = ReadHeaderField(span, 0x2c, "code offset");
        int codeSize = ReadHeaderField(span, 0x30, "code size");

        int stackSizeBytes = ReadHeaderField(span, 0x34, "stack size");
        int maxLocals = ReadHeaderField(span, 0x38, "max locals");

        // Version 5 headers end at 60 bytes, before this field.
        int fileInfoOffset = version >= FirstVersionWithFileInfo
            ? ReadHeaderField(span, 0x3C, "file info offset")
            : 0;

        // Each pool is followed directly by the next section: the symbol name pool by the string
        // table, and the string pool by the code section.
        RequireSum(symbolNamePoolOffset, symbolNamePoolSize, stringTableOffset,
            "symbol name pool", "string table offset");
        // Together with the check above this fixes the layout as name table, name pool, string
        // table, string pool, code; the tables themselves are only bounds-checked below.
        RequireSum(stringPoolOffset, stringPoolSize, codeOffset,
            "string pool", "code offset");

        // The code section ends where the file-info block starts, or at the end of the file when
        // there is none (offset 0).
        int headerEnd = fileInfoOffset != 0 ? fileInfoOffset : span.Length;
        // The code section must fill exactly up to headerEnd: with fileInfoOffset 0x200 and
        // codeOffset 0x180, codeSize has to be 0x80.
        RequireSum(codeOffset, codeSize, headerEnd, "code section", "end of the code section");
        // The file-info block has no size field and is taken to run to the end of the file.
        if (fileInfoOffset != 0)
        {
            // Needed because a fileInfoOffset past the end of the file would make this size
            // negative, which RequireSection rejects.
            RequireSection(span.Length, fileInfoOffset, span.Length - fileInfoOffset, "file info block");
        }

        // These run after the sum checks because the sums alone do not stop a section from
        // reaching past the end of the data; the Slice calls below depend on it.
        RequireSection(span.Length, symbolNameTableOffset, symbolNameTableSize, "symbol name table");
        RequireSection(span.Length, symbolNamePoolOffset, symbolNamePoolSize, "symbol name pool");
        RequireSection(span.Length, stringTableOffset, stringTableSize, "string table");
        RequireSection(span.Length, stringPoolOffset, stringPoolSize, "string pool");
        RequireSection(span.Length, codeOffset, codeSize, "code section");

        ReadOnlyCollection<string> symbolNames = ReadStringTable(
            span, symbolNameTableOffset, symbolNameTableSize, symbolNamePoolOffset, symbolNamePoolSize);
        ReadOnlyCollection<string> strings = ReadStringTable(
            span, stringTableOffset, stringTableSize, stringPoolOffset, stringPoolSize);

        // A stack size or local count of 0 in the header is replaced by the defaults here, so both
        // properties are never 0.
        return new QvmProgram(
            instructionSetId: instructionSetId,
            version: version,
            fileInfoOffset: fileInfoOffset,
            code: data.Slice(codeOffset, codeSize),
            stackSizeBytes: stackSizeBytes == 0 ? DefaultStackSizeBytes : stackSizeBytes,
            maxLocals: maxLocals == 0 ? DefaultMaxLocals : maxLocals,
            symbolNames: symbolNames,
            strings: strings);
    }

    /// <summary>The header size for a given format version.</summary>
    public static int HeaderSizeFor(int version) =>
        version < FirstVersionWithFileInfo ? Version5HeaderSize : Version7HeaderSize;

    /// <summary>
    /// Gets the name of the <paramref name="index"/>th symbol, or the empty string when the index is
    /// not a valid index for this program or its entry is unresolved.
    /// </summary>
    public bool TryGetSymbolName(int index, out string name) => TryGet(_symbolNames, index, out name);

    /// <summary>
    /// Gets the <paramref name="index"/>th string constant, or the empty string when the index is not
    /// a valid index for this program or its entry is unresolved.
    /// </summary>
    public bool TryGetString(int index, out string value) => TryGet(_strings, index, out value);

    /// <inheritdoc/>
    public override string ToString() => string.Create(
        CultureInfo.InvariantCulture,
        $"QVM v{Version} code={Code.Length} symbols={_symbolNames.Count} strings={_strings.Count}");

    private static bool TryGet(ReadOnlyCollection<string> table, int index, out string value)
    {
        // The uint casts let one comparison reject negative indices as well as indices past the
        // end.
        if ((uint)index < (uint)table.Count && table[index] is { } resolved)
        {
            value = resolved;
            return true;
        }

        // A miss always yields the empty string, never null, so callers can use the value without
        // a check.
        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Resolves a string table: <c>tableSize / 4</c> 32-bit offsets into a pool of NUL-terminated
    /// Latin-1 strings.
    /// </summary>
    private static ReadOnlyCollection<string> ReadStringTable(
        ReadOnlySpan<byte> data,
        int tableOffset,
        int tableSize,
        int poolOffset,
        int poolSize)
    {
        // A table size that is not a multiple of four drops the leftover bytes.
        int count = tableSize / sizeof(uint);
        string[] strings = new string[count];
        ReadOnlySpan<byte> pool = data.Slice(poolOffset, poolSize);

        for (int i = 0; i < count; i++)
        {
            // The table is read from the whole file, not from the pool; Read has already confirmed
            // it fits within the data.
            uint stringOffset = BinaryPrimitives.ReadUInt32LittleEndian(data[(tableOffset + i * sizeof(uint))..]);

            // An offset outside the pool leaves the entry null rather than failing the whole
            // program.
            if (stringOffset >= (uint)poolSize)
            {
                // Skipped entries stay null in the array, so indices of later entries still line
                // up with the table.
                continue;
            }

            // Strings may share bytes: two offsets into the same run of text give overlapping
            // strings, and nothing forces each offset to start a string.
            ReadOnlySpan<byte> span = pool[(int)stringOffset..];
            // A string with no NUL before the end of the pool runs to the pool's end rather than
            // into the next section.
            int terminator = span.IndexOf((byte)0);
            // Latin-1 maps every byte to one character, so no byte sequence is rejected as invalid
            // text.
            strings[i] = Encoding.Latin1.GetString(terminator < 0 ? span : span[..terminator]);
        }

        return new ReadOnlyCollection<string>(strings);
    }

    /// <summary>
    /// Reads one u32 header field, rejecting the large (&gt;= 2 GiB) values that cannot index a
    /// file this port could have had in memory in the first place.
    /// </summary>
    private static int ReadHeaderField(ReadOnlySpan<byte> data, int offset, string what)
    {
        // Every header field is an unsigned little-endian 32-bit value; the limit below keeps it
        // usable as an int offset or size.
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
        if (value > int.MaxValue)
        {
            throw new QvmFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }

    private static void RequireSum(int start, int size, int expectedEnd, string what, string expectation)
    {
        // The sum is taken in long so two fields near int.MaxValue cannot wrap around and match by
        // accident.
        if ((long)start + size != expectedEnd)
        {
            throw new QvmFormatException(
                $"The {what} spans {start}..{(long)start + size} but the {expectation} is {expectedEnd}.");
        }
    }

    private static void RequireSection(int fileSize, int offset, int size, string what)
    {
        // Negative values cannot come from ReadHeaderField, but the size computed for the
        // file-info block can be negative.
        if (offset < 0 || size < 0 || (long)offset + size > fileSize)
        {
            throw new QvmFormatException(
                $"The {what} at offset {offset} with size {size} does not fit in {fileSize} bytes.");
        }
    }
}
