using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>Builds the argument list of one state-changed call.</summary>
public sealed partial class StateWriter
{
    private readonly StringBuilder _text = new();
    private readonly Func<GameTask, string>? _taskReference;

    public StateWriter(Func<GameTask, string>? taskReference = null)
    {
        _taskReference = taskReference;
    }

    /// <summary>The arguments written so far.</summary>
    public string Arguments => _text.ToString();

    public void Bool(bool value) => Add(value ? "TRUE" : "FALSE");
    public void Int(int value) => Add(value.ToString(CultureInfo.InvariantCulture));
    public void Real(float value) => Add(Format(value));
    public void Real64(double value) => Add(Format(value));
    public void Real3(Vector3f value)
    {
        Real(value.X);
        Real(value.Y);
        Real(value.Z);
    }

    public void Real64x3(Vector3d value)
    {
        Real64(value.X);
        Real64(value.Y);
        Real64(value.Z);
    }

    /// <summary>The rotation as the three angles a save keeps.</summary>
    public void Real9(IReadOnlyList<float> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        (float heading, float pitch, float roll) = EngineEuler.Angles(value);
        Real(heading);
        Real(pitch);
        Real(roll);
    }

    /// <summary>A quaternion as its four reals and the unused int.</summary>
    public void Quaternion(Quaternion32 value)
    {
        Real(value.X);
        Real(value.Y);
        Real(value.Z);
        Real(value.W);
        // A placeholder int keeps five arguments; the reader reads it and throws it away.
        Int(0);
    }

    public void Text(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Quotes and backslashes are escaped so the reader can tell where the string ends.
        var quoted = new StringBuilder("\"");
        foreach (char c in value)
        {
            quoted.Append(c switch
            {
                '\t' => "\\t",
                '\n' => "\\n",
                '\r' => "\\r",
                '"' => "\\\"",
                '\\' => "\\\\",
                _ => c.ToString()
            });
        }

        Add(quoted.Append('"').ToString());
    }

    /// <summary>A float array written as its bytes.</summary>
    public void Array(ReadOnlySpan<float> values)
    {
        // Four bytes per element in the platform's byte order, handed to the byte overload.
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), values[i]);
        }
        Array(bytes);
    }

    /// <summary>An int array written as its bytes.</summary>
    public void Array(ReadOnlySpan<int> values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), values[i]);
        }
        Array(bytes);
    }

    /// <summary>
    /// A byte array as a count of words and a count of bytes, then the words high byte first and
    /// the remaining bytes, the layout <see cref="StateReader.Array"/> reads.
    /// </summary>
    public void Array(ReadOnlySpan<byte> bytes)
    {
        int words = bytes.Length / 4;
        int rest = bytes.Length - words * 4;
        Int(words);
        Int(rest);
        for (int i = 0; i < words; i++)
        {
            // Bytes 1, 2, 3, 4 give the word 0x01020304.
            Int((bytes[i * 4] << 24) | (bytes[i * 4 + 1] << 16) | (bytes[i * 4 + 2] << 8) | bytes[i * 4 + 3]);
        }
        for (int i = 0; i < rest; i++)
        {
            Int(bytes[words * 4 + i]);
        }
    }

    /// <summary>A task by its index in the saved tree, -1 for none.</summary>
    public void TaskReference(GameTask? task) =>
        Add(task is not null && _taskReference is not null ? _taskReference(task) : "-1");

    /// <summary>A counted list: the count, then each element through its own calls.</summary>
    public void List<T>(IReadOnlyCollection<T> items, Action<StateWriter, T> write)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(write);

        Int(items.Count);
        foreach (T item in items)
        {
            write(this, item);
        }
    }

    /// <summary>
    /// A number with 20 significant digits, its exponent, if any, signed and at least three digits long.
    /// </summary>
    public static string Format(double value)
    {
        // G20 keeps enough digits that a double reads back unchanged.
        string invariant = value.ToString("G20", CultureInfo.InvariantCulture);
        int exponent = invariant.IndexOf('E', StringComparison.Ordinal);
        if (exponent < 0)
        {
            return invariant;
        }

        string mantissa = invariant[..exponent];
        string exponentText = invariant[(exponent + 1)..];
        // The sign is always written and the digits padded to three; 1E-05 becomes 1E-005.
        char sign = exponentText[0] is '-' or '+' ? exponentText[0] : '+';
        string digits = exponentText.TrimStart('-', '+').PadLeft(3, '0');

        return $"{mantissa}E{sign}{digits}";
    }

    private void Add(string argument)
    {
        // Every argument, the first included, starts with ", ", so the text is meant to follow an
        // existing argument.
        _text.Append(", ").Append(argument);
    }
}
