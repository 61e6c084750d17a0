/*
 * Packs squad action state into a flat list of 32-bit words and reads it back in the same order
 * through a cursor; floats are stored as their raw bits, doubles as two words, and reading past
 * the end yields zeros instead of failing.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>Saved-game squad action words, typed to the original extra-state channels.</summary>
public sealed class Igi2AiSquadWords
{
    private readonly List<int> _words;
    private int _next;

    public Igi2AiSquadWords() => _words = new List<int>();

    public Igi2AiSquadWords(IEnumerable<int> words) => _words = words.ToList();

    public IReadOnlyList<int> Words => _words;
    public bool IsAtEnd => _next >= _words.Count;

    public void Add(int value) => _words.Add(value);
    public void Add(float value) => _words.Add(BitConverter.SingleToInt32Bits(value));

    /// <summary>
    /// Low word first: 1.0 has bits 0x3FF0000000000000, stored as 0 then 0x3FF00000.
    /// </summary>
    public void Add(double value)
    {
        long bits = BitConverter.DoubleToInt64Bits(value);
        _words.Add((int)bits);
        _words.Add((int)(bits >> 32));
    }

    public void Add(Vector3f value)
    {
        Add(value.X);
        Add(value.Y);
        Add(value.Z);
    }

    public void Add(Vector3d value)
    {
        Add(value.X);
        Add(value.Y);
        Add(value.Z);
    }

    public int Int() => IsAtEnd ? 0 : _words[_next++];
    public float Single() => BitConverter.Int32BitsToSingle(Int());

    public double Double()
    {
        // Cast to uint so a low word with its top bit set is not sign-extended over the high half.
        uint low = unchecked((uint)Int());
        uint high = unchecked((uint)Int());
        return BitConverter.Int64BitsToDouble(unchecked((long)(((ulong)high << 32) | low)));
    }

    public Vector3f Single3() => new(Single(), Single(), Single());
    public Vector3d Double3() => new(Double(), Double(), Double());
}
