using FentaTec.Core.Numerics;

namespace FentaTec.Game.Computer;

/// <summary>
///   <para>The corruption a computer screen shows and how it fades.</para>
///   <para>The level drains while the screen holds a value and the timer runs the pass it last read, the screen clearing each time the level runs out.</para>
/// </summary>
/// <seealso cref="ComputerMapLimit"/>
public sealed class ComputerMapNoise<TFpu> where TFpu : struct, IX87<TFpu>
{
    /// <summary>
    ///   <para>Turns a screen on, full and freshly timed.</para>
    ///   <para>A screen that boots from a held switch comes on with both, not whatever the last one left behind.</para>
    /// </summary>
    public void Reset()
    {
        // Both values are set together so that a screen turned on again starts full and on a fresh
        // 60-tick timer. Nothing the last screen left behind carries over.
        Level = 1f;
        // This 60 matches the field's initial value, so a reset screen behaves like a new one.
        Timer = 60;
    }

    /// <summary>
    ///   <para>One frame of the screen: the level drains by a thirtieth in the FPU's arithmetic and the timer counts down its pass.</para>
    ///   <para>A pass run out is timed afresh from the random source, 1 to 60 ticks; a level run out stays at 0 until a reset or a flare.</para>
    /// </summary>
    public void Run(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        TFpu level = Level;
        TFpu drain = 1f / 30f;
        Level = Math.Max(0f, (level - drain).F);
        if (Timer != 0)
            Timer--;
        else
            Timer = (int)random.NextBounded(60u) + 1;
    }

    /// <summary>
    ///   <para>A zoom step's interference: the level rises to a random share of full, never lower than it stands, and the timer starts a full pass.</para>
    /// </summary>
    public void Flare(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        Level = Math.Max(Level, random.NextSingle());
        Timer = 60;
    }

    /// <summary>
    ///   <para>The level between 1 for a clear screen and 0 for one run out.</para>
    /// </summary>
    public float Level { get; set; } = 1f;

    /// <summary>
    ///   <para>The ticks the level counts down by when the screen reads an input.</para>
    /// </summary>
    public int Timer { get; set; } = 60;
}
