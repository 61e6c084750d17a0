namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// One keyframing record: a value at a tick. <see cref="IsReal"/> lets one track flip between
/// signed and real encoding per key rather than per track.
/// </summary>
public sealed class AnimKey
{
    /// <summary>Tick within that animation iteration, relative to the track's start.</summary>
    public int Tick { get; set; }

    /// <summary>The channel the key drives.</summary>
    public int Channel { get; set; }

    /// <summary>The key's value: a signed int range, or a real when
    /// <see cref="IsReal"/>.</summary>
    public double Value { get; set; }

    /// <summary>True when the value is stored/read as a real (4 bytes) instead of a signed int.</summary>
    public bool IsReal { get; set; }

    /// <summary>
    /// Waits the tool placed before this key that no segment demanded — its own explicit or
    /// recorded span, or a body seam. Persisted so a re-save reproduces what the author built
    /// rather than folding the gap into the key it preceded.
    /// </summary>
    internal IReadOnlyList<(int BeforeSegment, bool Folded)> WaitsBefore { get; set; } =
        Array.Empty<(int, bool)>();
}
