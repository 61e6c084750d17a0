using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using FentaTec.Core;

namespace FentaTec.Scripting.Qvm;

/// <summary>
/// A parsed QVM executable: a code section, the symbol table and the
/// constant string table. Accepts the QVM 5/IGI and QVM 7/IGI 2 headers
/// and any later version; version 7 and newer add a 32 bit file-info
/// offset.
/// </summary>
/// <remarks>
/// Program header layout:
///
/// offset bytes
/// 0       4       Magic 'LOOP'
/// 4       4       Instruction set id (must be 8)
/// 8       4       Version: 5 (IGI) / 7 (IGI 2); at least 5
/// 12      4       Symbol name table offset
/// 16      4       Symbol name pool offset
/// 20      4       Symbol name table size
/// 24      4       Symbol name pool size
/// 28      4       Constant string table offset
/// 32      4       Constant string pool offset
/// 36      4       Constant string table size
/// 40      4       Constant string pool size
/// 44      4       Code section offset
/// 48      4       Code section size
/// 52      4       Stack size in bytes (0 -> default)
/// 56      4       Max number of locals (0 -> default)
/// 60      4       File info offset (version 7 and newer only; 0 when absent)
///
/// All offsets are file offsets. The symbol name pool must end where the
/// string table starts, the string pool where the code section starts, and
/// the code section at the file-info block or at the end of the file.
/// Invalid data raises a <see cref="QvmFormatException"/>.
/// </remarks>
public sealed class QvmProgram
{
    /// <summary>Size of the fixed program header in bytes.</summary>
    public const int HeaderSize = 0x3C;

    /// <summary>Size of the fixed version 5 (IGI) program header in bytes.</summary>
    public const int Version5HeaderSize = 0x3C;

    /// <summary>Size of the version 7 (IGI 2) program header in bytes.</summary>
    public const int Version7HeaderSize = 0x40;

    /// <summary>
    /// The first format version whose header includes a file-info offset.
    /// </summary>
    public const int FirstVersionWithFileInfo = 7;

    /// <summary>Instruction set id that <see cref="Read"/> accepts (QVM 5 and 7).</summary>
    public const int RequiredInstructionSetId = 8;

    /// <summary>The minimum accepted format version.</summary>
    public const int MinimumVersion = 5;

    /// <summary>The IGI game-family format version.</summary>
    public const int IgiVersion = 5;

    /// <summary>The IGI 2 game-family format version.</summary>
    public const int Igi2Version = 7;

    /// <summary>Stack size used when the header leaves it as 0.</summary>
    public const int DefaultStackSizeBytes = 2048;

    /// <summary>Local register count used when the header leaves it as 0.</summary>
    public const int DefaultMaxLocals = 256;

    /// <summary>Returns the program-header size for <paramref name="version"/>.</summary>
    public static int HeaderSizeFor(int version)
        => version >= FirstVersionWithFileInfo ? Version7HeaderSize : Version5HeaderSize;

    /// <summary>
    /// The magic is compared as a four-character code against the first four bytes of the file.
    /// </summary>
    private static readonly FourCc LoopMagic = FourCc.FromString("LOOP");
    private readonly ReadOnlyCollection<string> _symbolNames;
    private readonly ReadOnlyCollection<string> _strings;

    private QvmProgram(
        int instructionSetId,
        int version,
        ReadOnlyMemory<byte> code,
        int stackSizeBytes,
        int maxLocals,
        int fileInfoOffset,
        ReadOnlyMemory<byte> fileInfo,
        (int stackSizeBytes, int maxLocals) requested,
        ReadOnlyCollection<string> symbolNames,
        ReadOnlyCollection<string> strings)
    {
        this.InstructionSetId = instructionSetId;
        this.Version = version;
        this.Code = code;
        this.StackSizeBytes = stackSizeBytes;
        this.MaxLocals = maxLocals;
        this.FileInfoOffset = fileInfoOffset;
        this.FileInfo = fileInfo;
        this.RequestedStackSizeBytes = requested.stackSizeBytes;
        this.RequestedMaxLocals = requested.maxLocals;
        this._symbolNames = symbolNames;
        this._strings = strings;
    }

    /// <summary>The instruction set id declared by the header (accepted: 8).</summary>
    public int InstructionSetId { get; }

    /// <summary>
    /// The QVM format version declared by the header (5/IGI, 7/IGI 2 or
    /// newer), which determines the opcode encoding the code section must be
    /// decoded with.
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// File offset of the version 7 file-info block, or 0 when the header
    /// leaves it empty or the version predates that header extension.
    /// </summary>
    public int FileInfoOffset { get; }

    /// <summary>
    /// Raw file-info block from <see cref="FileInfoOffset"/> through the end
    /// of the file (0 bytes when the program has none).
    /// </summary>
    public ReadOnlyMemory<byte> FileInfo { get; }

    /// <summary>
    /// Raw stack-size header value -- 0 means "use
    /// <see cref="DefaultStackSizeBytes"/>".
    /// </summary>
    public int RequestedStackSizeBytes { get; }

    /// <summary>Raw max-locals header value -- 0 means "use <see cref="DefaultMaxLocals"/>".</summary>
    public int RequestedMaxLocals { get; }

    /// <summary>The executable code section, starting at instruction offset 0.</summary>
    public ReadOnlyMemory<byte> Code { get; }

    /// <summary>Initial stack size in bytes, after the 0 -> default translation.</summary>
    public int StackSizeBytes { get; }

    /// <summary>Number of 32-bit local registers, after the 0 -> default translation.</summary>
    public int MaxLocals { get; }

    /// <summary>
    /// Symbol names (function names, globals, ...), indexed by symbol table
    /// entry (see <see cref="TryGetSymbolName"/>).
    /// </summary>
    public IReadOnlyList<string> SymbolNames => this._symbolNames;

    /// <summary>Pool of constant strings referenced by PUSHS/PUSHI/PUSHSI/PUSHII/PUSHM.</summary>
    public IReadOnlyList<string> Strings => this._strings;

    /// <summary>
    /// True when <paramref name="data"/> begins a plausible loose-file
    /// program: at least <see cref="HeaderSize"/> bytes with the
    /// <c>LOOP</c> magic and the accepted instruction-set id.
    /// </summary>
    public static bool IsQvm(ReadOnlySpan<byte> data)
        => data.Length >= HeaderSize
            && FourCc.FromBytes(data) == LoopMagic
            && BinaryPrimitives.ReadUInt32LittleEndian(data[4..]) == RequiredInstructionSetId;

    /// <summary>
    /// Parses a loose QVM program from memory: the header is validated, the
    /// symbol and string tables are decoded, and the code section is exposed
    /// via <see cref="Code"/> as a subslice of <paramref name="data"/>.
    /// </summary>
    /// <exception cref="QvmFormatException">The data is not a valid single-code-section 
    /// loose QVM program (magic, instruction set id, offsets or sizes).</exception>
    public static QvmProgram Read(ReadOnlyMemory<byte> data)
    {
        // The span is used for validation and table decoding, while Code and FileInfo slice the
        // original memory so they share its storage.
        ReadOnlySpan<byte> span = data.Span;

        // The 60-byte minimum allows every version-5 field to be read; version 7 needs a second
        // check once the version is known.
        if (span.Length < HeaderSize)
        {
            throw new QvmFormatException($"A QVM program needs at least {HeaderSize} bytes, got {span.Length}.");
        }

        FourCc magic = FourCc.FromBytes(span);
        if (magic != LoopMagic)
        {
            throw new QvmFormatException($"Expected magic 'LOOP', found '{magic}'.");
        }

        // ReadHeaderField rejects values above int.MaxValue, so every field after this is a
        // non-negative int.
        int instructionSetId = ReadHeaderField(span, offset: 4, what: "instruction set id");
        if (instructionSetId != RequiredInstructionSetId)
        {
            throw new QvmFormatException(
                $"Expected instruction set id {RequiredInstructionSetId}, found {instructionSetId}.");
        }

        int version = ReadHeaderField(span, offset: 8, what: "version");
        if (version < MinimumVersion)
        {
            throw new QvmFormatException(
                $"QVM version {version} is older than the minimum "
                + $"supported version {MinimumVersion}.");
        }

        // For example, version 7 needs 64 bytes, so a 60-byte file with a valid version-5 layout
        // but version 7 is rejected here.
        int programHeaderSize = HeaderSizeFor(version);
        if (span.Length < programHeaderSize)
        {
            throw new QvmFormatException(
                $"A version {version} QVM header is {programHeaderSize} bytes, got {span.Length}.");
        }

        int symbolTableOffset = ReadHeaderField(span, offset: 12, what: "symbol name table offset");
        int symbolPoolOffset = ReadHeaderField(span, offset: 16, what: "symbol name pool offset");
        int symbolTableSize = ReadHeaderField(span, offset: 20, what: "symbol name table size");
        int symbolPoolSize = ReadHeaderField(span, offset: 24, what: "symbol name pool size");
        int stringTableOffset = ReadHeaderField(span, offset: 28, what: "string table offset");
        int stringPoolOffset = ReadHeaderField(span, offset: 32, what: "string pool offset");
        int stringTableSize = ReadHeaderField(span, offset: 36, what: "string table size");
        int stringPoolSize = ReadHeaderField(span, offset: 40, what: "string pool size");
        int codeOffset = ReadHeaderField(span, offset: 44, what: "code offset");
        int codeSize = ReadHeaderField(span, offset: 48, what: "code size");
        int stackSizeBytes = ReadHeaderField(span, offset: 52, what: "stack size");
        int maxLocals = ReadHeaderField(span, offset: 56, what: "max locals");
        // Versions before 7 have no such field; 0 stands for "no file-info block", the same as a
        // version-7 header that leaves it empty.
        int fileInfoOffset = version >= FirstVersionWithFileInfo
            ? ReadHeaderField(span, offset: 60, what: "file info offset")
            : 0;

        // A loose QVM program lays out its tables, constant pool and code
        // back to back; these checks reject malformed files before any
        // section is indexed.
        RequireSum(symbolPoolOffset, symbolPoolSize, stringTableOffset, "symbol name pool", "string table offset");
        // Example: string pool at 200 with size 50 requires the code offset to be exactly 250.
        RequireSum(stringPoolOffset, stringPoolSize, codeOffset, "string pool", "code offset");

        // A non-zero file-info offset ends the code section; the file-info
        // block runs from there to the end of the file.
        int codeSectionEnd = fileInfoOffset is 0 ? span.Length : fileInfoOffset;
        // With no file-info block, the code must run exactly to the end of the file; trailing
        // bytes are rejected.
        RequireSum(codeOffset, codeSize, codeSectionEnd, "code section", "end of the code section");
        if (fileInfoOffset is not 0)
        {
            // Confirms the file-info offset lies within the file; the block's size is whatever
            // remains.
            RequireSection(span.Length, fileInfoOffset, span.Length - fileInfoOffset, "file info block");
        }

        // Bounds are checked for every section before ReadStringTable slices them, so the slicing
        // below cannot go out of range.
        RequireSection(span.Length, symbolTableOffset, symbolTableSize, "symbol name table");
        RequireSection(span.Length, symbolPoolOffset, symbolPoolSize, "symbol name pool");
        RequireSection(span.Length, stringTableOffset, stringTableSize, "string table");
        RequireSection(span.Length, stringPoolOffset, stringPoolSize, "string pool");
        RequireSection(span.Length, codeOffset, codeSize, "code section");

        // A header value of 0 selects the default, while the raw value stays available through the
        // requested fields.
        return new QvmProgram(
            instructionSetId: instructionSetId,
            version: version,
            code: data.Slice(codeOffset, codeSize),
            stackSizeBytes: stackSizeBytes == 0 ? DefaultStackSizeBytes : stackSizeBytes,
            maxLocals: maxLocals == 0 ? DefaultMaxLocals : maxLocals,
            fileInfoOffset: fileInfoOffset,
            fileInfo: fileInfoOffset is 0 ? ReadOnlyMemory<byte>.Empty : data[fileInfoOffset..],
            requested: (stackSizeBytes, maxLocals),
            symbolNames: ReadStringTable(span, symbolTableOffset, symbolTableSize, symbolPoolOffset, symbolPoolSize),
            strings: ReadStringTable(span, stringTableOffset, stringTableSize, stringPoolOffset, stringPoolSize));
    }

    /// <summary>
    /// Looks up a symbol name by its table index. Returns false when the
    /// index is out of range.
    /// </summary>
    public bool TryGetSymbolName(int index, out string name) => TryGet(this._symbolNames, index, out name);

    /// <summary>
    /// Looks up an entry of the constant string table. Returns false when
    /// the index is out of range.
    /// </summary>
    public bool TryGetString(int index, out string value) => TryGet(this._strings, index, out value);

    /// <inheritdoc/>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"QVM v{this.Version} code={this.Code.Length} symbols={this._symbolNames.Count} strings={this._strings.Count}");
    /// <summary>
    /// The uint cast rejects negative indexes with the same comparison; null entries left by
    /// out-of-range pool offsets also report false.
    /// </summary>
    private static bool TryGet(ReadOnlyCollection<string> table, int index, out string value)
    {
        if ((uint)index < (uint)table.Count && table[index] is { } found)
        {
            value = found;
            return true;
        }

        // Failure yields an empty string rather than null, which matches the non-nullable out
        // parameter.
        value = string.Empty;
        return false;
    }

    // Pool strings are zero-terminated and decoded as Latin-1, one byte per
    // character.
    private static ReadOnlyCollection<string> ReadStringTable(
        ReadOnlySpan<byte> data,
        int tableOffset,
        int tableSize,
        int poolOffset,
        int poolSize)
    {
        // Each table entry is a 4-byte pool offset; any leftover bytes of a size that is not a
        // multiple of 4 are ignored.
        int count = tableSize / 4;
        string[] entries = new string[count];
        ReadOnlySpan<byte> pool = data.Slice(poolOffset, poolSize);

        for (int index = 0; index < count; index++)
        {
            // The table lies within the file because of the earlier RequireSection checks, so this
            // read stays in bounds.
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data[(tableOffset + (index * 4))..]);
            if (offset >= (uint)poolSize)
            {
                continue; // out-of-range entry stays null
            }

            ReadOnlySpan<byte> tail = pool[(int)offset..];
            // A string without a terminator runs to the end of the pool instead of failing.
            int terminator = tail.IndexOf((byte)0);
            entries[index] = Encoding.Latin1.GetString(terminator < 0 ? tail : tail[..terminator]);
        }

        return new ReadOnlyCollection<string>(entries);
    }

    private static int ReadHeaderField(ReadOnlySpan<byte> data, int offset, string what)
    {
        // Fields are little-endian 32-bit unsigned values.
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
        if (value > int.MaxValue)
        {
            throw new QvmFormatException($"The {what} {value} is too large to address.");
        }

        return (int)value;
    }

    private static void RequireSum(int start, int size, int expectedEnd, string what, string expectation)
    {
        // Summing in long keeps start + size from overflowing before the comparison.
        if ((long)start + size != expectedEnd)
        {
            throw new QvmFormatException(
                $"The {what} spans {start}..{(long)start + size} but the {expectation} is {expectedEnd}.");
        }
    }

    private static void RequireSection(int fileSize, int offset, int size, string what)
    {
        // The long sum stops a large offset plus size from wrapping past the file-size check.
        if (offset < 0 || size < 0 || (long)offset + size > fileSize)
        {
            throw new QvmFormatException($"The {what} at offset {offset} with size {size} does not fit in {fileSize} bytes.");
        }
    }
}
