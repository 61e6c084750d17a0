/*
 * Simulates a looping cloud of up to 80 rain or snow drops inside a tile-sized box. Each Tick
 * eases Fade toward IsFalling, moves drops down by FallUnits with wraparound, lets snowflakes
 * drift, then spends a fall-fed budget on new drops. Count only grows, and Drops exposes the
 * filled prefix.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>
/// Retail rain and snow motions: 80-drop clouds that fall a fixed distance per tick,
/// spawn from an accumulated budget, and give each flake its own drift timer.
/// </summary>
public sealed class RetailPrecipitation
{
    public const int MaximumDrops = 80;
    public const float TileUnits = 10895.36f;
    public const float LayerUnits = 24576f;
    public const float RainFallUnits = 2048f;
    public const float SnowFallUnits = 204.8f;
    public const float SpawnUnits = 307.2f;
    public const float SwayUnits = 136.53334f;
    public const float FadeStep = 1f / 60f;

    private readonly IgiRandom _random;
    private readonly WeatherDrop[] _drops = new WeatherDrop[MaximumDrops];
    private float _spawn;

    public RetailPrecipitation(bool snow, IgiRandom? random = null)
    {
        IsSnow = snow;
        _random = random ?? IgiRandom.Seeded();
    }

    public bool IsSnow { get; }
    public bool IsFalling { get; set; }
    public float Fade { get; private set; }
    public int Count { get; private set; }
    public float FallUnits => IsSnow ? SnowFallUnits : RainFallUnits;
    public ReadOnlySpan<WeatherDrop> Drops => _drops.AsSpan(0, Count);

    public void Tick()
    {
        var fall = FallUnits;
        // Fade moves 1/60 per tick, so a full fade takes 60 ticks; at zero nothing moves or
        // spawns.
        Fade = IsFalling ? MathF.Min(Fade + FadeStep, 1f) : MathF.Max(Fade - FadeStep, 0f);
        if (Fade == 0f)
        {
            return;
        }

        for (var i = 0; i < Count; i++)
        {
            ref var drop = ref _drops[i];
            drop.Z -= fall;
            if (drop.Z < 0f)
            {
                // Drops wrap to the top instead of being removed, so their slots stay in use.
                drop.Z += LayerUnits;
            }

            if (IsSnow)
            {
                Drift(ref drop);
            }
        }

        // Rain adds 2048, giving six spawns and a 204.8 carry; snow adds 204.8, spawning on ticks
        // two and four from empty.
        _spawn += fall;
        while (_spawn > SpawnUnits)
        {
            // Once full, spawning stops and the budget is left unspent.
            if (Count == MaximumDrops)
            {
                return;
            }

            var x = _random.NextSingle() * TileUnits;
            var y = _random.NextSingle() * TileUnits;
            _drops[Count++] = new WeatherDrop(x, y, LayerUnits - fall, 0, 0f, 0f, (int)_random.NextBounded(4));
            _spawn -= SpawnUnits;
        }
    }

    private void Drift(ref WeatherDrop flake)
    {
        // Post-decrement tests the old value, so a new flake with timer 0 keeps zero drift one
        // tick before its first sway.
        if (flake.Timer-- < 0)
        {
            flake.Timer += (int)_random.NextBounded(30) + 30;
            flake.DriftX = (_random.NextSingle() - 0.5f) * SwayUnits;
            flake.DriftY = (_random.NextSingle() - 0.5f) * SwayUnits;
        }

        flake.X += flake.DriftX;
        flake.Y += flake.DriftY;

        // Group bit 0 flips on each X wrap, bit 1 on each Y wrap.
        if (flake.X < 0f)
        {
            flake.X += TileUnits;
            flake.Group ^= 1;
        }
        else if (flake.X > TileUnits)
        {
            flake.X -= TileUnits;
            flake.Group ^= 1;
        }

        if (flake.Y < 0f)
        {
            flake.Y += TileUnits;
            flake.Group ^= 2;
        }
        else if (flake.Y > TileUnits)
        {
            flake.Y -= TileUnits;
            flake.Group ^= 2;
        }
    }
}
