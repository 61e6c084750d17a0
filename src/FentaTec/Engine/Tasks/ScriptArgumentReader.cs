using FentaTec.Core.Numerics;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Engine.Tasks;

/// <summary>
/// Reads the QVM arguments of a script-built task, one typed value at a time, starting after the
/// implicit created-task arguments.
/// </summary>
/// <remarks>
/// A read past the end of the argument list still advances <see cref="Position"/> and yields the
/// type's default value.
/// </remarks>
public sealed class ScriptArgumentReader
{
    private readonly QvmCallContext _call;

    /// <summary>The first argument that follows the three implicit created-task arguments.</summary>
    public const int FirstParameterArgument = 3;

    public ScriptArgumentReader(QvmCallContext call, int position = FirstParameterArgument)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentOutOfRangeException.ThrowIfNegative(position);

        _call = call;
        Position = position;
    }

    /// <summary>The argument the next read will take.</summary>
    public int Position { get; private set; }

    /// <summary>The script call's total argument count, including the three implicit arguments.</summary>
    public int ArgumentCount => _call.ArgumentCount;

    /// <summary>Arguments not yet read.</summary>
    public int Remaining => Math.Max(0, _call.ArgumentCount - Position);

    public int ReadInt32()
    {
        if (!Take(1))
        {
            return 0;
        }

        // Take has already advanced Position, so the argument just consumed is at Position - 1.
        return _call.GetInt32(Position - 1);
    }

    /// <summary>Narrows an Int32-wide script value; how an Int16 member is filled.</summary>
    public short ReadInt16() => (short)ReadInt32();

    /// <summary>A <c>bool8</c>: any non-zero low byte holds a flag.</summary>
    public bool ReadBool8() => (byte)ReadInt32() != 0;

    /// <summary>Reads one Real32 QVM slot.</summary>
    public float ReadReal32()
    {
        if (!Take(1))
        {
            return 0f;
        }

        return _call.GetSingle(Position - 1);
    }

    /// <summary>Reads a 64-bit real as one Real32 QVM slot, widened.</summary>
    public double ReadReal64() => ReadReal32();

    /// <summary>The three components of a Real32×3 value, x y z in argument order.</summary>
    public Vector3f ReadReal32x3()
    {
        float x = ReadReal32();
        float y = ReadReal32();
        float z = ReadReal32();
        return new Vector3f(x, y, z);
    }

    public Vector3d ReadReal64x3()
    {
        double x = ReadReal64();
        double y = ReadReal64();
        double z = ReadReal64();
        return new Vector3d(x, y, z);
    }

    /// <summary>
    /// Consumes only three slots, matching the argument count of 3 that the type table gives
    /// Real32x9.
    /// </summary>
    public Vector3f ReadReal32x9() => ReadReal32x3();

    public Quaternion32 ReadQuat32()
    {
        // Takes the angle already halved and returns its sine and cosine.
        static (double sin, double cos) HalfRotation(double r) => (Math.Sin(r), Math.Cos(r));

        // Three angles in argument order h, p, b, each halved for the quaternion product. All
        // zeros give (0, 0, 0, 1).
        double h = ReadReal32() * 0.5;
        double p = ReadReal32() * 0.5;
        double b = ReadReal32() * 0.5;
        (double sh, double ch) = HalfRotation(h);
        (double sp, double cp) = HalfRotation(p);
        (double sb, double cb) = HalfRotation(b);
        double chsp = ch * sp, shcp = sh * cp, chcp = ch * cp, shsp = sh * sp;

        return new Quaternion32(
            (float)(shcp * cb - chsp * sb),
            (float)(chsp * cb + shcp * sb),
            (float)(chcp * sb - shsp * cb),
            (float)(chcp * cb + shsp * sb));
    }

    public string ReadString()
    {
        if (!Take(1))
        {
            return string.Empty;
        }

        return _call.GetString(Position - 1);
    }

    /// <summary>The eleven Real32 values of a <c>GraphEnvelope</c>.</summary>
    public float[] ReadGraphEnvelope()
    {
        var values = new float[11];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = ReadReal32();
        }

        return values;
    }

    /// <summary>
    /// An <c>AnimData</c> transition list: an Int32 entry count, then per entry an animation-state
    /// index and a Real32 value, which is truncated to a whole number for state 32.
    /// </summary>
    public AnimDataEntry[] ReadAnimData()
    {
        int count = ReadInt32();
        // A zero or negative count yields no entries and reads nothing more.
        if (count <= 0)
        {
            return [];
        }

        var entries = new AnimDataEntry[count];
        for (int i = 0; i < count; i++)
        {
            // Only the low byte of the state is kept, sign-extended, so 0xFF reads as -1.
            int state = (sbyte)ReadInt32();
            float value = ReadReal32();
            // State 32 drops the fraction: 2.9 is stored as 2.
            entries[i] = new AnimDataEntry(state, state == 32 ? (int)value : value);
        }

        return entries;
    }

    /// <summary>The three Real32 values of a <c>Graph</c>.</summary>
    public float[] ReadGraph()
    {
        var values = new float[3];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = ReadReal32();
        }

        return values;
    }

    /// <summary>Skips an argument this reader does not yet interpret, e.g. a reserved script field.</summary>
    public void Skip(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        // Position may move past ArgumentCount; later reads then return default values and
        // Remaining clamps to zero.
        Position += count;
    }

    public override string ToString() => $"arg {Position}/{_call.ArgumentCount}";

    private bool Take(int count)
    {
        // Advances even on failure, so a short argument list still shifts every later read by the
        // same count.
        bool available = Position + count <= _call.ArgumentCount;
        Position += count;
        return available;
    }
}
