using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// A bang repeated a fixed number of times, each a random interval after the last.
/// </summary>
/// <remarks>Port of the generic <c>CExplosion0&lt;T&gt;</c>.</remarks>
public abstract class Explosion0 : IDynamicTask
{
    private readonly IgiRandom _random;

    /// <summary>
    /// The first bang always waits the full period; later waits are random in 0 to period - 1.
    /// </summary>
    protected Explosion0(IgiRandom random, int count, int period)
    {
        _random = random;
        Count = count;
        Period = period;
        Timer = period;
    }

    public int Count { get; private set; }

    public int Period { get; }

    public int Timer { get; private set; }

    public bool Run()
    {
        if (Timer != 0)
        {
            Timer--;
        }

        // Count of zero never goes off, so a bang built with no repeats only idles.
        if (Timer != 0 || Count == 0)
        {
            return true;
        }

        GoOff();
        Count--;

        if (Count == 0)
        {
            return false;
        }

        // A zero result lets the next bang go off on the following tick after a decrement check;
        // Period must be positive or the modulo throws.
        Timer = (int)(_random.NextRaw() % (uint)Period);
        return true;
    }

    protected abstract void GoOff();
}
