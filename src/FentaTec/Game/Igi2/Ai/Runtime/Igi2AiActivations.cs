using System.Collections.Generic;

namespace FentaTec.Game.Igi2.Ai.Runtime;

/// <summary>
/// The small reference-tracking utility the AI uses for sectors and seats (<c>sub_4ECE20</c>
/// family): marking an entry records which AI holds it, and checking walks those marks.
/// </summary>
public sealed class Igi2AiActivations
{
    /// <summary>
    /// A thing may appear several times, once per Mark call, so references are counted per entry.
    /// </summary>
    private readonly List<(object Thing, Igi2HumanAi Holder)> _entries = new();

    /// <summary><c>sub_4ECE20</c>: is there any live reference to this thing?</summary>
    public bool IsInUse(object thing) => _entries.Exists(e => e.Thing == thing);

    /// <summary><c>sub_4ECE70</c>: record that <paramref name="holder"/> references the thing.</summary>
    public object Mark(object thing, Igi2HumanAi holder)
    {
        // Duplicates are kept on purpose; each Mark needs a matching Release.
        _entries.Add((thing, holder));
        return thing;
    }

    /// <summary><c>sub_4ECE50</c>: drop one reference entry.</summary>
    public void Release(object entry)
    {
        // Only the first matching entry is removed, so a thing marked twice stays in use after one
        // Release.
        int index = _entries.FindIndex(e => e.Thing == entry);
        if (index >= 0)
            _entries.RemoveAt(index);
    }

    /// <summary><c>sub_4ECCD0</c>: drop all references held by one AI.</summary>
    public void Release(Igi2HumanAi holder) => _entries.RemoveAll(e => ReferenceEquals(e.Holder, holder));

    public void Clear() => _entries.Clear();
}
