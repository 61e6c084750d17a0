namespace FentaTec.Engine.Tasks;

/// <summary>
/// A tickable interpreter for an imported <c>AnimData</c> channel program: a
/// sequence of (channel, value) writes, plus "wait N ticks" lines. Each simulation
/// tick counts down an active wait and then runs entries until a wait is set or
/// the program ends.
/// </summary>
public sealed class AnimDataProgram
{
    /// <summary>
    /// 34 channels — 32 data channels plus the wait channel (32) and the program counter
    /// (33).
    /// </summary>
    public const int ChannelCount = 34;

    /// <summary>The channel a wait line runs on.</summary>
    public const int WaitChannel = 32;

    /// <summary>The channel holding the index of the next entry to execute.</summary>
    public const int ProgramCounterChannel = 33;

    private readonly AnimDataEntry[] _entries;
    private readonly float[] _channels = new float[ChannelCount];

    /// <summary>The shared startup-program cursor for this engine pass.</summary>
    public int Tick { get; private set; } = -1;

    /// <summary>Creates a program from an ordered sequence of entries.</summary>
    public AnimDataProgram(IReadOnlyList<AnimDataEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Copied, so later changes to the caller's list do not affect the program.
        _entries = entries.ToArray();

        foreach (AnimDataEntry entry in _entries)
        {
            // Every code is checked to be in 0..33 here, so Step can index the channels without
            // checks.
            ArgumentOutOfRangeException.ThrowIfNegative(entry.Code);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(entry.Code, ChannelCount);
        }
    }

    /// <summary>The program's entries, in order.</summary>
    public IReadOnlyList<AnimDataEntry> Entries => _entries;

    /// <summary>Sets a channel's current value.</summary>
    public void WriteChannel(int channel, float value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);

        _channels[channel] = value;
    }

    /// <summary>Current value of each channel, indexed by channel number.</summary>
    public ReadOnlySpan<float> Channels => _channels;

    /// <summary>The index of the next entry to execute.</summary>
    public int ProgramCounter => (int)_channels[ProgramCounterChannel];

    /// <summary>Ticks still to spend waiting before the next entry runs.</summary>
    public int RemainingWait => (int)_channels[WaitChannel];

    /// <summary>
    /// Whether the whole program has run, including any trailing wait.
    /// </summary>
    public bool HasFinished => ProgramCounter >= _entries.Length;

    /// <summary>
    /// Advances the program by one tick: spends one tick of any active wait, then
    /// executes entries while no wait is active. Once the program has finished,
    /// further calls do nothing.
    /// </summary>
    public void Step()
    {
        if (ProgramCounter >= _entries.Length)
        {
            return;
        }

        // An active wait counts down first. When it reaches zero the counter moves past the wait
        // line. Example: a wait of 3 expires on the third Step after it was set.
        if (_channels[WaitChannel] != 0f)
        {
            _channels[WaitChannel]--;

            if (_channels[WaitChannel] == 0f)
            {
                _channels[ProgramCounterChannel]++;
            }
        }

        // A non-wait entry is non-blocking and advances the cursor; the loop
        // stops once an entry activates a wait or the program ends.
        while (ProgramCounter < _entries.Length && _channels[WaitChannel] == 0f)
        {
            AnimDataEntry entry = _entries[ProgramCounter];

            // Wait lengths are whole ticks; the channels hold single-precision values.
            float write = entry.Code == WaitChannel ? MathF.Truncate(entry.Value) : entry.Value;
            // Writing channel 32 starts a wait. Writing channel 33 sets the counter directly.
            _channels[entry.Code] = write;

            // While a wait is active, the counter stays on the wait line. A write to channel 33 of
            // n is followed by this increment, so execution continues at n+1.
            if (_channels[WaitChannel] == 0f)
            {
                _channels[ProgramCounterChannel]++;
            }
        }
    }

    /// <summary>
    /// Restarts the program from its first entry with all channels cleared, as when
    /// an event sequence's animation is reactivated.
    /// </summary>
    public void Rewind()
    {
        // Clearing the channels also resets the counter and any active wait to zero.
        Array.Clear(_channels);
        Tick = 0;
    }

    /// <summary>
    /// Restores the shared startup cursor from a saved continuation record.
    /// </summary>
    public void RestoreTick(int tick) => Tick = tick;

    /// <summary>Advances the shared startup-program tick cursor.</summary>
    public void CountTick() => Tick++;

    /// <summary>
    /// Re-evaluates the program to <paramref name="tick"/>: steps forward from the
    /// current tick, or restarts from the initial state for an earlier tick.
    /// </summary>
    public void SeekTo(int tick)
    {
        // For a later tick, one Step is taken per tick from the current cursor.
        if (tick != 0 && tick >= Tick)
        {
            while (tick > Tick)
            {
                Step();
                Tick++;
            }

            return;
        }

        // For tick 0 or an earlier tick, state resets and Step runs tick+1 times, so tick 0 runs
        // one Step.
        Array.Clear(_channels);
        Tick = tick;

        for (int index = 0; index <= tick; index++)
        {
            Step();
        }
    }

    /// <summary>
    /// The total number of ticks the program occupies, counting each wait as its full
    /// length.
    /// </summary>
    public int TotalTicks()
    {
        int total = 0;
        foreach (AnimDataEntry entry in _entries)
        {
            if (entry.Code == WaitChannel)
            {
                // Only wait lines count toward the total. Other entries take no ticks.
                total += (int)MathF.Truncate(entry.Value);
            }
        }

        return total;
    }
}
