using FentaTec.Core;
using FentaTec.Core.Configuration;
using FentaTec.Core.Content;
using FentaTec.Core.Numerics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Events;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Animation;
using FentaTec.Formats.World;
using FentaTec.Game;
using FentaTec.Game.Ai;
using FentaTec.Game.Config;
using FentaTec.Game.Events;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Audio;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Config;
using FentaTec.Game.Igi2.Detection;
using FentaTec.Game.Igi2.Flow;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Pickups;
using FentaTec.Game.Igi2.Multiplayer;
using FentaTec.Game.Igi2.Physics;
using FentaTec.Game.Igi2.Saves;
using FentaTec.Game.Igi2.Scripting;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Igi2.Systems;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Level;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Game.World.Particles;
using FentaTec.Game.Igi2.ViewModel;
using FentaTec.Scripting.Runtime;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace FentaTec.Game.Igi2.Player;

/// <summary>
/// The IGI-2 player-spawn entry point used by a title's gameplay resolver.
/// </summary>
public sealed class Igi2Gameplay : ITitleGameplay
{
    /// <summary>
    /// The terrain collision owner name.
    /// </summary>
    public const string TerrainOwner = "Terrain";

    /// <summary>
    /// The first-person model used when the player spawn omits its own.
    /// </summary>
    public const string FirstPersonFallbackModel = "005_01_1";

    /// <summary>
    /// The gameplay type name of a level player spawn.
    /// </summary>
    private const string PlayerTaskTypeName = "HumanPlayer";

    /// <summary>
    /// The skin order for the good-guy team.
    /// </summary>
    public static readonly IReadOnlyList<string> GoodModels = ["jones", "igiagent", "csf"];

    /// <summary>
    /// The skin order for the enemy team.
    /// </summary>
    public static readonly IReadOnlyList<string> BadModels = ["resg", "les", "chn"];

    /// <summary>
    /// The title's own stance and movement key bindings.
    /// </summary>
    public IReadOnlyList<TitleInputBinding> InputBindings { get; } =
    [
        new(0x2000UL, new InputBinding("Title_igi2_LowerStance", "INPUTPORT_DEVICE_KEYBOARD", "KEY_Z"),
            "Lower stance", default),
        new(0x2000UL, new InputBinding("Title_igi2_LowerStanceAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_DELETE"),
            "Lower stance (alternate)", default),
        new(0x1000UL, new InputBinding("Title_igi2_RaiseStance", "INPUTPORT_DEVICE_KEYBOARD", "KEY_Q"),
            "Raise stance", default),
        new(0x1000UL, new InputBinding("Title_igi2_RaiseStanceAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_INSERT"),
            "Raise stance (alternate)", default),
        new(0x40000000000000UL, new InputBinding("Title_igi2_ToggleStandLie", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NONE"),
            "Toggle stand/prone", default),
        new(0x400UL, new InputBinding("Title_igi2_Crouch", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT_SHIFT"),
            "Crouch", PlayerAction.Crouch),
        new(0x400UL, new InputBinding("Title_igi2_CrouchAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT_CTRL"),
            "Crouch (alternate)", default),
        new(0x4000UL, new InputBinding("Title_igi2_ToggleWalkRun", "INPUTPORT_DEVICE_KEYBOARD", "KEY_CAPITAL"),
            "Toggle walk/run", PlayerAction.ToggleWalkRun),
        new(0x4000UL, new InputBinding("Title_igi2_ToggleWalkRunAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_END"),
            "Toggle walk/run (alternate)", default),
    ];

    /// <summary>
    /// <b>Creates :</b> the player for a level — the player spawn, plus every piece a 3D level
    /// shares : the body collider, the weapons, the model's animation rig, and the soldiers.
    /// </summary>
    /// <param name="request">The assembled world and where levels resolve.</param>
    /// <returns>
    /// The level's player, or <c>null</c> when the level has no player spawn.
    /// </returns>
    public ITitlePlayer? CreatePlayer(in TitlePlayerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Services);

        Func<string, MefModel?> models = Models(request.World);
        // A single-player level carries its own player spawn; a multiplayer level spawns the
        // player in its first team's spawn area.
        PlayerSpawnPoint spawn = default;
        // The level's own player spawn is tried first. The multiplayer team spawn is tried only
        // when the level has none, and only a failure of both returns no player.
        if (!PlayerSpawn.TryFindGameplay(request.World.LevelRoot, out spawn) &&
            !TryFindMultiplayerSpawn(request.World.LevelRoot, models, out spawn))
        {
            return null;
        }
        Igi2CollisionWorld collision = BuildCollision(request.World, request.Built);

        // The player's character record; absent it, the game's own defaults stand in.
        request.Services.TryGet<Igi2PlayerTuning>(out Igi2PlayerTuning? tuning);
        Igi2HumanPlayerGeneral general = tuning?.General ?? Igi2HumanPlayerGeneral.Unset;
        // A missing mission throws here. This is after the spawn lookup, so a level with no spawn
        // returns null before the check is reached.
        IReadOnlyList<LoadedPack> gameplayPacks = request.World.Mission?.PacksInLoadOrder
            ?? throw new ArgumentNullException("request.World.Mission");
        Igi2AnimationLibrary animations = Igi2AnimationLibrary.Load(gameplayPacks, request.World.Resources);
        Igi2BoneHierarchy? worldRig = models(spawn.Model)?.BoneHierarchy;
        // The first-person arms model - the player's own model, else the stock first-person one.
        string? firstPersonName = FirstPersonModel(models,
            PlayerSpawn.FindGameplayTask(request.World.LevelRoot) as Igi2HumanPlayerTask);
        Igi2BoneHierarchy? firstPersonRig = firstPersonName == null
            ? null : models(firstPersonName)?.BoneHierarchy;
        Igi2PlayerWeapons? weapons = Arm(
            request.Services,
            request.World.LevelRoot,
            tuning,
            animations);
        Igi2Sounds sounds = LevelSounds(request);
        Igi2TitlePlayer player = Igi2TitlePlayer.Spawn(
            collision,
            general,
            spawn.Position,
            spawn.Gamma,
            request.Difficulty,
            animations,
            worldRig,
            weapons,
            firstPersonRig,
            sounds);
        player.GameConfig = request.Services.TryGet(out Igi2GameConfig? cfg) ? cfg : null;
        player.ModelAttachments = new Igi2ModelAttachments(
            models, request.Services.TryGet(out Igi2MagicObjTypes? magicTypes) ? magicTypes : null);
        player.Casings = new Igi2GunCasings(models);
        player.OverlayTypeNames = OverlayTypeNames(request.Natives);
        if (request.Services.TryGet(out Igi2WhizzbyClock? whizzClock))
        {
            player.Human.WhizzbyClock = whizzClock;
        }
        if (request.Services.TryGet(out Igi2DeadBodySoundCycle? deadBodySounds))
        {
            player.Human.DeadBodySounds = deadBodySounds;
        }
        player.SpawnKit = new Igi2PlayerSpawnKit(
            collision, general, request.Difficulty, animations, models,
            tuning, sounds, request.Services);
        player.Human.Model = Igi2BodyModel.From(spawn.Model, models(spawn.Model));
        player.Human.Collider = new Igi2BoneCollider(player.Human, player.Human);
        Igi2HumanPlayerTask? standingTask = PlayerSpawn.FindGameplayTask(request.World.LevelRoot)
            as Igi2HumanPlayerTask;
        // When the level's player task has a driver, the player stands in for that task. In that
        // case the body is not added to collision or to the blast targets, and it is not listed
        // among the level's humans.
        player.StoodFor = standingTask is { Driver: not null } ? standingTask : null;
        if (player.StoodFor == null)
        {
            collision.AddBody(player.Human.Collider);
        }
        // The panes are given the level's explosions below, once those are built.
        player.Glass = Igi2GlassContainer.Build(
            collision, models, player.Human.Random, null);

        if (weapons != null)
        {
            weapons.Effects = new Igi2LevelWeaponEffects(
                sounds,
                () => player.Human.View.Position,
                LevelAi(request.Services),
                player.EjectCasing);
            weapons.ImpactEffects = new Igi2LevelImpactEffects(
                sounds, LevelAi(request.Services));
        }
        // The solids a shot is resolved against, and the level's thrown objects and pickups -
        // skipped when the table of surface types was not assembled.
        if (request.Services.TryGet(out Igi2GameMaterials? materials))
        {
            if (weapons != null)
            {
                weapons.World = new Igi2LevelGunShotWorld(
                    collision, materials, LevelAi(request.Services));
                if (request.Services.TryGet(out FentaTec.Game.Physics.PhysicsObjectTypes? physicsTypes))
                {
                    Igi2ExplosionWorld explosions = new(player.Human.Random, collision, materials, player.Dynamic)
                    {
                        Effects = new Igi2LevelExplosionEffects(sounds, LevelAi(request.Services)),
                    };
                    if (weapons.ImpactEffects is Igi2LevelImpactEffects impactEffects)
                    {
                        impactEffects.Explosions = explosions;
                    }
                    if (player.StoodFor == null)
                    {
                        explosions.AddTarget(player.Human);
                    }
                    // Every glass pane is a blast target.
                    foreach (Igi2Glass pane in player.Glass.Panes)
                    {
                        pane.Explosions = explosions;
                        explosions.AddTarget(pane);
                    }
                    Igi2GlassContainer panes = player.Glass;
                    // A thrown object collides with every owner except the ones the object
                    // collision lets pass through.
                    Igi2PhysicsWorld physicsWorld = new(collision, materials, owner =>
                        !Igi2ObjectCollision.PassesThrough(owner))
                    {
                        Hit = (owner, thrown) =>
                        {
                            // A thrown object counts as hitting water. The true result tells the
                            // physics world it has struck.
                            if (owner is WaterTask)
                            {
                                return true;
                            }
                            // A thrown object striking an object's glass shatters it; anything
                            // else is left to rest on it.
                            if (owner is not Igi2CollisionOwner collisionOwner
                                || collisionOwner.GlassKey is not string key)
                            {
                                return false;
                            }
                            Igi2Glass? pane = panes.Find(key);
                            if (pane == null)
                            {
                                return false;
                            }
                            pane.PhysicsHit(thrown.Position);
                            return true;
                        },
                    };
                    Igi2Grenades grenades = new(physicsTypes, models, physicsWorld, player.Dynamic)
                    {
                        Effects = explosions,
                        Explosions = explosions,
                        MissileSounds = sounds,
                    };
                    if (request.Services.TryGet(out MissileRandom? arming))
                    {
                        grenades.MissileStream = arming.Random;
                    }
                    weapons.Grenades = grenades;
                    player.Grenades = grenades;
                    player.Explosions = explosions;
                }
            }
            if (request.Services.TryGet(out Igi2HumanWeapons? itemArmoury))
            {
                player.Human.Pickups = Igi2PickupList.Build(
                    request.World.LevelRoot, itemArmoury.Tables, models, collision, materials);
                player.Human.Pickups.Collision = collision;
                player.Human.Pickups.Dynamic = player.Dynamic;
                player.Human.Pickups.Random = player.Human.Random;
                player.Human.Pickups.PlaySound = (name, at) =>
                    sounds.New(name, at);
            }
        }
        if (request.Services.TryGet(out Igi2AnimTriggers? triggers))
        {
            player.Human.AnimTriggers = triggers;
        }
        // The body model's own geometry: its mark radius, and the rig's first bone's rest
        // translation.
        MefModel? ownModel = models(spawn.Model);
        if (ownModel != null)
        {
            player.Human.ModelRadius = ownModel.NativeMarkerBound;
            Igi2BoneHierarchy? rig = ownModel.BoneHierarchy;
            // The first bone's rest translation is read only when the rig has at least one bone.
            // This avoids indexing an empty table.
            if (rig is { BoneCount: > 0 })
            {
                player.Human.RootTranslation = rig.Translations[0];
            }
        }
        player.Human.View.ObjectModel = firstPersonName ?? string.Empty;
        player.Human.WeaponCycle = tuning?.WeaponCycle ?? [];
        GameTask? facesRoot = request.World.LevelRoot;
        IReadOnlyDictionary<GameTask, string>? worn = facesRoot == null
            ? null : Igi2HumanFaces.Assign(facesRoot);
        GameTask? soldierRoot = request.World.LevelRoot;
        player.Soldiers = soldierRoot == null ? null : SpawnSoldiers(soldierRoot, request.Services,
            collision, animations, models, tuning, sounds, player.Human.Random,
            player.Human.Difficulty, player.Human.Pickups, player.Grenades,
            request.Natives,
            request.Services.TryGet(out Igi2ScriptFunctions? scriptFunctions)
                ? scriptFunctions : null,
            worn,
            player.Casings);
        // Figures are prepared only when faces were assigned. A figure wears the model it was
        // assigned, and falls back to its own model when it has none.
        if (request.World.LevelRoot is { } figureRoot && worn != null)
        {
            // The figures draw from their own fixed-seed stream, so their poses come out the same
            // on every load. This does not depend on how much the player's stream has already been
            // drawn.
            IgiRandom figureRandom = new(3382071025u, 3831854934u, 2772914381u);
            List<Igi2EditBoneObjTask> figures = [];
            foreach (Igi2EditBoneObjTask figure in figureRoot.Descendants().OfType<Igi2EditBoneObjTask>())
            {
                figure.Prepare(animations, models,
                    worn.TryGetValue(figure, out string? wornModel)
                        ? wornModel : figure.Model,
                    figureRandom);
                // A bone figure's action events are resolved against the level's scripts.
                if (request.Natives is { } natives
                    && request.Services.TryGet(out Igi2ScriptFunctions? scriptResolver))
                {
                    figure.AfterLoad(natives, scriptResolver);
                }
                figures.Add(figure);
            }
            player.Figures = figures;
        }
        // Every soldier's body is a blast target.
        if (player.Soldiers is { } soldierBodies && player.Explosions is { } corpseExplosions)
        {
            foreach (Igi2HumanSoldier soldierBody in soldierBodies.Bodies)
            {
                corpseExplosions.AddTarget(soldierBody);
            }
        }
        List<Igi2Human> humans = LevelHumans(request.World.LevelRoot, player);
        Igi2Particles particles = new(
            collision,
            player.Dynamic,
            new Particle2DSprites(
                request.World.Resources.FileSystem,
                "LOCAL:common/sprites/sprites.res").FramesOf);
        // Explosions exist only when weapons, materials and physics types were all present.
        // Otherwise humans and particles are not attached to them.
        if (player.Explosions is { } blasts)
        {
            blasts.Humans = humans;
            blasts.Particles = particles;
        }
        foreach (Igi2Human human in humans)
        {
            if (human.Surroundings is Igi2LevelSurroundings details)
            {
                details.Humans = humans;
                details.Particles = particles;
            }
        }
        player.MapHumans = humans;
        player.MissionId = request.World.Mission!.Descriptor.Id;
        player.Quirks = request.Services.TryGet(out Igi2Quirks? levelQuirks)
            ? levelQuirks : new Igi2Quirks();
        GameTask? levelRoot = request.World.LevelRoot;
        player.LevelRoot = levelRoot;
        // The closure captures the root and not the player. With no root, every id lookup returns
        // null.
        player.TaskById = id => levelRoot?.Tree.FromId(id);
        // The level run is built before the saves, because the saves read player.Level and return
        // null without it.
        player.Level = LevelRun(request, player);
        player.Saves = MissionSaves(request, player);
        // Watch the level's task tree for its events and announce the loaded level.
        if (levelRoot != null && request.Services.TryGet(out GameEvents? gameEvents))
        {
            player.EventWatch = new Igi2EventWatch(player, levelRoot, gameEvents);
            LevelLoaded loaded = new(GameTitle.Igi2, player.MissionId);
            gameEvents.Raise(ref loaded);
        }
        return player;
    }

    /// <summary>
    /// The mission's saved games, bound to the level's live parts, or <c>null</c> when the level
    /// has no mission state.
    /// </summary>
    private static Igi2MissionSaves? MissionSaves(in TitlePlayerRequest request, Igi2TitlePlayer player)
    {
        // Saves need the level run, so a level without scripts or without a player task has no
        // saves.
        if (player.Level is not { } level)
        {
            return null;
        }
        int mission;
        Igi2GameConfig? config;
        Igi2MissionSaves saves = new(
            new Igi2SaveSlots(
                // Into the local device's root, else into the user's settings directory.
                request.World.Resources.FileSystem.TryGetDevice("LOCAL", out IFileDevice? userDevice)
                && userDevice is LocalFileDevice localDevice
                ? localDevice.RootDirectory : Path.Combine(SettingsPaths.GetUserDirectory(), "igi2")),
            (request.Services.TryGet(out config), mission = request.World.Mission!.Descriptor.Id).Item1
                ? OwnerOf(config, player, mission) : OwnerOf(config, player, mission),
            level,
            player.Human)
        {
            Glass = player.Glass,
            Pickups = player.Human.Pickups,
            Mines = () => player.Mines,
            StatusMessages = player.StatusMessages,
            PlayedMods = request.Services.TryGet(out PlayedMods? playedMods)
                ? playedMods.Mods : [],
        };
        // The carry-over from the level's player task is loaded before any pending save. This way
        // a loaded game's state is applied last.
        if (PlayerSpawn.FindGameplayTask(request.World.LevelRoot) is Igi2HumanPlayerTask player0)
        {
            saves.LoadCarryOver(player0);
        }
        // A game picked for loading before the level started is loaded now.
        if (request.Services.TryGet(out Igi2SaveSession? session))
        {
            // The session is pointed at these slots and this owner before the pending load, so
            // later saves and loads from the session use this mission.
            session.Slots = saves.SlotStore;
            session.Owner = saves.Owner;
            // A pending slot is taken, so it is loaded only once. A negative slot means there is
            // nothing to load.
            if (session.TakePendingLoadSlot() is { } slot
                && slot >= 0)
            {
                saves.Load(slot);
            }
        }
        return saves;
    }

    /// <summary>
    /// The save owner of the selected profile, its difficulty, and the mission.
    /// </summary>
    private static Func<FentaTec.Game.Saves.SaveOwner> OwnerOf(
        Igi2GameConfig? config, Igi2TitlePlayer player, int mission)
        => () => new FentaTec.Game.Saves.SaveOwner(
            config?.ActiveIndex ?? 0, config?.Active?.Difficulty
                ?? (int)player.Human.Difficulty, mission);

    /// <summary>
    /// Each native overlay action the registry resolves back to its task type.
    /// </summary>
    internal static Dictionary<int, string> OverlayTypeNames(NativeRegistry? natives)
    {
        Dictionary<int, string> names = [];
        if (natives is null)
        {
            return names;
        }
        foreach ((string native, string typeName) in Igi2WeaponConstants.TaskTypes)
        {
            if (typeName.EndsWith("Overlay", StringComparison.Ordinal)
                && natives.TryResolve(native, out QvmSymbol symbol))
            {
                // When two native overlay names resolve to the same value, the first one keeps it.
                names.TryAdd(symbol.Read().ToInt32(), typeName);
            }
        }
        return names;
    }

    // The level's AI world, or null when the services carry none.
    private static Igi2AiWorld? LevelAi(IServiceCatalog services)
        => services.TryGet(out Igi2AiWorld? world) ? world : null;

    /// <summary>
    /// <b>Spawns :</b> every standing soldier in a level — each body lands fully assembled (its
    /// weapons, model, animation rig and surroundings), registered with the collision world,
    /// and the AI tasks resolved against the level's scripts.
    /// </summary>
    /// <param name="root">The loaded level (the task tree root).</param>
    /// <param name="services">The title's shared services.</param>
    /// <param name="world">Where each body's own collider tests itself.</param>
    /// <param name="clips">The parsed animation catalog.</param>
    /// <param name="models">The level's models — a body draws one by its name.</param>
    /// <param name="tuning">The player's character record — the carried ammunition limits.</param>
    /// <param name="sounds">The level's registered cues.</param>
    /// <param name="random">The stream every body draws from.</param>
    /// <param name="difficulty">The mission's selected AI difficulty.</param>
    /// <param name="pickups">The level's item templates, when any are registered.</param>
    /// <param name="grenades">The level's thrown objects, when its physics world is assembled.</param>
    /// <param name="natives">The level's registered native functions, when the scripts are assembled.</param>
    /// <param name="functions">The level's script function identifiers, when the scripts are assembled.</param>
    /// <param name="worn">The model each task wears, when faces were assigned.</param>
    /// <param name="casings">The level's ejected gun casings.</param>
    /// <returns>The level's soldiers.</returns>
    public static Igi2Soldiers? SpawnSoldiers(
        GameTask? root,
        IServiceCatalog services,
        Igi2CollisionWorld world,
        Igi2AnimationLibrary clips,
        Func<string, MefModel?> models,
        Igi2PlayerTuning? tuning,
        Igi2Sounds sounds,
        IgiRandom random,
        AiDifficulty difficulty,
        Igi2PickupList? pickups = null,
        Igi2Grenades? grenades = null,
        NativeRegistry? natives = null,
        Igi2ScriptFunctions? functions = null,
        IReadOnlyDictionary<GameTask, string>? worn = null,
        Igi2GunCasings? casings = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(sounds);
        ArgumentNullException.ThrowIfNull(random);

        services.TryGet(out Igi2HumanWeapons? armoury);
        services.TryGet(out Igi2GameMaterials? materials);
        services.TryGet(out Igi2AnimTriggers? triggers);
        services.TryGet(out Igi2DeadBodySoundCycle? deadBodySounds);
        services.TryGet(out Igi2DeathAnimCycle? deathCycle);
        Igi2Soldiers soldiers = Igi2Soldiers.Spawn(root, (task, rig) =>
        {
            Igi2LevelSurroundings surroundings = new(world, sounds)
            {
                Materials = materials,
                Pickups = pickups,
                Models = models,
                Grenades = grenades,
            };
            // Soldiers without an armoury still get a weapon control, one that holds nothing.
            IIgi2PlayerWeaponControl held = new Igi2NoWeaponControl();
            if (armoury != null)
            {
                Igi2Inventory inventory = armoury.CreateInventory(
                    tuning?.AmmoLimits ?? []);
                armoury.RunWeaponScript(inventory, task.WeaponScript);
                held = new Igi2PlayerWeapons(inventory, armoury.FireTaskTypes, clips);
            }
            Igi2HumanAnimation animation = new(
                clips, rig, Igi2SoldierStateAnimations.Table,
                () => held.BodyClips(rig));
            return (surroundings, held, animation);
        }, models, random, worn);
        foreach (Igi2HumanSoldier soldier in soldiers.Bodies)
        {
            ((Igi2LevelSurroundings)soldier.Surroundings).Owner = soldier;
            // The loop variable is copied so that each closure keeps its own soldier.
            Igi2HumanSoldier shooter = soldier;
            if (soldier.Weapon is Igi2PlayerWeapons arms)
            {
                arms.Effects = new Igi2LevelWeaponEffects(
                    sounds,
                    () => shooter.CheapHeadBonePosition(),
                    LevelAi(services),
                    casing =>
                    {
                        // A casing is ejected only when casings exist, the soldier has a model,
                        // and the current weapon has a fixed model. Otherwise the casing is
                        // dropped.
                        if (casings is not null && shooter.Model is { } soldierModel
                            && arms.Inventory?.Current?.WeaponType.FixedModel is { } shells)
                        {
                            // The casing leaves the gun in the soldier's hand at the soldier's
                            // own speed.
                            Igi2TitlePlayer.EjectFrom(casings, in casing,
                                Igi2BodyFrame.Build(shooter, shooter.BodyPose(),
                                    soldierModel.Name, shells, 0, null),
                                shells, shooter.TotalSpeed);
                        }
                    });
                arms.ImpactEffects = new Igi2LevelImpactEffects(
                    sounds, LevelAi(services))
                {
                    Explosions = grenades?.Explosions,
                };
                if (materials != null)
                {
                    arms.World = new Igi2LevelGunShotWorld(
                        world, materials, LevelAi(services));
                }
            }
            soldier.Mind = new Igi2StandingSoldierMind();
            soldier.Difficulty = difficulty;
            soldier.AnimTriggers = triggers;
            if (deadBodySounds != null)
            {
                soldier.DeadBodySounds = deadBodySounds;
            }
            if (deathCycle != null)
            {
                soldier.DeathCycle = deathCycle;
            }
            if (soldier.Animation is Igi2HumanAnimation animation)
            {
                animation.TriggerTarget = new Igi2SoldierBodyTriggers(soldier);
            }
            // The body joins the collision world once its collider is built.
            if (soldier.Collider is { } collider)
            {
                world.AddBody(collider);
            }
        }
        // Each AI task's commands, reports, and conditions, resolved against the level's scripts.
        if (natives is not null && functions is not null)
        {
            foreach (Igi2HumanAiTask ai in root.Descendants().OfType<Igi2HumanAiTask>())
            {
                ai.ResolveTypes(natives, functions);
            }
        }
        if (services.TryGet(out Igi2HumanAiConfig? aiConfig))
        {
            // The AI config is applied after every body has been spawned and resolved, using the
            // difficulty as an integer.
            Igi2Soldiers.AfterLoad(root, aiConfig, (int)difficulty);
        }
        return soldiers;
    }

    // The level's humans: the player, unless standing in for another task, and every spawned
    // soldier.
    internal static List<Igi2Human> LevelHumans(GameTask? root, Igi2TitlePlayer player)
    {
        List<Igi2Human> humans = [];
        bool onFoot = player.StoodFor == null;
        if (root != null)
        {
            foreach (GameTask task in root.Descendants())
            {
                // The player is placed where its task appears in the tree, and only once. The
                // Contains check keeps a second player task from adding it twice.
                if (task is Igi2HumanPlayerTask && onFoot
                    && !humans.Contains(player.Human))
                {
                    humans.Add(player.Human);
                    continue;
                }
                if (task is Igi2HumanSoldierTask soldier
                    && soldier.Body is { } body)
                {
                    humans.Add(body);
                }
            }
        }
        // When the tree has no player task, or there is no root, an on-foot player still goes
        // first in the list.
        if (onFoot && !humans.Contains(player.Human))
        {
            humans.Insert(0, player.Human);
        }
        return humans;
    }

    /// <summary>
    /// <b>Builds :</b> the level's scripted mission run, bound to its main game tasks and script
    /// natives. Returns <c>null</c> when the level has no tree, no registry, no script functions
    /// or no player task.
    /// </summary>
    /// <param name="request">The assembled world and where levels resolve.</param>
    /// <param name="player">The spawned player.</param>
    /// <param name="systems">
    /// The level's own task-tree systems, when a caller drives them - else the built-in IGI-2
    /// systems with the registered edits applied.
    /// </param>
    public static Igi2LevelRun? LevelRun(
        in TitlePlayerRequest request,
        Igi2TitlePlayer player,
        LevelSystems<Igi2LevelBuild>? systems = null)
    {
        ArgumentNullException.ThrowIfNull(request.Services);
        ArgumentNullException.ThrowIfNull(player);
        NativeRegistry? natives = request.Natives;
        if (natives is null
            || request.World.LevelRoot is not { } root
            || !request.Services.TryGet(out Igi2ScriptFunctions? scriptFunctions)
            || PlayerSpawn.FindGameplayTask(root) is not { } spawn)
        {
            return null;
        }
        Igi2LevelRun run = new(root, natives, scriptFunctions)
        {
            Dynamic = player.Dynamic,
        };
        // The level's task-tree systems build the script world.
        Igi2LevelBuild build = new(request, player, run, natives, scriptFunctions, spawn,
            Models(request.World));
        // A caller's systems are used as given. Registered edits apply only to the built-in
        // systems.
        if (systems is null)
        {
            systems = Igi2LevelSystems.Create();
            if (request.Services.TryGet(out LevelSystemEdits? edits))
            {
                edits.Apply(systems);
            }
        }
        systems.BuildAll(build);
        return run;
    }

    /// <summary>
    /// Gives a human sight through the level's detection world.
    /// </summary>
    public static void SeeThrough(Igi2Human human, Igi2DetectionWorld detection)
    {
        ArgumentNullException.ThrowIfNull(human);
        ArgumentNullException.ThrowIfNull(detection);
        if (human.Surroundings is Igi2LevelSurroundings details)
        {
            details.Detection = detection;
        }
    }

    /// <summary>
    /// Lets each human's reports reach the AI engine as brain events.
    /// </summary>
    public static void HearAiEvents(
        IEnumerable<Igi2Human> humans, Func<Igi2AiWorld?> ai)
    {
        ArgumentNullException.ThrowIfNull(humans);
        ArgumentNullException.ThrowIfNull(ai);
        foreach (Igi2Human human in humans)
        {
            if (human.Surroundings is Igi2LevelSurroundings details)
            {
                details.AiEvents = e => ai()?.SendEvent(in e);
            }
        }
    }

    /// <summary>
    /// The level's cue and bank registries, together with the bank streamer and the lip-sync
    /// table.
    /// </summary>
    public static Igi2Sounds LevelSounds(in TitlePlayerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Services);
        ArgumentNullException.ThrowIfNull(request.World.Mission);
        if (!request.Services.TryGet(out Igi2SoundDefinitions? definitions))
        {
            definitions = new Igi2SoundDefinitions(request.World.Logger);
        }
        IReadOnlyList<string> directories = Igi2SoundDefinitions.Directories(
            request.World.Mission.Descriptor);
        definitions.Load(request.World.Resources, directories);
        IReadOnlyList<string> bankDirectories = Igi2SoundDefinitions.BankDirectories(
            request.World.Mission.Descriptor, "ENGLISH");
        request.Audio?.UseDefinitions(definitions, bankDirectories);
        return new Igi2Sounds(definitions, request.Audio)
        {
            LipSync = Igi2LipSync.Load(
                request.World.Resources.FileSystem, bankDirectories),
        };
    }

    /// <summary>
    /// The first-person rig a level's models provide — the player's own first-person model's,
    /// else the level's stock first-person model's.
    /// </summary>
    public static Igi2BoneHierarchy? FirstPersonRig(
        Func<string, MefModel?> models, Igi2HumanPlayerTask? player)
    {
        ArgumentNullException.ThrowIfNull(models);
        string? name = FirstPersonModel(models, player);
        return name == null ? null : models(name)?.BoneHierarchy;
    }

    /// <summary>
    /// The model name the level's first-person rig comes from — the player's own
    /// model resolved, else the level's stock first-person model, else <c>null</c>.
    /// </summary>
    public static string? FirstPersonModel(
        Func<string, MefModel?> models, Igi2HumanPlayerTask? player)
    {
        ArgumentNullException.ThrowIfNull(models);
        // The player's own first-person model counts only when its name is non-empty and the model
        // resolves with a rig.
        if (player is { FirstPersonModel: { Length: > 0 } }
            && models(player.FirstPersonModel)?.BoneHierarchy != null)
        {
            return player.FirstPersonModel;
        }
        // The fallback model is used only when it resolves with a rig. Otherwise the result is
        // null, and so there is no first-person rig.
        return models(FirstPersonFallbackModel)?.BoneHierarchy == null
            ? null : FirstPersonFallbackModel;
    }

    /// <summary>
    /// The player's weapons, armed by the level's player weapon script; null when the title
    /// did not assemble the armoury.
    /// </summary>
    public static Igi2PlayerWeapons? Arm(
        IServiceCatalog services,
        GameTask? levelRoot,
        Igi2PlayerTuning? tuning,
        Igi2AnimationLibrary? clips = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (!services.TryGet(out Igi2HumanWeapons? armoury))
        {
            return null;
        }
        Igi2Inventory inventory = armoury.CreateInventory(
            tuning?.AmmoLimits ?? []);
        // Without a player task the inventory stays as created, with no weapon script run.
        if (levelRoot is not null
            && PlayerSpawn.FindGameplayTask(levelRoot) is Igi2HumanPlayerTask player)
        {
            armoury.RunWeaponScript(inventory, player.WeaponScript);
        }
        return new Igi2PlayerWeapons(inventory, armoury.FireTaskTypes, clips);
    }

    /// <summary>
    /// <b>Builds :</b> the level's own collision world — its solids, terrain, and forest.
    /// </summary>
    public static Igi2CollisionWorld BuildCollision(
        in WorldBuildRequest world, in WorldBuildResult built)
    {
        ArgumentNullException.ThrowIfNull(world.Mission);
        ArgumentNullException.ThrowIfNull(world.LevelRoot);
        Func<string, MefModel?> models = Models(world);
        // The level's solids - the same scene the draw walk builds.
        Igi2WorldScene scene = Igi2WorldScene.Build(world.LevelRoot, models);
        // Terrain collision comes only from IGI-2 ground. Any other ground leaves the surface
        // null.
        Igi2TerrainSurface? surface = built.Ground is Igi2Ground ground
            ? ground.Surface : null;
        Igi2Forest forest = Igi2Forest.Build(world.LevelRoot, world.Resources);
        Igi2MagicObjTypes? magicTypes = world.Services is not null
            && world.Services.TryGet(out Igi2MagicObjTypes? value) ? value : null;
        Igi2CollisionWorld collision = Igi2CollisionWorld.Build(
            scene, models, surface, TerrainOwner, forest, magicTypes);
        // The ground is kept on the collision world even when it supplied no surface.
        collision.Ground = built.Ground;
        return collision;
    }

    /// <summary>
    /// The level's models, in the mission's load order.
    /// </summary>
    private static Func<string, MefModel?> Models(in WorldBuildRequest world)
    {
        ArgumentNullException.ThrowIfNull(world.Mission);
        return Igi2DrawableScene.Models(Igi2ModelTable.Create(
            [.. world.Mission.PacksInLoadOrder.Select(pack => pack.Pack)]),
            world.Mission.PacksInLoadOrder);
    }

    /// <summary>
    /// A multiplayer level's player spawn: a point picked from the first team's spawn area, worn
    /// by the first team skin the level's models resolve. A player task is added to the tree in
    /// its place.
    /// </summary>
    internal static bool TryFindMultiplayerSpawn(
        GameTask? root, Func<string, MefModel?> models, out PlayerSpawnPoint spawn)
    {
        ArgumentNullException.ThrowIfNull(models);
        spawn = default;
        if (root is null || TeamModel(0, models) is not { } model)
        {
            return false;
        }
        // Only a team-0 area that has at least one point can be chosen. An empty area would give
        // the selector nothing to pick.
        Igi2SpawnAreaTask? area = root.Descendants().OfType<Igi2SpawnAreaTask>()
            .FirstOrDefault(candidate => candidate.Team == 0 && candidate.Points().Any());
        if (area == null || new Igi2SpawnSelector().Pick(area) is not { } point)
        {
            return false;
        }
        spawn = new PlayerSpawnPoint(point.Position, point.Gamma, model, 0);
        // A player task is added so that later lookups of the level's player task, such as the
        // level run and the saves, find one. Its spawn fields repeat the point that was picked.
        if (root.Tree.New(root, root.Tree.Types.Get(PlayerTaskTypeName)) is HumanPlayerTask playerTask)
        {
            playerTask.SpawnPosition = point.Position;
            playerTask.SpawnGamma = point.Gamma;
            playerTask.PlayerModel = model;
            playerTask.PlayerTeam = 0;
        }
        return true;
    }

    /// <summary>
    /// The first skin model of a team the level's models resolve, or <c>null</c> when none does.
    /// </summary>
    internal static string? TeamModel(int team, Func<string, MefModel?> models)
    {
        ArgumentNullException.ThrowIfNull(models);
        // Team 1 takes the enemy skins and every other team number takes the good-guy skins. Skins
        // are tried in list order, and for each skin variants 0 to 5 are tried in turn. For each
        // variant the form "{skin}{variant}_1" is tried before "{skin}_{variant}". For "jones" the
        // first two names tried are "jones0_1" and then "jones_0".
        foreach (string skin in team == 1 ? BadModels : GoodModels)
        {
            for (int variant = 0; variant <= 5; variant++)
            {
                foreach (string name in new[] { $"{skin}{variant}_1", $"{skin}_{variant}" })
                {
                    if (models(name) != null)
                    {
                        return name;
                    }
                }
            }
        }
        return null;
    }
}
