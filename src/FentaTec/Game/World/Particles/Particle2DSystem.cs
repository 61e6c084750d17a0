using System;
using System.Numerics;
using FentaTec.Core;
using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.World.Particles;

/// <summary>One 2D-particle module instance: a fixed slot array plus the module's hooks and
/// callbacks, advanced one tick at a time (<c>TModule2D</c>). The slots are kept compacted —
/// newly generated particles append at <see cref="Count"/> and removed ones are swapped out of
/// it, so every live particle sits in <c>[0, Count)</c> and the simulation never skips a hole.
/// Hooks a module does not use are simply a <c>null</c> or zero property here.</summary>
public sealed class Particle2DSystem
{
    private readonly Particle2DModule _module;
    private readonly Particle2D[] _slots;

    // Per-tick scratch for the aim pass: each particle under test's start and end position, the
    // verdicts, and which slot each row belongs to.
    private readonly Vector3d[] _starts;
    private readonly Vector3d[] _ends;
    private readonly bool[] _struck;
    private readonly int[] _lineParticle;

    /// <summary>Whether the module deletes itself once its last particle is gone; otherwise it
    /// keeps running empty.</summary>
    public bool IsSelfDestruct { get; set; } = true;

    internal Particle2DSystem(Particle2DModule module, int maxParticles)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxParticles);
        _module = module;
        _slots = new Particle2D[maxParticles];
        for (int i = 0; i < maxParticles; i++) _slots[i] = new Particle2D();
        _starts = new Vector3d[maxParticles];
        _ends = new Vector3d[maxParticles];
        _struck = new bool[maxParticles];
        _lineParticle = new int[maxParticles];
    }

    /// <summary>The live particles — the slots a script works on, in place.</summary>
    public ArraySegment<Particle2D> Particles => new(_slots, 0, Count);

    /// <summary>The live particle count — the engine's <c>nbPart</c>.</summary>
    public int Count { get; private set; }

    /// <summary>The slot block's capacity.</summary>
    public int MaxParticles => _slots.Length;

    /// <summary>Whether <see cref="Delete"/> has run — particle generation refused.</summary>
    public bool IsDeleted { get; private set; }

    /// <summary>The module's look (<c>TLook*</c>), read on every run.</summary>
    public required Particle2DLook Look { get; set; }

    /// <summary>The acceleration added to every particle's <see cref="Particle2D.Speed"/> each tick.</summary>
    public Vector3f Acceleration { get; set; }

    /// <summary>The per-tick size delta, carried as a plain float.</summary>
    public float SizeDelta { get; set; }

    /// <summary>The aim callback — the sparks' terrain trim.</summary>
    public IParticleCollider? Collider { get; set; }

    /// <summary>Sets every live particle's intensity.</summary>
    public void SetLevel(float level)
    {
        for (int i = 0; i < Count; i++) _slots[i].Intensity = level;
    }

    /// <summary>The position-based <c>TParticleBlock::AddParticle</c>.</summary>
    /// <param name="position">The particle's spawn position.</param>
    /// <param name="speed">The speed vector — read, never negated.</param>
    /// <param name="intensity">The particle's alpha.</param>
    /// <param name="rotationDelta">The per-tick rotation.</param>
    /// <param name="rotation">The initial rotation.</param>
    /// <param name="size">The size — the fade gate after it reaches zero.</param>
    /// <param name="lifeTime">The life, in ticks.</param>
    /// <param name="fadeTime">0 fades the particle out in one tick once its life is spent; any
    /// other value fades it over that many ticks.</param>
    public bool AddParticle(Vector3d position, Vector3f speed, float intensity,
                            float rotationDelta, float rotation, float size,
                            int lifeTime, int fadeTime)
    {
        // A full block refuses the particle and leaves every slot unchanged.
        if (Count >= _slots.Length) return false;
        Particle2D p = _slots[Count];
        p.Position = p.LastCheckedPosition = position;
        p.Speed = speed;
        // The collision phase is taken from the module for each spawn, so particles start their
        // terrain checks staggered rather than all on one tick.
        p.CollisionCountdown = (short)_module.TakeCollisionPhase();
        p.LifeTime = (short)lifeTime;
        p.Intensity = intensity;
        p.Rotation = rotation;
        p.Size = size;
        p.RotationDelta = rotationDelta;
        p.Frame = 0;
        p.FrameTicks = 0;
        // Fade is subtracted from intensity each tick after life runs out; e.g. fadeTime 4 gives
        // 0.25, so an intensity of 1 reaches zero on the fourth faded tick.
        p.Fade = fadeTime == 0 ? 1f : ((X87Single)1d / (X87Single)(float)fadeTime).F;
        Count++;
        return true;
    }

    /// <summary>Draws one particle's worth of the cone model in the engine's draw order and applies
    /// it with <see cref="AddParticle"/>. Returns false when the block is full — the draws are still
    /// taken, as the engine takes them before the insert.</summary>
    public bool AddConeParticle(Vector3d position, Vector3f direction, float maxAngle,
                                float minSpeed, float maxSpeed, float intensity,
                                float rotationDelta, float rotation, float size,
                                int lifeTime, int fadeTime)
    {
        // Normalise the given direction.
        Vector3f n = RigidBodyKernels.Normalise<X87Single>(direction);

        // Build an orthonormal basis around it.
        X87Single bx = (X87Single)1f, bz = (X87Single)0f;
        // A direction close to the X axis would make the cross product with X degenerate, so Z is
        // crossed with instead.
        if (Math.Abs(n.X) > 0.75f)
        {
            bx = (X87Single)0f;
            bz = (X87Single)1f;
        }
        Vector3f z0 = RigidBodyKernels.Normalise<X87Single>(new Vector3f(((X87Single)n.Z * bz - (X87Single)n.Y * (X87Single)0f).F,
                                                              (-(bx * (X87Single)n.Z - (X87Single)n.X * (X87Single)0f)).F,
                                                              (bx * (X87Single)n.Y - bz * (X87Single)n.X).F));
        Vector3f z1 = new(((X87Single)z0.Y * (X87Single)n.Z - (X87Single)z0.Z * (X87Single)n.Y).F,
                          (-((X87Single)z0.X * (X87Single)n.Z - (X87Single)z0.Z * (X87Single)n.X)).F,
                          ((X87Single)z0.X * (X87Single)n.Y - (X87Single)z0.Y * (X87Single)n.X).F);

        // The cone sample itself, three draws — two for the heading, then one for the speed.
        IgiRandom rng = _module.Random;
        // Each draw takes the low 16 bits and scales by 1/65536, giving a value in [0, 1).
        X87Single fa = (X87Single)(double)(ushort)rng.NextRaw() * (X87Single)0.0000152587890625;
        // The heading angle spans [-π, π) around the cone axis.
        float gamma = ((X87Single)MathF.PI - (X87Single)(double)(ushort)rng.NextRaw() * (X87Single)0.0000152587890625 * (X87Single)MathF.Tau).F;
        (float ix, float iy, float iz) = TurnedUp(((X87Single)maxAngle * (X87Single)0.5f - fa * (X87Single)maxAngle).F, gamma);
        // The speed draw is taken before the insert, so a full block still advances the random
        // stream by three draws.
        X87Single speedDraw = (X87Single)(double)(ushort)rng.NextRaw() * (X87Single)0.0000152587890625;

        float x = ((X87Single)ix * (X87Single)z1.X + (X87Single)iy * (X87Single)z0.X + (X87Single)iz * (X87Single)n.X).F;
        float y = ((X87Single)ix * (X87Single)z1.Y + (X87Single)iy * (X87Single)z0.Y + (X87Single)iz * (X87Single)n.Y).F;
        float z = ((X87Single)ix * (X87Single)z1.Z + (X87Single)iy * (X87Single)z0.Z + (X87Single)iz * (X87Single)n.Z).F;
        X87Single speed = speedDraw * ((X87Single)maxSpeed - (X87Single)minSpeed) + (X87Single)minSpeed;

        X87Single cz = (X87Single)z;
        // A zero heading is left unnormalised, so the particle gets a zero speed rather than a
        // division by zero.
        if (x != 0f || y != 0f || z != 0f)
        {
            X87Single inv = (X87Single)1d / X87Single.Sqrt((X87Single)x * (X87Single)x + (X87Single)y * (X87Single)y + cz * cz);
            x = ((X87Single)x * inv).F;
            y = ((X87Single)y * inv).F;
            cz = inv * cz;
        }
        return AddParticle(position,
                           new Vector3f(((X87Single)x * speed).F, ((X87Single)y * speed).F, (cz * speed).F),
                           intensity, rotationDelta, rotation, size, lifeTime, fadeTime);
    }

    /// <summary><c>TParticleBlock::RemoveParticles</c> — the count only; the slots keep their
    /// values until a later generation overwrites them.</summary>
    public void RemoveParticles() => Count = 0;

    /// <summary><c>TParticleBlock::MoveParticles</c>.</summary>
    public void MoveParticles(Vector3d move)
    {
        for (int i = 0; i < Count; i++)
        {
            Vector3d p = _slots[i].Position;
            _slots[i].Position = new Vector3d(((X87Single)p.X + (X87Single)move.X).Value,
                                              ((X87Single)move.Y + (X87Single)p.Y).Value,
                                              ((X87Single)p.Z + (X87Single)move.Z).Value);
        }
    }

    /// <summary><c>TModule2D::Run</c> — the self-destruct short-circuit included. Returns false on
    /// that short-circuit.</summary>
    public bool Run()
    {
        if (IsDeleted) return false;
        // An empty module either deletes itself now or idles; particles added after self-deletion
        // are never run.
        if (Count == 0)
        {
            if (IsSelfDestruct)
            {
                IsDeleted = true;
                _module.Remove(this);
                return false;
            }
            return true;
        }

        // A non-animated look pins frameMax at 0, so the frame step below is skipped; a one-frame
        // animated sprite skips it too.
        int frameMax = Look.IsAnimated ? Look.Frames - 1 : 0;
        int i = 0;
        while (i < Count)
        {
            Particle2D p = _slots[i];
            Vector3f accel = Acceleration;
            Vector3f sp = p.Speed;
            // Acceleration applies before the move, so a particle's first step already includes
            // one tick of acceleration.
            sp = new Vector3f(((X87Single)sp.X + (X87Single)accel.X).F, ((X87Single)accel.Y + (X87Single)sp.Y).F, ((X87Single)accel.Z + (X87Single)sp.Z).F);
            p.Speed = sp;
            p.Position = new Vector3d(((X87Single)sp.X + (X87Single)p.Position.X).Value,
                                      ((X87Single)sp.Y + (X87Single)p.Position.Y).Value,
                                      ((X87Single)sp.Z + (X87Single)p.Position.Z).Value);
            p.Rotation = ((X87Single)p.RotationDelta + (X87Single)p.Rotation).F;
            p.Size = ((X87Single)SizeDelta + (X87Single)p.Size).F;

            if (frameMax != 0)
            {
                p.FrameTicks++;
                if (p.FrameTicks >= Look.AnimationDelta)
                {
                    p.FrameTicks = 0;
                    // The frame holds on the last one rather than wrapping.
                    if (p.Frame < frameMax) p.Frame++;
                }
            }

            // LifeTime counts down to zero first; only then does the particle fade, one Fade per
            // tick.
            if (p.LifeTime != 0)
            {
                p.LifeTime--;
            }
            else
            {
                p.Intensity = ((X87Single)p.Intensity - (X87Single)p.Fade).F;
                // A particle also goes once its size has shrunk to zero or below, but only while
                // fading.
                if (p.Intensity <= 0f || p.Size <= 0f)
                {
                    RemoveAt(i);
                    continue;   // The swap brought another particle into slot i.
                }
            }
            i++;
        }

        // The collision pass runs after the move so it tests the segment just travelled.
        if (Collider is { } collider) Collide(collider);
        return true;
    }

    /// <summary><c>TModule2D::Delete</c> — the end of the module's stream from the next run on.</summary>
    public void Delete()
    {
        if (IsDeleted) return;
        IsDeleted = true;
        _module.Remove(this);
    }

    /// <summary>Turns the pre-draw's angle pair into the engine's cone offset.</summary>
    private static (float X, float Y, float Z) TurnedUp(float alpha, float gamma)
    {
        X87Single sinGamma = X87Single.Sin((X87Single)gamma);
        X87Single cosGamma = X87Single.Cos((X87Single)gamma);
        float wx = X87Single.Sin((X87Single)0f).F, wy = X87Single.Cos((X87Single)0f).F;
        float positiveSinGamma = (-sinGamma).F;
        float upXzXy = ((X87Single)wx * cosGamma).F;
        float cosGammaF = cosGamma.F;
        float upYzXy = ((X87Single)wx * sinGamma).F;
        float upZ = wy;
        X87Single sinAlpha = X87Single.Sin((X87Single)alpha);
        X87Single cosAlpha = X87Single.Cos((X87Single)alpha);
        return ((cosAlpha * (X87Single)upXzXy + -sinAlpha * (X87Single)positiveSinGamma).F,
                (cosAlpha * (X87Single)upYzXy + -sinAlpha * (X87Single)cosGammaF).F,
                (cosAlpha * (X87Single)upZ).F);
    }

    private void Collide(IParticleCollider collider)
    {
        int tested = 0;
        for (int i = 0; i < Count; i++)
        {
            Particle2D p = _slots[i];
            // A particle is tested only on the tick its countdown reaches zero, then waits fifteen
            // more ticks.
            if (p.CollisionCountdown != 0) p.CollisionCountdown--;
            if (p.CollisionCountdown != 0) continue;
            _lineParticle[tested] = i;
            // The segment runs from the last tested position, covering every tick moved since
            // then, not just this one.
            _starts[tested] = p.LastCheckedPosition;
            _ends[tested] = p.Position;
            _struck[tested] = false;
            tested++;
            p.LastCheckedPosition = p.Position;
            p.CollisionCountdown = 15;
        }

        if (tested == 0) return;
        collider.Collide(_starts.AsSpan(0, tested), _ends.AsSpan(0, tested), _struck.AsSpan(0, tested));

        // Remove the struck ones in descending slot order, so the compaction's move-last moves
        // never displace an unremoved particle earlier in the range.
        for (int line = tested - 1; line >= 0; line--)
        {
            // Rows were recorded in ascending slot order, so walking them backwards removes higher
            // slots first and a swap never moves an unprocessed struck particle.
            if (_struck[line] && Count != 0) RemoveAt(_lineParticle[line]);
        }
    }

    private void RemoveAt(int index)
    {
        int last = Count - 1;
        // Swapping rather than overwriting keeps every Particle2D object owned by exactly one
        // slot, so the spare slot is reused by the next spawn.
        if (index != last)
        {
            (_slots[index], _slots[last]) = (_slots[last], _slots[index]);
        }
        Count--;
    }
}
