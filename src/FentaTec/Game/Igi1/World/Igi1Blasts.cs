using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// One mission's blasts — grenades and flashbangs, mines, missiles and M203 rounds, a destructible
/// going up, an alarm speaker shot out, and replaying a peer's detonation — along with the presenting
/// and recording that belong to each.
/// </summary>
public sealed class Igi1Blasts(
    MissionWorld mission,
    Igi1PlayerHarm harm,
    Igi1MissionAudio audio,
    Igi1ImpactEffects impacts,
    IBlastEffectsHost host)
{
    private MissionWorld mission = mission;
    private Igi1PlayerHarm harm = harm;
    private Igi1MissionAudio audio = audio;
    private Igi1ImpactEffects impacts = impacts;
    private IBlastEffectsHost host = host;

    /// <summary>A grenade's detonation: one fireball and three frags.</summary>
    private const int GrenadeFireballs = 1;
    private const int GrenadeFragments = 3;

    /// <summary>How far below a grenade's bursting point it burns the ground.</summary>
    private const double GrenadeScorchDropInUnits = 2048;
    private const double MissileScorchDropInUnits = 12288;
    private const float BombScorchShare = 0.3f;
    private const float FlashScorchHalfWidthInUnits = 2048f;

    private readonly Dictionary<GameTask, long> joinOrder = [];
    private LevelTask? orderedRoot;

    /// <summary>
    /// Resolves the grenade and mine blasts the player's own rig raised this tick.
    /// </summary>
    public void ResolveGrenadeDetonations()
    {
        PlayerCamera? rig = mission.Player;
        if (rig != null)
        {
            ResolveGrenadeDetonations(rig);
        }
    }

    /// <summary>
    /// Resolves every grenade, mine, missile and M203 blast of one explicit rig.
    /// </summary>
    public void ResolveDetonations(PlayerCamera rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        ResolveGrenadeDetonations(rig);
        foreach (MissileDetonation blast in rig.Missiles.Detonations)
        {
            ResolveMissileDetonation(blast);
        }

        ResolveM203Detonations(rig);
    }

    private void ResolveGrenadeDetonations(PlayerCamera rig)
    {
        foreach (GrenadeDetonation blast in rig.Grenades.Detonations)
        {
            if (blast.Type is GrenadeExplosionType.Flashbang)
            {
                ShowFlashbang(blast.Position, blast.RadiusUnits);
                // A flashbang does no damage here; it is only shown and recorded.
                Record(ReplicatedBlastKind.Flashbang, blast.Position, default, blast.RadiusUnits, 0f);
                continue;
            }

            // The iteration variable is copied into a local before the lambda captures it, so the
            // deferred Explode keeps this blast's values.
            GrenadeDetonation frag = blast;
            ShowFrag(blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, () =>
                Explode(frag.Position, frag.RadiusUnits, frag.FalloffUnits, frag.DamageFactor, WeaponCategory.Grenade));
            Record(ReplicatedBlastKind.Frag, blast.Position, default, blast.RadiusUnits, blast.FalloffUnits);
        }

        foreach (PlacedMine mine in rig.Grenades.MineBlasts)
        {
            Vector3d at = mine.BlastPoint;
            float radius = mine.ExplosionRadiusUnits;
            ShowMine(at, radius, () => Explode(at, radius, 0f, 1f, WeaponCategory.ProximityMine));
            Record(ReplicatedBlastKind.Mine, at, default, radius, 0f);
        }
    }

    /// <summary>
    /// Fires any missile detonation raised this tick — the player's own and the vehicles' — and
    /// harms whoever was within the splash.
    /// </summary>
    public void ResolveMissileDetonations()
    {
        if (mission.Player != null)
        {
            foreach (MissileDetonation blast in mission.Player.Missiles.Detonations)
            {
                ResolveMissileDetonation(blast);
            }
        }

        // A vehicle's missile is not recorded for the peers.
        foreach (MissileDetonation blast in mission.VehicleMissiles.Detonations)
        {
            // Vehicle missiles still deal damage here; only the record for peers is skipped.
            ResolveMissileDetonation(blast, record: false);
        }
    }

    private void ResolveMissileDetonation(MissileDetonation blast, bool record = true)
    {
        ShowMissile(blast.Position, blast.DamageFactor, () => Explode(
            blast.Position,
            blast.RadiusUnits,
            blast.FalloffUnits,
            blast.DamageFactor,
            WeaponCategory.Grenade,
            sourceWeaponId: blast.SourceWeaponId));

        if (record)
        {
            // The recorded radius 10240 and falloff 7168 match the values ShowMissile always
            // spawns with, so a replay looks the same as the local visual.
            Record(ReplicatedBlastKind.Missile, blast.Position, default, 10240f, 7168f);
        }
    }

    public void Explode(Vector3d position, float radiusUnits, float falloffUnits, float damageFactor, WeaponCategory killedBy,
        DestructibleObject? source = null, int sourceWeaponId = 0)
        => Explosion(new Igi1ExplosionHit(position, radiusUnits, falloffUnits, damageFactor, killedBy), source, sourceWeaponId);

    /// <summary>
    /// The window panes still whole and active within <paramref name="reach"/> of <paramref name="at"/>,
    /// each with the id <see cref="ShatterGlass"/> takes back.
    /// </summary>
    public IReadOnlyList<(int Id, Vector3d Position)> GlassNear(Vector3d at, double reach)
    {
        List<(int Id, Vector3d Position)> panes = [];
        DestructibleObjectRegistry? destructibles = mission.Destructibles;
        if (destructibles == null)
        {
            return panes;
        }

        for (int i = 0; i < destructibles.Objects.Count; i++)
        {
            DestructibleObject item = destructibles.Objects[i];
            // Panes whose owning task is inactive are skipped, as are panes already broken.
            if (item.Kind is not DestructibleObjectKind.Glass || item.IsDestroyed
                || !ConditionalContainerGate.IsTaskActive(item.Owner))
            {
                continue;
            }

            if ((item.PositionUnits - at).Length <= reach)
            {
                panes.Add((i, item.PositionUnits));
            }
        }

        return panes;
    }

    /// <summary>
    /// Breaks a pane <see cref="GlassNear"/> handed out, if it is still whole.
    /// </summary>
    public void ShatterGlass(int id, Vector3d from)
    {
        DestructibleObjectRegistry? destructibles = mission.Destructibles;
        // The id is a plain list index handed out by GlassNear. It is bounds-checked and its kind
        // checked again here, because the list could have changed since.
        if (destructibles == null || id < 0 || id >= destructibles.Objects.Count)
        {
            return;
        }

        DestructibleObject item = destructibles.Objects[id];
        if (item.Kind is DestructibleObjectKind.Glass && !item.IsDestroyed
            && DestructibleObjectRegistry.Strike(item) is { } destroyed)
        {
            HandleDestructibleImpact(destroyed, from);
        }
    }

    /// <summary>
    /// A detonation whose players are spared.
    /// </summary>
    public void ExplodeSparingPlayers(Vector3d position, float radiusUnits, float falloffUnits, float damageFactor)
        => Explosion(new Igi1ExplosionHit(position, radiusUnits, falloffUnits, damageFactor, WeaponCategory.Grenade, SparesPlayers: true), null, 0);

    /// <summary>
    /// One explosion, fed in order to every target it can reach. A blast without damage reaches none.
    /// </summary>
    private void Explosion(Igi1ExplosionHit blast, DestructibleObject? source, int sourceWeaponId)
    {
        // A damage factor of exactly zero skips the whole target list. A negative factor is not
        // caught here.
        if (blast.DamageFactor == 0f)
        {
            return;
        }

        // The shared form is made once, and every target in the list is handed that same value.
        ExplosionHit shared = blast.ToShared();
        foreach (Action hit in ExplosionList(blast, shared, source, sourceWeaponId))
        {
            hit();
        }
    }

    /// <summary>
    /// Every target an explosion reaches, each with the order it is reached in: the level's tasks,
    /// destructibles and alarm speakers by their join order, then the placed mines, the joined mode's
    /// targets and finally the players.
    /// </summary>
    private List<Action> ExplosionList(
        Igi1ExplosionHit blast, ExplosionHit shared, DestructibleObject? source, int sourceWeaponId)
    {
        // Each entry carries an order key, then its insertion sequence, then the hit to apply. The
        // hits are only gathered here and run afterwards, so the whole target list is fixed before
        // any of them takes damage.
        List<(long Order, int Sequence, Action Hit)> members = [];

        // The level's subtree, depth-first; each member's position in it is its order key.
        LevelTask? levelRoot = mission.LevelRoot;
        if (levelRoot is not null)
        {
            foreach (GameTask joined in levelRoot.DescendantsAndSelf())
            {
                if (joined is not IExplosionHitTarget member)
                {
                    continue;
                }

                if (blast.SparesPlayers && joined is HumanPlayerTask)
                {
                    continue;
                }

                // The ref goes to the captured local 'shared', so every level target in this list
                // reads and writes the same ExplosionHit value in turn. Any change one target
                // makes to it is seen by the targets after it.
                members.Add((JoinOrder(joined), members.Count, () => member.ExplosionHit(ref shared)));
            }
        }

        // The joined mode's targets take the damage scaled by the mode, just ahead of the players.
        ExplosionHit joinedShare = mission.Joined.ExplosionDamageScale == 1f
            ? shared
            : shared with { Damage = shared.Damage * mission.Joined.ExplosionDamageScale };
        foreach (IExplosionHitTarget member in mission.Joined.ExplosionTargets)
        {
            // long.MaxValue - 1 puts the joined mode's targets after every level task and the
            // mines (MaxValue - 2), and just ahead of the players (MaxValue).
            members.Add((long.MaxValue - 1, members.Count, () => member.ExplosionHit(ref joinedShare)));
        }

        foreach (PlayerCamera rig in Rigs())
        {
            // Every rig's placed mine takes its own dose of the blast.
            foreach (PlacedMine placed in rig.Grenades.Mines)
            {
                // The dose uses the mine's distance from the blast and its contact radius. A mine
                // that detonates here raises its own blast, which is resolved in a later pass
                // rather than inside this one.
                members.Add((long.MaxValue - 2, members.Count, () => placed.Blast(
                    ExplosionDamage.Dose((float)(placed.Position - blast.Position).Length, placed.ContactRadiusUnits, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor))));
            }
        }

        // The players come last: the local player when no player task takes the blast, then the remote ones.
        if (mission.PlayerTask == null && mission.Player != null && !blast.SparesPlayers)
        {
            members.Add((long.MaxValue, members.Count, () => SendPlayerTheBlast(blast)));
        }

        // An empty collection takes the place of the remote players when the blast spares players,
        // so none of them is queued.
        foreach (Igi1NetworkPlayer remote in blast.SparesPlayers ? [] : mission.NetworkPlayers)
        {
            members.Add((long.MaxValue, members.Count, () => BlastPlayer(remote, blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, blast.KilledBy)));
        }

        DestructibleObjectRegistry? destructibles = mission.Destructibles;
        if (destructibles != null)
        {
            foreach (DestructibleObject target in destructibles.Objects)
            {
                members.Add((JoinOrder(target.Owner), members.Count, () =>
                {
                    DestructibleObject? destroyed = DestructibleObjectRegistry.ExplosionHit(
                        target,
                        source,
                        blast.Position,
                        blast.RadiusUnits,
                        blast.FalloffUnits,
                        blast.DamageFactor,
                        static target => ConditionalContainerGate.IsTaskActive(target.Owner),
                        sourceWeaponId);
                    if (destroyed != null)
                    {
                        HandleDestructibleImpact(destroyed, blast.Position);
                    }
                }));
            }
        }

        // The alarm speakers the level placed, each shot out when the blast destroys it.
        AlarmSpeakerRegistry? alarmSpeakers = mission.AlarmSpeakers;
        if (alarmSpeakers != null)
        {
            foreach (AlarmSpeaker speaker in alarmSpeakers.Speakers)
            {
                members.Add((JoinOrder(speaker.Task), members.Count, () =>
                {
                    if (AlarmSpeakerRegistry.ExplosionHit(speaker, blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor))
                    {
                        ShootOutSpeaker(speaker);
                    }
                }));
            }
        }
        // Ties on the order key fall back to the insertion sequence, so targets sharing a key keep
        // the order they were added in. List.Sort is not stable, and without the sequence their
        // order could shift between runs.
        members.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Sequence.CompareTo(b.Sequence));
        return members.ConvertAll(m => m.Hit);
    }

    private long JoinOrder(GameTask task)
    {
        // The cached order is rebuilt whenever the level root changes by reference. A stale root
        // would hand out keys taken from the previous level's tree.
        if (!ReferenceEquals(orderedRoot, mission.LevelRoot))
        {
            joinOrder.Clear();
            orderedRoot = mission.LevelRoot;
            LevelTask? root = orderedRoot;
            if (root != null)
            {
                foreach (GameTask orderedTask in root.DescendantsAndSelf())
                {
                    // Keys follow the depth-first walk: the root gets 0, and each later descendant
                    // gets the current count.
                    joinOrder[orderedTask] = joinOrder.Count;
                }
            }
        }

        // A task outside the level tree, such as one owning a destructible, gets the next free key
        // the first time it is seen and keeps it afterwards. That places it after every task in
        // the tree.
        if (!joinOrder.TryGetValue(task, out long order))
        {
            order = joinOrder.Count;
            joinOrder[task] = order;
        }

        return order;
    }

    /// <summary>
    /// Hands the blast to the player's task when there is one, otherwise to the player's own harm.
    /// </summary>
    private void SendPlayerTheBlast(Igi1ExplosionHit blast)
    {
        if (mission.PlayerTask is { } playerTask)
        {
            ExplosionHit shared = blast.ToShared();
            playerTask.ExplosionHit(ref shared);
        }
        else
        {
            BlastPlayer(harm.Own, blast.Position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, blast.KilledBy);
        }
    }

    /// <summary>
    /// Hands an explosion's radius and damage to a player through the player harm.
    /// </summary>
    public void BlastPlayer(IHarmedPlayer target, Vector3d position, float radiusUnits, float falloffUnits, float damageFactor, WeaponCategory killedBy)
        => harm.BlastPlayer(target, position, radiusUnits, falloffUnits, damageFactor, killedBy);

    public void ResolveM203Detonations()
    {
        if (mission.Player != null)
        {
            ResolveM203Detonations(mission.Player);
        }
    }

    private void ResolveM203Detonations(PlayerCamera rig)
    {
        foreach (M203Detonation blast in rig.M203.Detonations)
        {
            M203Detonation round = blast;
            ShowM203(blast.Position, blast.Normal, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, () => Explode(
                round.Position,
                round.RadiusUnits,
                round.FalloffUnits,
                round.DamageFactor,
                WeaponCategory.Gun));

            Record(ReplicatedBlastKind.M203, blast.Position, blast.Normal, blast.RadiusUnits, blast.FalloffUnits);
        }
    }

    /// <summary>
    /// A round reaching something in the world: a destructible it breaks, an alarm speaker it shoots
    /// out, a world interaction it breaks, and a rotating object it strikes.
    /// </summary>
    public void ApplyRoundContact(Vector3d impactUnits, GameTask owner, WorldPlacement? placement,
        float destructibleDamage = 1f)
    {
        if (mission.Destructibles?.TryDestroy(owner, placement, destructibleDamage) is { } destroyed)
        {
            HandleDestructibleImpact(destroyed, impactUnits);
        }

        if (mission.AlarmSpeakers?.TryDestroy(owner, destructibleDamage) is { } speaker)
        {
            ShootOutSpeaker(speaker);
        }

        if (mission.Interactions?.WeaponHit(owner) ?? false)
        {
            host.Logger.Information("World", $"{owner.Name} was shot and broken.");
        }

        mission.RotatingObjects?.WeaponHit(owner, placement);
    }

    private void ShootOutSpeaker(AlarmSpeaker destroyed)
    {
        // The siren falls silent, and the security camera the speaker belongs to dies and goes quiet too.
        audio.SilenceSiren(destroyed);
        // The camera is only silenced when Destroy reports that it actually went, so a camera
        // already dead is not silenced a second time.
        if (mission.SecurityCameras?.Destroy(destroyed.Task) == true
            && mission.SecurityCameras.TryGetCamera(destroyed.Task, out SecurityCamera? camera)
            && camera != null)
        {
            audio.SilenceCamera(camera);
        }

        // A security camera's speaker blows up harder than an alarm's.
        bool securityCamera = string.Equals(destroyed.Task.Type.Name, "SCamera", StringComparison.Ordinal);
        (float damage, float range, double alertRange, int fragments, int fireballs) =
            securityCamera
                ? (0.25f, FlashScorchHalfWidthInUnits, 102400d, 7, 3)
                : (0.05f, 4096f, 20480d, 5, 2);
        mission.Soldiers?.NotifyExplosion(destroyed.PositionUnits, alertRange);
        Vector3d at = destroyed.PositionUnits;
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            0,
            damage,
            range,
            0f,
            fragments,
            fireballs,
            destroyed.DestructionSound,
            () => Explode(at, range, 0f, damage, WeaponCategory.Grenade),
            60));

        host.Logger.Information("Ai", $"{destroyed.Task.Name} was shot out.");
    }

    private IEnumerable<PlayerCamera> Rigs()
    {
        if (mission.Player != null)
        {
            yield return mission.Player;
        }

        foreach (Igi1NetworkPlayer remote in mission.NetworkPlayers)
        {
            yield return remote.Player;
        }
    }

    /// <summary>
    /// A destroyed object's going: a window pane shatters at once, anything else explodes once the
    /// registry schedules it.
    /// </summary>
    public void HandleDestructibleImpact(DestructibleObject item, Vector3d? impactUnits = null)
    {
        if (item.Kind is DestructibleObjectKind.Glass)
        {
            // NextBounded(3) yields 0 to 2, so the +1 picks glass_crush_1 through glass_crush_3.
            int crushSound = (int)(mission.SoundRandom.NextBounded(3u) + 1u);
            host.PlayDefinition($"glass_crush_{crushSound}", item.PositionUnits, 55);
            if (item.Placement is { } glassPlacement)
            {
                host.GlassShatter(glassPlacement, impactUnits ?? item.PositionUnits);
            }

            // The pane leaves the world, and the marks on it go with it.
            if (BulletMarks.SurfaceOf(item.Owner, item.Placement) is { } scar)
            {
                // Only the local player's marks are forgotten.
                mission.Player?.Marks.Forget(scar);
            }

            // Soldiers nearby hear the pane break.
            mission.Soldiers?.NotifyGroundImpact(impactUnits ?? item.PositionUnits, mission.Player?.Body.Position ?? item.PositionUnits, 20480d, default);
            host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} shattered.");
            return;
        }

        // Anything other than a window only explodes when the registry accepts the schedule. If it
        // is already scheduled, or there is no registry, nothing happens here.
        if (mission.Destructibles is not { } registry || !registry.ScheduleExplosion(item))
        {
            return;
        }

        HandleDestructibleExplosion(item);
    }

    public void ForgetVehicleMarks(DestructibleObjectRegistry destructibles, DestructibleObject car)
    {
        if (mission.Player is null)
        {
            return;
        }

        // The set compares by reference, so the owner, each placement and each placement's owner
        // are each forgotten once, even when they repeat.
        HashSet<object?> actorRoots = new(ReferenceEqualityComparer.Instance) { car.Owner };
        foreach (WorldPlacement placement in destructibles.PlacementsOf(car))
        {
            actorRoots.Add(placement);
            actorRoots.Add(placement.Owner);
        }

        foreach (object? actorRoot in actorRoots)
        {
            mission.Player.Marks.Forget(actorRoot);
        }

        host.Logger.Information("World", $"{car.Owner.Name} exploded and left the world.");
    }

    public void PresentVehicleBlast(VehicleBlast blast)
    {
        Vector3d position = blast.PositionUnits;
        mission.Soldiers?.NotifyExplosion(position, 102400d);
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            position,
            1,
            0,
            blast.DamageFactor,
            blast.RadiusUnits,
            blast.FalloffUnits,
            blast.Fragments,
            blast.Fireballs,
            "explo_03_l",
            () => Explode(position, blast.RadiusUnits, blast.FalloffUnits, blast.DamageFactor, WeaponCategory.Grenade, blast.Source)));

        host.Logger.Information("World", $"{blast.Source.Owner.Name} blast at {position}: radius={blast.RadiusUnits}.");
    }

    private void HandleDestructibleExplosion(DestructibleObject item)
    {
        float radius = item.ExplosionRadiusUnits > 0f
            ? item.ExplosionRadiusUnits
            : ExplosionDamage.ToUnits(7f);
        // Negative falloff and damage are clamped to zero. With zero damage the visual still
        // spawns, but Explosion then reaches no targets.
        float falloff = MathF.Max(0f, item.ExplosionFalloffUnits);
        float damageFactor = MathF.Max(0f, item.ExplosionDamageFactor);
        mission.Soldiers?.NotifyExplosion(item.PositionUnits, 102400d);
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            item.PositionUnits,
            1,
            0,
            damageFactor,
            radius,
            falloff,
            item.ExplosionFragments,
            (int)item.ExplosionFireballs,
            item.ExplosionSound,
            () => Explosion(new Igi1ExplosionHit(item.PositionUnits, radius, falloff, damageFactor, WeaponCategory.Grenade), item, 0)));

        if (damageFactor == 0f)
        {
            host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} broke without a blast.");
            return;
        }

        host.Logger.Information("World", $"{item.TypeName} at {item.PositionUnits} exploded: " +
              $"radius={radius}, falloff={falloff}, damage={damageFactor}.");
    }

    /// <summary>
    /// Breaks the nearest still-whole window pane close to a glass pane the trace crossed, through
    /// <see cref="HandleDestructibleImpact(DestructibleObject, System.Nullable{Vector3d})"/>, and marks the
    /// pane broken. Returns whether a pane broke.
    /// </summary>
    public bool TouchGlass(RetailGlassPane pane, Vector3d from)
    {
        ArgumentNullException.ThrowIfNull(pane);
        if (mission.Destructibles is not { } registry)
        {
            return false;
        }

        DestructibleObject? nearest = null;
        // 4096 is a squared distance, so only windows closer than 64 units to the pane count as a
        // match.
        double bestDistanceSquared = 4096d;
        foreach (DestructibleObject candidate in registry.Objects)
        {
            if (candidate.Kind is not DestructibleObjectKind.Glass || candidate.IsDestroyed)
            {
                continue;
            }

            double distanceSquared = (candidate.PositionUnits - pane.PositionUnits).LengthSquared;
            if (distanceSquared < bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                nearest = candidate;
            }
        }

        // float.MaxValue damage makes sure the matched pane is destroyed in a single strike.
        if (nearest is null || registry.TryDestroy(nearest.Owner, nearest.Placement, float.MaxValue) is not { } destroyed)
        {
            return false;
        }

        pane.IsBroken = true;
        HandleDestructibleImpact(destroyed, from);
        return true;
    }

    /// <summary>
    /// Detonates a mine field at its target with the field's own radius, falloff, damage, delay and
    /// effects; when the field asks for it, the blast point drops to the ground first.
    /// </summary>
    internal void ExplodeMineField(Igi1MineFieldTask field)
    {
        // Id 0 targets the player, and the target is then null, so the ground trace masks nothing
        // out.
        if (MineFieldTarget(field.TargetId) is not (Vector3d at, var target))
        {
            return;
        }

        if (field.SnapToGround && mission.Trace is { } trace)
        {
            at = DropToGround(trace, at, target);
        }

        // Field radius and falloff are scaled by 4096 into world units, so for example a radius of
        // 2 becomes 8192 units.
        float radius = field.Radius * 4096f;
        float falloff = field.FalloffRadius * 4096f;
        float damage = field.DamageScale;
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            (int)(field.Delay * 30f),
            damage,
            radius,
            falloff,
            field.Fragments,
            field.Fireballs,
            field.Sound,
            () => Explode(at, radius, falloff, damage, WeaponCategory.ProximityMine)));
    }

    /// <summary>
    /// The centre of a mine field's target: the player's position for id 0, otherwise the declared
    /// task's <c>Position</c> under the level root. Nothing when neither is found.
    /// </summary>
    private (Vector3d At, GameTask? Target)? MineFieldTarget(int id)
    {
        DeclaredTask? task;
        if (id == 0)
        {
            if (mission.Player is not { } player)
            {
                return null;
            }

            return (player.Body.Position, null);
        }

        if (mission.LevelRoot?.Tree.FromId(id) is not DeclaredTask declared)
        {
            return null;
        }

        task = declared;
        return task is not null
             && task.TryGetValue("Position", out object? value)
             && value is Vector3d position
                ? (position, task)
                : null;
    }

    /// <summary>
    /// Settles a field's blast point on the ground: a trace straight down with the target masked out,
    /// falling back to one straight up, and keeping the point unchanged when neither hits.
    /// </summary>
    private static Vector3d DropToGround(WorldTraceCast trace, Vector3d at, GameTask? target)
    {
        WorldTraceHit hit = default;
        // The trace goes down first and falls back to up. Only Z takes the hit height, so X and Y
        // stay where they were.
        ReadOnlySpan<double> drops = [-1638400d, 1638400d];
        foreach (double drop in drops)
        {
            WorldTraceRequest downHit = new(at, at + new Vector3d(0.0, 0.0, drop), WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects | WorldTraceMask.Humans, target);
            if (trace(ref downHit, out hit))
            {
                return new Vector3d(at.X, at.Y, hit.Position.Z);
            }
        }

        return at;
    }

    /// <summary>The destructibles' tick — first the registry's own, then the explosions, vehicle
    /// blasts and exploded vehicles it raised, then the generators settling.</summary>
    public void TickDestructibles()
    {
        if (mission.Destructibles is not { } registry)
        {
            return;
        }

        // The registry ticks first, so the explosions, vehicle blasts and wrecked vehicles
        // consumed below include what this tick raised.
        registry.Tick();
        foreach (DestructibleObject explodable in registry.ConsumeReadyExplosions())
        {
            HandleDestructibleImpact(explodable);
        }

        foreach (VehicleBlast blast in registry.ConsumeVehicleBlasts())
        {
            PresentVehicleBlast(blast);
        }

        foreach (DestructibleObject car in registry.ConsumeExplodedVehicles())
        {
            ForgetVehicleMarks(registry, car);
        }

        // Generators settle last, after every destroy raised this tick has been applied.
        mission.Interactions?.SettleGenerators();
    }

    public void ApplyPlayerRounds()
    {
        if (mission.Player is not null)
        {
            ApplyRounds(mission.Player);
        }
    }

    /// <summary>
    /// Settles the hits a rig's fired rounds connected this tick, scaled by the held weapon's damage.
    /// </summary>
    public void ApplyRounds(PlayerCamera player)
    {
        ArgumentNullException.ThrowIfNull(player);
        foreach (GunImpact impact in player.Impacts)
        {
            if (impact.HitSomething)
            {
                // Misses are skipped. With no held weapon type the damage defaults to 1.
                ApplyRoundContact(impact.Position, impact.Owner, impact.Placement, player.HeldWeaponType?.DamageFactor ?? 1f);
            }
        }
    }

    private void ShowFlashbang(Vector3d at, float radiusUnits)
    {
        host.PlayDefinition("explo_flash", at, 90);
        impacts.Explosions.Flash(at);
        impacts.ScorchBelow(at, GrenadeScorchDropInUnits, FlashScorchHalfWidthInUnits);

        // The white-out the flash gives the player by his eye's distance from it.
        PlayerCamera? own = mission.Player;
        if (own is null)
        {
            return;
        }

        (float pull, float charge) = Flashbang.Effect((float)(own.EyeUnits - at).Length, radiusUnits);
        // The flash is applied only when the flashbang's effect gives a nonzero pull or charge, so
        // a player out of reach keeps the current flash state.
        if (pull > 0.0f || charge > 0.0f)
        {
            mission.PlayerLife.FlashbangFlash.Apply(pull, charge);
        }
    }

    private void ShowFrag(Vector3d at, float radiusUnits, float falloffUnits, float damage, Action harm)
    {
        // The grenade's ground scar.
        impacts.ScorchBelow(at, GrenadeScorchDropInUnits, 6144f);
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            1,
            damage,
            radiusUnits,
            falloffUnits,
            GrenadeFragments,
            GrenadeFireballs,
            "explo_02_m",
            harm));
    }

    private void ShowMine(Vector3d at, float radiusUnits, Action harm)
        => impacts.Explosions.Spawn(new Igi1ExplosionRequest(at, 1, 0, 1f, radiusUnits, 0f, 5, 1, "explo_proxy", harm));

    public void ModeBlast(Vector3d at, double radiusUnits) => ModeBlast(at, radiusUnits, sparePlayers: false);

    public void ModeBlast(Vector3d at, double radiusUnits, bool sparePlayers)
    {
        float radius = (float)radiusUnits;
        // Radius and falloff are each half the given radius, so they add up to the full reach. For
        // radiusUnits 8000, radius 4000 plus falloff 4000 gives 8000.
        ShowMissile(at, 1f, sparePlayers ? () => ExplodeSparingPlayers(at, radius * 0.5f, radius * 0.5f, 1f) : () => Explode(at, radius * 0.5f, radius * 0.5f, 1f, WeaponCategory.Grenade));
        ShowBomb(at, radius);
        Record(ReplicatedBlastKind.ModeBomb, at, default, radius * 0.5f, radius * 0.5f);
    }

    /// <summary>
    /// The mode's bomb blast through the host, scorching the ground below when it went off.
    /// </summary>
    private void ShowBomb(Vector3d at, float radiusUnits)
    {
        if (host.BombBlast(at, radiusUnits, mission.Soldiers?.RagdollWorldForCorpses()))
        {
            impacts.ScorchBelow(at, MissileScorchDropInUnits, radiusUnits * BombScorchShare);
        }
    }

    private void ShowMissile(Vector3d at, float damage, Action harm)
    {
        // The missile's wide ground scar.
        impacts.ScorchBelow(at, MissileScorchDropInUnits, 6144f);
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            1,
            damage,
            10240f,
            7168f,
            10,
            5,
            "explo_03_l",
            harm));
    }

    private void ShowM203(Vector3d at, Vector3f normal, float radiusUnits, float falloffUnits, float damage, Action harm)
    {
        // The 40mm round burns just the surface it bursts on.
        impacts.Scorch(at, normal, 4096f);
        impacts.Explosions.Spawn(new Igi1ExplosionRequest(
            at,
            1,
            1,
            damage,
            radiusUnits,
            falloffUnits,
            GrenadeFragments,
            GrenadeFireballs,
            "explo_proxy",
            harm));
    }

    private void Record(ReplicatedBlastKind kind, Vector3d at, Vector3f normal, float radiusUnits, float falloffUnits) => impacts.RecordBlast(kind, at, normal, radiusUnits, falloffUnits);

    /// <summary>
    /// Records each grenade bounce a rig gathered this tick, to be replicated at its point.
    /// </summary>
    public void RecordBounces(PlayerCamera rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        foreach (Vector3d point in rig.Grenades.Bounces)
        {
            impacts.RecordBounce(point);
        }
    }

    /// <summary>Records a mine coming to rest.</summary>
    public void RecordMineArmed(Vector3d at) => impacts.RecordMineArmed(at);

    /// <summary>Replays one peer's detonation at the blast point it reported, without harm.</summary>
    public void ReplayBlast(in ReplicatedImpact impact)
    {
        Vector3d at = impact.Position.ToVector();
        float radius = impact.RadiusUnits;
        float falloff = impact.FalloffUnits;
        switch (impact.Blast)
        {
            case ReplicatedBlastKind.Flashbang:
                ShowFlashbang(at, radius);
                break;
            case ReplicatedBlastKind.Mine:
                // Replays pass null harm, so a peer's blast shows effects but deals no damage
                // here.
                ShowMine(at, radius, harm: null);
                break;
            case ReplicatedBlastKind.Missile:
                ShowMissile(at, 1f, harm: null);
                break;
            case ReplicatedBlastKind.ModeBomb:
                ShowMissile(at, 1f, harm: null);
                // The recorded radius and falloff are each half the bomb's radius, so their sum
                // gives back the full radius ShowBomb was called with locally.
                ShowBomb(at, radius + falloff);
                break;
            case ReplicatedBlastKind.M203:
                ShowM203(at, impact.Direction, radius, falloff, 1f, harm: null);
                break;
            default:
                ShowFrag(at, radius, falloff, 1f, harm: null);
                break;
        }
    }

    /// <summary>
    /// Shoots out the alarm speaker of one task, as an ordinary shot would. Returns whether it went.
    /// </summary>
    public bool ShootOut(GameTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (mission.AlarmSpeakers?.TryDestroy(task, float.PositiveInfinity) is not { } speaker)
        {
            return false;
        }

        ShootOutSpeaker(speaker);
        return true;
    }

    /// <summary>
    /// The destructibles, alarm speakers and world interactions that are wrecked, packed one bit
    /// apiece, the registries read in order. Nothing when there are none.
    /// </summary>
    public byte[]? CaptureWrecks()
    {
        IReadOnlyList<DestructibleObject> destructibles = mission.Destructibles?.Objects ?? [];
        IReadOnlyList<AlarmSpeaker> alarms = mission.AlarmSpeakers?.Speakers ?? [];
        IReadOnlyList<WorldInteraction> interactions = mission.Interactions?.Items ?? [];
        // One bit per entry in a fixed order: destructibles, then speakers, then interactions.
        // Both peers need matching registries for the indices to line up.
        int count = destructibles.Count + alarms.Count + interactions.Count;
        if (count == 0)
        {
            return null;
        }

        // The byte count rounds up, so 9 entries take 2 bytes.
        byte[] bits = new byte[(count + 7) / 8];
        int index = 0;
        foreach (DestructibleObject item in destructibles)
        {
            Set(bits, index++, DestructibleObjectRegistry.IsStruck(item));
        }

        foreach (AlarmSpeaker speaker in alarms)
        {
            Set(bits, index++, speaker.IsDestroyed);
        }

        foreach (WorldInteraction item in interactions)
        {
            Set(bits, index++, item.IsDestroyed);
        }

        return bits;
    }

    /// <summary>
    /// Takes a peer's wrecks (see <see cref="CaptureWrecks"/>) and settles each one its own way: a
    /// destructible struck, an alarm speaker shot out, a world interaction broken. Returns how many
    /// were new here.
    /// </summary>
    public int ApplyWrecks(byte[]? bits)
    {
        if (bits is null)
        {
            return 0;
        }

        int changed = 0;
        int index = 0;
        // The index only advances for registries that exist here. If one registry is missing on
        // this side, the bits for the later registries are read from the wrong offsets.
        if (mission.Destructibles is { } destructibles)
        {
            foreach (DestructibleObject item in destructibles.Objects)
            {
                // Strike returns null when the item is already struck, so wrecks this side already
                // has are not counted again.
                if (Get(bits, index++)
                    && DestructibleObjectRegistry.Strike(item) is { } destroyed)
                {
                    HandleDestructibleImpact(destroyed);
                    changed++;
                }
            }
        }

        if (mission.AlarmSpeakers is { } speakers)
        {
            foreach (AlarmSpeaker speaker in speakers.Speakers)
            {
                if (Get(bits, index++) && !speaker.IsDestroyed && ShootOut(speaker.Task))
                {
                    changed++;
                }
            }
        }

        if (mission.Interactions is { } interactions)
        {
            foreach (WorldInteraction item in interactions.Items)
            {
                if (Get(bits, index++) && item.WeaponHit())
                {
                    changed++;
                }
            }
        }

        if (changed > 0)
        {
            mission.Interactions?.SettleGenerators();
        }

        return changed;
    }

    private static void Set(byte[] bits, int index, bool on)
    {
        if (on)
        {
            // Bit index & 7 of byte index >> 3; index 10 sets bit 2 of byte 1. Only set bits are
            // written, which relies on the array starting out zeroed.
            bits[index >> 3] |= (byte)(1 << (index & 7));
        }
    }

    /// <summary>
    /// An index past the end of the array reads as not wrecked, so a shorter array from a peer
    /// leaves the extra items untouched.
    /// </summary>
    private static bool Get(byte[] bits, int index) => index >> 3 < bits.Length && (bits[index >> 3] & (1 << (index & 7))) != 0;
}
