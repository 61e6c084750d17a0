namespace FentaTec.Scripting.Qvm;

/// <summary>
/// Assembles a self-contained QVM image: header, symbol table, string table,
/// and code. The inverse of <see cref="QvmProgram"/>.
/// </summary>
public sealed class QvmWriter
{
    /// <summary>Writer for QVM version 5.</summary>
    public QvmWriter() : this(QvmProgram.IgiVersion) { }

    private readonly List<string> _symbols = new();
    private readonly List<string> _strings = new();

    /// <summary>
    /// Interpreter configuration written to the header. Defaults to 8.
    /// </summary>
    public int InstructionSetId { get; set; } = QvmProgram.RequiredInstructionSetId;

    /// <summary>Writer for the given QVM version — opcode encoding and header size.</summary>
    public QvmWriter(int version)
    {
        Version = version;
        Code = new QvmCodeWriter(QvmOpcodeEncoding.ForVersion(version));
    }

    /// <summary>Bytecode of the main routine.</summary>
    public QvmCodeWriter Code { get; }

    /// <summary>
    /// QVM version. Selects the opcode encoding and the header size.
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// Opaque FileInfo blob, written byte-for-byte after the code for
    /// version 7 and later.
    /// </summary>
    public ReadOnlyMemory<byte> FileInfo { get; set; }

    /// <summary>Main routine local-stack byte size.</summary>
    public int StackSizeBytes { get; set; }

    /// <summary>Main routine local-variable count.</summary>
    public int MaxLocals { get; set; }

    /// <summary>Append a symbol if not present; return its index.</summary>
    public int AddSymbol(string name) => Intern(_symbols, name);

    /// <summary>Append a string literal if not present; return its index.</summary>
    public int AddString(string value) => Intern(_strings, value);

    /// <summary>Emit Push of the symbol <paramref name="name"/>, interning it first.</summary>
    public QvmCodeWriter PushSymbol(string name) => Code.PushSymbolIndex(AddSymbol(name));

    /// <summary>Emit Push of the string <paramref name="value"/>, interning it first.</summary>
    public QvmCodeWriter PushString(string value) => Code.PushStringIndex(AddString(value));

    /// <summary>Assemble the image.</summary>
    public byte[] Build()
    {
        // Code is copied out first so its length fixes where the optional FileInfo block starts;
        // later emits through Code do not reach this image.
        var code = Code.ToArray();
        var (symbolOffsets, symbolData) = BuildTable(_symbols);
        var (stringOffsets, stringData) = BuildTable(_strings);

        // Sections follow the header back to back with no padding: symbol offsets, symbol data,
        // string offsets, string data, code, then FileInfo. For example, with a 64-byte header,
        // two symbols and 10 bytes of symbol data, the symbol data starts at 72 and the string
        // table at 82.
        int headerSize = QvmProgram.HeaderSizeFor(Version);
        int symbolTable = headerSize;
        int symbolStrings = symbolTable + symbolOffsets.Length;
        int stringTable = symbolStrings + symbolData.Length;
        int stringStrings = stringTable + stringOffsets.Length;
        int codeStart = stringStrings + stringData.Length;
        int codeEnd = codeStart + code.Length;
        // Only version 7 and later carry FileInfo and the offset field at 60; for older versions
        // any FileInfo set on the writer is dropped.
        bool modern = Version >= QvmProgram.FirstVersionWithFileInfo;
        var fileInfo = modern ? FileInfo.Span : ReadOnlySpan<byte>.Empty;
        // An offset of 0 marks that there is no FileInfo block, since no section can start inside
        // the header.
        int fileInfoOffset = fileInfo.IsEmpty ? 0 : codeEnd;

        // The array comes zeroed, so header bytes past those written here stay 0.
        var image = new byte[codeEnd + fileInfo.Length];
        var header = image.AsSpan(0, headerSize);
        "LOOP"u8.CopyTo(header);
        Write(header, 4, InstructionSetId);
        Write(header, 8, Version);
        Write(header, 12, headerSize);                 // header size
        Write(header, 16, symbolStrings);              // symbol string data offset
        // Each offset table holds 4 bytes per entry, so this size is the entry count times 4.
        Write(header, 20, symbolOffsets.Length);       // symbol offset table size
        Write(header, 24, symbolData.Length);          // symbol string data size
        Write(header, 28, stringTable);                // string offset table offset
        Write(header, 32, stringStrings);              // string data offset
        Write(header, 36, stringOffsets.Length);       // string offset table size
        Write(header, 40, stringData.Length);          // string data size
        Write(header, 44, codeStart);                  // code start
        Write(header, 48, code.Length);                // CodeLength
        Write(header, 52, StackSizeBytes);
        Write(header, 56, MaxLocals);
        if (modern)
        {
            Write(header, 60, fileInfoOffset);         // FileInfoOffset
        }

        symbolOffsets.CopyTo(image, symbolTable);
        symbolData.CopyTo(image, symbolStrings);
        stringOffsets.CopyTo(image, stringTable);
        stringData.CopyTo(image, stringStrings);
        code.CopyTo(image, codeStart);
        fileInfo.CopyTo(image.AsSpan(codeEnd));
        return image;
    }

    /// <summary>
    /// Lookup is a linear ordinal search, so interning n distinct values costs O(n²). Indices are
    /// handed out in first-seen order and never change, which keeps indices already emitted into
    /// code valid.
    /// </summary>
    private static int Intern(List<string> entries, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        int existing = entries.IndexOf(value);
        if (existing >= 0) return existing;
        entries.Add(value);
        return entries.Count - 1;
    }

    private static (byte[] Offsets, byte[] Data) BuildTable(List<string> entries)
    {
        byte[] offsets = new byte[entries.Count * 4];
        var data = new List<byte>();
        for (int i = 0; i < entries.Count; i++)
        {
            // Each offset is relative to the start of its table's data, not to the start of the
            // image.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(offsets.AsSpan(i * 4), data.Count);
            // Latin-1 maps each char to one byte; chars above U+00FF cannot be represented and are
            // not written as themselves. Each entry is NUL-terminated, so "ab" takes 3 bytes.
            data.AddRange(System.Text.Encoding.Latin1.GetBytes(entries[i]));
            data.Add(0);
        }

        return (offsets, data.ToArray());
    }

    private static void Write(Span<byte> header, int offset, int value)
        => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[offset..], value);
}
