/*
 * Runs blast effects on a shared IgiRandom and a task list that Tick drives. Spawn picks a random
 * axis and spin, then hands off to Throw. Throw registers a fragment group and an Igi1Explosion;
 * when that explosion goes off, Burst adds fireballs, smoke and fragment velocities, plays the
 * sound and calls the Blast callback. Every effect draws from the same Random in a fixed order,
 * including some draws whose values are discarded. Adding, removing or reordering a draw therefore
 * shifts every later random result.
 */
using FentaTec.Core.Numerics;
using FentaTec.Engine.Events;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

public sealed record Igi1ExplosionRequest(
    Vector3d Position, int Count, int Period, float Damage,
    float FullRange, float FalloffRange, int Fragments, int Fireballs,
    string Sound, Action? Blast = null, int SoundPriority = 90,
    float Cone = MathF.PI / 2f, float MinSpeed = 272f, float MaxSpeed = 1360f,
    string Model = Igi1ExplosionRuntime.FragmentModel, bool ShowsFragments = true);

public sealed class Igi1Explosion : Explosion0
{
    private readonly Igi1ExplosionRuntime _runtime;

    internal Igi1Explosion(
        Igi1ExplosionRuntime runtime, Igi1ExplosionRequest request, Vector3f direction,
        ExplosionFragments fragments) : base(runtime.Random, request.Count, request.Period)
    {
        _runtime = runtime;
        Request = request;
        Direction = direction;
        Fragments = fragments;
    }

    public Igi1ExplosionRequest Request { get; }
    public Vector3f Direction { get; }
    public ExplosionFragments Fragments { get; }
    /// <summary>
    /// Detonation is handed to the runtime, whose Burst reads Request, Direction and Fragments.
    /// </summary>
    protected override void GoOff() => _runtime.Burst(this);
}

/// <summary>Coordinator for every IGI 1 blast in a level; scene code only names assets and effects.</summary>
public sealed class Igi1ExplosionRuntime : IExplosionScene
{
    public const string FragmentModel = "1009_01_1";
    public const string SmokeSprite = "smoke2.spr";
    private const int FireballTicks = 75;
    private const float SharedFireballScale = 0.75f;
    private const float SmokeFrames = 150;
    private const double SmokeScale = 0.8999999761581421;
    private const float DelaySpread = -15;
    private const int FragmentTicks = 45;
    private const float SpinRange = 0.62831855f;
    private const float GravityPerRange = 0.00021972656f;
    private const float FragmentSize = 204.8f;
    private const float FragmentScale = 0.00048828125f;
    private const float TumbleRange = 0.03141593f;
    private const float SmokeRise = 2.23f;
    private const float SmokeColour = 12.7f;
    private const float SmokeDepth = 819200f;
    private const float FlashColour = 0.5f * 256 - 1;
    private const float FlashSize = 2457.6f;
    private const float FlashGrowth = 0.014583333f;
    private const int FlashCapacity = 20;
    private const double FlashRise = 37.925924864;
    private const double FlashSpread = 0.043633234;
    private const double FlashSpreadBase = 0.020362176;
    private const int FlashLife = 90;
    private const int FlashFade = 30;
    public const string FlashSprite = "smoke1.spr";

    private readonly DynamicTasks _tasks = new();
    private readonly List<ExplosionFireBall> _fireBalls = [];
    private readonly List<ExplosionFragments> _fragmentGroups = [];
    /// <summary>
    /// Particles may be null; Flash and smoke emission then draw nothing but still run.
    /// </summary>
    public Igi1ExplosionRuntime(IgiRandom random, Particle2DModule? particles)
    { ArgumentNullException.ThrowIfNull(random); Random = random; Particles = particles; }
    public IgiRandom Random { get; private set; }
    /// <summary>
    /// Later draws in Spawn, Burst and Flash come from the new generator.
    /// </summary>
    public void UseRandom(IgiRandom random) { ArgumentNullException.ThrowIfNull(random);
        Random = random; }
    public Particle2DModule? Particles { get; }
    public Action<string, Vector3d, int>? Sound { get; set; }
    public IReadOnlyList<ExplosionFireBall> FireBalls => _fireBalls;
    public IReadOnlyList<ExplosionFragments> FragmentGroups => _fragmentGroups;

    public Igi1Explosion Spawn(Igi1ExplosionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Subtracting 0.3 rather than 0.5 from Z biases the blast axis towards positive Z.
        var direction = new Vector3f(
            Random.NextSingle() - 0.5f, Random.NextSingle() - 0.5f, Random.NextSingle() - 0.3f);
        var spin = new Vector3f(
            Random.NextSingle() * SpinRange, Random.NextSingle() * SpinRange, Random.NextSingle() * SpinRange);
        return Throw(request, direction, spin);
    }

    public Igi1Explosion Throw(Igi1ExplosionRequest request, Vector3f axis, Vector3f spin)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A zero axis is kept as it is rather than normalised.
        if (axis.X is not 0 || axis.Y is not 0 || axis.Z is not 0) axis = axis.Normalized();
        // Fragment gravity scales with FullRange, for example 4096 × 0.00021972656 ≈ 0.9.
        var fragments = new ExplosionFragments(request.Model, FragmentTicks, request.FullRange * GravityPerRange, spin);
        var explosion = new Igi1Explosion(this, request, axis, fragments);
        // The fragment group is ticked even when the explosion is not kept as a task.
        _fragmentGroups.Add(fragments);
        _tasks.Add(fragments);
        // The explosion stays in the task list only when Run returns true.
        if (explosion.Run()) _tasks.Add(explosion);
        return explosion;
    }

    public void Tick()
    {
        _tasks.Run();
        // Runs first, then drops from the public lists any fireball or group no longer held by the
        // tasks.
        _fireBalls.RemoveAll(fireBall => !_tasks.Contains(fireBall));
        _fragmentGroups.RemoveAll(group => !_tasks.Contains(group));
    }

    public void Clear() { _tasks.Clear(); _fireBalls.Clear(); _fragmentGroups.Clear(); }

    internal void Burst(Igi1Explosion explosion)
    {
        var request = explosion.Request;
        double range = request.FullRange;
        // A zero FullRange skips everything: fireballs, smoke, fragments, sound and the Blast
        // callback.
        if (range is 0) return;
        var blast = request.Position;
        ExplosionFireBall? fireBall = null;
        if (request.Fireballs > 0)
        {
            // With several fireballs the main one shrinks, for example range 1000 and Fireballs 3
            // gives 750.
            fireBall = new ExplosionFireBall(blast, request.Fireballs > 1 ? (float)(range * SharedFireballScale) : (float)range,
                FireballTicks, 60, 0, FireballTicks);
            Add(fireBall);
        }
        // Adds Fireballs − 1 satellites; fireBall is non-null because this loop only runs when
        // Fireballs > 1.
        for (var index = 0; index < request.Fireballs - 1; index++)
        {
            var partScale = (Random.NextSingle() * 0.25f + 0.5f) * (float)range;
            // The value is discarded, but the draw keeps the order of later values.
            Random.NextSingle();
            var dx = (Random.NextSingle() - 0.5) * range;
            var dy = (Random.NextSingle() - 0.5) * range;
            var dz = (Random.NextSingle() - 0.5) * range;
            var start = (int)((Random.NextSingle() + 1.0f) * fireBall!.TotalLifetime * 0.5f);
            var stagger = (int)(Random.NextSingle() * DelaySpread);
            // Integer division: Fireballs 3, index 0 gives 75/3×1 = 25. A draw of 0.5 makes
            // stagger (int)(−7.5) = −7, so delay = 32.
            var delay = FireballTicks / request.Fireballs * (index + 1) - stagger;
            Add(new ExplosionFireBall(
                new Vector3d(blast.X + dx, blast.Y + dy, blast.Z + dz), partScale, start, (int)(start * 0.9f), delay, start));
        }
        // Example: Fireballs 3 gives 150 − 50 − 1 + 150 = 249 ticks; one fireball gives 150.
        var delayed = request.Fireballs > 1 ? (int)(SmokeFrames - (double)SmokeFrames / request.Fireballs - 1 + SmokeFrames) : (int)SmokeFrames;
        if (request.Fireballs is not 0)
            _tasks.Add(new ExplosionSmoke(Random, blast, (float)(range * SmokeScale), delayed) { Emit = EmitSmoke });
        if (request.Fragments > 0)
        {
            for (var index = 0; index < request.Fragments; index++)
            {
                // All draws happen even when ShowsFragments is false, so the sequence advances the
                // same way either way.
                var speed = Random.NextSingle() * (request.MaxSpeed - request.MinSpeed) + request.MinSpeed;
                var azimuth = Random.NextSingle() * MathF.PI;
                var polar = Random.NextSingle() * request.Cone;
                var direction = GunShotImpactEffects.LaunchDirection(explosion.Direction, azimuth, polar);
                Random.NextSingle();
                var roll = Random.NextSingle() * TumbleRange;
                var pitch = Random.NextSingle() * TumbleRange;
                var yaw = Random.NextSingle() * TumbleRange;
                if (request.ShowsFragments)
                    explosion.Fragments.Add(new ExplosionFragment
                    { Position = blast, PreviousPosition = blast, Velocity = direction * speed, Orientation = EngineEuler.Rotation(yaw, pitch, roll), Scale = 0.1f });
            }
            // Set even when no fragment was added.
            explosion.Fragments.IsStarted = true;
        }
        if (request.Sound.Length > 0)
            Sound?.Invoke(request.Sound, blast, request.SoundPriority);
        // The runtime applies no damage itself; it only calls Blast when Damage is nonzero.
        if (request.Damage is not 0) request.Blast?.Invoke();
    }

    private void Add(ExplosionFireBall fireBall)
    { _fireBalls.Add(fireBall); _tasks.Add(fireBall); }

    public void Flash(Vector3d at)
    {
        var system = Particles?.New(new Particle2DLook(
            FlashSprite, false, Particles.FramesOf(FlashSprite), 0, new Vector3f(FlashColour, FlashColour, FlashColour),
            FlashSize, FlashSize, SmokeDepth, 17039368, 0f),
            Vector3f.Zero, FlashGrowth, FlashCapacity, null);
        // These three draws happen even when no particle system exists.
        for (var i = 0; i < 3; i++)
        {
            var speed = (float)((Random.NextDouble() + 1) * 1.5 * FlashRise);
            var throttle = (float)((Random.NextDouble() + 1) * 0.25);
            var random = Random.NextDouble() - 0.5;
            // Maps the draw to FlashSpreadBase ± FlashSpread.
            var spin = (float)((random + random) * FlashSpread + FlashSpreadBase);
            system?.AddParticle(at, new Vector3f(0, 0, speed), throttle,
                spin, 0, 1, FlashLife, FlashFade);
        }
    }

    /// <summary>
    /// Callback for ExplosionSmoke, making one single-particle system per puff; it returns null
    /// without a particle module.
    /// </summary>
    private Particle2DSystem? EmitSmoke(ExplosionSmokePuff puff)
    {
        if (Particles is not { } particles) return null;
        var look = new Particle2DLook(SmokeSprite, false, particles.FramesOf(SmokeSprite), 0,
            new Vector3f(SmokeColour, SmokeColour, SmokeColour), puff.Size, puff.Size, SmokeDepth, puff.Flags | 1 << 18, 0);
        var system = particles.New(look, new Vector3f(0, 0, SmokeRise), puff.SizeDelta, 1, null);
        system.AddParticle(puff.Position, new Vector3f(0, 0, 1), puff.Intensity,
            puff.RotationDelta, puff.Rotation, 1, puff.Lifetime, puff.Fadetime);
        return system;
    }
}
