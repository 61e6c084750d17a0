namespace FentaTec.Net;

/// <summary>A fixed array of slots reached by a sequence number, with the number that put the
/// occupant there; a sequence sixty-five thousand numbers on looks identical, so this is how
/// late datagrams are found rather than mistaken for new ones. The size has to divide the
/// whole range for the slot to survive the wrap.</summary>
public sealed class SequenceBuffer<T>
{
    /// <summary>
    /// uint.MaxValue marks a free slot because no ushort sequence can equal it, so sequence zero is
    /// never mistaken for an empty slot.
    /// </summary>
    const uint Empty = uint.MaxValue;

    readonly T[] _entries;
    readonly uint[] _sequences;

    public SequenceBuffer(int size)
    {
        // 65536 % size == 0 keeps slot = sequence % size continuous across the wrap; with size
        // 1024, 65535 lands in slot 1023 and 0 lands in slot 0.
        if (size is <= 0 or > 1 << 16 || (1 << 16) % size != 0)
            throw new ArgumentOutOfRangeException(nameof(size), size, "The size must divide 65536.");
        _entries = new T[size];
        _sequences = new uint[size];
        // Every slot starts free, so Contains and TryGet report false until something is inserted.
        Array.Fill(_sequences, Empty);
    }

    public int Size => _entries.Length;

    /// <summary>
    /// Overwrites whatever held the slot, including an older sequence that mapped to it, without
    /// reporting it.
    /// </summary>
    public void Insert(ushort sequence, T value)
    {
        var slot = sequence % _entries.Length;
        _sequences[slot] = sequence;
        _entries[slot] = value;
    }

    public void Remove(ushort sequence)
    {
        var slot = sequence % _entries.Length;
        // Only clears the slot if it still holds this exact sequence, so removing a stale number
        // never evicts a newer occupant.
        if (_sequences[slot] == sequence)
        {
            _sequences[slot] = Empty;
            // Dropping the reference lets a removed value be collected rather than pinned by the
            // buffer.
            _entries[slot] = default!;
        }
    }

    public bool Contains(ushort sequence) => _sequences[sequence % _entries.Length] == sequence;

    public bool TryGet(ushort sequence, out T value)
    {
        var slot = sequence % _entries.Length;
        if (_sequences[slot] == sequence)
        {
            value = _entries[slot]!;
            return true;
        }
        value = default!;
        return false;
    }

    public void Clear()
    {
        Array.Fill(_sequences, Empty);
        Array.Clear(_entries);
    }
}

/// <summary>Sequence numbers wrap; only the half of the circle a number sits within is called
/// newer, so acknowledgements and duplicates are still known after a wrap.</summary>
public static class SequenceMath
{
    /// <summary>
    /// Exactly half the circle apart counts as newer when a &gt; b; IsNewer(2, 65534) is true
    /// because b - a is 65532, over 32768.
    /// </summary>
    public static bool IsNewer(ushort a, ushort b) =>
        a > b ? a - b <= 1 << 15 : b - a > 1 << 15;

    /// <summary>How far <paramref name="a"/> is ahead of <paramref name="b"/>, taken the short
    /// way, so across a wrap the distance is small rather than sixty-five thousand.</summary>
    public static int Distance(ushort a, ushort b) => (short)(a - b);
}
