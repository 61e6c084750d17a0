/*
 * Owns the per-mission effect renderers and runs them as a host service: impact particles, an
 * impact view made through the presenter registry, explosions, and sprite smoke. Load disposes and
 * rebuilds each renderer against the mission's resources and a shared sprites archive. Tick and
 * Draw pass through to whichever renderers exist, and Release disposes them all and resets the
 * host's title impacts to one frame. SpawnMissileTrails is the gameplay entry point. For each
 * powered missile it places an engine glow and, where the missile smokes, one or two puffs, using
 * sprite smoke when it loaded and particle smoke otherwise.
 */
using GarnoVik.Core.Configuration;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Vfs;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Presentation;
using GarnoVik.Presentation.Rendering;
using GarnoVik.Rendering;
using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Host.Services;

/// <summary>
/// The gameplay effect sprites: the debris burst, the surface flashes, the rocket-engine glow and the
/// smoke that a bullet, an explosion or a flying rocket raises.
/// </summary>
internal sealed class WorldEffects(
    IGraphicsDevice device,
    IGarnoVikLogger logger,
    IgiRandom random,
    IWorldEffectsHost host) : IHostService, IDisposable
{
    /// <summary>
    /// Particles, explosions and smoke all read from this one archive path.
    /// </summary>
    private const string SpritesArchive = "LOCAL:common/sprites/sprites.res";

    /// <summary>
    /// May stay null when the registry makes no view. Every use goes through ?., so a missing view
    /// only drops the impact dust and blood.
    /// </summary>
    private IMissionImpactView? _retailImpacts;
    private ExplosionEffectRenderer? _explosions;
    private SmokeSpriteRenderer? _smoke;

    /// <summary>The burst, drawn up front where the host handed it out.</summary>
    public ImpactParticleRenderer? Particles { get; private set; }

    /// <inheritdoc />
    public string Name => "World effects";

    /// <inheritdoc />
    public void Load(LoadedMission mission, PresenterRegistry presenters,
        ResourceRegistry resources, VirtualFileSystem fileSystem)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(presenters);

        // Each renderer is disposed before it is replaced, so loading a second mission without
        // Release still frees the previous mission's renderers.
        Particles?.Dispose();
        Particles = new ImpactParticleRenderer(device, resources, fileSystem,
            SpritesArchive);

        _retailImpacts?.Dispose();
        _retailImpacts = presenters.Create<MissionEffectsRequest, IMissionImpactView>(
            new(device, resources, fileSystem, host.Gameplay));
        // Without a view, the chip count reads 0 and the host is reset to one mist frame, which is
        // the same value Release sets.
        int chips = _retailImpacts?.Load(mission) ?? 0;
        host.ResetTitleImpacts(_retailImpacts?.MistFrameCount ?? 1);
        // Covers both a missing view and a view whose sprites didn't resolve; loading carries on
        // either way.
        if (_retailImpacts is null or { SpritesAvailable: false })
            logger.Warning("Impact", "concrete1.spr, blood1.spr or blood2.spr did not resolve; the " +
                "original's impact dust and blood will not draw.");
        else
            logger.Debug("Impact", $"Retail impact effects bound: {chips} chip model(s), " +
                $"{_retailImpacts.MistFrameCount} blood frame(s).");

        _explosions?.Dispose();
        _explosions = new ExplosionEffectRenderer(device, fileSystem,
            SpritesArchive, logger);
        _smoke?.Dispose();
        _smoke = new SmokeSpriteRenderer(device, fileSystem, SpritesArchive, logger);
    }

    /// <inheritdoc />
    public void Release()
    {
        // Nulling each field after disposal makes Release, and Dispose through it, harmless to
        // call twice.
        Particles?.Dispose();
        Particles = null;
        _retailImpacts?.Dispose();
        _retailImpacts = null;
        host.ResetTitleImpacts(1);
        _explosions?.Dispose();
        _explosions = null;
        _smoke?.Dispose();
        _smoke = null;
    }

    /// <inheritdoc />
    public void Forget()
    {
        // Drops the references without disposing them, unlike Release, but still resets the title
        // impacts.
        Particles = null;
        _retailImpacts = null;
        host.ResetTitleImpacts(1);
        _explosions = null;
        _smoke = null;
    }

    /// <inheritdoc />
    public void Tick()
    {
        Particles?.Tick();
        _explosions?.Tick();
        _smoke?.Tick();
    }

    /// <inheritdoc />
    public void Draw(in Camera3D eye, in Matrix4f projection, float blend)
    {
        // Draw order is particles, then the impact view (only while the ImpactEffects setting is
        // on), then smoke, with explosions drawn last over the rest.
        Particles?.Draw(eye, projection, blend);

        if (CombatEffectCVars.ImpactEffects.Value)
            _retailImpacts?.Draw(eye, projection, blend);
        _smoke?.Draw(eye, projection, blend);
        _explosions?.Draw(eye, projection, blend);
    }

    /// <summary>
    /// Spawns the engine glow and, where the missile smokes, the trail of every powered missile in
    /// <paramref name="simulations"/>.
    /// </summary>
    public void SpawnMissileTrails(params ReadOnlySpan<MissileSimulation> simulations)
    {
        // Sprite availability and intensity are read once per call and shared by every simulation
        // in it. Intensity is floored at 1, so a particle setting of 0.5 still spawns fallback
        // smoke at 1.
        bool haveSprite = _smoke is not null && _smoke.IsAvailable;
        float intensity = Math.Max(1f, CombatEffectCVars.ImpactParticles.Value);
        foreach (MissileSimulation simulation in simulations)
            SpawnMissileTrail(simulation, haveSprite, intensity);
    }

    /// <inheritdoc />
    public void Dispose() => Release();

    /// <summary>
    /// Spawns the glow behind each powered missile of <paramref name="simulation"/> and the smoke puffs along the
    /// span it covered since its previous position, falling back to particle smoke when the sprite is missing.
    /// </summary>
    private void SpawnMissileTrail(MissileSimulation simulation, bool haveSprite, float intensity)
    {
        foreach (LiveMissile missile in simulation.Missiles)
        {
            // Unpowered missiles get neither glow nor smoke.
            if (!missile.Powered)
                continue;

            // The glow needs the explosion renderer but the smoke below does not, so without
            // explosions only the glow is lost.
            if (_explosions is not null)
            {
                Vector3f velocity = missile.Velocity;
                // Speed is the velocity's length, used to turn the velocity into a unit direction.
                // The 0.001 test below keeps that division away from zero and falls back to the
                // missile's own position.
                float speed = MathF.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y +
                    velocity.Z * velocity.Z);

                // The glow is seated a couple of metres behind the position rather than in the middle of the model.
                Vector3d glow = speed > 0.001f
                    ? new Vector3d(
                        missile.Position.X - velocity.X / speed * 2_000d,
                        missile.Position.Y - velocity.Y / speed * 2_000d,
                        missile.Position.Z - velocity.Z / speed * 2_000d)
                    : missile.Position;
                _explosions.SpawnEngineGlow(glow, 0.55f);
            }

            if (!missile.Config.Smoke)
                continue;

            Vector3d start = missile.PreviousPosition;
            Vector3d end = missile.Position;
            // One puff per 6,000 units travelled since the previous position, plus one, capped at
            // two. A 4,000-unit step gives one puff at the end; a 9,000-unit step gives two, at
            // the midpoint and the end.
            int puffs = Math.Clamp((int)((end - start).Length / 6_000) + 1, 1, 2);
            for (int i = 1; i <= puffs; i++)
            {
                // i starts at 1, so puffs run from step 1/puffs up to the current position and the
                // previous position itself never gets a puff.
                double step = (double)i / puffs;
                var from = new Vector3d(
                    start.X + (end.X - start.X) * step,
                    start.Y + (end.Y - start.Y) * step,
                    start.Z + (end.Z - start.Z) * step);

                if (haveSprite)
                {
                    // The puff's own velocity is a kick back along the track plus +12 up.
                    var puffVelocity = new Vector3f(
                        -missile.Velocity.X * 0.02f + ((float)random.NextDouble() - 0.5f) * 60f,
                        -missile.Velocity.Y * 0.02f + ((float)random.NextDouble() - 0.5f) * 60f,
                        -missile.Velocity.Z * 0.02f + ((float)random.NextDouble() - 0.5f) * 60f + 12f);
                    // haveSprite was only true if _smoke was non-null when checked. Each puff gets
                    // its own random draws: 0.4 plus 0.2 times a draw, and 20 plus
                    // NextBounded(10u).
                    _smoke!.SpawnPuff(from, puffVelocity, 0.4f + (float)random.NextDouble() * 0.2f,
                        0.02f, 20 + (int)random.NextBounded(10u), 0.35f);
                }
                else
                {
                    // With no smoke sprite, the particle renderer gets the missile's own velocity
                    // and the floored intensity instead of a randomised kick.
                    Particles?.SpawnRocketSmoke(from, missile.Velocity, intensity);
                }
            }
        }
    }
}
