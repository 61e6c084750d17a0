/*
 * Turns rounds, blasts and wounds into drawn effects and into ReplicatedImpact records for one
 * mission. It reads the player, walls, materials and trace from the MissionWorld on every call, so
 * nothing about them is cached. Local surface hits and blood go out through Recorded, and Replay
 * rebuilds a surface hit from such a record by casting along its direction to find the surface
 * again. Tick always advances explosions, but advances the impact runtime only while a player
 * exists. Register stores the eye delegate and adds the console test commands, and ConnectSoldiers
 * routes enemy blood into SpawnBlood.
 */
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Multiplayer;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using static FentaTec.Core.Diagnostics.FentaTecLoggerExtensions;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// A mission's impacts: a wall's scorch and its dust, a body's blood, the
/// records other players replay them from, and the console command that
/// tests each.
/// </summary>
public sealed class Igi1ImpactEffects : IMissionImpacts
{
    /// <summary>
    /// Half widths in world units. Distances here are printed as metres after dividing by 4096, so
    /// 6144 is 1.5 m and 4096 is 1 m.
    /// </summary>
    public const float MissileScorchHalfWidthInUnits = 6144f;
    public const float M203ScorchHalfWidthInUnits = 4096f;

    /// <summary>
    /// Player, walls, materials and trace are looked up through this on each call, so a player that
    /// loads or unloads later is picked up without rewiring.
    /// </summary>
    private MissionWorld uw;
    private readonly IImpactEffectsHost host;
    /// <summary>
    /// Until Register replaces it, this returns a default camera. Every command that reads it is
    /// added by Register after the replacement.
    /// </summary>
    private Func<Camera3D> _eye;

    /// <param name="host">The host's impact and blood options.</param>
    public Igi1ImpactEffects(MissionWorld mission, IImpactEffectsHost host)
    {
        uw = mission;
        this.host = host;
        _eye = () => default;
        Runtime = new(null);
    }

    /// <summary>The surface-impact runtime.</summary>
    public ImpactEffectRuntime Runtime { get; }

    /// <summary>
    /// Fleeting-effects runtime, held separately so explosions survive when
    /// impact effects are switched off.
    /// </summary>
    public Igi1ExplosionRuntime Explosions => Runtime.Explosions;

    /// <summary>
    /// Dedicated effect walls come first, then the player body's own ray cast. When this is null,
    /// callers skip their work instead of failing.
    /// </summary>
    private WorldRayCast? Walls => uw.EffectWalls ?? uw.Player?.Body.Walls;

    /// <summary>
    /// The runtime is cleared first, then given the mission's random source and mist frame count.
    /// </summary>
    public void Reset(int mistFrames)
    {
        Runtime.Clear();
        Runtime.UseRandom(uw.SoundRandom);
        Runtime.SetMistFrameCount(mistFrames);
    }

    /// <summary>
    /// Only wires a presenter that exists at the time of the call. A presenter that appears
    /// afterwards gets no blood hook until this runs again.
    /// </summary>
    public void ConnectSoldiers()
    {
        // The blood an enemy's hit sprays.
        if (uw.SoldierPresenter is { } presenter)
            presenter.BloodSpray = (owner, position, direction) => SpawnBlood(owner, position, direction);
    }

    /// <summary>
    /// Leaves no mark when the player has no mark list, or when MarkSurfaceAt finds nothing to
    /// attach to. The texture is always burn1.tex, and its size comes from the caller.
    /// </summary>
    public void Scorch(Vector3d positionUnits, Vector3f normal, float halfWidthInUnits)
    {
        BulletMarks? marks = uw.Player?.Marks;
        if (marks is null)
            return;

        // A normal too short to trust falls back to straight up; the mark
        // starts just off the surface along it.
        float nLength = MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // The normal is scaled to unit length: a normal of (0, 0, 2) becomes (0, 0, 1). Below a
        // length of 1e-4 the division is not trusted.
        var n = nLength < 1e-4f ? Vector3f.UnitZ : normal * (1f / nLength);
        // The start point sits 20.48 units, about 5 mm, off the surface along the normal.
        var from = new Vector3d(positionUnits.X + n.X * 20.48f, positionUnits.Y + n.Y * 20.48f, positionUnits.Z + n.Z * 20.48f);

        object? surface = MarkSurfaceAt(positionUnits, n, out WorldPlacement? placement);
        if (surface is null)
            return;

        marks.AddMark(from, n, "burn1.tex", halfWidthInUnits, surface, placement);
    }

    /// <summary>
    /// Casts straight down from the point. With Z = 1000 and a drop of 4096, the segment ends at Z
    /// = -3096. The scorch lands at the hit with the wall's own normal, and nothing happens on a
    /// miss.
    /// </summary>
    public void ScorchBelow(Vector3d positionUnits, double dropUnits, float halfWidthInUnits)
    {
        WorldRayCast? rays = Walls;
        if (rays is null)
            return;

        var to = new Vector3d(positionUnits.X, positionUnits.Y, positionUnits.Z - dropUnits);
        WorldRayHit wall = default;
        if (rays.Invoke(positionUnits, to, out wall))
            Scorch(wall.Position, wall.Normal, halfWidthInUnits);
    }

    /// <summary>
    /// A surface hit is recorded even when impact effects are switched off. The runtime receives
    /// the option itself and decides what to draw.
    /// </summary>
    public void RunGunShotEffect(Vector3d position, Vector3f normal, Vector3f vector, in GunShotEffect effect, bool struckHuman)
    {
        // A body's wound is recorded as its own blood, not as surface dust.
        if (!struckHuman)
            Record(false, position, vector);
        // A body hit is not recorded here; its blood is recorded by SpawnBlood when that runs.
        Runtime.RunGunShotEffect(position, normal, vector, in effect, struckHuman, host.ImpactEffectsWanted);
    }

    /// <summary>
    /// Every record passes through this. While it is null, records are dropped.
    /// </summary>
    public Action<ReplicatedImpact>? Recorded { get; set; }

    /// <summary>
    /// Kills the player from a point, for death_test -- so their own death
    /// camera and body can be watched.
    /// </summary>
    public Action<Vector3d>? KillOwnPlayer { get; set; }

    public void Replay(in ReplicatedImpact impact, object bloodOwner)
    {
        // bloodOwner is required for every kind, even those that never use it.
        ArgumentNullException.ThrowIfNull(bloodOwner);

        // These kinds draw nothing here, and they are not recorded again.
        switch (impact.Kind)
        {
            case ImpactKind.Explosion:
            case ImpactKind.Ricochet:
            case ImpactKind.MineArmed:
                // Nothing for this runtime to draw.
                return;
        }

        Vector3d position = impact.Position.ToVector();
        Vector3f direction = impact.Direction;
        if (impact.Kind is ImpactKind.Blood)
        {
            SpawnBlood(bloodOwner, position, direction);
            return;
        }

        // The surface is found again along the round's direction, so the
        // mark and the dust go where the round struck.
        WorldRayCast? walls = Walls;
        GameMaterialRegistry? materials = uw.Materials;
        WorldRayHit hit = default;
        // The recorded position is stored in whole units, so the surface is searched from 96 units
        // behind to 96 units ahead along the direction. The direction is not normalised, so its
        // length scales that span: a unit direction gives 192 units. A zero direction defines no
        // segment.
        if (walls is null || materials is null ||
            (direction.X == 0f && direction.Y == 0f && direction.Z == 0f) ||
            !walls.Invoke(new Vector3d(
                    position.X - direction.X * 96d,
                    position.Y - direction.Y * 96d,
                    position.Z - direction.Z * 96d),
                new Vector3d(
                    position.X + direction.X * 96d,
                    position.Y + direction.Y * 96d,
                    position.Z + direction.Z * 96d),
                out hit))
        {
            return;
        }

        // An unknown material, or one that records no impacts, ends the replay before any mark or
        // record.
        if (!materials.TryGet(hit.Material, out GameMaterial? material) ||
            material is null || !material.RecordsImpacts)
        {
            return;
        }

        // The hit is recorded again here, so a replayed impact also fires Recorded, at the recast
        // hit point.
        Record(false, hit.Position, direction);
        // The mark is added whatever the options say. Only the dust below depends on
        // ImpactEffectsWanted.
        uw.Player?.Marks?.TryAdd(ref hit,
            MarkSurfaceAt(hit.Position, hit.Normal, out WorldPlacement? placement),
            materials, true, false, uw.Player?.MarkProbe, placement);

        if (host.ImpactEffectsWanted)
            Runtime.SpawnSurfaceImpact(hit.Position, hit.Normal, direction, material.Entry, false);
    }

    public void RecordBounce(Vector3d position)
        => RecordSound(ImpactKind.Ricochet, position);

    public void RecordMineArmed(Vector3d position)
        => RecordSound(ImpactKind.MineArmed, position);

    /// <summary>
    /// Sound-only records carry the kind, source and position, with a zero direction and zero
    /// radius and falloff.
    /// </summary>
    private void RecordSound(ImpactKind kind, Vector3d position)
        => Recorded?.Invoke(new ReplicatedImpact(
            kind, uw.ImpactSource,
            Int3.From(position), default,
            default, 0, 0));

    /// <summary>
    /// A blast the explosions runtime is about to draw, recorded with its
    /// reach and falloff in whole units.
    /// </summary>
    public void RecordBlast(ReplicatedBlastKind kind, Vector3d position, Vector3f normal, float radiusUnits, float falloffUnits)
        => Recorded?.Invoke(new ReplicatedImpact(
            ImpactKind.Explosion, uw.ImpactSource,
            Int3.From(position), normal,
            kind,
            (int)Math.Clamp(radiusUnits, 0, int.MaxValue),
            (int)Math.Clamp(falloffUnits, 0, int.MaxValue)));

    /// <summary>
    /// Surface and blood records differ only in their kind. The position is converted to whole
    /// units by Int3.From.
    /// </summary>
    private void Record(bool blood, Vector3d position, Vector3f direction)
    {
        Recorded?.Invoke(new ReplicatedImpact(
            blood ? ImpactKind.Blood : ImpactKind.Surface, uw.ImpactSource,
            Int3.From(position),
            direction,
            default, 0, 0));
    }

    /// <summary>
    /// Spawns the surface impacts of the player's own rounds.
    /// </summary>
    public void SpawnPlayerImpacts()
    {
        // Does nothing when no player is loaded.
        if (uw.Player is { } player)
            SpawnSurfaceImpacts(player.Impacts);
    }

    public void Tick()
    {
        // Explosions run first and even without a player, so a blast in flight keeps animating.
        Explosions.Tick();
        if (uw.Player is null)
            return;

        // Blood needs both options, and is re-read on every tick so option changes take effect
        // without a reset.
        Runtime.BloodEnabled = host.ImpactEffectsWanted && host.BloodWanted;
        // Droplets collide with the dedicated droplet walls when the mission has them, otherwise
        // with the same walls as impacts.
        Runtime.Tick(uw.DropletWalls ?? Walls, uw.Player?.Marks, uw.Materials);
    }

    /// <summary>
    /// Spawns the surface impacts of the rounds that landed, in order.
    /// </summary>
    /// <remarks>
    /// A round that struck a body, or a melee blow, draws nothing here.
    /// </remarks>
    public void SpawnSurfaceImpacts(IEnumerable<GunImpact> landed)
    {
        // A null list throws even when effects are off, because this check comes before the option
        // check.
        ArgumentNullException.ThrowIfNull(landed);

        // With effects off or no material table, the whole batch returns before any round is
        // recorded. This differs from RunGunShotEffect, which records even when effects are off.
        if (uw.Materials is not { } materials || !host.ImpactEffectsWanted)
            return;

        foreach (GunImpact fired in landed)
        {
            // Misses, body hits and melee blows are skipped.
            if (!fired.HitSomething || fired.StruckHuman || fired.Melee)
                continue;

            // Rounds into unknown materials, or into materials that record nothing, are neither
            // recorded nor drawn.
            if (!materials.TryGet(fired.Wall.Material, out GameMaterial? material) ||
                material is null || !material.RecordsImpacts)
            {
                continue;
            }

            Record(false, fired.Wall.Position, fired.Direction);
            Runtime.SpawnSurfaceImpact(fired.Wall.Position, fired.Wall.Normal, fired.Direction, material.Entry, false);
        }
    }

    /// <summary>
    /// The record comes before the guard, so other players still receive the blood when it isn't
    /// drawn here. With no player or with effects off, the returned report is default.
    /// </summary>
    public BloodReport SpawnBlood(object owner, Vector3d position, Vector3f direction)
    {
        // Recorded even where nothing is drawn here.
        Record(true, position, direction);
        if (uw.Player is null || !host.ImpactEffectsWanted)
            return default;

        // ImpactEffectsWanted is already true at this point, so this agrees with the combined test
        // in Tick.
        Runtime.BloodEnabled = host.BloodWanted;
        return Runtime.SpawnBlood(owner, position, direction,
            Walls, uw.Player?.Marks, uw.Materials);
    }

    /// <summary>
    /// Puts the bomb in the player's hand, and holds or ends its plant clip.
    /// </summary>
    private void BombTest(ConsoleCommandContext context, IFentaTecLogger logger)
    {
        // Nothing changes without a loaded player.
        if (uw.Player is not { } you)
        {
            context.Warn("No player is loaded.");
            return;
        }

        // With no argument the action is hold. Any word other than plant or stop only keeps the
        // bomb and requests the weapon.
        string action = context.Count > 0 ? context[0] : "hold";

        Igi1BombWeapon.Keep(you, true);
        you.Weapons?.RequestWeapon(200);

        if (action.Equals("plant", StringComparison.OrdinalIgnoreCase))
        {
            // A missing or unparseable fraction gives 0.5. Values are clamped, so 1.7 becomes 1
            // and -0.2 becomes 0.
            float fraction = context.Count > 1 && float.TryParse(context[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float parsed)
                ? Math.Clamp(parsed, 0f, 1f) : 0.5f;
            // The clip is held at that fraction of its duration: a fraction of 0.5 starts it half
            // way through.
            you.PlayModeClip(900, Igi1BombAnimations.Duration(900) * fraction);
        }
        else if (action.Equals("stop", StringComparison.OrdinalIgnoreCase))
            you.PlayModeClip(-1, 0f);

        string message = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"bomb_test {action}: holds {Igi1BombWeapon.Holds(you)}, mode clip {you.ModeAnimation}, arms {you.FirstPersonBombClip}.");
        // The same line goes to the console and to the log under Bomb.
        context.Print(message);
        logger.Warning("Bomb", message);
    }

    private void KillForRagdollTest(ConsoleCommandContext context, IFentaTecLogger logger)
    {
        // Every branch below needs both the soldier simulation and the weapon table.
        SoldierSimulation? simulation = uw.SoldierPresenter?.Simulation;
        WeaponTypeRegistry? weaponRegistry = uw.WeaponTypes;
        if (simulation is null || weaponRegistry is null)
        {
            context.Warn("No mission with soldiers is loaded.");
            return;
        }

        if (context.Count > 0 && context[0].Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            foreach (SoldierView listed in simulation.SoldierViews)
            {
                // Soldier positions are in units and are divided by 4096 to print metres. The eye
                // below is printed as is, because camera positions are in metres, as the
                // multiplications by 4096 elsewhere show.
                Vector3d foot = listed.Position / 4096d;
                logger.Warning("Impact", string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"ragdoll_test: soldier {listed.Soldier.Id} at {foot.X:0.00},{foot.Y:0.00},{foot.Z:0.00}"));
            }

            Camera3D eye = _eye();
            Vector3d eyePoint = eye.Position;
            logger.Warning("Impact", string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"ragdoll_test: eye at {eyePoint.X:0.00},{eyePoint.Y:0.00},{eyePoint.Z:0.00}"));
            return;
        }

        if (context.Count > 0 && context[0].Equals("bleed", StringComparison.OrdinalIgnoreCase) &&
            uw.SoldierPresenter is { } presenter)
        {
            // A harmless round along the view, or at where the named soldier lies.
            Camera3D eye = _eye();
            // The eye is converted to units. Without an id, the direction is the eye's forward
            // row.
            Vector3d from = eye.Position * 4096d;
            Matrix3f look = eye.Orientation;
            Vector3f forward = look.Row3;
            // With a known id, this becomes the vector from the eye to the body's centre. When no
            // centre is found, it points 1024 units (0.25 m) above the soldier's feet.
            Vector3d to = new(forward.X, forward.Y, forward.Z);
            if (context.Count > 1 && int.TryParse(context[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int lying))
            {
                SoldierView? lyingSoldier = simulation.SoldierViews.FirstOrDefault(soldier => soldier.Soldier.Id == lying);
                if (lyingSoldier is not null)
                    to = (presenter.TryCorpseCentre(lyingSoldier, out Vector3d corpseCentre)
                        ? corpseCentre
                        : lyingSoldier.Position + new Vector3d(0, 0, 1024d))
                        - from;
            }

            // The direction is rescaled to 327680 units, which is 80 m: a vector 4096 long is
            // multiplied by 80. The floor of 1e-9 avoids dividing by zero when the target is at
            // the eye.
            Vector3d onTheWay = from + to * (327680d / Math.Max(to.Length, 1e-9));
            // The shot's outcome is discarded. Only the log line reports it.
            presenter.Shooter()(from, onTheWay,
                0, default(WeaponCategory), double.PositiveInfinity, true, out _);
            logger.Warning("Impact", "ragdoll_test: a harmless round fired.");
            return;
        }

        // No argument, or a word that isn't a category, falls back to the default category. The
        // words list and bleed were already handled above.
        WeaponCategory category = default;
        if (context.Count > 0 && Enum.TryParse(context[0], true, out WeaponCategory named))
            category = named;

        // The first weapon of that category in the table is used.
        WeaponType? weapon = weaponRegistry.Weapons.FirstOrDefault(type => type.Category == category);
        if (weapon is null)
        {
            context.Warn($"The mission carries no {category}.");
            return;
        }

        Camera3D camera = _eye();

        // "Along the vector the player shot in": the eye's own facing.
        Matrix3f orientation = camera.Orientation;
        Vector3f forwardF = orientation.Row3;
        // An 80 m ray from the eye, in units, along its forward row.
        var from2 = camera.Position * 4096d;
        var to2 = new Vector3d(
            from2.X + forwardF.X * 327680d,
            from2.Y + forwardF.Y * 327680d,
            from2.Z + forwardF.Z * 327680d);

        // A soldier's own position is its feet, and the aim is lifted to the
        // middle of one standing body, which is what a shot at one means.
        if (context.Count > 1 && int.TryParse(context[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int id) &&
            simulation.SoldierViews.FirstOrDefault(view => view.Soldier.Id == id) is { } aimed)
        {
            // 5324.8 units is 1.3 m above the feet. The line is rescaled to 80 m, and the floor of
            // 1 avoids a zero length.
            Vector3d target = aimed.Position + new Vector3d(0, 0, 5324.8);
            to2 = from2 + (target - from2) * (327680d / Math.Max((target - from2).Length, 1));
        }

        // Soldiers of the player's team are excluded from the cast. A miss warns and strikes
        // nothing.
        if (!simulation.TryCastRoundAtSoldiers(from2, to2, null, simulation.PlayerTeam, out SoldierView? struck, out var raycast) ||
            struck is null)
        {
            context.Warn("No soldier along the line of sight.");
            logger.Warning("Impact", "ragdoll_test: no soldier along the line of sight.");
            return;
        }

        simulation.StrikeWithRound(struck, raycast, from2, to2, weapon, 100, null);
        string message = $"ragdoll_test: {category} round into soldier {struck.Soldier.Id}, zone {raycast.Zone}, bone {raycast.Bone}.";
        context.Print(message);
        logger.Warning("Impact", message);
    }

    /// <summary>
    /// Registers the impact test commands with the console.
    /// </summary>
    public void Register(ConsoleSystem console, Func<Camera3D> eye, IFentaTecLogger logger)
    {
        // All three are checked before anything is stored, so a failed call leaves the commands
        // and eye unchanged.
        ArgumentNullException.ThrowIfNull(console);
        ArgumentNullException.ThrowIfNull(eye);
        ArgumentNullException.ThrowIfNull(logger);

        // Set before any command exists, so the commands never see the default eye.
        _eye = eye;

        // Kills a soldier with a round, in front of the player, so a run can
        // watch a real death and its ragdoll.
        console.Commands.Add("ragdoll_test",
            "Kills a soldier with a round: ragdoll_test [gun|pistol|shotgun|grenade|list] [soldier id]; ragdoll_test bleed [id] fires a harmless round along the view, or at where that soldier lies.",
            context => KillForRagdollTest(context, logger));

        console.Commands.Add("death_test", "Kills the mission's own player with a round from in front of it, so a run can watch its death camera and body.",
            context =>
            {
                // Copied once, so the null check and the call use the same delegate.
                Action<Vector3d>? kill = KillOwnPlayer;
                if (kill is null || uw.Player is not { } player || uw.IsPlayerDead)
                {
                    context.Warn("No living player to kill.");
                    return;
                }

                // The shot comes from 4096 units (1 m) out along the body's yaw, with sine for X
                // and cosine for Y. A yaw of 0 puts it at (x, y + 4096, z), level with the feet.
                Vector3d at = player.Body.Position;
                double yaw = player.Body.Yaw;
                var from = new Vector3d(
                    at.X + Math.Sin(yaw) * 4096d,
                    at.Y + Math.Cos(yaw) * 4096d,
                    at.Z);
                kill(from);

                string message = string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"death_test: killed at feet ({at.X:F0}, {at.Y:F0}, {at.Z:F0}).");
                context.Print(message);
                logger.Information("Impact", message);
            });

        console.Commands.Add("bomb_test", "Puts the bomb modes' bomb in the player's hand: bomb_test hold; bomb_test plant <0-1> holds the plant at that point; bomb_test stop ends it.",
            context => BombTest(context, logger));

        console.Commands.Add("impact_test", "Runs the struck material's own GunShotEffect where the crosshair points.", context =>
        {
            // The cast axis is passed on as the round's direction for the dust.
            if (!TryAimedSurface(out WorldRayHit aimed, out Vector3f castAxis))
            {
                context.Warn("Nothing under the crosshair, or no level is loaded.");
                logger.Warning("Impact", "impact_test: nothing under the crosshair.");
                return;
            }

            GameMaterialRegistry? registry = uw.Materials;
            if (registry is null || !registry.TryGet(aimed.Material, out GameMaterial? material) || material is null)
            {
                context.Warn($"Material row {aimed.Material} is not in the table.");
                logger.Warning("Impact", $"impact_test: material row {aimed.Material} is not in the table.");
                return;
            }

            // A surface that records nothing draws nothing, which is exactly
            // what a round would have drawn there.
            if (!material.RecordsImpacts)
            {
                context.Print($"{material.Name} records no impact at all, so nothing is drawn.");
                logger.Information("Impact", $"impact_test: {material.Name} records no impact.");
                return;
            }

            // Unlike a real hit, nothing is recorded, and the dust is spawned even when impact
            // effects are switched off.
            uw.Player?.Marks?.TryAdd(ref aimed,
                MarkSurfaceAt(aimed.Position, aimed.Normal, out WorldPlacement? placement), registry, true, false, uw.Player?.MarkProbe, placement);
            Runtime.SpawnSurfaceImpact(aimed.Position, aimed.Normal, castAxis, material.Entry, false);

            // Hit distance in units, printed in metres to one decimal.
            string distance = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{aimed.Distance / 4096d:0.#} m");
            string message = $"{material.Name} at {distance}: {Runtime.PuffCount} dust quad(s), " +
                             $"{Runtime.FragmentCount} chip(s) of {material.Entry.Model}.";
            context.Print(message);
            logger.Information("Impact", message);
        });

        console.Commands.Add("blood_test", "Throws a wound's blood where the crosshair points, as a round meeting a body does.", context =>
        {
            Camera3D view = _eye();
            Matrix3f look = view.Orientation;
            Vector3f forward = look.Row3;

            Vector3d origin;
            // A numeric argument places the wound that many metres ahead of the eye: 2 gives 8192
            // units. This skips the wall cast entirely.
            if (context.Count > 0 &&
                float.TryParse(context[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float distance))
            {
                var eyePoint = view.Position * 4096d;
                double ahead = distance * 4096d;
                origin = new Vector3d(
                    eyePoint.X + forward.X * ahead,
                    eyePoint.Y + forward.Y * ahead,
                    eyePoint.Z + forward.Z * ahead);
            }
            else if (TryAimedSurface(out WorldRayHit surface, out forward))
            {
                // A metre short of the surface, so the spray has room before it.
                origin = new Vector3d(
                    surface.Position.X - forward.X * 4096d,
                    surface.Position.Y - forward.Y * 4096d,
                    surface.Position.Z - forward.Z * 4096d);
            }
            else
            {
                context.Warn("Nothing under the crosshair, or no level is loaded.");
                logger.Warning("Impact", "blood_test: nothing under the crosshair.");
                return;
            }

            // The console context itself is the blood's owner, so the test's droplets are kept
            // under that object.
            BloodReport report = SpawnBlood(context, origin, forward);

            // The backstop material is shown by name when the table knows it, otherwise by its
            // number.
            string backRead = !report.BackstopHit ? "nothing within three metres behind the wound"
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"backstop {(uw.Materials is { } table && table.TryGet(report.BackstopMaterial, out GameMaterial? restsOn) && restsOn is not null
                        ? restsOn.Name : report.BackstopMaterial.ToString(System.Globalization.CultureInfo.InvariantCulture))} at {report.BackstopDistanceUnits / 4096d:0.##} m, {(report.BackstopMarked ? "splashed" : "no splash -- that row marks nothing")}");

            // Counts droplets across every body the runtime holds, not only this wound's.
            int current = 0;
            foreach (Particle2DBleeding descriptor in Runtime.Blood.Values)
                current += descriptor.Drops?.Count ?? 0;

            string message = Runtime.BloodEnabled
                ? $"{current} droplet(s) in the air from {Runtime.Blood.Count} body(ies), " +
                  $"{uw.Player?.Marks?.TotalAdded ?? 0} mark(s) recorded; {backRead}."
                : "Blood is switched off, in the game options or by r_impact_effects.";
            context.Print(message);
            logger.Information("Impact", message);
        });
    }

    /// <summary>
    /// Where the player's crosshair falls: a ray sixty metres along the eye's
    /// facing, against the mission's own walls. The axis of that cast is
    /// returned as well.
    /// </summary>
    private bool TryAimedSurface(out WorldRayHit hit, out Vector3f look)
    {
        // Both outputs are set before any return, so blood_test can use the forward axis even on a
        // miss.
        hit = default;
        Camera3D view = _eye();
        Vector3f forward = view.Orientation.Row3;
        look = forward;

        WorldRayCast? walls = Walls;
        if (walls is null)
            return false;

        var origin = view.Position * 4096d;
        // 245760 units is 60 m ahead of the eye.
        var far = origin + new Vector3d(forward.X, forward.Y, forward.Z) * 245760d;

        return walls.Invoke(origin, far, out hit);
    }

    /// <summary>
    /// The object a mark at this point clings to, found by a short trace
    /// through the surface along its normal.
    /// </summary>
    private object? MarkSurfaceAt(Vector3d positionUnits, Vector3f normal, out WorldPlacement? placement)
    {
        // The placement stays null whenever no surface is returned.
        placement = null;
        WorldTraceCast? trace = uw.Trace;
        if (trace is null)
            return null;

        // The trace runs from 64 units in front of the point to 64 units behind it, crossing the
        // surface along the normal.
        var from = new Vector3d(
            positionUnits.X + normal.X * 64d,
            positionUnits.Y + normal.Y * 64d,
            positionUnits.Z + normal.Z * 64d);
        var to = new Vector3d(
            positionUnits.X - normal.X * 64d,
            positionUnits.Y - normal.Y * 64d,
            positionUnits.Z - normal.Z * 64d);

        // The trace tests terrain, static objects, dynamic objects and humans.
        var request = new WorldTraceRequest(from, to, WorldTraceMask.Terrain | WorldTraceMask.StaticObjects | WorldTraceMask.DynamicObjects | WorldTraceMask.Humans);
        WorldTraceHit surface = default;
        if (!trace.Invoke(ref request, out surface))
        {
            return null;
        }

        placement = surface.Placement;
        // The surface is taken from the trace hit, so a mark can cling to whatever object the
        // trace struck.
        return BulletMarks.SurfaceOf(ref surface);
    }
}
