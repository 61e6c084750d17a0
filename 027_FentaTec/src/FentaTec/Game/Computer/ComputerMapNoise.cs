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
    ///   <para>The level between 1 for a clear screen and 0 for one run out.</para>
    /// </summary>
    public float Level { get; set; } = 1f;

    /// <summary>
    ///   <para>The ticks the level counts down by when the screen reads an input.</para>
    /// </summary>
    public int Timer { get; set; } = 60;
}
