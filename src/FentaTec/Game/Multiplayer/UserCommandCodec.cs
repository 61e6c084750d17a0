using FentaTec.Net;

namespace FentaTec.Game.Multiplayer;

/// <summary>Encodes and decodes command packets: a base tick covering the last N commands.</summary>
/// <remarks>
/// Redundancy is across commands (base + count) rather than across packets: a lost packet is
/// repaired by the next packet's overlap, with no per-peer retransmit state.
///
/// Ticks are absolute rather than relative to the carrying packet, so the overlap holds
/// under reordering as well as loss.
/// </remarks>
public sealed class UserCommandCodec
{
    /// <summary>Gets the most commands one packet may carry — bounds the packet size.</summary>
    public const int MaxCommandsPerPacket = 8;

    public UserCommandCodec(int channelCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channelCount, 1);

        // An implausibly wide frame is refused.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channelCount, 1024);

        ChannelCount = channelCount;
    }

    /// <summary>Gets how many channel values each decoded command carries.</summary>
    public int ChannelCount { get; }

    /// <summary>
    /// Reads one packet's commands in order, oldest first.
    /// </summary>
    /// <param name="reader">The reader positioned at the start of the command block.</param>
    /// <param name="commands">Where the decoded commands are appended.</param>
    /// <param name="viewBase">
    /// The tick a command's view offset is added to.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when the whole packet decoded; otherwise <see langword="false"/>
    /// and nothing is appended.
    /// </returns>
    public bool Read(
        ref BitReader reader,
        List<UserCommand> commands,
        long viewBase = 0L)
    {
        ArgumentNullException.ThrowIfNull(commands);

        // Count is read first because it fixes how many ticks back from the base the commands
        // reach.
        int count = reader.ReadRanged(1, MaxCommandsPerPacket);
        // The base tick is sent as two 32-bit halves, low half first, to carry a full 64-bit tick.
        long baseTick = (long)reader.ReadBits(32) | ((long)reader.ReadBits(32) << 32);

        // An overflowed reader leaves the count and base meaningless, so nothing further is
        // decoded.
        if (reader.IsOverflowed)
        {
            return false;
        }

        // Decoded into a scratch array and only committed at the end, so a decode that
        // fails partway contributes nothing.
        UserCommand[] decoded = new UserCommand[count];

        // Each command starts as a copy of the previous one; only channels flagged present
        // are overwritten.
        float[]? previous = null;

        for (int i = 0; i < count; i++)
        {
            // The last command carries the base tick and each earlier one is one tick before; with
            // count 3 and base 100 the ticks are 98, 99, 100.
            long tick = baseTick - (count - 1 - i);

            bool hasView = reader.ReadBool();
            int viewAge = hasView ? reader.ReadVarInt() : 0;

            // Read from the peer, so bounded before a tick is computed from it.
            if (viewAge is < -UserCommandCodec.MaxViewReach or > UserCommandCodec.MaxViewReach)
            {
                return false;
            }

            long view = hasView ? viewBase + viewAge : long.MinValue;
            // Eight bits give steps of 1/256, so the fraction ranges 0 to 255/256 and never
            // reaches a full tick.
            float viewFraction = hasView ? reader.ReadBits(8) / 256.0f : 0.0f;

            // The first command in a packet starts from zeros, not from anything decoded earlier,
            // so each packet decodes on its own.
            float[] frame = previous == null
                ? new float[ChannelCount]
                : (float[])previous.Clone();

            for (int c = 0; c < ChannelCount; c++)
            {
                if (!reader.ReadBool())
                {
                    continue;
                }

                uint tag = reader.ReadBits(2);
                frame[c] = tag switch
                {
                    TagZero => 0.0f,
                    TagOne => 1.0f,
                    TagExact => reader.ReadSingle(),

                    // The fourth value of the two-bit field is unused and marks the packet
                    // as malformed.
                    _ => float.NaN,
                };

                // Checked after the assignment so the unused tag is refused instead of leaving a
                // NaN in the frame.
                if (tag > TagExact)
                {
                    return false;
                }
            }

            // Checked once per command rather than per read, so the values read just before an
            // overflow are discarded with the rest.
            if (reader.IsOverflowed)
            {
                return false;
            }

            decoded[i] = new UserCommand(tick, frame, view, viewFraction);
            previous = frame;
        }

        // Only reached when every command decoded, so the caller's list gains all of the packet or
        // none of it.
        commands.AddRange(decoded);
        return true;
    }

    /// <summary>
    /// Writes one packet of commands, oldest first, in the form <see cref="Read"/> takes: the count
    /// and the newest command's tick, then each command's view offset from
    /// <paramref name="viewBase"/> and its channels, each flagged only where it differs from the
    /// command before it (from zeros for the first).
    /// </summary>
    /// <param name="writer">The writer positioned at the start of the command block.</param>
    /// <param name="commands">One to <see cref="MaxCommandsPerPacket"/> commands on consecutive ticks.</param>
    /// <param name="viewBase">The tick the reader adds a command's view offset to.</param>
    public void Write(BitWriter writer, ReadOnlySpan<UserCommand> commands, long viewBase = 0L)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentOutOfRangeException.ThrowIfLessThan(commands.Length, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(commands.Length, MaxCommandsPerPacket);

        writer.WriteRanged(commands.Length, 1, MaxCommandsPerPacket);
        long baseTick = commands[^1].Tick;
        writer.WriteBits((uint)baseTick, 32);
        writer.WriteBits((uint)(baseTick >> 32), 32);

        float[]? previous = null;
        foreach (UserCommand command in commands)
        {
            // A view too far from the base for the reader to accept goes out as no view at all.
            long age = command.ViewTick == long.MinValue ? long.MaxValue : command.ViewTick - viewBase;
            bool hasView = age is >= -MaxViewReach and <= MaxViewReach;
            writer.WriteBool(hasView);
            if (hasView)
            {
                writer.WriteVarInt((int)age);
                writer.WriteBits((uint)Math.Clamp((int)(command.ViewFraction * FractionSteps), 0, FractionSteps - 1), 8);
            }

            for (int c = 0; c < ChannelCount; c++)
            {
                float value = c < command.Channels.Length ? command.Channels[c] : 0.0f;
                uint bits = BitConverter.SingleToUInt32Bits(value);
                // Compared bit for bit, so a change of sign on zero still goes out.
                uint before = previous is null ? 0u : BitConverter.SingleToUInt32Bits(previous[c]);
                bool changed = bits != before;
                writer.WriteBool(changed);
                if (!changed)
                {
                    continue;
                }

                if (bits == 0u)
                {
                    writer.WriteBits(TagZero, 2);
                }
                else if (value == 1.0f)
                {
                    writer.WriteBits(TagOne, 2);
                }
                else
                {
                    writer.WriteBits(TagExact, 2);
                    writer.WriteSingle(value);
                }
            }

            previous = new float[ChannelCount];
            for (int c = 0; c < ChannelCount && c < command.Channels.Length; c++)
            {
                previous[c] = command.Channels[c];
            }
        }
    }

    // Channel tags: most channels rest at 0 or 1, and most frames change few channels, so
    // the common case is present-bool-plus-tag and never a float.
    private const uint TagZero = 0;
    private const uint TagOne = 1;
    private const uint TagExact = 2;

    /// <summary>
    /// How far a view offset may reach, in ticks either side of the view base, before the
    /// packet carrying it is refused outright.
    /// </summary>
    private const int MaxViewReach = 1 << 20;

    /// <summary>Gets how many steps a view fraction is quantised to.</summary>
    private const int FractionSteps = 256;
}
