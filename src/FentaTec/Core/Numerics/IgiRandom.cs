namespace FentaTec.Core.Numerics;

/// <summary>
/// The game's pseudorandom generator, as a persistent object.
/// </summary>
/// <remarks>
/// State is three 32-bit words. Each draw mixes them as:
/// <c>_c ^= _a >> 7; _b ^= _c; _a += _b;</c> and returns the new
/// <c>_a</c>.
/// </remarks>
public sealed class IgiRandom
{
    /// <summary>
    /// The scale converting an unsigned 16-bit draw into a value in [0, 1).
    /// </summary>
    public const double Scale = 1.0 / 65536.0;

    private uint _a;
    private uint _b;
    private uint _c;

    /// <summary>
    /// Constructs a generator in an arbitrary three-word state.
    /// </summary>
    public IgiRandom(uint a, uint b, uint c) { _a = a; _b = b; _c = c; }

    /// <summary>
    /// Constructs a generator from a single seed, mapped onto the three-word
    /// state as <c>(seed | 1, seed ^ 0x9E3779B9, ~seed | 2)</c>.
    /// </summary>
    public IgiRandom(uint seed = 1u)
        : this(seed | 1u, seed ^ 0x9E3779B9u, ~seed | 2u) { }

    /// <summary>
    /// A generator in the engine's initial state.
    /// </summary>
    public static IgiRandom Seeded() => new(0xC8FB1A07u, 0x39EA7756u, 0x7FF13CCDu);

    /// <summary>
    /// Replaces the state outright, for reproducing exact game call sites.
    /// </summary>
    public void Seed(uint a, uint b, uint c) { _a = a; _b = b; _c = c; }

    /// <summary>The full three-word state, for trace or snapshot
    /// comparison.</summary>
    public (uint A, uint B, uint C) State => (_a, _b, _c);

    /// <summary>
    /// Folds an extra value into the state.
    /// </summary>
    public void Mix(uint seed)
    {
        // Mixing is plain addition, xor and shifts, so it wraps silently and can be reversed given
        // the seed.
        _a ^= seed;
        _b += seed << 15;
        _c -= seed << 9;
    }

    /// <summary>
    /// Reseeds to the engine's initial state with a fixed level value mixed
    /// in.
    /// </summary>
    public void SeedForLevel()
    {
        Seed(0xC8FB1A07u, 0x39EA7756u, 0x7FF13CCDu);
        // The mixed value is fixed, so every level starts from the same sequence.
        Mix(420550929);
    }

    /// <summary>
    /// Advances the state and returns the new first word.
    /// </summary>
    public uint NextRaw()
    {
        // This must stay step for step the same as NextBounded, which repeats the update inline.
        _c ^= _a >> 7;
        _b ^= _c;
        _a += _b;

        // Every draw passes through here, so one notification point sees
        // every draw however it was asked for.
        Drew?.Invoke(_a);
        // The returned word is the state itself, so a caller that sees a draw also learns _a.
        return _a;
    }

    /// <summary>
    /// Called with the raw word of every draw, after the state update and
    /// before the value is returned. Unset unless a caller asks to watch.
    /// </summary>
    public Action<uint>? Drew { get; set; }

    /// <summary>
    /// The low 16 bits of a raw draw, scaled into [0, 1).
    /// </summary>
    public double NextDouble() => (double)(ushort)NextRaw() * Scale;

    /// <summary>
    /// <see cref="NextDouble"/> as a single-precision value.
    /// </summary>
    public float NextSingle() => (float)NextDouble();

    /// <summary>
    /// Draws a value and reduces it modulo a non-zero bound.
    /// </summary>
    public uint NextBounded(uint exclusiveBound)
    {
        ArgumentOutOfRangeException.ThrowIfZero(exclusiveBound);

        // Repeated here rather than calling NextRaw, but it advances and notifies exactly as
        // NextRaw does.
        _c ^= _a >> 7;
        _b ^= _c;
        _a += _b;

        Drew?.Invoke(_a);

        // Plain modulo, so small remainders come up slightly more often unless the bound divides
        // 2^32.
        return unchecked(_a % exclusiveBound);
    }
}
