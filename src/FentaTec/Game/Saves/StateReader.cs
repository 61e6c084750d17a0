using System;
using System.Collections.Generic;

using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Saves;

/// <summary>Walks the arguments of one state-changed call.</summary>
public sealed class StateReader
{
    private readonly ISaveArguments _call;
    private readonly Func<StateReader, GameTask?>? _taskReference;

    public StateReader(ISaveArguments call, int next, Func<StateReader, GameTask?>? taskReference = null)
    {
        _call = call ?? throw new ArgumentNullException(nameof(call));
        Next = next;
        _taskReference = taskReference;
    }

    /// <summary>The number of the next argument to read.</summary>
    public int Next { get; private set; }

    /// <summary>Whether every argument has been read.</summary>
    public bool IsAtEnd => Next >= _call.Count;

    /// <summary>How many arguments are left to read.</summary>
    internal int Remaining => Math.Max(_call.Count - Next, 0);

    /// <summary>
    /// Any non-zero int reads as true.
    /// </summary>
    public bool Bool() => Int() != 0;
    /// <summary>
    /// Reading past the end still moves Next on and gives the default, so Next can go past Count.
    /// </summary>
    public int Int() => IsAtEnd ? Skip(0) : _call.GetInt32(Next++);
    public float Real() => IsAtEnd ? Skip(0f) : (float)_call.GetReal(Next++);
    public double Real64() => IsAtEnd ? Skip(0d) : _call.GetReal(Next++);
    public Vector3f Real3() => new(Real(), Real(), Real());
    public Vector3d Real64x3() => new(Real64(), Real64(), Real64());

    /// <summary>The rotation, rebuilt from the three angles the file keeps.</summary>
    public float[] Real9()
    {
        // The three angles are evaluated left to right, the same order the writer puts them in.
        return EngineEuler.Rotation(Real(), Real(), Real());
    }

    /// <summary>A quaternion's four reals, then the always-zero int.</summary>
    public Quaternion32 Quaternion()
    {
        var quaternion = new Quaternion32(Real(), Real(), Real(), Real());
        Int();
        return quaternion;
    }

    public string Text() => IsAtEnd ? Skip(string.Empty) : _call.GetText(Next++);

    /// <summary>
    /// A byte array saved as a count of words and a count of bytes, then the words high byte first
    /// and the remaining bytes.
    /// </summary>
    public byte[] Array()
    {
        int words = Int();
        int bytes = Int();
        // Both counts are clamped to the arguments left, so a bad header cannot allocate past what
        // can be read.
        words = Math.Clamp(words, 0, Remaining);
        bytes = Math.Clamp(bytes, 0, Remaining - words);
        var result = new byte[words * 4 + bytes];
        for (int i = 0; i < words; i++)
        {
            uint word = (uint)Int();
            // Words are split high byte first, so a word of 0x01020304 gives bytes 1, 2, 3, 4.
            result[i * 4] = (byte)(word >> 24);
            result[i * 4 + 1] = (byte)(word >> 16);
            result[i * 4 + 2] = (byte)(word >> 8);
            result[i * 4 + 3] = (byte)word;
        }
        for (int i = 0; i < bytes; i++)
        {
            result[words * 4 + i] = (byte)Int();
        }
        return result;
    }

    /// <summary>A float array, read back out of the saved bytes.</summary>
    public float[] FloatArray()
    {
        byte[] bytes = Array();
        // Trailing bytes that do not fill four are dropped.
        var result = new float[bytes.Length / 4];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = BitConverter.ToSingle(bytes, i * 4);
        }
        return result;
    }

    /// <summary>An int array, read back out of the saved bytes.</summary>
    public int[] IntArray()
    {
        byte[] bytes = Array();
        var result = new int[bytes.Length / 4];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = BitConverter.ToInt32(bytes, i * 4);
        }
        return result;
    }

    /// <summary>A task reference, -1 being none.</summary>
    public GameTask? TaskReference()
    {
        if (IsAtEnd)
        {
            return null;
        }

        // The argument is checked both as text and as an int, so -1 means none in either form.
        if (_call.GetText(Next) == "-1" || _call.GetInt32(Next) == -1)
        {
            Next++;
            return null;
        }

        // Without a reference callback the argument is passed over and no task is given.
        if (_taskReference is null)
        {
            Next++;
            return null;
        }
        return _taskReference(this);
    }

    /// <summary>A counted list: the count, then each element read through its own calls.</summary>
    public List<T> List<T>(Func<StateReader, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        int count = Int();
        // Capacity is capped at the arguments left; the loop also stops at the end whatever the
        // count says.
        var result = new List<T>(Math.Min(Math.Max(count, 0), Remaining));
        for (int i = 0; i < count && !IsAtEnd; i++)
        {
            result.Add(read(this));
        }
        return result;
    }

    /// <summary>A past-the-end read moves on and keeps the default.</summary>
    private T Skip<T>(T value)
    {
        Next++;
        return value;
    }
}
