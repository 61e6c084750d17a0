/*
 * Turns detonations from player grenades, missiles and M203 rounds, from mine fields, destructible
 * objects, vehicles and shot-out alarm speakers into explosion requests, and later applies their
 * damage. Each Resolve or present method adds scorch marks and spawns an Igi1ExplosionRequest
 * whose callback calls Explode or Explosion0. The callback builds a sorted list of hit actions
 * over the level task tree, joined targets, the player, destructibles and speakers, then runs
 * them. Destructibles and speakers broken by a blast can spawn further requests through
 * HandleDestructibleImpact and ShootOutSpeaker, which gives chain reactions. Bullet hits take a
 * separate path, from ApplyPlayerRounds through ApplyRoundContact. Sort keys for tasks are cached
 * in _joinOrder until the level root changes.
 */
using GarnoVik.Core.Diagnostics;

namespace GarnoVik.Game.Igi1.World;

/// <summary>Prepares explosions and entity contact for the current mission state.</summary>
public sealed class Igi1Blasts
{
    private MissionWorld _mission;
    private Igi1PlayerHarm _harm;
    private Igi1MissionAudio _audio;
    private Igi1ImpactEffects _impacts;
    private GarnoVik.Game.Hosting.IBlastEffectsHost _host;

    public Igi1Blasts(
        MissionWorld mission,
        Igi1PlayerHarm harm,
        Igi1MissionAudio audio,
        Igi1ImpactEffects impacts,
        GarnoVik.Game.Hosting.IBlastEffectsHost host)
    {
        _mission = mission;
        _harm = harm;
        _audio = audio;
        _impacts = impacts;
        _host = host;
        _joinOrder = new System.Collections.Generic.Dictionary<GarnoVik.Engine.Tasks.GameTask, long>();
    }

    private const int GrenadeFireballs = 1;
    private const int GrenadeFragments = 3;
    private const double GrenadeScorchDropInUnits = 2048;
    private const double MissileScorchDropInUnits = 12288;
    private const float FlashScorchHalfWidthInUnits = 2048;
    /// <summary>
    /// Size of the horizontal shove in ReachPlayerWithBlast, multiplied by the unit direction from
    /// the blast to the player's eye.
    /// </summary>
    private const float BlastShoveUnitsPerTick = 758.5185f;
    /// <summary>
    /// Shake length in ticks, used for grenade, missile, M203, mine, destructible and vehicle
    /// requests, and for the player's view shake; shot-out speakers use 60 instead.
    /// </summary>
    private const int ExplosionShakeTicks = 90;

    /// <summary>
    /// Maps a task to its sort key in ExplosionList. A task's key is its position in the level
    /// root's DescendantsAndSelf enumeration. A task not found there gets the next free number on
    /// its first lookup.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<GarnoVik.Engine.Tasks.GameTask, long> _joinOrder;
    /// <summary>
    /// The root that _joinOrder was built from. It is compared by reference, so a new LevelRoot
    /// object rebuilds the cache.
    /// </summary>
    private GarnoVik.Engine.Tasks.LevelTask? _orderedRoot;

    /// <summary>
    /// Flash grenades get sound, a visual, a scorch mark and a flashbang response, but no Explode
    /// callback, so they cause no damage pass. All other grenade types get a scorch and an
    /// explosion request whose callback applies the damage.
    /// </summary>
    public void ResolveGrenadeDetonations()
    {
        if (_mission.Player is null)
        {
            return;
        }

        foreach (GarnoVik.Game.Weapons.GrenadeDetonation detonation in _mission.Player.Grenades.Detonations)
        {
            if (detonation.Type == GarnoVik.Game.Weapons.GrenadeExplosionType.Flash)
            {
                _host.PlayDefinition("explo_flash", detonation.Position, ExplosionShakeTicks);
                _impacts.Explosions.Flash(detonation.Position);
                _impacts.ScorchBelow(detonation.Position, GrenadeScorchDropInUnits, FlashScorchHalfWidthInUnits);
                (float damageOffset, float damageEnd) response =
                    GarnoVik.Game.Weapons.Flashbang.Effect((float)(_mission.Player.EyeUnits - detonation.Position).Length, detonation.RadiusUnits);
                // Applies the flash only when at least one value is positive, so a grenade whose
                // response is zero on both values leaves the screen unchanged.
                if (response.damageOffset > 0 || response.damageEnd > 0)
                {
                    _mission.FlashbangFlash.Apply(response.damageOffset, response.damageEnd);
                }
            }
            else
            {
                // The callback reads frag when the explosion system invokes it, not when the
                // request is built here.
                GarnoVik.Game.Weapons.GrenadeDetonation frag = detonation;
                // 6144 is passed to ScorchBelow here in place of the flash value of 2048.
                _impacts.ScorchBelow(detonation.Position, GrenadeScorchDropInUnits, 6144);
                _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
                    detonation.Position,
                    1,
                    1,
                    detonation.DamageFactor,
                    detonation.RadiusUnits,
                    detonation.FalloffUnits,
                    GrenadeFragments,
                    GrenadeFireballs,
                    "explo_02_m",
                    () => Explode(frag.Position, frag.RadiusUnits, frag.FalloffUnits, frag.DamageFactor, GarnoVik.Game.Weapons.WeaponCategory.Explosion),
                    ExplosionShakeTicks,
                    1.5707964f,
                    272f,
                    1360f,
                    "1009_01_1",
                    true));
            }
        }
    }

    /// <summary>
    /// Missiles from the player's launcher are resolved first, then missiles fired by vehicles.
    /// When there is no player, neither list is processed.
    /// </summary>
    public void ResolveMissileDetonations()
    {
        if (_mission.Player is null)
        {
            return;
        }

        foreach (GarnoVik.Game.Weapons.MissileDetonation detonation in _mission.Player.Missiles.Detonations)
        {
            ResolveMissileDetonation(detonation);
        }

        foreach (GarnoVik.Game.Weapons.MissileDetonation detonation in _mission.VehicleMissiles.Detonations)
        {
            ResolveMissileDetonation(detonation);
        }
    }

    /// <summary>
    /// The request gets fixed radius and falloff values of 10240 and 7168, while the damage
    /// callback uses the blast's own radius, falloff and source weapon id.
    /// </summary>
    private void ResolveMissileDetonation(GarnoVik.Game.Weapons.MissileDetonation blast)
    {
        if (_mission.Player is null)
        {
            return;
        }

        _impacts.ScorchBelow(blast.Position, MissileScorchDropInUnits, 6144);
        _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            blast.Position,
            1,
            1,
            blast.DamageFactor,
            10240f,
            7168f,
            10,
            5,
            "explo_03_l",
            () => Explode(blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, GarnoVik.Game.Weapons.WeaponCategory.Explosion, null, blast.SourceWeaponId),
            ExplosionShakeTicks,
            1.5707964f,
            272f,
            1360f,
            "1009_01_1",
            true));
    }

    /// <summary>
    /// Packs the arguments into an Igi1ExplosionHit for Explosion0. When omitted, source is null
    /// and sourceWeaponId is 0.
    /// </summary>
    public void Explode(GarnoVik.Core.Numerics.Vector3d position, float radiusUnits, float falloffUnits, float damageFactor, GarnoVik.Game.Weapons.WeaponCategory killedBy, GarnoVik.Game.World.DestructibleObject? source = null, int sourceWeaponId = 0)
    {
        Explosion0(new GarnoVik.Game.Igi1.Ai.Igi1ExplosionHit(position, radiusUnits, falloffUnits, damageFactor, killedBy), source, sourceWeaponId);
    }

    private void Explosion0(GarnoVik.Game.Igi1.Ai.Igi1ExplosionHit blast, GarnoVik.Game.World.DestructibleObject? source, int sourceWeaponId)
    {
        // A zero damage factor builds no target list at all. For example, a destructible whose
        // ExplosionDamageFactor is clamped to 0 still shows its visuals, but it hits nothing.
        if (blast.DamageFactor == 0)
        {
            return;
        }

        GarnoVik.Game.Weapons.ExplosionHit shared = blast.ToShared();
        // The whole list is built before the first hit runs, so objects that a hit adds or breaks
        // do not change who is hit in this pass.
        foreach (System.Action hit in ExplosionList(blast, shared, source, sourceWeaponId))
        {
            hit();
        }
    }

    /// <summary>
    /// Gathers one entry per target: a long sort key, the insertion index and the hit action.
    /// Task-tree targets, destructibles and speakers are keyed by their owner task through
    /// JoinOrder, so they interleave by position in the tree. For example, if task A has key 0 and
    /// task B has key 1, a speaker owned by A runs after A's own target but before B. Joined
    /// targets and the player come last.
    /// </summary>
    private System.Collections.Generic.List<System.Action> ExplosionList(
        GarnoVik.Game.Igi1.Ai.Igi1ExplosionHit blast,
        GarnoVik.Game.Weapons.ExplosionHit shared,
        GarnoVik.Game.World.DestructibleObject? source,
        int sourceWeaponId)
    {
        System.Collections.Generic.List<(long par1, int order, System.Action hit)> members = [];
        void Add(GarnoVik.Engine.Tasks.GameTask owner, System.Action hit)
        {
            // The current count is the tie-breaker, so entries that share a key keep the order in
            // which they were added.
            members.Add((JoinOrder(owner), members.Count, hit));
        }

        // If LevelRoot is null, the loop runs over an empty collection.
        foreach (GarnoVik.Engine.Tasks.GameTask task in
            (_mission.LevelRoot as GarnoVik.Engine.Tasks.GameTask)?.DescendantsAndSelf() ?? [])
        {
            if (task is GarnoVik.Game.Weapons.IExplosionHitTarget member)
            {
                // Every tree target's lambda captures the same shared variable. A change that one
                // target makes through the ref is therefore seen by the targets that run after it.
                Add(task, () => member.ExplosionHit(ref shared));
            }
        }

        GarnoVik.Game.Weapons.ExplosionHit joinedShare;
        // Damage is scaled only when the factor is not exactly 1. For example, a scale of 0.5
        // turns a Damage of 80 into 40 for joined targets.
        if (_mission.Joined.ExplosionDamageScale != 1f)
        {
            GarnoVik.Game.Weapons.ExplosionHit scaled = shared;
            scaled.Damage = shared.Damage * _mission.Joined.ExplosionDamageScale;
            joinedShare = scaled;
        }
        else
        {
            joinedShare = shared;
        }

        foreach (GarnoVik.Game.Weapons.IExplosionHitTarget member in _mission.Joined.ExplosionTargets)
        {
            void AddJoined()
            {
                member.ExplosionHit(ref joinedShare);
            }

            // The key is long.MaxValue minus one. This places joined targets after every JoinOrder
            // key, which are dictionary counts, and before the player entry.
            members.Add((0x7FFFFFFFFFFFFFFEL, members.Count, AddJoined));
        }

        // An entry for the player is added only when a Player exists but no PlayerTask does. It
        // gets the highest key, so it runs last.
        if (_mission.PlayerTask is null && _mission.Player is not null)
        {
            members.Add((long.MaxValue, members.Count, () => SendPlayerTheBlast(blast)));
        }

        if (_mission.Destructibles is { } destructibles)
        {
            foreach (GarnoVik.Game.World.DestructibleObject item in destructibles.Objects)
            {
                void AddContained()
                {
                    // The gate lets only objects whose owner task is active take damage. Any
                    // object the registry returns goes through HandleDestructibleImpact, which
                    // shatters glass or schedules a further explosion.
                    GarnoVik.Game.World.DestructibleObject? contained = GarnoVik.Game.World.DestructibleObjectRegistry.ExplosionHit(
                         item, source, blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, target => GarnoVik.Game.World.ConditionalContainerGate.IsTaskActive(target.Owner), sourceWeaponId);
                    if (contained is not null)
                    {
                        HandleDestructibleImpact(contained, blast.Position);
                    }
                }

                Add(item.Owner, AddContained);
            }
        }

        if (_mission.AlarmSpeakers is { } alarmSpeakers)
        {
            foreach (GarnoVik.Game.Ai.AlarmSpeaker speaker in alarmSpeakers.Speakers)
            {
                void AddSpeaker()
                {
                    // A speaker destroyed by the blast is shot out, which spawns its own explosion
                    // request.
                    if (GarnoVik.Game.Ai.AlarmSpeakerRegistry.ExplosionHit(speaker, blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor))
                    {
                        ShootOutSpeaker(speaker);
                    }
                }

                Add(speaker.Task, AddSpeaker);
            }
        }

        // List.Sort is not stable, so the insertion index is compared explicitly to keep the order
        // of equal keys.
        members.Sort((a, b) => a.par1 != b.par1 ? a.par1.CompareTo(b.par1) : a.order.CompareTo(b.order));
        return members.ConvertAll(m => m.hit);
    }

    private long JoinOrder(GarnoVik.Engine.Tasks.GameTask task)
    {
        if (!ReferenceEquals(_orderedRoot, _mission.LevelRoot))
        {
            _joinOrder.Clear();
            _orderedRoot = _mission.LevelRoot;
            if (_orderedRoot is not null)
            {
                foreach (GarnoVik.Engine.Tasks.GameTask member in _orderedRoot.DescendantsAndSelf())
                {
                    // The key is the count before insertion, so the first task enumerated gets 0.
                    _joinOrder[member] = _joinOrder.Count;
                }
            }
        }

        // A task outside the current tree gets the next free number and keeps it until the root
        // changes. It therefore sorts after every task known when it was first seen.
        if (!_joinOrder.TryGetValue(task, out long par1))
        {
            par1 = _joinOrder.Count;
            _joinOrder[task] = par1;
        }

        return par1;
    }

    /// <summary>
    /// A HumanPlayerTask handles the hit itself through the shared form. Any other case falls back
    /// to BlastPlayer.
    /// </summary>
    private void SendPlayerTheBlast(GarnoVik.Game.Igi1.Ai.Igi1ExplosionHit blast)
    {
        if (_mission.PlayerTask is GarnoVik.Game.Player.HumanPlayerTask player)
        {
            GarnoVik.Game.Weapons.ExplosionHit shared = blast.ToShared();
            player.ExplosionHit(ref shared);
        }
        else
        {
            BlastPlayer(blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, blast.KilledBy);
        }
    }

    /// <summary>
    /// The shove and shake are applied before the dose is known, so a blast that deals no damage
    /// can still push the player and shake the view. The dose uses the distance to the body
    /// position, while the shove uses the distance to the eye.
    /// </summary>
    public void BlastPlayer(GarnoVik.Core.Numerics.Vector3d position, float radiusUnits, float falloffUnits, float damageFactor, GarnoVik.Game.Weapons.WeaponCategory killedBy)
    {
        if (_mission.Player is null || _mission.PlayerHealth.IsDead)
        {
            return;
        }

        ReachPlayerWithBlast(position, radiusUnits, falloffUnits);
        float dose = GarnoVik.Game.Weapons.ExplosionDamage.Dose(
            (float)(_mission.Player.Body.Position - position).Length,
            GarnoVik.Game.Weapons.ExplosionDamage.EffectiveBodyRadius(2252.8f),
            radiusUnits,
            falloffUnits,
            damageFactor);
        if (dose > 0)
        {
            _mission.PlayerHealth.Apply(GarnoVik.Game.PlayerHealthBlock.KilledById.Explosion, dose, false);
            FlashPlayerForBlast();
            // Death starts only when this dose made the player dead; the check at the start keeps
            // an already dead player from being handled again.
            if (_mission.PlayerHealth.IsDead)
            {
                _harm.BeginPlayerDeath(position, GarnoVik.Game.PlayerHealthBlock.KilledById.Explosion, -1, killedBy);
            }
        }
    }

    /// <summary>
    /// Returns at once when radiusUnits is not positive, which also keeps the strength division
    /// below from dividing by zero.
    /// </summary>
    private void ReachPlayerWithBlast(GarnoVik.Core.Numerics.Vector3d blastPosition, float radiusUnits, float falloffUnits)
    {
        if (_mission.Player is null || _mission.PlayerHealth.IsDead || radiusUnits <= 0)
        {
            return;
        }

        GarnoVik.Core.Numerics.Vector3d direction = _mission.Player.EyeUnits - blastPosition;
        double distance = direction.Length;
        // The shove applies within 1.5 times radius plus falloff; for example, radius 1000 and
        // falloff 500 give 2250. A distance of zero is excluded because it is the divisor, and
        // only X and Y are pushed.
        if (distance < (radiusUnits + falloffUnits) * 1.5 && distance > 0)
        {
            _mission.Player.Body.AddHitShove(
                (float)(direction.X / distance * BlastShoveUnitsPerTick),
                (float)(direction.Y / distance * BlastShoveUnitsPerTick));
        }

        double beyondCore = distance - radiusUnits * 3d;
        // Strength is full within three radii and falls linearly to zero at nine. For example,
        // radius 1000 and distance 5000 give beyondCore 2000 and strength 1 minus 2000/6000, which
        // is about 0.67.
        double strength = beyondCore < 0 ? 1 : 1 - beyondCore / (radiusUnits * 6d);
        if (strength > 0)
        {
            _mission.Player.InstallViewShake(
                (float)(204.8f * strength),
                (float)(0.013089969754219055 * strength),
                ExplosionShakeTicks);
        }
    }

    /// <summary>
    /// Makes four draws from SoundRandom, which advances the same generator that
    /// HandleDestructibleImpact uses to pick glass sounds.
    /// </summary>
    private void FlashPlayerForBlast()
    {
        _mission.DamageFlash.HitEveryCorner(_mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle(), _mission.SoundRandom.NextSingle());
    }

    /// <summary>
    /// M203 rounds scorch along the surface normal, unlike the downward scorch used for grenades,
    /// and they credit kills to WeaponCategory.FullMetalJacket.
    /// </summary>
    public void ResolveM203Detonations()
    {
        if (_mission.Player is null)
        {
            return;
        }

        foreach (GarnoVik.Game.Weapons.M203Detonation detonation in _mission.Player.M203.Detonations)
        {
            GarnoVik.Game.Weapons.M203Detonation round = detonation;
            _impacts.Scorch(detonation.Position, detonation.Normal, 4096);
            _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
                detonation.Position,
                1,
                1,
                detonation.DamageFactor,
                detonation.RadiusUnits,
                detonation.FalloffUnits,
                GrenadeFragments,
                GrenadeFireballs,
                "explo_proxy",
                () => Explode(round.Position, round.RadiusUnits, round.FalloffUnits, round.DamageFactor, GarnoVik.Game.Weapons.WeaponCategory.FullMetalJacket),
                ExplosionShakeTicks,
                1.5707964f,
                272f,
                1360f,
                "1009_01_1",
                true));
        }
    }

    /// <summary>
    /// Each system is tried on its own, so one bullet can break a destructible, a speaker and an
    /// interaction, and can also reach rotating objects.
    /// </summary>
    public void ApplyRoundContact(GarnoVik.Core.Numerics.Vector3d impactUnits, GarnoVik.Engine.Tasks.GameTask owner, GarnoVik.Game.World.WorldPlacement? placement, float destructibleDamage = 1)
    {
        GarnoVik.Game.World.DestructibleObject? broken = _mission.Destructibles?.TryDestroy(owner, placement, destructibleDamage);
        if (broken is not null)
        {
            HandleDestructibleImpact(broken, impactUnits);
        }

        if (_mission.AlarmSpeakers?.TryDestroy(owner, destructibleDamage) is { } speaker)
        {
            ShootOutSpeaker(speaker);
        }

        if (_mission.Interactions?.WeaponHit(owner) == true)
        {
            _host.Logger.Information("World", $"{owner.Name} was shot and broken.");
        }

        _mission.RotatingObjects?.WeaponHit(owner, placement);
    }

    private void ShootOutSpeaker(GarnoVik.Game.Ai.AlarmSpeaker destroyed)
    {
        _audio.SilenceSiren(destroyed);
        // The camera's sound is silenced only when the camera registry reports that it destroyed
        // the task and the camera can then be found.
        if (_mission.SecurityCameras?.Destroy(destroyed.Task) == true && _mission.SecurityCameras.TryGetCamera(destroyed.Task, out GarnoVik.Game.Ai.SecurityCamera? camera) && camera is not null)
        {
            _audio.SilenceCamera(camera);
        }

        // The type name is compared exactly and with case, so only the name SCamera selects the
        // larger camera blast.
        bool isCamera = string.Equals(destroyed.Task.Type.Name, "SCamera", System.StringComparison.Ordinal);
        GarnoVik.Core.Numerics.Vector3d at = destroyed.PositionUnits;
        int fireballs;
        int fragments;
        double gunshotRange;
        float range;
        float damage;
        if (isCamera)
        {
            gunshotRange = 102400;
            range = 2048;
            damage = 0.25f;
            fireballs = 3;
            fragments = 7;
        }
        else
        {
            gunshotRange = 20480;
            range = 4096;
            damage = 0.05f;
            fireballs = 2;
            fragments = 5;
        }

        // The soldier alert range is 102400 for cameras and 20480 for other speakers.
        _mission.Soldiers?.NotifyExplosion(at, gunshotRange);
        // Speaker blasts pass a falloff of 0 both to the request and to Explode, and they use 60
        // shake ticks.
        _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            0,
            damage,
            range,
            0,
            fragments,
            fireballs,
            destroyed.DestructionSound,
            () => Explode(at, range, 0, damage, GarnoVik.Game.Weapons.WeaponCategory.Explosion),
            60,
            1.5707964f,
            272f,
            1360f,
            "1009_01_1",
            true));
        _host.Logger.Information("Ai", $"{destroyed.Task.Name} was shot out.");
    }

    /// <summary>
    /// Glass panes are finished on the spot: sound, shatter visual, removal of bullet marks and a
    /// soldier alert. Every other kind explodes only when the registry accepts it for scheduling.
    /// </summary>
    public void HandleDestructibleImpact(GarnoVik.Game.World.DestructibleObject item, GarnoVik.Core.Numerics.Vector3d? impactUnits = null)
    {
        if (item.Kind == GarnoVik.Game.World.DestructibleObjectKind.GlassPane)
        {
            int variant = (int)_mission.SoundRandom.NextBounded(3u) + 1;
            _host.PlayDefinition($"glass_crush_{variant}", item.PositionUnits, 55);
            if (item.Placement is { } placement)
            {
                // The shatter starts from the impact point when one is given, otherwise from the
                // pane's position.
                _host.GlassShatter(placement, impactUnits ?? item.PositionUnits);
            }

            object? surface = GarnoVik.Game.World.BulletMarks.SurfaceOf(item.Owner, item.Placement);
            if (surface is not null)
            {
                _mission.Player?.Marks.Forget(surface);
            }

            // Soldiers are told of the impact point, of the player's body position (or the pane's
            // position when there is no player), and of the range 20480.
            _mission.Soldiers?.NotifyGroundImpact(
                impactUnits ?? item.PositionUnits,
                _mission.Player?.Body.Position ?? item.PositionUnits,
                20480,
                default(GarnoVik.Core.Numerics.Vector3f));
            _host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} shattered.");
            return;
        }

        // A false result from ScheduleExplosion ends the call without any visuals or damage.
        if (_mission.Destructibles is null || !_mission.Destructibles.ScheduleExplosion(item))
        {
            return;
        }

        HandleDestructibleExplosion(item);
    }

    /// <summary>
    /// A non-positive radius falls back to ExplosionDamage.ToUnits(7), and falloff and damage
    /// factor are clamped to zero or more. The callback calls Explosion0 directly with the item as
    /// source, so the registry sees which object caused the hit.
    /// </summary>
    private void HandleDestructibleExplosion(GarnoVik.Game.World.DestructibleObject item)
    {
        float radius = item.ExplosionRadiusUnits > 0 ? item.ExplosionRadiusUnits : GarnoVik.Game.Weapons.ExplosionDamage.ToUnits(7);
        float falloff = System.Math.Max(0, item.ExplosionFalloffUnits);
        float damageFactor = System.Math.Max(0, item.ExplosionDamageFactor);
        _mission.Soldiers?.NotifyExplosion(item.PositionUnits, 102400);
        _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            item.PositionUnits,
            1,
            0,
            damageFactor,
            radius,
            falloff,
            item.ExplosionFragments,
            (int)item.ExplosionFireballs,
            item.ExplosionSound,
            () => Explosion0(new GarnoVik.Game.Igi1.Ai.Igi1ExplosionHit(item.PositionUnits, radius, falloff, damageFactor, GarnoVik.Game.Weapons.WeaponCategory.Explosion), item, 0),
            ExplosionShakeTicks,
            1.5707964f,
            272f,
            1360f,
            "1009_01_1",
            true));
        // With a damage factor of 0, Explosion0 returns before hitting anything, which the log
        // records as a break without a blast.
        if (damageFactor == 0)
        {
            _host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} broke without a blast.");
        }
        else
        {
            _host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} exploded: radius={radius}, falloff={falloff}, damage={damageFactor}.");
        }
    }

    /// <summary>
    /// Finds the nearest unbroken glass destructible strictly within 64 units of the pane and
    /// destroys it with float.MaxValue damage. For example, candidates at 30 and 70 units choose
    /// the one at 30; a single candidate at 70 gives false. The pane is marked broken only after
    /// the destroy call succeeds.
    /// </summary>
    public bool TouchGlass(GarnoVik.Game.World.RetailGlassPane pane, GarnoVik.Core.Numerics.Vector3d from)
    {
        System.ArgumentNullException.ThrowIfNull(pane);
        if (_mission.Destructibles is null)
        {
            return false;
        }

        GarnoVik.Game.World.DestructibleObject? best = null;
        double bestSquared = 64d * 64;
        foreach (GarnoVik.Game.World.DestructibleObject candidate in _mission.Destructibles.Objects)
        {
            if (candidate.Kind != GarnoVik.Game.World.DestructibleObjectKind.GlassPane || candidate.IsDestroyed)
            {
                continue;
            }

            double distanceSquared = (candidate.PositionUnits - pane.PositionUnits).LengthSquared;
            if (distanceSquared < bestSquared)
            {
                bestSquared = distanceSquared;
                best = candidate;
            }
        }

        if (best is null || _mission.Destructibles.TryDestroy(best.Owner, best.Placement, float.MaxValue) is not { } broken)
        {
            return false;
        }

        pane.IsBroken = true;
        HandleDestructibleImpact(broken, from);
        return true;
    }

    /// <summary>
    /// Inactive fields are skipped. For a field whose Condition is empty, or when no expression
    /// evaluator exists, the condition passed to Due is false. After a blast the pause is reset to
    /// WaitSeconds times 30 ticks, truncated; for example, 2.5 seconds gives 75 ticks.
    /// </summary>
    public void TickMineFields()
    {
        foreach (Igi1MineField field in _mission.MineFields)
        {
            if (!GarnoVik.Game.World.ConditionalContainerGate.IsTaskActive(field.Task))
            {
                continue;
            }

            if (!field.Pause.Due(() => field.Condition.Length > 0 && (_mission.MineFieldExpressions?.EvaluateCondition(field.Condition, false, field.Task) ?? false)))
            {
                continue;
            }

            ExplodeMineField(field);
            field.Pause.Ticks = (int)(field.WaitSeconds * 30);
        }
    }

    /// <summary>
    /// A missing target spawns nothing, although TickMineFields still resets the pause afterwards.
    /// </summary>
    private void ExplodeMineField(Igi1MineField field)
    {
        if (MineFieldTarget(field.TargetId) is not { } target)
        {
            return;
        }

        GarnoVik.Core.Numerics.Vector3d at = target.Position;
        GarnoVik.Engine.Tasks.GameTask? targetTask = target.Source;
        if (field.SnapsToGround && _mission.Trace is not null)
        {
            // Snapping applies only when the field asks for it and a trace is available; otherwise
            // the blast stays at the target's position.
            at = DropToGround(_mission.Trace, at, targetTask);
        }

        float radius = field.RadiusUnits;
        float falloff = field.FalloffUnits;
        float damage = field.Damage;
        _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            field.DelayTicks,
            damage,
            radius,
            falloff,
            field.Fragments,
            field.Fireballs,
            field.Sound,
            () => Explode(at, radius, falloff, damage, GarnoVik.Game.Weapons.WeaponCategory.Landmine),
            ExplosionShakeTicks,
            1.5707964f,
            272f,
            1360f,
            "1009_01_1",
            true));
    }

    /// <summary>
    /// Id 0 targets the player's body position with no source task. Any other id must resolve in
    /// the level tree to a DeclaredTask that holds a Vector3d under the name Position; otherwise
    /// the result is null.
    /// </summary>
    private (GarnoVik.Core.Numerics.Vector3d Position, GarnoVik.Engine.Tasks.GameTask? Source)?
        MineFieldTarget(int id) =>
        id == 0
            ? _mission.Player is { } player ? ((GarnoVik.Core.Numerics.Vector3d, GarnoVik.Engine.Tasks.GameTask?)?)(player.Body.Position, null) : default
            : ((GarnoVik.Engine.Tasks.GameTask?)_mission.LevelRoot)?.Tree.FromId(id) is GarnoVik.Engine.Tasks.DeclaredTask target &&
                target.TryGetValue("Position", out object? raw) && raw is GarnoVik.Core.Numerics.Vector3d position
                ? (position, target)
                : null;

    /// <summary>
    /// Traces downward first, then upward, and takes the Z of the first hit while keeping X and Y.
    /// When neither trace hits, the position is returned unchanged.
    /// </summary>
    private static GarnoVik.Core.Numerics.Vector3d DropToGround(GarnoVik.Game.World.WorldTraceCast trace, GarnoVik.Core.Numerics.Vector3d at, GarnoVik.Engine.Tasks.GameTask? target)
    {
        foreach (double zOffset in new double[] { -100 * 0x4000, 100 * 0x4000 })
        {
            GarnoVik.Game.World.WorldTraceCast cast = trace;
            GarnoVik.Game.World.WorldTraceRequest request = new GarnoVik.Game.World.WorldTraceRequest(at, at + new GarnoVik.Core.Numerics.Vector3d(0, 0, zOffset), GarnoVik.Game.World.WorldTraceMask.Objects | GarnoVik.Game.World.WorldTraceMask.Environment | GarnoVik.Game.World.WorldTraceMask.Slope, target);
            if (!cast(ref request, out GarnoVik.Game.World.WorldTraceHit hit))
            {
                continue;
            }

            return new GarnoVik.Core.Numerics.Vector3d(at.X, at.Y, hit.Position.Z);
        }

        return at;
    }

    /// <summary>
    /// Order per tick: the registry advances, then ready explosions are handled without an impact
    /// point, then vehicle blasts are shown, then exploded vehicles have their marks removed, and
    /// finally generators are settled.
    /// </summary>
    public void TickDestructibles()
    {
        if (_mission.Destructibles is not null)
        {
            _mission.Destructibles.Tick();
            foreach (GarnoVik.Game.World.DestructibleObject queued in _mission.Destructibles.ConsumeReadyExplosions())
            {
                HandleDestructibleImpact(queued);
            }

            foreach (GarnoVik.Game.World.VehicleBlast blast in _mission.Destructibles.ConsumeVehicleBlasts())
            {
                PresentVehicleBlast(blast);
            }

            foreach (GarnoVik.Game.World.DestructibleObject car in _mission.Destructibles.ConsumeExplodedVehicles())
            {
                ForgetVehicleMarks(_mission.Destructibles, car);
            }

            _mission.Interactions?.SettleGenerators();
        }
    }

    /// <summary>
    /// The set compares by reference, so the car's owner, its placements and their owners are each
    /// removed once, even when a custom Equals would treat distinct objects as equal. With no
    /// player, nothing is removed and nothing is logged.
    /// </summary>
    public void ForgetVehicleMarks(GarnoVik.Game.World.DestructibleObjectRegistry destructibles, GarnoVik.Game.World.DestructibleObject car)
    {
        if (_mission.Player is null)
        {
            return;
        }

        System.Collections.Generic.HashSet<object> marks = new(System.Collections.Generic.ReferenceEqualityComparer.Instance) { car.Owner };
        foreach (GarnoVik.Game.World.WorldPlacement placement in destructibles.PlacementsOf(car))
        {
            marks.Add(placement);
            marks.Add(placement.Owner);
        }

        foreach (object mark in marks)
        {
            _mission.Player.Marks.Forget(mark);
        }

        _host.Logger.Information("World", $"{car.Owner.Name} exploded and left the world.");
    }

    /// <summary>
    /// The blast's Source is passed to Explode, so the registry can tell which vehicle caused the
    /// hit.
    /// </summary>
    public void PresentVehicleBlast(GarnoVik.Game.World.VehicleBlast blast)
    {
        GarnoVik.Core.Numerics.Vector3d position = blast.PositionUnits;
        _mission.Soldiers?.NotifyExplosion(position, 102400);
        _impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            position,
            1,
            0,
            blast.DamageFactor,
            blast.RadiusUnits,
            blast.FalloffUnits,
            blast.Fragments,
            blast.Fireballs,
            "explo_03_l",
            () => Explode(position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, GarnoVik.Game.Weapons.WeaponCategory.Explosion, blast.Source),
            ExplosionShakeTicks,
            1.5707964f,
            272f,
            1360f,
            "1009_01_1",
            true));
        _host.Logger.Information("World", $"{blast.Source.Owner.Name} blast at {position}: radius={blast.RadiusUnits}.");
    }

    /// <summary>
    /// Only impacts that hit something are applied. Their damage is the held weapon type's
    /// DamageFactor, or 1 when no weapon type is held.
    /// </summary>
    public void ApplyPlayerRounds()
    {
        if (_mission.Player is null)
        {
            return;
        }

        foreach (GarnoVik.Game.Igi1.Weapons.GunImpact impact in _mission.Player.Impacts)
        {
            if (impact.HitSomething)
            {
                ApplyRoundContact(impact.Position, impact.Owner, impact.Placement, _mission.Player.HeldWeaponType?.DamageFactor ?? 1);
            }
        }
    }
}
