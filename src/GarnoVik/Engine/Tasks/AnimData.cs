namespace GarnoVik.Engine.Tasks;

/// <summary>
/// One animation-data entry: a (code, value) pair.
/// </summary>
/// <param name="Code">Index into the 34 channels.</param>
/// <param name="Value">Channel value, or a wait count for <see cref="AnimDataProgram.WaitChannel"/>.</param>
public readonly record struct AnimDataEntry(int Code, float Value);

/// <summary>A parsed animation program and its 34 channels. Channel 33 is the program counter.</summary>
public sealed class AnimDataProgram
{
    /// <summary>The channel count.</summary>
    public const int ChannelCount = 34;

    /// <summary>
    /// The wait counter, `&ctx.WaitCounter`.
    /// </summary>
    public const int WaitChannel = 32;

    /// <summary>The program counter, `ctx.ProgramCounter`.</summary>
    public const int ProgramCounterChannel = 33;

    private readonly AnimDataEntry[] _entries;
    private readonly float[] _channels = new float[ChannelCount];

    public AnimDataProgram(IReadOnlyList<AnimDataEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // The entries are copied, so later changes to the caller's list do not alter the program.
        _entries = entries.ToArray();
        foreach (AnimDataEntry entry in _entries)
        {
            // Codes are checked up front so Step can index the channel array without bounds errors
            // from the data.
            ArgumentOutOfRangeException.ThrowIfNegative(entry.Code, nameof(entries));
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(entry.Code, ChannelCount, nameof(entries));
        }
    }

    public IReadOnlyList<AnimDataEntry> Entries => _entries;

    /// <summary>The channel values as the render pack reads them.</summary>
    public ReadOnlySpan<float> Channels => _channels;

    /// <summary>
    /// An external write to one of the channels.
    /// </summary>
    public void WriteChannel(int channel, float value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);
        _channels[channel] = value;
    }

    /// <summary>The program counter, as the 0-based index of the next unexecuted entry.</summary>
    public int ProgramCounter => (int)_channels[ProgramCounterChannel];

    /// <summary>Ticks left in the current wait.</summary>
    public int RemainingWait => (int)_channels[WaitChannel];

    /// <summary>True once the program counter has walked past the last entry.</summary>
    public bool HasFinished => ProgramCounter >= _entries.Length;

    /// <summary>
    /// One update: counts down a pending wait, then runs entries while no wait is pending.
    /// </summary>
    /// <remarks>
    /// <c>AnimData::TickChannels</c>:
    /// if the wait counter is non-zero it is decremented, and when that reaches zero the program
    /// counter advances too. Entries then run from the program counter while the wait is zero; an
    /// entry's value is assigned to its channel (truncated for <see cref="WaitChannel"/>), and the
    /// program counter advances past it unless it started a wait.
    /// </remarks>
    public void Step()
    {
        // A finished program does nothing, including counting down a wait written externally.
        if (ProgramCounter >= _entries.Length)
        {
            return;
        }

        if (_channels[WaitChannel] != 0)
        {
            _channels[WaitChannel]--;
            if (_channels[WaitChannel] == 0)
            {
                // A wait reaching zero steps past the wait entry that started it.
                _channels[ProgramCounterChannel]++;
            }
        }

        // Entries run until one starts a wait or the program ends; a wait entry with value zero
        // advances like any other entry.
        while (_channels[WaitChannel] == 0)
        {
            int pc = ProgramCounter;
            if (pc >= _entries.Length)
            {
                break;
            }

            AnimDataEntry entry = _entries[pc];
            // Only wait counts are truncated, so 2.7 waits two ticks; other channels keep
            // fractional values.
            float moved = entry.Code == WaitChannel ? MathF.Truncate(entry.Value) : entry.Value;
            _channels[entry.Code] = moved;

            if (_channels[WaitChannel] == 0)
            {
                _channels[ProgramCounterChannel]++;
            }
        }
    }

    /// <summary>
    /// Back to entry zero, with every channel, the program counter and the wait counter at 0.
    /// </summary>
    public void Rewind()
    {
        // Tick becomes 0, not the initial -1.
        Array.Clear(_channels);
        Tick = 0;
    }

    /// <summary>
    /// The number of ticks run since the latest rewind.
    /// </summary>
    public int Tick { get; private set; } = -1;

    /// <summary>One <see cref="Step"/> record, counted.</summary>
    public void CountTick() => Tick++;

    /// <summary>
    /// The channel state at <paramref name="tick"/>, running forward when that is not behind.
    /// A request behind the current time, or for tick zero, rewinds and steps from the start.
    /// </summary>
    public void SeekTo(int tick)
    {
        // Tick zero always rewinds, even when already at tick zero.
        if (tick != 0 && tick >= Tick)
        {
            while (tick > Tick)
            {
                Step();
                Tick++;
            }

            return;
        }

        Array.Clear(_channels);
        Tick = tick;
        // A rewind runs tick + 1 steps, one more than the forward path takes to move from 0 to the
        // same tick.
        for (int t = 0; t <= tick; t++)
        {
            Step();
        }
    }

    /// <summary>
    /// Total ticks the program runs for: the sum of its wait counts.
    /// </summary>
    public int TotalTicks()
    {
        int ticks = 0;
        foreach (AnimDataEntry entry in _entries)
        {
            if (entry.Code == WaitChannel)
            {
                // Fractional waits are truncated as Step truncates them; negative waits reduce the
                // total.
                ticks += (int)MathF.Truncate(entry.Value);
            }
        }

        return ticks;
    }
}
