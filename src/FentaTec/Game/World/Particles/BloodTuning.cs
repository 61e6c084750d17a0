using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

/// <summary>One cone-spray spec: the count of a throw and the cone and speed of each drop.</summary>
public readonly record struct BloodSpray(
    int Minimum, int Range, float ConeRadians, float MinimumSpeed, float MaximumSpeed);

/// <summary>
/// The tunings of the blood emitter: the drop look and the forward and back spray counts.
/// </summary>
public sealed record BloodTuning(
    float DropSize, int DropCapacity, int DropFade, BloodSpray Forward, BloodSpray Back)
{
    public const string MistSprite = "blood1.spr";
    public const string DropSprite = "blood2.spr";
    /// <summary>The mist puff's size on both axes.</summary>
    public const float MistSize = 1228.8f;
    public const int MistCapacity = 2;
    public const int MistLife = 15;
    public const int DropLife = 30;
    /// <summary>The drops' per-tick acceleration on z.</summary>
    public const float DropGravityPerTick = -14.866963f;
    public const float DrawRange = 409600f;
    public const int MistFlags = 0x1080000;
    public const int DropFlags = 0x80000;
    public static readonly Vector3f Unlit = new(127f, 127f, 127f);
}

/// <summary>One victim's states: its mist puff and falling drops, either possibly spent. The
/// class never discards a system itself — the owner drops the bundle when these read empty.</summary>
public sealed class Particle2DBleeding
{
    /// <summary>The mist puffs.</summary>
    public Particle2DSystem? Mist { get; private set; }

    /// <summary>The falling drops.</summary>
    public Particle2DSystem? Drops { get; private set; }

    /// <summary>True once both systems are gone — the owner's cue to drop this bundle.</summary>
    public bool IsQuiet => (Mist is null || Mist.IsDeleted) && (Drops is null || Drops.IsDeleted);

    /// <summary>
    /// A drop's spin: one raw draw's low 16 bits turned into an angle in (-π/60, π/60) plus a
    /// small constant offset, in radians.
    /// </summary>
    public static float Spin(IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // The low 16 bits times 2^-16 give a value in [0, 1); x87-style single math keeps the
        // rounding of each step.
        X87Single raw = (X87Single)(double)(ushort)random.NextRaw() * (X87Single)1.52587890625e-05;
        // Doubling raw minus 0.5 gives [-1, 1); times 0.0524 (about π/60), plus about 0.0128, so a
        // raw of 0.5 spins 0.0128.
        return ((raw - (X87Single)0.5 + raw - (X87Single)0.5) * (X87Single)0.05235987901687622 + (X87Single)0.012799081392586231).F;
    }

    /// <summary>
    /// One hit's emit: a mist puff always, then a forward and a back cone of drops. The axis is
    /// the unit of the given direction. Both systems are created on demand and live on across
    /// hits until they are deleted.
    /// </summary>
    public void Spray(Particle2DModule particles, BloodTuning tuning, Vector3d position, Vector3f direction,
        IgiRandom random, Vector3f colour, int mistFrames, IParticleCollider? landing)
    {
        ArgumentNullException.ThrowIfNull(particles);
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentNullException.ThrowIfNull(random);
        Vector3f axis = Unit(direction);

        if (Mist is null || Mist.IsDeleted)
        {
            // The floor of 1 keeps the ticks per frame from dividing by zero; 4 frames share 15
            // ticks as 3 each, with the remainder dropped.
            int frames = Math.Max(1, mistFrames);
            var look = new Particle2DLook(BloodTuning.MistSprite, true, frames, BloodTuning.MistLife / frames,
                colour, BloodTuning.MistSize, BloodTuning.MistSize, BloodTuning.DrawRange, BloodTuning.MistFlags | 0x40000, 0f);
            // With room for two puffs, a second hit can overlap a fading first.
            Mist = particles.New(look, Vector3f.Zero, 0f, BloodTuning.MistCapacity, null);
        }
        // A mist puff is added on every hit, even when the system already existed.
        Mist.AddParticle(position, Vector3f.Zero, 1f, 0f, 0f, 1f, BloodTuning.MistLife, 0);

        if (Drops is null || Drops.IsDeleted)
        {
            var look = new Particle2DLook(BloodTuning.DropSprite, false, 1, 0, colour,
                tuning.DropSize, tuning.DropSize, BloodTuning.DrawRange, BloodTuning.DropFlags | 0x40000, 0f);
            // The collider goes only to the drops, so only the drops land.
            Drops = particles.New(look, new Vector3f(0f, 0f, BloodTuning.DropGravityPerTick),
                0f, tuning.DropCapacity, landing);
        }
        Throw(Drops, tuning.Forward, position, axis, random, tuning.DropFade);
        // The back cone is the forward axis negated; a zero axis stays zero both ways.
        Throw(Drops, tuning.Back, position, new Vector3f(-axis.X, -axis.Y, -axis.Z), random, tuning.DropFade);
    }

    /// <summary>
    /// Letting the scene go: the references drop.
    /// </summary>
    public void Clear()
    {
        Mist = null;
        Drops = null;
    }

    private static void Throw(Particle2DSystem drops, BloodSpray spray, Vector3d position, Vector3f axis,
        IgiRandom random, int fade)
    {
        // Range is floored at 1 to avoid a modulo by zero, so a range of 0 or 1 always throws
        // exactly Minimum drops; a Minimum of 5 and a Range of 3 gives 5 to 7.
        int count = (int)(random.NextRaw() % (uint)Math.Max(1, spray.Range)) + spray.Minimum;
        for (int drop = 0; drop < count; drop++)
        {
            drops.AddConeParticle(position, axis, spray.ConeRadians, spray.MinimumSpeed, spray.MaximumSpeed,
                1f, Spin(random), 0f, 1f, BloodTuning.DropLife, fade);
        }
    }

    /// <summary>The unit vector of the cone's axis. The zero vector passes as-is.</summary>
    private static Vector3f Unit(Vector3f v)
    {
        // Returning early keeps the normalisation from dividing by a zero length.
        if (v.X == 0f && v.Y == 0f && v.Z == 0f)
            return v;
        X87Single length = X87Single.Sqrt((X87Single)v.X * (X87Single)v.X + (X87Single)v.Y * (X87Single)v.Y + (X87Single)v.Z * (X87Single)v.Z);
        // Taking the reciprocal once and multiplying keeps the x87 rounding of each step.
        X87Single inv = (X87Single)1d / length;
        return new Vector3f(((X87Single)v.X * inv).F, ((X87Single)v.Y * inv).F, ((X87Single)v.Z * inv).F);
    }
}
