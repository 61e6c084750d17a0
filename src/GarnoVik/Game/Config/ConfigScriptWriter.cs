/*
 * Turns a GameConfig back into a script container: Write replays the settings as a sequence of
 * native calls in the order ConfigScript.Load expects, and Builder turns each call into bytecode.
 * While the code grows, Builder interns function names and symbol arguments into one table and
 * string arguments into another, and each gets the index of its first use. Finish then writes a
 * fixed 60-byte header, both tables with their pools, and the code, so Call must come first, then
 * End, then Finish.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace GarnoVik.Game.Config;

/// <summary>
/// Serializes a <see cref="GameConfig"/> back into the <c>config.qvm</c>
/// container <see cref="ConfigScript.Load"/> reads.
/// </summary>
public static class ConfigScriptWriter
{
    private const byte Brk = 0x00;
    private const byte Push = 0x02;        // Int32 immediate.
    private const byte PushB = 0x03;       // 8-bit signed immediate.
    private const byte PushW = 0x04;       // 16-bit signed LE immediate.
    private const byte PushF = 0x05;       // Single (IEEE 754 LE) immediate.
    private const byte PushSIB = 0x09;     // String table index.
    private const byte PushIIB = 0x0d;     // Symbol table index.
    private const byte Pop = 0x12;
    private const byte Bra = 0x14;         // Relative branch.
    private const byte CallOp = 0x18;

    /// <summary>Serializes <paramref name="config"/> into a fresh <c>config.qvm</c> container.</summary>
    public static byte[] Write(GameConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var builder = new Builder();

        // The globals go first. Load applies GOStart only after the whole run, so where it sits in
        // the script does not change the active index.
        builder.Call("GOStart", Number(config.ActiveIndex));
        builder.Call("GOContentControlPW", Text(config.ContentControlPassword));
        builder.Call("GOControlsVersion", Number(config.ControlsVersion));

        // Load drops any per-profile native that runs before the first GOPlayer, so each profile
        // opens with GOPlayer, and the calls after it fill in that profile.
        foreach (PlayerProfile profile in config.Profiles)
        {
            builder.Call("GOPlayer", Text(profile.Name));
            builder.Call("GOActiveMission", Number(profile.ActiveMission));
            builder.Call("GOInMouInv", Number(profile.InvertMouse ? 1 : 0));
            builder.Call("GOInMouSens", Real(profile.MouseSensitivity));

            // One GOInRemap per binding, in list order. Its three names go out as symbol-table
            // indices, which Load maps back to names through its interned tokens.
            foreach (InputBinding binding in profile.Bindings)
            {
                builder.Call("GOInRemap", Symbol(binding.Action), Symbol(binding.Device), Symbol(binding.Key));
            }

            builder.Call("GOGfxDisp", Number(profile.DisplayMode));
            builder.Call("GOGfxDevice", Text(profile.DeviceGuid));
            builder.Call("GOGfxGamma", Real(profile.Gamma));
            builder.Call("GOGfxPerformance", Number(profile.PerformanceFlags));
            builder.Call("GOGameLang", Number(profile.Language));
            builder.Call("GOGameDiff", Number(profile.Difficulty));
            builder.Call("GOIsBlood", Number(profile.BloodEnabled ? 1 : 0));
            builder.Call("GOSoundSpeech", Real(profile.SpeechVolume));
            builder.Call("GOSoundMusic", Real(profile.MusicVolume));
            builder.Call("GOSoundFX", Real(profile.SoundEffectsVolume));
        }

        builder.End();
        return builder.Finish();
    }

    /// <summary>
    /// The four factories fill only the field that their kind uses and zero the others. Emit reads
    /// only the field that matches Kind.
    /// </summary>
    private static Argument Number(int value) => new(ArgumentKind.Number, value, 0f, null);

    private static Argument Real(float value) => new(ArgumentKind.Real, 0, value, null);

    private static Argument Text(string? value) => new(ArgumentKind.Text, 0, 0f, value);

    private static Argument Symbol(string? name) => new(ArgumentKind.Symbol, 0, 0f, name);

    private readonly record struct Argument(
        ArgumentKind Kind,
        int Number,
        float Real,
        string? Name);

    private enum ArgumentKind
    {
        /// <summary>An integer literal, in the smallest push that fits.</summary>
        Number,

        /// <summary>A 32-bit float literal.</summary>
        Real,

        /// <summary>A string literal from the string table.</summary>
        Text,

        /// <summary>A name from the symbol table.</summary>
        Symbol,
    }

    /// <summary>
    /// Accumulates the code of every call and lays it out behind the
    /// header and the symbol and string tables.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// These three values are copied as they are into header fields 8, 52 and 56.
        /// </summary>
        private const int Version = 5;
        private const int StackSizeBytes = 2048;
        private const int MaxLocals = 256;

        private readonly List<byte> _code = [];
        private readonly List<string> _symbols = [];
        private readonly List<string> _strings = [];
        /// <summary>
        /// These maps give each name or string its position in the list beside it, so a repeated
        /// value reuses its first index.
        /// </summary>
        private readonly Dictionary<string, int> _symbolIndex = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _stringIndex = new(StringComparer.Ordinal);

        /// <summary>
        /// Emits a call to <paramref name="function"/>: its symbol, the call
        /// opcode and the argument count, one address word per argument,
        /// and a branch over the argument bodies that follow.
        /// </summary>
        public void Call(string function, params Argument[] arguments)
        {
            _code.Add(PushIIB);
            // Symbol indices must fit in one byte. The checked cast throws OverflowException once
            // a 257th distinct symbol is interned.
            _code.Add(checked((byte)InternSymbol(function)));
            _code.Add(CallOp);
            WriteInt32(_code, arguments.Length);

            // One address word per argument, patched with the offset of
            // that argument's body once it is laid out.
            int headerPlaceholder = _code.Count;
            for (int i = 0; i < arguments.Length; i++)
            {
                WriteInt32(_code, 0);
            }

            // The branch skips the argument bodies, so straight-line execution goes from the call
            // header to the Pop. For example, GOInRemap with three symbol arguments has 3 bodies
            // of 3 bytes each (PushIIB, index, Brk), so the branch distance is patched to 9.
            int branchPlaceholder = _code.Count;
            _code.Add(Bra);
            WriteInt32(_code, 0);

            int bodyStart = _code.Count;
            for (int i = 0; i < arguments.Length; i++)
            {
                PatchInt32(headerPlaceholder + (i * 4), _code.Count);
                Emit(arguments[i]);
                // Each argument body ends in its own BRK, so a body is a separate fragment that
                // its address word points to.
                _code.Add(Brk);
            }

            // The branch operand sits one byte past the Bra opcode. Its distance is counted from
            // the first byte after the branch instruction.
            PatchInt32(branchPlaceholder + 1, _code.Count - bodyStart);
            // This drops the value that the call leaves behind, and every native registered by
            // Load returns 1.
            _code.Add(Pop);
        }

        /// <summary>Terminates the code with a BRK.</summary>
        public void End()
        {
            _code.Add(Brk);
        }

        public byte[] Finish()
        {
            // Each call returns an offset table and passes out its pool. The offsets in a table
            // are relative to the start of its own pool.
            byte[] symbolTable = BuildTable(_symbols, out byte[] symbolPool);
            byte[] stringTable = BuildTable(_strings, out byte[] stringPool);

            // The header holds the 4-byte tag and fourteen Int32 fields: 4 + 14 × 4 = 60.
            const int HeaderSize = 60;
            int symbolTableOffset = HeaderSize;
            // The sections follow each other with no padding. For example, a single symbol
            // "GOStart" gives a 4-byte table at 60, an 8-byte pool at 64 and the string table at
            // 72.
            int symbolPoolOffset = symbolTableOffset + symbolTable.Length;
            int stringTableOffset = symbolPoolOffset + symbolPool.Length;
            int stringPoolOffset = stringTableOffset + stringTable.Length;
            int codeOffset = stringPoolOffset + stringPool.Length;

            var file = new byte[codeOffset + _code.Count];
            var span = file.AsSpan();
            "LOOP"u8.CopyTo(span);
            BinaryPrimitives.WriteInt32LittleEndian(span[4..], 8);
            BinaryPrimitives.WriteInt32LittleEndian(span[8..], Version);
            BinaryPrimitives.WriteInt32LittleEndian(span[12..], symbolTableOffset);
            BinaryPrimitives.WriteInt32LittleEndian(span[16..], symbolPoolOffset);
            BinaryPrimitives.WriteInt32LittleEndian(span[20..], symbolTable.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[24..], symbolPool.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[28..], stringTableOffset);
            BinaryPrimitives.WriteInt32LittleEndian(span[32..], stringPoolOffset);
            BinaryPrimitives.WriteInt32LittleEndian(span[36..], stringTable.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[40..], stringPool.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[44..], codeOffset);
            BinaryPrimitives.WriteInt32LittleEndian(span[48..], _code.Count);
            BinaryPrimitives.WriteInt32LittleEndian(span[52..], StackSizeBytes);
            BinaryPrimitives.WriteInt32LittleEndian(span[56..], MaxLocals);

            symbolTable.CopyTo(span[symbolTableOffset..]);
            symbolPool.CopyTo(span[symbolPoolOffset..]);
            stringTable.CopyTo(span[stringTableOffset..]);
            stringPool.CopyTo(span[stringPoolOffset..]);
            // The code is copied straight from the list's backing array without a second buffer.
            CollectionsMarshal.AsSpan(_code).CopyTo(span[codeOffset..]);

            return file;
        }

        private void Emit(Argument argument)
        {
            switch (argument.Kind)
            {
                case ArgumentKind.Number:
                    // The smallest immediate that holds the value.
                    const int Int8Min = sbyte.MinValue;
                    const int Int8Max = sbyte.MaxValue;
                    const int Int16Min = short.MinValue;
                    const int Int16Max = short.MaxValue;

                    // For example, -1 becomes PushB 0xFF, and 300 becomes PushW 0x2C 0x01. 70000
                    // is outside both ranges, so it takes the full Int32 Push.
                    if (argument.Number is >= Int8Min and <= Int8Max)
                    {
                        _code.Add(PushB);
                        // The casts through sbyte keep the two's-complement bits of negative
                        // values in the single operand byte.
                        _code.Add(unchecked((byte)(sbyte)argument.Number));
                    }
                    else if (argument.Number is >= Int16Min and <= Int16Max)
                    {
                        _code.Add(PushW);
                        var operand = new byte[2];
                        BinaryPrimitives.WriteInt16LittleEndian(operand, unchecked((short)argument.Number));
                        _code.AddRange(operand);
                    }
                    else
                    {
                        _code.Add(Push);
                        WriteInt32(_code, argument.Number);
                    }

                    break;

                case ArgumentKind.Real:
                    EmitReal(argument.Real);
                    break;

                case ArgumentKind.Text:
                    _code.Add(PushSIB);
                    // A null string is written as the empty string, so null comes back as "" when
                    // the file is read.
                    _code.Add(checked((byte)InternString(argument.Name ?? string.Empty)));
                    break;

                case ArgumentKind.Symbol:
                    _code.Add(PushIIB);
                    // A null name is interned as the empty symbol. Like string indices, it must
                    // fit in one byte.
                    _code.Add(checked((byte)InternSymbol(argument.Name ?? string.Empty)));
                    break;
            }
        }

        private void EmitReal(float value)
        {
            _code.Add(PushF);
            var operand = new byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(operand, value);
            _code.AddRange(operand);
        }

        private int InternSymbol(string name) => Intern(_symbols, _symbolIndex, name);

        private int InternString(string value) => Intern(_strings, _stringIndex, value);

        /// <summary>
        /// The lists are append-only, so indices keep the order of first use and an index never
        /// changes once given out.
        /// </summary>
        private static int Intern(List<string> pool, Dictionary<string, int> index, string value)
        {
            if (index.TryGetValue(value, out int existing))
            {
                return existing;
            }

            int token = pool.Count;
            index[value] = token;
            pool.Add(value);
            return token;
        }

        /// <summary>
        /// One Int32 pool offset per name, and a pool holding each name's
        /// Latin-1 bytes followed by a terminating <c>\0</c>.
        /// </summary>
        private static byte[] BuildTable(List<string> names, out byte[] pool)
        {
            var table = new byte[names.Count * 4];
            var data = new List<byte>();
            for (int i = 0; i < names.Count; i++)
            {
                // Each entry is the pool length before that name is appended. For example,
                // "GOStart" then "GOPlayer" gives the offsets 0 and 8, because of the 7 bytes plus
                // the terminator.
                BinaryPrimitives.WriteInt32LittleEndian(table.AsSpan(i * 4), data.Count);
                data.AddRange(Encoding.Latin1.GetBytes(names[i]));
                data.Add(0);
            }

            pool = data.ToArray();
            return table;
        }

        private static void WriteInt32(List<byte> code, int value)
        {
            var operand = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(operand, value);
            code.AddRange(operand);
        }

        private void PatchInt32(int offset, int value)
        {
            // This overwrites four existing bytes in place through the list's backing span. Count
            // does not change, so offset + 4 must already lie within the code written so far.
            BinaryPrimitives.WriteInt32LittleEndian(CollectionsMarshal.AsSpan(_code)[offset..], value);
        }
    }
}
