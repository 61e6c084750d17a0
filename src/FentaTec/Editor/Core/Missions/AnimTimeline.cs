using System.Globalization;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// A channel lane's keys at their ticks, read from and written back to the arguments of a script call.
/// </summary>
public sealed class AnimTimeline
{
    /// <summary>
    /// The lane's keys.
    /// </summary>
    public List<AnimKey> Keys { get; } = [];

    /// <summary>
    /// The lane's length in ticks, through its last wait.
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// Reads the arguments of a lane's call.
    /// </summary>
    /// <param name="arguments">The call's arguments, first the count then each pair of a channel and its value.</param>
    /// <param name="timeline">The lane's keys at their own ticks.</param>
    /// <returns>Whether the arguments form a valid timeline.</returns>
    public static bool TryParse(IReadOnlyList<QscExpression> arguments, out AnimTimeline timeline)
    {
        timeline = new AnimTimeline();
        // An empty list or a first argument that is not a number fails, leaving an empty timeline
        // in the out parameter.
        if (arguments.Count == 0 || !TryNumber(arguments[0], out double count, out _))
            return false;
        int keys = (int)count;
        // The count, then a pair per key: the channel and its value, or the wait channel and the ticks it waits.
        if (keys < 0 || arguments.Count != 1 + (2 * keys))
            return false;
        int tick = 0;
        List<(int Count, bool Real)> waits = [];
        for (int index = 0; index < keys; index++)
        {
            if (!TryNumber(arguments[1 + (2 * index)], out double strength, out _) || !TryNumber(arguments[2 + (2 * index)], out double seconds, out bool isReal))
                return false;
            // The channel is read as a signed byte, so a value such as 255 wraps to -1 and is
            // refused below rather than taken as a channel.
            int channel = (sbyte)(int)strength;
            if (channel == ChannelCount)
            {
                // A wait, which moves the following keys on by its tick count.
                int length = (int)seconds;
                if (length < 0)
                    return false;
                // Keys before any wait sit at tick zero, and several waits in a row add up before
                // the next key.
                tick += length;
                waits.Add((length, isReal));
            }
            else
            {
                // Only a channel from 0 to 31 makes a key; 32 is the wait, and anything else fails
                // the whole parse.
                if (channel is < 0 or >= ChannelCount)
                    return false;
                // The waits read since the previous key are kept with this key, so writing back
                // can repeat them with their own lengths and types.
                timeline.Keys.Add(new AnimKey { Tick = tick, Channel = channel, Value = seconds, IsReal = isReal, WaitsBefore = [.. waits] });
                waits.Clear();
            }
        }
        timeline.Length = tick;
        // Waits after the last key have no key to carry them, so the timeline holds them itself
        // for the tail of the written call.
        timeline._tailWaits = [.. waits];
        return true;
    }

    /// <summary>
    /// The tick of the last key.
    /// Zero for a lane that sets no key at all.
    /// </summary>
    public int LastKeyTick => Keys.Count == 0 ? 0 : Keys.Max(k => k.Tick);

    /// <summary>
    /// The channels this lane's keys set, ascending.
    /// </summary>
    public IEnumerable<int> Channels => Keys.Select(k => k.Channel).Distinct().Order();

    /// <summary>
    /// The arguments the call takes, each key as its channel then its value, with the waits from the one before.
    /// Rebuilt rather than copied because a key that moved has to carry along the wait in front of it.
    /// </summary>
    public IReadOnlyList<QscExpression> ToArguments()
    {
        var pairs = new List<QscExpression>();
        int previous = 0;
        foreach (AnimKey key in Keys.OrderBy(k => k.Tick))
        {
            AddWaits(pairs, key.Tick - previous, key.WaitsBefore);
            // Keys on the same tick give a zero gap, so no wait is written between them.
            previous = Math.Max(previous, key.Tick);
            pairs.Add(new QscIntLiteral(key.Channel));
            // A value read as real stays that type, and a whole value a whole number.
            pairs.Add(key.IsReal || key.Value != Math.Floor(key.Value) ? ScriptValues.Real(key.Value) : ScriptValues.Integer((int)key.Value));
        }
        // Past the last key only the waits up to the lane's length follow.
        AddWaits(pairs, Math.Max(Length, LastKeyTick) - previous, _tailWaits);
        // The first argument counts pairs, waits included, not keys; two keys with one wait
        // between them give 3.
        return [new QscIntLiteral(pairs.Count / 2), .. pairs];
    }

    /// <summary>
    /// Puts the keys back in time order.
    /// </summary>
    public void Sort()
    {
        // OrderBy is stable, so keys on the same tick keep their relative order.
        AnimKey[] ordered = [.. Keys.OrderBy(k => k.Tick)];
        Keys.Clear();
        Keys.AddRange(ordered);
        // Length only grows here, so a key moved past the end stretches the lane and a trailing
        // wait is never cut.
        Length = Math.Max(Length, LastKeyTick);
    }

    /// <summary>
    /// Whether a type is a vehicle whose channels are driven.
    /// </summary>
    /// <param name="targetType">The type name.</param>
    public static bool Drives(string targetType) =>
        targetType is "Train" or "Car" or "Heli" or "Plane";

    /// <summary>
    /// The name a channel is shown under for a type.
    /// </summary>
    /// <param name="targetType">The type name.</param>
    /// <param name="channel">The channel index.</param>
    public static string ChannelName(string targetType, int channel) => (targetType, channel) switch
    {
        ("Train", 0) => "Thrust",
        ("Car", 0) => "Steering",
        ("Car", 1) => "Thrust",
        ("Car", 3) => "Parking brake",
        ("Heli", 0) => "Cyclic X",
        ("Heli", 1) => "Cyclic Y",
        ("Heli", 2) => "Yaw",
        ("Heli", 3) => "Collective",
        ("Plane", 0) => "Control X",
        ("Plane", 1) => "Control Y",
        ("Plane", 2) => "Control Z",
        ("Plane", 3) => "Thrust",
        ("Plane", 5) => "Canopy",
        ("Plane", 6) => "Gear",
        _ => string.Create(CultureInfo.InvariantCulture, $"Channel {channel}")
    };

    /// <summary>
    /// The channels with a name of their own first, then every other one.
    /// </summary>
    /// <param name="targetType">The type name.</param>
    public static IEnumerable<int> ChannelOrder(string targetType)
    {
        // A channel counts as named when its name is not the fallback "Channel n" text.
        int[] named = [.. Enumerable.Range(0, ChannelCount)
            .Where(c => !ChannelName(targetType, c).StartsWith("Channel ", StringComparison.Ordinal))];
        return named.Concat(Enumerable.Range(0, ChannelCount).Except(named));
    }

    /// <summary>
    /// A tick's position as seconds.
    /// </summary>
    /// <param name="tick">The tick count.</param>
    public static string Seconds(int tick) => (tick / (double)TicksPerSecond).ToString("0.##", CultureInfo.InvariantCulture) + " s";

    // The run of waits that spans a gap, each length's type left as it was read.
    private static void AddWaits(List<QscExpression> pairs, int gap, IReadOnlyList<(int Count, bool Real)> read)
    {
        // The read waits are reused only when they add up exactly to the gap; once a key has
        // moved, one real wait covers the whole gap, and a zero gap writes nothing.
        IReadOnlyList<(int Count, bool Real)> waits = read.Count > 0 && read.Sum(w => w.Count) == gap
            ? read
            : gap > 0 ? [(gap, true)] : [];
        foreach ((int count, bool real) in waits)
        {
            pairs.Add(new QscIntLiteral(ChannelCount));
            pairs.Add(real ? ScriptValues.Real(count) : ScriptValues.Integer(count));
        }
    }

    private static bool TryNumber(QscExpression expression, out double value, out bool isReal)
    {
        QscExpression inner = expression is QscUnary unary ? unary.Operand : expression;
        // A negated literal is looked through, so -1.0 still counts as real.
        isReal = inner is QscRealLiteral;
        return ScriptValues.TryGetNumber(expression, out value);
    }

    /// <summary>
    /// The value that marks a hold.
    /// </summary>
    public const double Hold = -1.0;

    /// <summary>
    /// The tick rate of the timeline.
    /// </summary>
    public const int TicksPerSecond = 30;

    /// <summary>
    /// How many channels a lane holds, 0-31; the channel number equal to it marks a wait.
    /// </summary>
    public const int ChannelCount = 32;

    // The waits after the last key.
    private IReadOnlyList<(int Count, bool Real)> _tailWaits = [];
}
