using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Paths;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Igi2.World;

namespace FentaTec.Game.Igi2.Systems;

/// <summary>
/// The level-world systems wired for a level player: <see cref="Igi2SightWorld"/>
/// (<see cref="Detectors"/>), the <b>water</b> registry (<see cref="LevelWater"/>), the
/// <b>model LOD</b> table (<see cref="ModelLod"/>), the <b>flock</b> random stream
/// (<see cref="Flocks"/>), the <b>camera</b> cut-link resolution
/// (<see cref="CutsceneCameraLinks"/>), the screen <b>overlay</b>
/// (<see cref="ScreenOverlay"/>), the <b>spline guide</b> task-ids
/// (<see cref="SplineGuides"/>), the animation <b>timeline</b> start (<see cref="Animations"/>),
/// the <b>smoke</b> player registration (<see cref="Smoke"/>), the <b>conveyor</b> belt registry
/// (<see cref="Conveyors"/>), the <b>materials</b> catalogue (<see cref="PlayerMaterials"/>), and
/// the <b>difficulty</b> stamping (<see cref="Difficulty"/>) — each sourced from the level's
/// persisted scripts.
/// </summary>
/// <remarks>
/// Split from the monolithic <c>LevelRunner.Wire</c> without throttle or behaviour changes; each
/// reads shared state off <c>b</c>.
/// </remarks>
internal static class Igi2WorldSystems
{
    /// <summary>
    /// The battle's <b>fire sight detector</b>, built once the level tasks exist: the watchers —
    /// the level CAMERA tasks first (<c>AiEvents</c> bound to the player's reactions,
    /// <c>IsAlarmSounding</c> to the level ALARM CONTROL) then the PLAYER last — over the level
    /// solid clouds and the water (<c>Detection_INI</c>; see
    /// <see cref="Igi2SightWorld"/>'s SIGHT DETECTOR). Runs before <see cref="ModelLod"/>/
    /// <see cref="Flocks"/>, which only concern detection the human stack doesn't consume; the
    /// triggers follow after the migration.
    /// </summary>
    public static void Detectors(Igi2LevelBuild b)
    {
        var (level, player) = (b.Level, b.Player);
        if (!b.Services.TryGet(out Igi2GameMaterials materials)) { return; }

        var detection = new Igi2DetectionWorld(player.CollisionWorld, materials)
        {
            // the live AI clock — the flow tick, else the level clock
            FlowTicks = () => level.Ticks,
            LevelTick = () => level.LevelFlow?.Tick ?? 0,
        };
        // Only the last alarm control in tree order is bound; with none, cameras get a null alarm
        // query.
        var levelAlarm = b.Root.Descendants().OfType<Igi2AlarmControlTask>().LastOrDefault();
        foreach (var task in b.Root.Descendants())
        {
            if (task is Igi2SecurityCameraTask camera)
            {
                // The event is forwarded only while the player has an AI; with no AI it is
                // dropped.
                camera.AiEvents = e => player.Ai?.SendEvent(in e);
                camera.IsAlarmSounding = levelAlarm != null ? () => levelAlarm.IsAlarm : null;
                camera.Difficulty = player.Human.Difficulty;
                camera.Prepare();
                // A camera is prepared before it binds, and binds to the solids registered under
                // its own id as "SCamera".
                camera.Bind(detection, player.CollisionWorld.SolidsOf("SCamera", camera.Id));
                // a cbTargetCamera burst starting while this camera spins down is
                // flashed into it (GetTargetByRadius at fire), IGI2-era; same
                // adopted-burn tail card as the FLModel set (see Igi2FlModel's
                // FireTimePatch)
                player.Explosions?.AddTarget(camera);
                detection.Detectables.Add(camera);
            }
            else if (ReferenceEquals(task, b.PlayerTask))
            {
                detection.Detectables.Add(player.StoodFor != null
                    ? player.StandIn as IAiDetectable ?? player.Human
                    : player.Human);
            }
            else if (task is Igi2HumanSoldierTask { Body: { } soldier } enemy)
            {
                detection.Detectables.Add(soldier);
                // A body-bearing soldier is added to the detectables before it is passed to
                // SeeThrough together with the detection world.
                Igi2Gameplay.SeeThrough(soldier, detection);
            }
            else if (task is Igi2HumanSoldierTask { StandIn: IAiDetectable standIn } npc)
                detection.Detectables.Add(standIn);
            // a dead / gone-to-ground body stays a detectable: the watchers find unseen bodies
        }

        // outside missions 21 and 22, the living team-1 soldiers are not watched
        if (b.Request.World.Mission.Descriptor.Id is not (21 or 22))
        {
            // This pass runs after the tree walk so it can take back soldiers the walk already
            // added; dead team-1 bodies stay.
            foreach (var npc in b.Root.Descendants().OfType<Igi2HumanSoldierTask>())
            {
                // Only bodies on team 1 that are still alive are removed; other teams and the dead
                // are untouched.
                if (npc.Body is { Team: 1, IsDead: false } convoy)
                    detection.Remove(convoy);
            }
        }

        // gone-to-ground enemies are gone: the hide swaps the body task for the stand-in
        // human, which joins sight (the searros-evening-2 ambush)
        foreach (var seen in b.Level.Joined.Seen)
            detection.Detectables.Add(seen);

        // The build's sight is set only when materials exist; without them the method returns
        // early and the build's sight is never assigned here.
        b.Sight = detection;
        // The explosions' flash sight is set only when the player has explosions.
        player.Explosions?.FlashSight = detection;
    }

    /// <summary>
    /// Reads the level's persisted <b>water</b> (see <see cref="Igi2Water"/>): each
    /// <see cref="WaterTask"/>'s body joins both the level registry (the swim queries) and the
    /// player's own collision world (lands / immersions / trace holds), and every <c>Igi2Human</c>
    /// of the run is handed the registry for its renderer's meniscus. The stream clock is the
    /// level's tick count. The registry is the shared <see cref="Igi2Water"/> service when one
    /// exists, else a new one — cleared and refilled per level.
    /// </summary>
    public static void LevelWater(Igi2LevelBuild b)
    {
        var (player, level) = (b.Player, b.Level);
        // A shared registry is reused across levels, so it must be cleared before this level's
        // bodies are added.
        var water = b.Services.TryGet(out Igi2Water existing) ? existing : new Igi2Water();
        water.Clear();
        water.FlowTicks = () => level.Ticks;
        foreach (var task in b.Root.Descendants().OfType<WaterTask>())
        {
            // The body is taken from the registry first, so the task, the registry and the
            // collision world all hold the same instance.
            var body = water.Add(task);
            task.Body = body;
            player.CollisionWorld.AddWater(body);
        }
        // Only humans whose surroundings are the level kind receive the registry; others keep
        // whatever they had.
        foreach (var human in b.LevelHumans())
        {
            if (human.Surroundings is Igi2LevelSurroundings surroundings)
                surroundings.Water = water;
        }
        if (player.Explosions != null) { player.Explosions.Water = water; }
    }

    /// <summary>
    /// Reads the level's persisted model <b>LOD</b> script (see <see cref="ModelLodTable"/>): the
    /// table is cleared (a wrong map's program doesn't leak), one
    /// <see cref="Igi2LocalModelLodSettingsContainerTask"/> is parsed if present, and every later
    /// parse stamps from it (same resolve as the blueprint scripts).
    /// </summary>
    public static void ModelLod(Igi2LevelBuild b)
    {
        if (!b.Services.TryGet(out FentaTec.Game.World.ModelLodTable modelLods)) { return; }
        // Begun before any load, so a table reused from an earlier map starts empty even when this
        // level has no LOD container.
        modelLods.BeginLevel();
        foreach (var task in b.Root.Descendants().OfType<Igi2LocalModelLodSettingsContainerTask>())
            Igi2ModelLodScript.Load(modelLods, task, task.Path, b.Request.World.Resources, b.Natives);
    }

    /// <summary>
    /// The <b>flock</b> wing figures' own random stream, lent to every flock's parse: the stream
    /// is shared across flocks (only its initial seed pins the sequence). Natives keep the
    /// explosion listener stride (the per-flock engine counters, see
    /// <see cref="Igi2BirdFlockTask.Prepare"/>).
    /// </summary>
    public static void Flocks(Igi2LevelBuild b)
    {
        if (!b.Services.TryGet(out Igi2FlockRandom flockRandom)) { return; }
        // One stream is lent to every flock in tree order, so adding, removing or reordering a
        // flock shifts the numbers every later flock draws.
        foreach (var task in b.Root.Descendants().OfType<Igi2BirdFlockTask>())
            task.Prepare(flockRandom);
    }

    /// <summary>
    /// A camera cut names the <b>task</b> it looks from by its unique id (<c>Link_Type 3</c> +
    /// <c>Link_TaskId</c>): an id index over the whole level resolves every edit camera's link.
    /// </summary>
    public static void CutsceneCameraLinks(Igi2LevelBuild b)
    {
        var byId = new Dictionary<int, GameTask>();
        foreach (var task in b.Root.Descendants())
        {
            // Tasks with id -1 are left out of the index, and on a duplicate id the first task in
            // tree order wins.
            if (task.Id != -1) { byId.TryAdd(task.Id, task); }
        }
        foreach (var camera in b.Root.Descendants().OfType<Igi2EditCameraTask>()
                     .Where(c => c.LinkTaskId >= 0))
        {
            // An id with no matching task passes null to NoteLink; negative link ids are filtered
            // out before this.
            camera.NoteLink(byId.GetValueOrDefault(camera.LinkTaskId));
        }
    }

    /// <summary>
    /// The level's screen <b>overlay</b> picture: its map resource is loaded once and owned by
    /// the player's level screen-overlay — hidden before the camera holders bind, so the overlay
    /// appears exactly when the flow's show timer fires.
    /// </summary>
    public static void ScreenOverlay(Igi2LevelBuild b)
    {
        if (!b.Services.TryGet(out Igi2ScreenOverlay screen)) { return; }
        // Hidden before the holders are bound, so no holder can find it already showing.
        screen.Hide();
        b.Player.ScreenOverlay = screen;
        foreach (var holder in b.Root.Descendants().OfType<Igi2OverlayHolderTask>())
            holder.Screen = screen;
    }

    /// <summary>
    /// A <b>spline guide</b> names its coordinate as a task id; the ids resolve now the level
    /// tree exists. An id that is not a <c>LOCAL_COORD</c> node leaves its path's coordinate
    /// adoption to the guides' blueprint mount (a same-named ancestor), and falls back to local.
    /// </summary>
    public static void SplineGuides(Igi2LevelBuild b)
    {
        foreach (var guide in b.Root.Descendants().OfType<Igi2SplinePathGuideTask>())
            guide.Connect();
    }

    /// <summary>
    /// The level's animation <b>timelines</b> start playing (scrolling textures, etc.): each
    /// <see cref="Igi2AnimTask"/> applies its first frame this same tick — the engine's default.
    /// </summary>
    public static void Animations(Igi2LevelBuild b)
    {
        foreach (var anim in b.Root.Descendants().OfType<Igi2AnimTask>())
            anim.Begin();
    }

    /// <summary>Every <see cref="Igi2SmokeTask"/> joins the player's local roster: the chimney
    /// emits, each seat classifies the plumes against its own camera, and the screen wind
    /// follows the seated machine gun's wind corrector.</summary>
    public static void Smoke(Igi2LevelBuild b)
    {
        var player = b.Player;
        // Without level surroundings that have a particle system, no smoke task is wired at all.
        if (player.Human.Surroundings is not Igi2LevelSurroundings { Particles: { } smokeParticles })
            return;
        // The explosions' smoke stream is shared when present, else one new stream is shared by
        // all smoke tasks.
        var smokeRandom = player.Explosions?.SmokeRandom ?? new Igi2SmokeRandom();
        foreach (var smoke in b.Root.Descendants().OfType<Igi2SmokeTask>())
        {
            smoke.Particles = smokeParticles;
            smoke.Stream = smokeRandom;
            // an unmanned mount watches from the start: the fourth player score
            if (player.StoodFor == null) { smoke.Players.Set(player.Human); }
            // The roster is registered before Prepare runs on the smoke task.
            player.SmokeRosters.Add(smoke.Players);
            smoke.Prepare();
        }
    }

    /// <summary>
    /// The level's <b>conveyor belts</b> join the local play-area registry (the flight sweep
    /// consults it; see <see cref="Igi2ConveyorBeltTask"/>), keyed by their task id.
    /// </summary>
    public static void Conveyors(Igi2LevelBuild b)
    {
        foreach (var belt in b.Root.Descendants().OfType<Igi2ConveyorBeltTask>())
            b.Player.Conveyors[belt.Id] = belt;
    }

    /// <summary>Handing the player the SHARED materials catalogue entries its own world's
    /// explosions draw their ground gouge / decal colours from (the explosion catalog and those
    /// per-entry indices live on it); the catalogue is the GAME's, loaded with the project
    /// (the IGI1 surface-type load's successor).</summary>
    public static void PlayerMaterials(Igi2LevelBuild b)
    {
        // With no materials service the player's materials are left unchanged.
        if (b.Services.TryGet(out FentaTec.Game.Igi2.World.Igi2GameMaterials materials))
        {
            b.Player.Materials = materials;
        }
    }

    /// <summary>
    /// The level human's difficulty is stamped into the active player profile of the
    /// <see cref="Igi2GameConfig"/>, with the rest of the per-level stamping; nothing happens
    /// without a config or an active profile.
    /// </summary>
    public static void Difficulty(Igi2LevelBuild b)
    {
        if (b.Services.TryGet(out Igi2GameConfig config) && config.Active != null)
        {
            // The difficulty is stored in the profile as its integer value.
            config.Active.Difficulty = (int)b.Player.Human.Difficulty;
        }
    }
}
