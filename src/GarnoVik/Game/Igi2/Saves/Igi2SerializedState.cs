using System.Globalization;
using System.Numerics;
using System.Text;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Rendering;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Igi2.Scripting;
using GarnoVik.Game.Igi2.World;

namespace GarnoVik.Game.Igi2.Saves;

/// <summary>
/// The save game state of a task.
/// </summary>
public interface IIgi2Serialized
{
    /// <summary>Adds the current state to the writer</summary>
    void WriteState(Igi2StateWriter writer);

    /// <summary>Restores a state previously written by <see cref="WriteState"/></summary>
    void ReadState(Igi2StateReader reader);

    /// <summary>Whether this part is saved in the parent's part rather than its own.</summary>
    bool IsSavedWithParent => false;

    /// <summary>The other parts saved with this one, in file order. Empty when there are none.</summary>
    IReadOnlyList<Igi2SerializedPart> SerializedParts => [];
}

/// <summary>
/// One part of a saved task: its type name and its state.
/// </summary>
/// <param name="TypeName">The type name of the part</param>
/// <param name="State">The state to write or restore</param>
public sealed record Igi2SerializedPart(string TypeName, IIgi2Serialized State);

/// <summary>
/// The writer of a task's saved state, one script function call accumulating its arguments.
/// </summary>
public sealed partial class Igi2StateWriter
{
    private readonly Func<GameTask, string>? _taskReference;
    private readonly StringBuilder _text = new();

    /// <summary>Initializes the writer</summary>
    /// <param name="taskReference">The script arguments of a referenced task, or null when
    /// the level has none</param>
    public Igi2StateWriter(Func<GameTask, string>? taskReference = null) => _taskReference = taskReference;

    /// <summary>The finished state, script arguments each preceded by a comma</summary>
    public string Arguments => _text.ToString();

    /// <summary>A boolean, written as TRUE or FALSE</summary>
    public void Bool(bool value) => Add(value ? "TRUE" : "FALSE");

    /// <summary>An integer</summary>
    public void Int(int value) => Add(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>A scalar, in full precision</summary>
    public void Real(float value) => Add(Format(value));

    /// <summary>A scalar of double precision, in full precision</summary>
    public void Real64(double value) => Add(Format(value));

    /// <summary>A vector</summary>
    public void Real3(Vector3f value)
    {
        // Components are written in X, Y, Z order. Igi2StateReader.Real3 reads them back
        // positionally in that same order.
        Real(value.X);
        Real(value.Y);
        Real(value.Z);
    }

    /// <summary>A vector of double precision</summary>
    public void Real64x3(Vector3d value)
    {
        Real64(value.X);
        Real64(value.Y);
        Real64(value.Z);
    }

    /// <summary>A pose matrix, written as its three angles</summary>
    public void Real9(IReadOnlyList<float> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        (float hx, float hy, float hz) = Igi2Pose.Angles(value);
        // Only three angles are stored, not the nine matrix entries. Igi2StateReader.Real9
        // rebuilds the matrix from these angles.
        Real(hx);
        Real(hy);
        Real(hz);
    }

    /// <summary>A rotation, its four components followed by a zero</summary>
    public void Quaternion(Quaternion32 value)
    {
        Real(value.X);
        Real(value.Y);
        Real(value.Z);
        Real(value.W);
        // The trailing zero takes up one argument position. Igi2StateReader.Quaternion reads it
        // and discards it, so the two sides stay in step.
        Int(0);
    }

    /// <summary>A text value, escaped between quote marks</summary>
    public void Text(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var quoted = new StringBuilder("\"");
        foreach (char c in value)
        {
            // Only tab, newline, carriage return, the quote mark and the backslash are escaped.
            // Every other char, including other control characters, is written as it is.
            quoted.Append(c switch
            {
                '\t' => "\\t",
                '\n' => "\\n",
                '\r' => "\\r",
                '\"' => "\\\"",
                '\\' => "\\\\",
                _ => c.ToString(),
            });
        }
        Add(quoted.Append('\"').ToString());
    }

    /// <summary>An array of scalars, packed as bytes so it keeps its exact values</summary>
    public void Array(ReadOnlySpan<float> values)
    {
        // Values are packed with BitConverter in machine byte order. This is little-endian on the
        // usual .NET platforms, and FloatArray reads it back the same way.
        var bytes = new byte[values.Length * sizeof(float)];
        for (int i = 0; i < values.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * sizeof(float)), values[i]);
        }
        Array(bytes);
    }

    /// <summary>An array of integers, packed as bytes</summary>
    public void Array(ReadOnlySpan<int> values)
    {
        var bytes = new byte[values.Length * sizeof(int)];
        for (int i = 0; i < values.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * sizeof(int)), values[i]);
        }
        Array(bytes);
    }

    /// <summary>A reference to another task of the running tree, or -1 when there is none</summary>
    public void TaskReference(GameTask? task) => Add(task is not null && _taskReference is not null ? _taskReference(task) : "-1");

    /// <summary>A list of values, written count first with one per call</summary>
    public void List<T>(IReadOnlyCollection<T> items, Action<Igi2StateWriter, T> write)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(write);
        // The count comes first so Igi2StateReader.List knows how many items to read. Each item
        // may take any number of arguments.
        Int(items.Count);
        foreach (T item in items)
        {
            write(this, item);
        }
    }

    /// <summary>Formats a real in full precision, with a signed exponent of at least three digits</summary>
    /// <param name="value">The value to format</param>
    public static string Format(double value)
    {
        // G20 gives enough digits to round-trip both float and double. Formatting a float through
        // this double overload keeps the widened value exactly.
        string text = value.ToString("G20", CultureInfo.InvariantCulture);
        int marker = text.IndexOf('E', StringComparison.Ordinal);
        if (marker < 0)
        {
            return text;
        }
        string mantissa = text[..marker];
        string exponent = text[(marker + 1)..];
        // An exponent is padded to three digits with an explicit sign. For example, 1E-05 becomes
        // 1E-005 and 1E+20 becomes 1E+020. Text without an E is returned unchanged.
        char sign = exponent[0] is '+' or '-' ? exponent[0] : '+';
        string digits = exponent.TrimStart('-', '+').PadLeft(3, '0');
        return $"{mantissa}E{sign}{digits}";
    }

    /// <summary>
    /// Every argument, including the first, gets a leading comma and space. The result can
    /// therefore be appended directly after other leading arguments of the call.
    /// </summary>
    private void Add(string argument) => _text.Append(", ").Append(argument);
}

/// <summary>
/// The reader of a task's saved state: one script function call whose arguments are read in
/// order. Reads past the end are tolerated, a save written before a value was added keeps the
/// value's default.
/// </summary>
public sealed class Igi2StateReader
{
    private readonly Igi2ScriptCall _call;
    private readonly Func<Igi2StateReader, GameTask?>? _taskReference;

    /// <summary>Initializes the reader at its first argument</summary>
    /// <param name="call">The script function call holding the state</param>
    /// <param name="next">The index of the state's first argument</param>
    /// <param name="taskReference">Resolves a task reference, or null when the level has none</param>
    public Igi2StateReader(Igi2ScriptCall call, int next, Func<Igi2StateReader, GameTask?>? taskReference = null)
    {
        _call = call ?? throw new ArgumentNullException(nameof(call));
        Next = next;
        _taskReference = taskReference;
    }

    /// <summary>The index of the argument the next read takes</summary>
    public int Next { get; private set; }

    /// <summary>Whether every argument has been read</summary>
    public bool IsAtEnd => Next >= _call.Count;

    /// <summary>A boolean: any integer other than zero is true</summary>
    public bool Bool() => Int() != 0;

    /// <summary>An integer, zero once past the end</summary>
    public int Int() => !IsAtEnd ? _call.GetInt32(Next++) : Skip(0);

    /// <summary>A scalar, zero once past the end</summary>
    public float Real() => !IsAtEnd ? _call.GetSingle(Next++) : Skip(0f);

    /// <summary>A scalar of double precision, zero once past the end</summary>
    public double Real64() => !IsAtEnd ? _call.GetReal(Next++) : Skip(0d);

    /// <summary>A vector</summary>
    public Vector3f Real3() => new(Real(), Real(), Real());

    /// <summary>A vector of double precision</summary>
    public Vector3d Real64x3() => new(Real64(), Real64(), Real64());

    /// <summary>A pose matrix, rebuilt from its three saved angles</summary>
    public float[] Real9() => EngineEuler.Rotation(Real(), Real(), Real());

    /// <summary>A rotation, its four components followed by a value that is skipped</summary>
    public Quaternion32 Quaternion()
    {
        float x = Real();
        float y = Real();
        float z = Real();
        float w = Real();
        // This read consumes the trailing zero that Igi2StateWriter.Quaternion writes after the
        // four components.
        Int();
        return new Quaternion32(x, y, z, w);
    }

    /// <summary>A text value, empty once past the end</summary>
    public string Text() => !IsAtEnd ? _call.GetText(Next++) : Skip(string.Empty);

    /// <summary>An array of bytes: a count of packed words, a count of single bytes, then the values</summary>
    public byte[] Array()
    {
        int count = Int();
        int bytes = Int();
        // Both counts are clamped to the arguments that are actually left. A corrupt count cannot
        // allocate a huge array or read past the end of the call.
        int remaining = Math.Max(_call.Count - Next, 0);
        count = Math.Clamp(count, 0, remaining);
        bytes = Math.Clamp(bytes, 0, remaining - count);
        var data = new byte[count * sizeof(int) + bytes];
        for (int i = 0; i < count; ++i)
        {
            uint packed = (uint)Int();
            // Each packed word is unpacked with its most significant byte first, into four
            // consecutive bytes.
            data[i * sizeof(int)] = (byte)(packed >> 24);
            data[i * sizeof(int) + 1] = (byte)(packed >> 16);
            data[i * sizeof(int) + 2] = (byte)(packed >> 8);
            data[i * sizeof(int) + 3] = (byte)packed;
        }
        for (int i = 0; i < bytes; ++i)
        {
            data[count * sizeof(int) + i] = (byte)Int();
        }
        return data;
    }

    /// <summary>An array of scalars, read back from its packed bytes</summary>
    public float[] FloatArray()
    {
        byte[] data = Array();
        var values = new float[data.Length / sizeof(float)];
        for (int i = 0; i < values.Length; ++i)
        {
            values[i] = BitConverter.ToSingle(data, i * sizeof(float));
        }
        return values;
    }

    /// <summary>An array of integers, read back from its packed bytes</summary>
    public int[] IntArray()
    {
        byte[] data = Array();
        var values = new int[data.Length / sizeof(int)];
        for (int i = 0; i < values.Length; ++i)
        {
            values[i] = BitConverter.ToInt32(data, i * sizeof(int));
        }
        return values;
    }

    /// <summary>A reference to another task of the tree, or null when there is none or past the end of the state</summary>
    public GameTask? TaskReference()
    {
        if (IsAtEnd)
        {
            return null;
        }
        // The text check is done first. Either -1 form consumes the argument, and for any other
        // value the resolver must advance Next itself.
        if (_call.GetText(Next) == "-1" || _call.GetInt32(Next) == -1)
        {
            ++Next;
            return null;
        }
        // With no resolver, Next is not advanced. The reference argument is left for the following
        // read.
        return _taskReference?.Invoke(this);
    }

    /// <summary>A list of values, in the order written</summary>
    public List<T> List<T>(Func<Igi2StateReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        int count = Int();
        // The clamp limits only the initial capacity. The loop still stops at the end of the call,
        // so a count larger than the data returns fewer items.
        var items = new List<T>(Math.Clamp(count, 0, Math.Max(_call.Count - Next, 0)));
        for (int i = 0; i < count && !IsAtEnd; ++i)
        {
            items.Add(read(this));
        }
        return items;
    }

    private T Skip<T>(T value)
    {
        // Next advances even past the end. This keeps IsAtEnd true, and the position stays
        // consistent with the number of reads made.
        ++Next;
        return value;
    }
}
