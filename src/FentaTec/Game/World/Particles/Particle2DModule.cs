using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

/// <summary>
/// The container of 2D particle systems of one game module.
/// </summary>
public sealed class Particle2DModule
{
    public const int CollisionInterval = 15;

    private readonly List<Particle2DSystem> _systems = [];
    private int _collisionPhase;

    /// <summary>Takes the given random stream, or a freshly seeded one when none is given.</summary>
    public Particle2DModule(IgiRandom? random = null)
    {
        Random = random ?? NewStream();
    }

    /// <summary>The module's own random stream.</summary>
    public IgiRandom Random { get; }

    /// <summary>
    /// The fixed seeds make every fresh module draw the same sequence, so runs repeat.
    /// </summary>
    public static IgiRandom NewStream()
        => new(0xDAC83B54u, 0xCA93F756u, 0x19AE96CDu);

    public IReadOnlyList<Particle2DSystem> Systems => _systems;

    public Action<Particle2DSystem>? Made { get; set; }

    /// <summary>
    /// The frame count of a sprite's definition. Wire to the library's definitions.
    /// </summary>
    public Func<string, int>? SpriteFrames { get; set; }

    /// <summary>
    /// A missing hook, or a count of zero or less, yields 1 so callers can divide by it.
    /// </summary>
    public int FramesOf(string sprite) => Math.Max(1, SpriteFrames?.Invoke(sprite) ?? 1);

    /// <summary>
    /// Creates a system with the given look and motion, adds it to the module and reports it
    /// to <see cref="Made"/>.
    /// </summary>
    public Particle2DSystem New(Particle2DLook look, Vector3f acceleration, float sizeDelta,
        int maxParticles, IParticleCollider? collider)
    {
        ArgumentNullException.ThrowIfNull(look);
        var system = new Particle2DSystem(this, maxParticles)
        {
            Look = look, Acceleration = acceleration, SizeDelta = sizeDelta, Collider = collider
        };
        _systems.Add(system);
        Made?.Invoke(system);
        return system;
    }

    /// <summary>
    /// The system is found by reference; if it is absent, nothing happens.
    /// </summary>
    public void Remove(Particle2DSystem system) => _systems.Remove(system);

    /// <summary>Runs every system in turn, moving past one only when its Run answers true.</summary>
    public void RunAll()
    {
        int index = 0;
        while (index < _systems.Count)
        {
            // A system whose Run answers false does not advance the index, so it must have removed
            // itself from the list by then, or this loop spins forever.
            if (_systems[index].Run())
                index++;
        }
    }

    public void Clear() => _systems.Clear();

    /// <summary>The current collision phase; the counter then steps on, wrapping at 16.</summary>
    internal int TakeCollisionPhase()
    {
        int phase = _collisionPhase;
        // The step wraps through a short before the modulo, so the phase always stays in 0 to 15.
        _collisionPhase = (short)(phase + 1) % 16;
        return phase;
    }
}
