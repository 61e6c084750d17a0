using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Physics;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// The 2d particles of this engine: the particle systems made by
/// <see cref="Module"/>, each run as a dynamic task, and collided against the
/// world through <see cref="Collider"/>.
/// </summary>
public sealed class Igi2Particles
{
    /// <summary>
    /// The collision groups a particle trace is tested against.
    /// </summary>
    public const uint CollisionGroups =
        1u << 29;

    /// <summary>
    /// The module that makes the particle systems.
    /// </summary>
    public Particle2DModule Module
    {
        get;
    } = new(null);

    public Igi2Particles(
        IIgi2CollisionQuery collision,
        DynamicTasks dynamic,
        Func<
            string,
            int>? spriteFrames = null)
    {
        Collision = collision ?? throw new ArgumentNullException(nameof(collision));
        Dynamic = dynamic ?? throw new ArgumentNullException(nameof(dynamic));
        Module.SpriteFrames = spriteFrames;
        // Every system the module makes is queued as a dynamic task at once, so it runs without
        // the caller adding it.
        Module.Made = (
            system) =>
            Dynamic.Add(new Running(system));
    }

    public IgiRandom Random => Module.Random;

    public IIgi2CollisionQuery Collision
    {
        get;
    }

    public DynamicTasks Dynamic
    {
        get;
    }

    /// <summary>
    /// Makes a new particle system from its look and motion; when a collision
    /// callback is given, the system gets a collider sized to its particle
    /// count.
    /// </summary>
    /// <param name="animationDelta">
    /// The number of ticks a frame of an animated sprite is shown.
    /// </param>
    public Particle2DSystem New(
        string sprite,
        bool animated,
        int frames,
        Vector3f acceleration,
        Vector3f color,
        float width,
        float height,
        float range,
        int transparency,
        int animationDelta,
        float sizeDelta,
        float shininess,
        int maxParticles,
        Action<
            Igi2ParticleCollision>? onCollision)
    {
        Particle2DLook look = new(
            sprite,
            animated,
            frames,
            animationDelta,
            color,
            width,
            height,
            range,
            transparency |
            0x40000,
            shininess);
        return Module.New(
            look,
            acceleration,
            sizeDelta,
            maxParticles,
            onCollision is null
                ? null
                : Collider(
                    maxParticles,
                    onCollision));
    }

    /// <summary>
    /// A collider tracing against <see cref="CollisionGroups"/>, reporting
    /// each struck particle. The trace is allocated once per collider.
    /// </summary>
    public IParticleCollider Collider(
        int capacity,
        Action<
            Igi2ParticleCollision> onCollision)
    {
        ArgumentNullException.ThrowIfNull(onCollision);
        return new LineCollider(
            Collision,
            capacity,
            onCollision);
    }

    private sealed class Running(
        Particle2DSystem system) : IDynamicTask
    {
        /// <summary>
        /// The system's result is passed straight back, so the task lasts exactly as long as the
        /// system keeps running.
        /// </summary>
        public bool Run()
        {
            return system.Run();
        }
    }

    /// <summary>
    /// Traces every particle of a batch through the engine's collision query,
    /// ignoring humans.
    /// </summary>
    private sealed class LineCollider(
        IIgi2CollisionQuery collision,
        int capacity,
        Action<
            Igi2ParticleCollision> onCollision) : IParticleCollider
    {
        /// <summary>
        /// The trace is allocated once and reused for every batch; a batch longer than the capacity
        /// would index past its arrays.
        /// </summary>
        private readonly WorldLineTrace _trace =
            new(capacity)
            {
                Includes = (
                    owner) =>
                    owner is not Igi2Human,
            };

        public void Collide(
            ReadOnlySpan<
                Vector3d> starts,
            ReadOnlySpan<
                Vector3d> ends,
            Span<
                bool> struck)
        {
            // Each slot's result is cleared first, since the reused trace would otherwise keep
            // hits from the previous batch.
            for (var i = 0; i < starts.Length; i++)
            {
                _trace.Starts[i] = starts[i];
                _trace.Ends[i] = ends[i];
                var hit = _trace.Intersections[i];
                hit.IsHit = false;
                hit.HitObject = null;
            }

            // Only the first Count slots are traced, so slots left over from a longer earlier
            // batch are ignored.
            _trace.Count = starts.Length;
            collision.TraceLines(
                _trace,
                CollisionGroups);
            for (var i = 0; i < starts.Length; i++)
            {
                var hit = _trace.Intersections[i];
                if (!hit.IsHit)
                {
                    continue;
                }

                // The callback runs before the particle is marked, once per struck particle, in
                // batch order.
                onCollision(
                    new Igi2ParticleCollision(
                        hit,
                        starts[i],
                        ends[i]));
                // Only struck entries are set; entries for particles that missed keep whatever the
                // caller put there.
                struck[i] = true;
            }
        }
    }
}

/// <summary>
/// One struck particle: what its trace hit, and the segment it travelled.
/// </summary>
public readonly record struct Igi2ParticleCollision(
    WorldIntersection Intersection,
    Vector3d Start,
    Vector3d End);
