/*
 * Owns the mission's combat-effect renderers and keeps them in step. Load builds each renderer,
 * disposing any earlier one first. Tick advances them, and Draw renders them in a fixed order.
 * Release disposes them, while Forget only drops the references. A bomb start fans out to the
 * shared blast state, the particle renderer and the rubble simulation, and rubble events feed dust
 * and collapse surges back into the particles. Missile trails add an engine glow behind each
 * powered missile, plus smoke puffs along its path when smoke is configured.
 */
namespace FentaTec.Host.Services;

using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.IO;
using FentaTec.Core.Numerics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Physics;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Rendering;
using FentaTec.Presentation.Rendering.Blast;
using FentaTec.Rendering;

/// <summary>
/// Presentation-side combat effects, including the retail mission impact sprite path
/// and transient cloud/fire/firework renderers.
/// </summary>
internal sealed class WorldEffects : IHostService, IDisposable
{
    private readonly IGraphicsDevice _device;
    private readonly IFentaTecLogger _logger;
    /// <summary>
    /// Random source factory, invoked anew for every random draw in the trail code rather than
    /// cached.
    /// </summary>
    private readonly Func<IgiRandom> _random;
    private readonly IWorldEffectsHost _host;
    private readonly IWorkScheduler _work;

    /// <summary>
    /// May still be null after Load if the presenter registry yields no view; every use is
    /// null-conditional for that reason.
    /// </summary>
    private IMissionImpactView? _retailImpacts;

    public WorldEffects(IGraphicsDevice device, IFentaTecLogger logger, Func<IgiRandom> random, IWorldEffectsHost host, IWorkScheduler work)
    {
        this._device = device;
        this._logger = logger;
        this._random = random;
        this._host = host;
        this._work = work;
        // Created once here and never replaced; Release and Clear only empty it, so callers can
        // hold the reference across mission loads.
        this.Bomb = new BombBlastEffects();
    }

    private ExplosionEffectRenderer? _explosions;

    private BlastVolumeRenderer? _blastVolume;

    /// <summary>
    /// Rubble simulation whose Dust and Collapsed events are wired to particle spawns in Load and
    /// whose clouds feed the blast-volume draw.
    /// </summary>
    private BlastDebris? _blastDebris;

    /// <summary>Particle / sprite / flag effects, valid after load.</summary>
    public ImpactParticleRenderer? Particles { get; private set; }

    private SmokeSpriteRenderer? _smoke;

    /// <summary>The shared bomb-blast state.</summary>
    public BombBlastEffects Bomb { get; }

    public string Name => "World effects";


    /// <summary>Builds the particle renderer and binds the original effect sprite groups.</summary>
    public void Load(LoadedMission mission, PresenterRegistry presenters, ResourceRegistry resources, VirtualFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(presenters);
        // Each renderer is disposed before being replaced, so a second Load without Release frees
        // the previous mission's resources.
        this.Particles?.Dispose();
        this.Particles = new ImpactParticleRenderer(this._device, resources, fileSystem, "LOCAL:common/sprites/sprites.res");
        this._retailImpacts?.Dispose();
        this._retailImpacts = presenters.Create<MissionEffectsRequest, IMissionImpactView>(new MissionEffectsRequest(this._device, resources, fileSystem, this._host.Gameplay));
        // With no view, variants is 0 and the title impacts are reset with one mist frame, the
        // same default that Release and Forget use.
        int variants = this._retailImpacts?.Load(mission) ?? 0;
        this._host.ResetTitleImpacts(this._retailImpacts?.MistFrameCount ?? 1);
        // The property pattern fails both when the view is null and when its sprites did not
        // resolve, so either case logs the warning.
        if (this._retailImpacts is not { SpritesAvailable: true })
        {
            this._logger.Warning("Impact", "concrete1.spr, blood1.spr or blood2.spr did not resolve; the original's impact dust and blood will not draw.");
        }
        else
        {
            this._logger.Debug("Impact", $"Retail impact effects bound: {variants} chip model(s), {this._retailImpacts.MistFrameCount} blood frame(s).");
        }

        this._explosions?.Dispose();
        this._explosions = new ExplosionEffectRenderer(this._device, fileSystem, "LOCAL:common/sprites/sprites.res", this._logger);
        this._smoke?.Dispose();
        this._smoke = new SmokeSpriteRenderer(this._device, fileSystem, "LOCAL:common/sprites/sprites.res", this._logger);
        this._blastVolume?.Dispose();
        this._blastVolume = new BlastVolumeRenderer(this._device);
        this._blastDebris?.Dispose();
        this._blastDebris = new BlastDebris(this._device, this._work);
        // Rubble dust and building collapse are turned into particle effects through the handlers
        // at the end of the class.
        this._blastDebris.Dust += this.OnRubbleDust;
        this._blastDebris.Collapsed += this.OnCollapsed;
    }

    /// <summary>Frees the loaded particle effect.</summary>
    public void Release()
    {
        this.Particles?.Dispose();
        this.Particles = null;
        this._retailImpacts?.Dispose();
        this._retailImpacts = null;
        this._host.ResetTitleImpacts(1);
        this._explosions?.Dispose();
        this._explosions = null;
        this._smoke?.Dispose();
        this._smoke = null;
        this._blastVolume?.Dispose();
        this._blastVolume = null;
        this._blastDebris?.Dispose();
        this._blastDebris = null;
        // The bomb state outlives Release, so it is emptied rather than dropped.
        this.Bomb.Clear();
    }

    /// <summary>Clears every live particle (briefing screen, restart).</summary>
    public void Clear()
    {
        // Only live effects are dropped here; the loaded renderers and sprites stay ready for the
        // next use.
        this.Particles?.Clear();
        this._explosions?.Clear();
        this._smoke?.Clear();
        this.Bomb.Clear();
        this._blastDebris?.Clear();
    }

    /// <summary>Abandons GPU resources after the renderer has already been disposed.</summary>
    public void Forget()
    {
        // No Dispose calls here, since the underlying resources are already gone; the Bomb state
        // is left untouched.
        this.Particles = null;
        this._retailImpacts = null;
        this._host.ResetTitleImpacts(1);
        this._explosions = null;
        this._smoke = null;
        this._blastVolume = null;
        this._blastDebris = null;
    }

    public void Tick()
    {
        this.Particles?.Tick();
        this._explosions?.Tick();
        this._smoke?.Tick();
        this.Bomb.Tick();
        this._blastDebris?.Tick();
    }

    /// <summary>Finishes a live demolition, then advances the effects by the given number of ticks.</summary>
    public void FastForward(int ticks)
    {
        // Breaking is finished before the first tick and again right after it. With ticks = 3 the
        // order is finish, tick, finish, tick, tick; with ticks = 0 only the first finish runs.
        this._blastDebris?.FinishBreaking();
        for (int i = 0; i < ticks; i++)
        {
            this.Tick();
            if (i == 0)
            {
                this._blastDebris?.FinishBreaking();
            }
        }
    }

    /// <summary>Draws particles, impact sprites, smoke, the billboard explosion sprites, then the blast volumes.</summary>
    public void Draw(in Camera3D eye, in Matrix4f projection, float blend)
    {
        this.Particles?.Draw(eye, projection, blend);
        // The cvar gates only the retail impact sprites; generic particles still draw.
        if (CombatEffectCVars.ImpactEffects.Value)
        {
            this._retailImpacts?.Draw(eye, projection, blend);
        }

        this._smoke?.Draw(eye, projection, blend);
        this._explosions?.Draw(eye, projection, blend);
        // Bomb blasts and collapse clouds share one volume pass; an empty array stands in when no
        // rubble simulation is loaded.
        this._blastVolume?.Draw(this.Bomb.Blasts, this._blastDebris?.Clouds ?? Array.Empty<CollapseCloud>(), eye, projection, blend);
    }

    /// <inheritdoc cref="BombBlastEffects.Start"/>
    public bool StartBomb(Vector3d atUnits, float radiusUnits, Vector3d? listenerMetres, WorldScene scene, IShatterableWorld? world, RagdollWorld? debrisWorld)
    {
        // A null blast means the start was refused, and then nothing else is spawned.
        BombBlast? blast = this.Bomb.Start(atUnits, radiusUnits, listenerMetres);
        if (blast is null)
        {
            return false;
        }

        // Particle intensity is floored at 1, so a cvar value of 0.5 still spawns at 1.
        this.Particles?.SpawnBombBlast(atUnits, blast.RadiusMetres, blast.Seed, MathF.Max(1f, CombatEffectCVars.ImpactParticles.Value));
        this._blastDebris?.Begin(blast, scene, world, debrisWorld, BombBlastEffects.Quality);
        return true;
    }

    /// <summary>Draws the demolition rubble as solid voxels, which the caller puts on the same depth-tested loop as the building.</summary>
    public void DrawSolids(in Camera3D eye, in Matrix4f projection, float blend) => this._blastDebris?.Draw(eye, projection, blend);

    /// <summary>MfdBehaviours contrails + MfdMissileGlow smoke/effect trail.</summary>
    public void SpawnMissileTrails(params ReadOnlySpan<MissileSimulation> simulations)
    {
        // Sprite availability and intensity are read once per call and shared by every missile in
        // every simulation.
        bool haveSprite = this._smoke is not null && this._smoke.IsAvailable;
        float intensity = MathF.Max(1f, CombatEffectCVars.ImpactParticles.Value);

        foreach (MissileSimulation simulation in simulations)
        {
            this.SpawnMissileTrail(simulation, haveSprite, intensity);
        }
    }

    /// <summary>Frees all loaded effects.</summary>
    public void Dispose() => this.Release();


    private void SpawnMissileTrail(MissileSimulation simulation, bool haveSprite, float intensity)
    {
        foreach (LiveMissile projectile in simulation.Missiles)
        {
            // Unpowered missiles get neither the engine glow nor smoke.
            if (!projectile.Powered)
            {
                continue;
            }

            if (this._explosions is not null)
            {
                Vector3f velocity = projectile.Velocity;
                float speed = MathF.Sqrt((velocity.X * velocity.X) + (velocity.Y * velocity.Y) + (velocity.Z * velocity.Z));
                // The glow sits 2000 units behind the missile along its direction of travel. For
                // velocity (0, 0, -10), speed is 10 and the glow lands at Position + (0, 0, 2000).
                // Near-zero speed places it at the missile itself to avoid dividing by almost
                // nothing.
                Vector3d flame = speed > 1e-3f
                    ? new Vector3d(
                        projectile.Position.X - ((velocity.X / speed) * 2000.0),
                        projectile.Position.Y - ((velocity.Y / speed) * 2000.0),
                        projectile.Position.Z - ((velocity.Z / speed) * 2000.0))
                    : projectile.Position;
                this._explosions.SpawnEngineGlow(flame, 0.55f);
            }

            // The glow is already spawned at this point, so the Smoke flag only controls the
            // trail.
            if (!projectile.Config.Smoke)
            {
                continue;
            }

            Vector3d start = projectile.PreviousPosition;
            Vector3d end = projectile.Position;

            // One sample per 6000 units moved plus one, clamped to 1 or 2. A 4000-unit step gives
            // 1, a 9000-unit step gives 2, and a 30000-unit step is still capped at 2.
            int samples = Math.Clamp((int)((end - start).Length / 6000.0) + 1, 1, 2);
            for (int sample = 1; sample <= samples; sample++)
            {
                // t starts at 1/samples, so the last sample lands exactly on the current position
                // and the previous position is not sampled again. With two samples, t is 0.5 and
                // then 1.
                double t = sample / (double)samples;
                Vector3d at = new(start.X + ((end.X - start.X) * t), start.Y + ((end.Y - start.Y) * t), start.Z + ((end.Z - start.Z) * t));
                if (haveSprite)
                {
                    // Each axis drifts against the velocity at 2% of its value, plus a random
                    // spread of up to 30 either way; Z gets an extra 12.
                    Vector3f drift = new(
                        ((-projectile.Velocity.X) * 0.02f) + (((float)this._random().NextDouble() - 0.5f) * 60f),
                        ((-projectile.Velocity.Y) * 0.02f) + (((float)this._random().NextDouble() - 0.5f) * 60f),
                        ((-projectile.Velocity.Z) * 0.02f) + (((float)this._random().NextDouble() - 0.5f) * 60f) + 12f);
                    // The third argument ranges from 0.4 to just under 0.6, and the fifth is 20
                    // plus a bounded random draw of 10.
                    this._smoke!.SpawnPuff(at, drift, 0.4f + ((float)this._random().NextDouble() * 0.2f), 0.02f, 20 + (int)this._random().NextBounded(10u), 0.35f);
                }
                else
                {
                    // Without the smoke sprite, rocket smoke falls back to the particle renderer
                    // at the floored intensity.
                    this.Particles?.SpawnRocketSmoke(at, projectile.Velocity, intensity);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same intensity floor of 1 as bomb particles.
    /// </summary>
    private void OnRubbleDust(Vector3d at, float size, float strength) => this.Particles?.SpawnRubbleDust(at, size, strength, MathF.Max(1f, CombatEffectCVars.ImpactParticles.Value));

    /// <summary>
    /// The collapse seed is passed through so the surge matches the rubble that raised it.
    /// </summary>
    private void OnCollapsed(Vector3d ground, float footprint, float height, uint seed) => this.Particles?.SpawnCollapseSurge(ground, footprint, height, seed, MathF.Max(1f, CombatEffectCVars.ImpactParticles.Value));
}
