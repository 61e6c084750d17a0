/*
 * Spawns the visuals of gun hits: smoke puffs, chip throws made as fragment-only explosions, and
 * blood as wall stains plus per-body spray. SpawnSurfaceImpact throws chips at once.
 * RunGunShotEffect queues them until DetonatePendingChips runs. One random stream feeds all of
 * these draws and is shared with Explosions. The particle module keeps its own fixed stream. Tick
 * runs the particles and drops sprays that have gone quiet. It also stores the walls, marks and
 * materials that the nested droplet collider reads to stain walls where droplets land.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// Gun-impact visuals owned by the combat module: the puff of smoke a ricochet lifts, the
/// throw of chips a struck stone gives up, the wall droplets and stains of a struck human, and
/// the per-body spray those droplets settle through.
///
/// <para>Chip throws from gun shots are held until <see cref="DetonatePendingChips"/> runs.</para>
/// </summary>
public sealed class ImpactEffectRuntime
{
    public const int FragmentCapacity = 256;
    /// <summary>
    /// At most this many bodies keep a spray. BleedingOf evicts one to admit a 33rd.
    /// </summary>
    public const int BloodBodyCapacity = 32;

    /// <summary>
    /// Replaced by UseRandom, which hands the same stream to Explosions so both draw from one
    /// sequence.
    /// </summary>
    private Core.Numerics.IgiRandom _random;
    private readonly DropletLanding _landing;
    /// <summary>
    /// These three are set only by Tick and read by DropletLanding. Before the first Tick, _walls
    /// is null and every droplet goes unstamped.
    /// </summary>
    private WorldRayCast? _walls;
    private BulletMarks? _marks;
    private GameMaterialRegistry? _materials;
    private readonly Dictionary<object, Particle2DBleeding> _blood = new();
    /// <summary>
    /// Scratch list that lets Tick remove quiet owners after enumerating _blood, because removing
    /// during the enumeration would throw.
    /// </summary>
    private readonly List<object> _idleBodies = new();
    private readonly List<PendingChips> _pendingChips = new();
    /// <summary>
    /// Starts at 1, and SetMistFrameCount clamps to at least 1, so Spray is never given zero.
    /// </summary>
    private int _mistFrameCount = 1;

    public Particle2DModule Particles { get; } = new(EmitterStream());

    /// <summary>
    /// With it off, a fresh wound spawns no blood at all.
    /// </summary>
    public bool BloodEnabled { get; set; } = true;

    public ImpactEffectRuntime(Core.Numerics.IgiRandom? random = null)
    {
        _random = random ?? new Core.Numerics.IgiRandom(1);
        _landing = new(this);
        Explosions = new(_random, Particles);
    }

    /// <summary>The particle module's dedicated emitter stream.</summary>
    private static Core.Numerics.IgiRandom EmitterStream()
    {
        // Fixed seed and mix values make this stream identical on every construction and
        // independent of _random and UseRandom.
        Core.Numerics.IgiRandom random = new(1);
        random.Seed(0xC8FB1A07u, 0x39EA7756u, 0x7FF13CCDu);
        random.Mix(0x12332D53u);
        return random;
    }

    public void UseRandom(Core.Numerics.IgiRandom random)
    {
        ArgumentNullException.ThrowIfNull(random);
        _random = random;
        Explosions.UseRandom(random);
    }

    public Igi1ExplosionRuntime Explosions { get; }

    /// <summary>The smoke puffs still aloft.</summary>
    public int PuffCount => Particles.Systems.Sum(static system => system.Look.Sprite == "concrete1.spr" ? system.Count : 0);

    /// <summary>The chips still in the air.</summary>
    public int FragmentCount => Explosions.FragmentGroups.Sum(static group => group.Flying.Count);

    /// <summary>Every body's retained spray, live or quietly settling. Kept for tests.</summary>
    public IReadOnlyDictionary<object, Particle2DBleeding> Blood => _blood;

    /// <summary>
    /// For example, 0 or -5 becomes 1.
    /// </summary>
    public void SetMistFrameCount(int frameCount) => _mistFrameCount = Math.Max(1, frameCount);

    /// <summary>Clears the particles, the explosions, the pending chips and every body's spray.</summary>
    public void Clear()
    {
        Particles.Clear();
        Explosions.Clear();
        _pendingChips.Clear();
        _blood.Clear();
    }

    /// <remarks>Chips fly along the round's direction; the puff lifts off the wall's normal.</remarks>
    public void SpawnSurfaceImpact(Vector3d position, Vector3f normal, Vector3f direction, in GunShotEffect effect, bool struckHuman)
    {
        // Unlike RunGunShotEffect, the chips are thrown immediately rather than queued.
        if (GunShotImpactEffects.ThrowsFragments(effect, struckHuman))
        {
            SpawnFragments(position, direction, effect.Model);
        }

        // A bounded draw of 0 or 1 goes into SpawnsPuff. It is drawn even when the puff is
        // refused.
        if (!GunShotImpactEffects.SpawnsPuff(effect, struckHuman, (int)_random.NextBounded(2)))
        {
            return;
        }

        // The first puff sits 491.52 units along the normal-derived vector. If that vector can't
        // be formed, it falls back to straight up, which gives position.Z + 491.52.
        Vector3f offset = normal.ReciprocalNormalizedOr(Vector3f.UnitZ) * 491.52f;
        Vector3d first = new(position.X + offset.X, position.Y + offset.Y, position.Z + offset.Z);
        // The second puff starts 40.96 units above the first.
        Vector3d second = new(first.X, first.Y, first.Z + 40.959999084472656);
        float rise = GunShotImpactEffects.PuffRiseSpeed(_random.NextSingle());
        // A draw of 0.5 gives an alpha of 0.5 × 0.25 + 0.75 = 0.875.
        float alpha = (_random.NextSingle() * 0.25f) + 0.75f;
        float firstSpin = GunShotImpactEffects.Spin(_random.NextSingle());
        float secondSpin = GunShotImpactEffects.Spin(_random.NextSingle());
        Puff(first, second, rise, alpha, firstSpin, secondSpin);
    }

    /// <remarks>
    /// The chip throw waits in a table until <see cref="DetonatePendingChips"/>; the puff does not.
    /// </remarks>
    public void RunGunShotEffect(Vector3d position, Vector3f normal, Vector3f vector, in GunShotEffect effect, bool struckHuman, bool visible)
    {
        if (effect.LeavesMark && !struckHuman)
        {
            // Each tumble axis is a draw scaled by 0.2π, about 0.628 rad at most for a draw near
            // 1.
            int count = GunShotImpactEffects.FragmentCount((int)_random.NextBounded(3));
            var tumble = new Vector3f(
                _random.NextSingle() * ((float)Math.PI * 0.2f),
                _random.NextSingle() * ((float)Math.PI * 0.2f),
                _random.NextSingle() * ((float)Math.PI * 0.2f));
            // The throw is only shown when visible and a model name is given. It is queued even
            // when hidden.
            _pendingChips.Add(new(position, vector, effect.Model, count, tumble, visible && effect.Model.Length > 0));
        }

        // The low bit of a raw draw gives a half chance of a puff. That draw is skipped when the
        // first two conditions already return.
        if (!effect.SpawnsParticles || struckHuman || (_random.NextRaw() & 1) == 0)
        {
            return;
        }

        Vector3f up = normal.ReciprocalNormalizedOr(new(0f, 0f, 1f));
        up = up * 491.52f;
        Vector3d first = new(position.X + up.X, position.Y + up.Y, position.Z + up.Z);
        Vector3d second = new(first.X, first.Y, first.Z + 40.959999084472656);
        // All four puff draws happen before the visibility check, so the stream advances the same
        // whether or not the puff is drawn.
        float rise = GunShotImpactEffects.PuffRiseSpeed(_random.NextSingle());
        float alpha = (_random.NextSingle() * 0.25f) + 0.75f;
        float firstSpin = GunShotImpactEffects.Spin(_random.NextSingle());
        float secondSpin = GunShotImpactEffects.Spin(_random.NextSingle());

        if (!visible)
        {
            return;
        }

        Puff(first, second, rise, alpha, firstSpin, secondSpin);
    }

    /// <summary>Throws every chip set held back since the last call.</summary>
    public void DetonatePendingChips()
    {
        foreach (PendingChips chips in _pendingChips)
        {
            ThrowChips(chips);
        }

        // Cleared after the loop so every held throw runs exactly once.
        _pendingChips.Clear();
    }

    /// <summary>The stain left on the wall behind a struck body, and the spray.</summary>
    public BloodReport SpawnBlood(
        object owner,
        Vector3d position,
        Vector3f direction,
        WorldRayCast? walls,
        BulletMarks? marks,
        GameMaterialRegistry? materials)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // When disabled, no random values are drawn and the report shows no hit, material -1 and
        // distance 0.
        if (!BloodEnabled)
        {
            return new BloodReport(false, false, -1, false, 0d);
        }

        Vector3f line = direction.ReciprocalNormalizedOr(Vector3f.UnitZ);
        // The wall stain is resolved before the spray, so its random draws come first in the
        // stream.
        BloodReport backstop = StampBackstop(position, line, walls, marks, materials);

        Particle2DBleeding bleeding = BleedingOf(owner);
        bleeding.Spray(Particles, BloodEffects.Tuning, position, line, _random, BloodTuning.Unlit, _mistFrameCount, _landing);

        // The spray always happens past this point, so Sprayed is set to true on whatever the
        // backstop reported.
        return backstop with { Sprayed = true };
    }

    /// <remarks>
    /// Runs the particles, then drops the spray of every body that has gone quiet.
    /// </remarks>
    public void Tick(WorldRayCast? walls, BulletMarks? marks, GameMaterialRegistry? materials)
    {
        _walls = walls;
        _marks = marks;
        _materials = materials;
        Particles.RunAll();

        if (_blood.Count == 0)
        {
            return;
        }

        _idleBodies.Clear();
        foreach ((object owner, Particle2DBleeding bleeding) in _blood)
        {
            if (bleeding.IsQuiet)
            {
                _idleBodies.Add(owner);
            }
        }

        foreach (object owner in _idleBodies)
        {
            _blood.Remove(owner);
        }

        _idleBodies.Clear();
    }

    /// <summary>Two particles in a fresh system.</summary>
    private void Puff(Vector3d first, Vector3d second, float rise, float alpha, float firstSpin, float secondSpin)
    {
        // A new system per puff, holding exactly two particles. The upper one rises 1.25 times as
        // fast as the lower.
        Particle2DSystem system = Particles.New(GunShotImpactEffects.PuffLook, Vector3f.Zero, 0.08888889f, 2, null);
        system.AddParticle(first, new Vector3f(0f, 0f, rise), alpha, firstSpin, 0f, 1f, 15, 30);
        system.AddParticle(second, new Vector3f(0f, 0f, rise * 1.25f), alpha, secondSpin, 0f, 1f, 15, 30);
    }

    private void SpawnFragments(Vector3d position, Vector3f direction, string model)
    {
        // Same chip count and tumble draws as the queued path in RunGunShotEffect.
        int count = GunShotImpactEffects.FragmentCount((int)_random.NextBounded(3));
        var tumble = new Vector3f(
            _random.NextSingle() * ((float)Math.PI * 0.2f),
            _random.NextSingle() * ((float)Math.PI * 0.2f),
            _random.NextSingle() * ((float)Math.PI * 0.2f));
        ThrowChips(new(position, direction, model, count, tumble, Visible: model.Length > 0));
    }

    private void ThrowChips(in PendingChips chips)
    {
        // Damage, fireballs, sound and blast are all zero or empty, so the explosion yields only
        // the chips. They are thrown at 340–680 speed inside a π/6 cone.
        Explosions.Throw(new Igi1ExplosionRequest(
            chips.Position,
            Count: 1,
            Period: 0,
            Damage: 0f,
            FullRange: 2048f,
            FalloffRange: 0f,
            Fragments: chips.Count,
            Fireballs: 0,
            Sound: string.Empty,
            Blast: null,
            SoundPriority: 90,
            Cone: (float)Math.PI / 6f,
            MinSpeed: 340f,
            MaxSpeed: 680f,
            Model: chips.Model,
            ShowsFragments: chips.Visible), chips.Direction, chips.Tumble);
    }

    /// <summary>
    /// A fresh body takes a slot, and when there is no room the first body in the table is
    /// dropped to make one.
    /// </summary>
    private Particle2DBleeding BleedingOf(object owner)
    {
        if (_blood.TryGetValue(owner, out Particle2DBleeding? existing))
        {
            return existing;
        }

        // Eviction removes whichever key the dictionary enumerates first, then the loop stops
        // after one removal.
        if (_blood.Count >= BloodBodyCapacity)
        {
            foreach (object first in _blood.Keys)
            {
                _blood.Remove(first);
                break;
            }
        }

        Particle2DBleeding bleeding = new();
        _blood[owner] = bleeding;
        return bleeding;
    }

    private BloodReport StampBackstop(Vector3d position, Vector3f line, WorldRayCast? walls, BulletMarks? marks, GameMaterialRegistry? materials)
    {
        if (walls is null || marks is null)
        {
            return new BloodReport(false, false, -1, false, 0d);
        }

        // Casts a ray 12288 units from the wound along the shot line to find the wall behind.
        Vector3d to =
            new(position.X + (line.X * 12288f),
                position.Y + (line.Y * 12288f),
                position.Z + (line.Z * 12288f));
        WorldRayHit hit = default;
        if (!walls(position, to, out hit))
        {
            return new BloodReport(false, false, -1, false, 0d);
        }

        // A wall is stained only when its material is registered and records impacts. Otherwise
        // the report shows the hit without a mark.
        bool recorded = materials is not null
            && materials.TryGet(hit.Material, out GameMaterial? material)
            && material is not null
            && material.RecordsImpacts;
        if (!recorded)
        {
            return new BloodReport(false, true, hit.Material, false, hit.Distance);
        }

        // Radius and texture are drawn only once a recording material is hit, so misses consume no
        // random values here.
        float radius = BloodEffects.BackstopRadius(_random.NextSingle());
        string texture = BloodEffects.BackstopTextures[(int)_random.NextBounded(2)];
        marks!.AddMark(Lift(hit), hit.Normal, texture, radius, null, null);
        return new BloodReport(false, true, hit.Material, true, hit.Distance);
    }

    /// <summary>
    /// A droplet's wall test. A droplet that struck terrain leaves no stain.
    /// </summary>
    private void StampDroplet(in RetailParticleContact contact, BulletMarks? marks, GameMaterialRegistry? materials)
    {
        if (marks is null
            || contact.Hit.OnTerrain
            || !BloodEffects.MarksSurface(contact.From, contact.To, contact.Hit))
        {
            return;
        }

        // Unlike the backstop, these draws happen before the material check and advance the stream
        // even when no mark is made.
        float radius = BloodEffects.DropletMarkRadius(_random.NextSingle());
        string texture = BloodEffects.DropletTextures[(int)_random.NextBounded(2)];
        bool recorded = materials is not null
            && materials.TryGet(contact.Hit.Material, out GameMaterial? material)
            && material is not null
            && material.RecordsImpacts;
        if (!recorded)
        {
            return;
        }

        marks.AddMark(Lift(contact.Hit), contact.Hit.Normal, texture, radius, null, null);
    }

    /// <summary>
    /// Moves the mark 20.48 units off the surface along its normal.
    /// </summary>
    private static Vector3d Lift(in WorldRayHit hit) =>
        new(hit.Position.X + (hit.Normal.X * 20.48f),
            hit.Position.Y + (hit.Normal.Y * 20.48f),
            hit.Position.Z + (hit.Normal.Z * 20.48f));

    private sealed class DropletLanding : IParticleCollider
    {
        private ImpactEffectRuntime runtime;

        public DropletLanding(ImpactEffectRuntime runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Only slots whose segment hits a wall are set to true. Other slots keep the value the
        /// caller passed in.
        /// </summary>
        public void Collide(ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends, Span<bool> struck)
        {
            WorldRayCast? walls = runtime._walls;
            if (walls is null)
            {
                return;
            }

            WorldRayHit hit = default;
            for (int slot = 0; slot < starts.Length; slot++)
            {
                if (!walls(starts[slot], ends[slot], out hit))
                {
                    continue;
                }

                runtime.StampDroplet(new(starts[slot], ends[slot], hit), runtime._marks, runtime._materials);
                struck[slot] = true;
            }
        }
    }
}

/// <summary>A chip throw held back until <see cref="ImpactEffectRuntime.DetonatePendingChips"/>.</summary>
internal readonly record struct PendingChips(
    Core.Numerics.Vector3d Position,
    Core.Numerics.Vector3f Direction,
    string Model,
    int Count,
    Core.Numerics.Vector3f Tumble,
    bool Visible);
