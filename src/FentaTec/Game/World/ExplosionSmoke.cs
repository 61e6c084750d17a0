/*
 * Ticks a smoke column down from its total lifetime. It emits a first puff on the opening tick and
 * a dark puff once the lifetime reaches nine tenths of the total, then raises and lowers the dark
 * puff's level. Each puff is recorded in Puffs and, when Emit is set, handed to Emit; the system
 * Emit returns for the dark puff receives the level on every later tick.
 */
using FentaTec.Core.Numerics;
using FentaTec.Core.Resources;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.World;

/// <summary>
/// The smoke that stays where a unit was destroyed.
/// </summary>
/// <remarks>Port of <c>CExplosionSmoke</c>.</remarks>
public sealed class ExplosionSmoke : IDynamicTask
{
    private readonly IgiRandom _random;
    private readonly List<ExplosionSmokePuff> _puffs = [];
    private bool _isBlack;
    private Particle2DSystem? _black;

    public ExplosionSmoke(IgiRandom random, Vector3d position, float radius, int lifetime)
    {
        _random = random;
        Position = position;
        Radius = radius;
        TotalLifetime = lifetime;
        Lifetime = lifetime;
    }

    public Vector3d Position { get; }

    public float Radius { get; }

    public int TotalLifetime { get; }

    public int Lifetime { get; private set; }

    public IReadOnlyList<ExplosionSmokePuff> Puffs => _puffs;

    /// <summary>How heavy the burnt smoke is, 0 to 0.3.</summary>
    public float BlackIntensity { get; private set; }

    /// <summary>Starts one cloud's quads, as a Detach2DObject against the manager.</summary>
    public Func<ExplosionSmokePuff, Particle2DSystem?>? Emit { get; init; }

    public bool Run()
    {
        if (Lifetime <= 0)
        {
            return false;
        }

        int total = TotalLifetime;

        // Lifetime still equals the total only on the first call, because the decrement comes
        // last. With a total of 100, fadetime is 10, the puff lives between 80 and 100 ticks, and
        // the intensity falls between 0.1 and 0.2.
        if (Lifetime == total)
        {
            int fadetime = X87Single.ToInt32((X87Single)(double)total * (X87Single)0.1f);
            int lifetime = X87Single.ToInt32((Draw() * (X87Single)0.2f + (X87Single)0.8f) * (X87Single)(double)total);
            float sizeDelta = ((X87Single)1f / (X87Single)(double)total).F;
            float intensity = ((Draw() + (X87Single)1f) * (X87Single)0.1f).F;

            ExplosionSmokePuff puff = Puff(0x01000008, sizeDelta, lifetime, fadetime, intensity);
            _puffs.Add(puff);
            Emit?.Invoke(puff);
        }

        if (Lifetime == X87Single.ToInt32((X87Single)0.9f * (X87Single)(double)total))
        {
            const int fadetime = 0;
            float sizeDelta = ((X87Single)1f / (X87Single)(double)total).F;

            ExplosionSmokePuff puff = Puff(0x01000010, sizeDelta, total, fadetime, 0.001f);
            _puffs.Add(puff);
            _black = Emit?.Invoke(puff);
            _isBlack = true;
        }

        if (_isBlack)
        {
            X87Single current = (X87Single)(double)Lifetime;
            X87Single top = (X87Single)(double)total;
            X87Single half = top * (X87Single)0.5f;

            // The dark level climbs from 0 at nine tenths of the total to its peak at half, then
            // drops back to 0. With a total of 100 and Lifetime 70, fading is 1 - 20/40 = 0.5, so
            // BlackIntensity is 0.15.
            X87Single fading = current.Value <= half.Value
                ? current / half
                : (X87Single)1f - (current - half) / (top * (X87Single)0.9f - half);

            BlackIntensity = (fading * (X87Single)0.3f).F;
            _black?.SetLevel(BlackIntensity);
        }

        Lifetime--;
        return true;
    }

    private X87Single Draw() => (X87Single)_random.NextDouble();

    private ExplosionSmokePuff Puff(int flags, float sizeDelta, int lifetime, int fadetime, float intensity)
    {
        // The angle falls anywhere in a full turn, and the drift is within about ±0.0094 around
        // zero.
        float angle = (Draw() * (X87Single)6.28318548f).F;
        float direction = (((X87Single)0.5 - Draw()) * (X87Single)0.0188495573f).F;
        return new ExplosionSmokePuff(flags, Position, Radius, sizeDelta, lifetime, fadetime, intensity, angle, direction);
    }
}
