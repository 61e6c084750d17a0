namespace FentaTec.Game.Igi2.Humans;

/// <summary>
/// The human's channel values, for the current frame and the last one.
/// </summary>
public sealed class Igi2HumanChannels
{
    /// <summary>
    /// 0x3F is 63 channels per frame.
    /// </summary>
    public const int Count = 0x3F;

    private readonly float[] _current = new float[Count];
    private readonly float[] _last = new float[Count];

    public bool IsLocked { get; set; }

    public float this[Igi2HumanChannel channel]
    {
        get => _current[(int)channel];

        set => _current[(int)channel] = value;
    }

    public ReadOnlySpan<float> Current => _current;

    public ReadOnlySpan<float> Last => _last;

    /// <summary>Promotes a new frame; the current one becomes the last.</summary>
    /// <remarks>
    /// Nothing changes while the channels are locked.
    /// </remarks>
    public void Accept(ReadOnlySpan<float> frame)
    {
        // A frame of the wrong length throws even while locked.
        if (frame.Length != Count)
        {
            throw new ArgumentException($"A channel frame is {Count} values, not {frame.Length}.", nameof(frame));
        }

        if (IsLocked)
        {
            return;
        }

        // Copying current into last must come first, or the previous frame would be lost before
        // the new one is written.
        _current.CopyTo(_last, 0);
        frame.CopyTo(_current);
    }

    public void Restore(ReadOnlySpan<float> current, ReadOnlySpan<float> last)
    {
        // Both buffers are cleared first, so short saved spans leave their unset channels at zero
        // and any extra values are dropped.
        Array.Clear(_current, 0, _current.Length);
        Array.Clear(_last, 0, _last.Length);
        current[..Math.Min(current.Length, Count)].CopyTo(_current);
        last[..Math.Min(last.Length, Count)].CopyTo(_last);
    }

    /// <summary>A channel is held while its value is nonzero.</summary>
    public bool IsHeld(Igi2HumanChannel channel) => _current[(int)channel] != 0f;

    /// <summary>
    /// True only on the first frame a channel turns nonzero, since last was zero and current is
    /// not.
    /// </summary>
    public bool WasPressed(Igi2HumanChannel channel) => _current[(int)channel] != 0f && _last[(int)channel] == 0f;
}
