/*
 * Records commands into an array that doubles when full; Reset clears only the used prefix and
 * keeps the capacity.
 */
using System;

namespace FentaTec.Rendering.OpenGL;

/// <summary>
/// A growable buffer of commands, reset and refilled.
/// </summary>
internal sealed class GlCommandList
{
    private GlCommand[] _items = new GlCommand[64];

    public int Count { get; private set; }

    public void Reset()
    {
        Array.Clear(_items, 0, Count);
        Count = 0;
    }

    public void Add(in GlCommand command)
    {
        if (Count == _items.Length) Array.Resize(ref _items, _items.Length * 2);
        _items[Count++] = command;
    }

    /// <summary>
    /// The span views the live array, so a later Reset or resizing Add leaves it stale.
    /// </summary>
    public ReadOnlySpan<GlCommand> Items => _items.AsSpan(0, Count);
}
