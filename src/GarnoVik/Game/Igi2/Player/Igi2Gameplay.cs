using GarnoVik.Core.Numerics;
using GarnoVik.Core.Titles;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Engine.Vfs;
using GarnoVik.Formats.Animation;
using GarnoVik.Formats.World;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Config;
using GarnoVik.Game.Igi2.Ai;
using GarnoVik.Game.Igi2.Ai.Runtime;
using GarnoVik.Game.Igi2.Animation;
using GarnoVik.Game.Igi2.Audio;
using GarnoVik.Game.Igi2.Collision;
using GarnoVik.Game.Igi2.Config;
using GarnoVik.Game.Igi2.Detection;
using GarnoVik.Game.Igi2.Flow;
using GarnoVik.Game.Igi2.Humans;
using GarnoVik.Game.Igi2.Interaction;
using GarnoVik.Game.Igi2.Physics;
using GarnoVik.Game.Igi2.Pickups;
using GarnoVik.Game.Igi2.Saves;
using GarnoVik.Game.Igi2.Scripting;
using GarnoVik.Game.Igi2.Soldiers;
using GarnoVik.Game.Igi2.Systems;
using GarnoVik.Game.Igi2.ViewModel;
using GarnoVik.Game.Igi2.Weapons;
using GarnoVik.Game.Igi2.World;
using GarnoVik.Game.Level;
using GarnoVik.Game.Physics;
using GarnoVik.Game.Player;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Game.World.Particles;
using GarnoVik.Scripting.Runtime;

namespace GarnoVik.Game.Igi2.Player;

/// <summary>
/// The IGI 2 first-person gameplay title: the idle loop, first-person body, run/jump, the player's
/// gun, the soldiers and their weapons, the death/respawn machine. Consumed by
/// <see cref="PlayerRuntime" />.
/// </summary>
public sealed class Igi2Gameplay : ITitleGameplay
{
    /// <summary>The static collision surface named for the level terrain.</summary>
    public const string TerrainOwner = "Terrain";

    /// <summary>The tactical-team first-person arms the engine falls back to, minus its extension.</summary>
    public const string FirstPersonFallbackModel = "005_01_1";

    /// <summary>
    /// The title's input map — IGI 2's own actions, bound under the game's config section.
    /// </summary>
    public IReadOnlyList<TitleInputBinding> InputBindings { get; } =
    [
        new(
            PlayerAction.LowerStance,
            new InputBinding("Title_igi2_LowerStance", "INPUTPORT_DEVICE_KEYBOARD", "KEY_Z"),
            "Lower stance"
        ),
        new(
            PlayerAction.LowerStance,
            new InputBinding("Title_igi2_LowerStanceAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_DELETE"),
            "Lower stance (alternate)"
        ),
        new(
            PlayerAction.RaiseStance,
            new InputBinding("Title_igi2_RaiseStance", "INPUTPORT_DEVICE_KEYBOARD", "KEY_Q"),
            "Raise stance"
        ),
        new(
            PlayerAction.RaiseStance,
            new InputBinding("Title_igi2_RaiseStanceAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_INSERT"),
            "Raise stance (alternate)"
        ),
        new(
            PlayerAction.ToggleStandLie,
            new InputBinding("Title_igi2_ToggleStandLie", "INPUTPORT_DEVICE_KEYBOARD", "KEY_NONE"),
            "Toggle stand/prone"
        ),
        new(
            PlayerAction.Crouch,
            new InputBinding("Title_igi2_Crouch", "INPUTPORT_DEVICE_KEYBOARD", "KEY_LEFT_SHIFT"),
            "Crouch",
            PlayerAction.Walk
        ),
        new(
            PlayerAction.Crouch,
            new InputBinding("Title_igi2_CrouchAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_RIGHT_CTRL"),
            "Crouch (alternate)"
        ),
        new(
            PlayerAction.ToggleWalkRun,
            new InputBinding("Title_igi2_ToggleWalkRun", "INPUTPORT_DEVICE_KEYBOARD", "KEY_CAPITAL"),
            "Toggle walk/run",
            PlayerAction.Run
        ),
        new(
            PlayerAction.ToggleWalkRun,
            new InputBinding("Title_igi2_ToggleWalkRunAlt", "INPUTPORT_DEVICE_KEYBOARD", "KEY_END"),
            "Toggle walk/run (alternate)"
        ),
    ];

    /// <inheritdoc />
    ITitlePlayer ITitleGameplay.CreatePlayer(in TitlePlayerRequest request) => CreatePlayer(in request);

    /// <summary>
    /// Adopts the level's authored player — the task with the local-human type code. Returns
    /// <see langword="null" /> when the level authors no player at all.
    /// </summary>
    public ITitlePlayer? CreatePlayer(in TitlePlayerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Services);

        // A level without an authored player task yields no player, and nothing below is built.
        if (!PlayerSpawn.TryFindGameplay(request.World.LevelRoot, out PlayerSpawnPoint spawn))
        {
            return null;
        }

        // Collision is built first because the player, glass, explosions and physics all register
        // into this one world.
        Igi2CollisionWorld collision = BuildCollision(request.World, request.Built);
        // The optional playerconfig.ini values the title phase parsed; without one the player
        // keeps its measured constants and an all-false actor.ini base.
        request.Services.TryGet(out Igi2PlayerTuning? tuning);
        // Igi2HumanPlayerGeneral.Unset is the base used when no tuning service is registered.
        Igi2HumanPlayerGeneral actorOverrides = tuning?.General ?? Igi2HumanPlayerGeneral.Unset;

        ArgumentNullException.ThrowIfNull(request.World.Mission);
        IReadOnlyList<LoadedPack> packs = request.World.Mission.PacksInLoadOrder;
        Igi2AnimationLibrary animLibrary = Igi2AnimationLibrary.Load(packs, request.World.Resources);
        // One lookup for the spawn model and every model this title mounts.
        Func<string, MefModel?> models = Models(request.World);
        Igi2BoneHierarchy? bodyRig = models(spawn.Model)?.BoneHierarchy;
        // The tactical-team first-person arms the player rides (its own objname attribute, else the default).
        string? fpModel = FirstPersonModel(models, PlayerSpawn.FindGameplayTask(request.World.LevelRoot) as Igi2HumanPlayerTask);
        Igi2BoneHierarchy? fpRig = fpModel == null ? null : models(fpModel)?.BoneHierarchy;
        // Null when no armoury service is registered; every arms wiring below is then skipped.
        Igi2PlayerWeapons? arms = Arm(request.Services, request.World.LevelRoot, tuning, animLibrary);
        Igi2Sounds levelSounds = LevelSounds(in request);
        Igi2TitlePlayer player = Igi2TitlePlayer.Spawn(
            collision,
            actorOverrides,
            spawn.Position,
            spawn.Gamma,
            request.Difficulty,
            animLibrary,
            bodyRig,
            arms,
            fpRig,
            levelSounds
        );
        // Null rather than left at its previous value when no game config is registered.
        player.GameConfig = request.Services.TryGet(out Igi2GameConfig? gameConfig) ? gameConfig : null;
        player.ModelAttachments = new Igi2ModelAttachments(
            models,
            request.Services.TryGet(out Igi2MagicObjTypes? mots) ? mots : null
        );
        player.Casings = new Igi2GunCasings(models);
        player.OverlayTypeNames = OverlayTypeNames(request.Natives);
        // The logic clock's whizzby gap — its gameplay twin is already slaved to it.
        if (request.Services.TryGet(out Igi2WhizzbyClock? whizzbyClock))
        {
            player.Human.WhizzbyClock = whizzbyClock;
        }

        if (request.Services.TryGet(out Igi2DeadBodySoundCycle? deadBodyCycle))
        {
            player.Human.DeadBodySounds = deadBodyCycle;
        }

        player.Human.Model = Igi2BodyModel.From(spawn.Model, models(spawn.Model));
        // The collider is added to the collision world only after the body model is set, because
        // it is built from the human.
        player.Human.Collider = new Igi2BoneCollider(player.Human, player.Human);
        collision.AddBody(player.Human.Collider);
        // Glass is built after the player collider is added and before any blast or physics wiring
        // that targets its panes.
        player.Glass = Igi2GlassContainer.Build(collision, models, player.Human.Random);
        if (arms != null)
        {
            // The view-position delegate is read on each use, so casings and effects follow the
            // camera as it moves.
            arms.Effects = new Igi2LevelWeaponEffects(
                levelSounds,
                () => player.Human.View.Position,
                LevelAi(request.Services),
                player.EjectCasing
            );
            arms.ImpactEffects = new Igi2LevelImpactEffects(levelSounds, LevelAi(request.Services));
        }

        if (request.Services.TryGet(out Igi2GameMaterials? materials))
        {
            if (arms != null)
            {
                arms.World = new Igi2LevelGunShotWorld(collision, materials, LevelAi(request.Services));
                if (request.Services.TryGet(out PhysicsObjectTypes? physicsTypes))
                {
                    // The explosion world is built only when materials, arms and physics object
                    // types all exist; otherwise Explosions, Grenades and the impact effects'
                    // Explosions stay null and no later step adds blast targets.
                    Igi2ExplosionWorld triggers = new(player.Human.Random, collision, materials, player.Dynamic)
                    {
                        Effects = new Igi2LevelExplosionEffects(levelSounds, LevelAi(request.Services)),
                    };
                    // Only the level impact effects built just above can take the explosion link;
                    // another implementation is left as it is.
                    if (arms.ImpactEffects is Igi2LevelImpactEffects impactFx)
                    {
                        impactFx.Explosions = triggers;
                    }

                    // Glass shatters in a blast (GLASS.md "flakes" 8-11, under
                    // `ExplosionsDestroyGlasses`); the player and every pane are targets.
                    triggers.AddTarget(player.Human);
                    foreach (Igi2Glass pane in player.Glass.Panes)
                    {
                        pane.Explosions = triggers;
                        triggers.AddTarget(pane);
                    }

                    // A grenade's fuse and a dynamic body's rest settle run the world's physics model
                    // (`mslStartTask(tp 0x140)`, `rigidBody.elf` `.script 0x12D`). A glass slab's rest
                    // settle hits its owning pane (GLASS.md "flakes" 0-3).
                    Igi2GlassContainer panes = player.Glass;
                    // The predicate keeps owners that Igi2ObjectCollision.PassesThrough reports as
                    // pass-through out of the physics model's collision.
                    Igi2PhysicsWorld physics = new(
                        collision,
                        materials,
                        owner => !Igi2ObjectCollision.PassesThrough(owner)
                    )
                    {
                        Hit = (owner, thrown) =>
                        {
                            // FX_5's water hit settle runs onWater instead — MP.h #8.
                            if (owner is WaterTask)
                            {
                                return true;
                            }

                            // A thrown body resting on glass hits the pane keyed by its collision
                            // owner; an owner whose key matches no pane falls through to false.
                            if (owner is Igi2CollisionOwner { GlassKey: { } key } && panes.Find(key) is { } pane)
                            {
                                pane.PhysicsHit(thrown.Position);
                                return true;
                            }

                            return false;
                        },
                    };
                    Igi2Grenades grenades = new(physicsTypes, models, physics, player.Dynamic)
                    {
                        Effects = triggers,
                        Explosions = triggers,
                        MissileSounds = levelSounds,
                    };
                    // Without a MissileRandom service the grenades keep their own default missile
                    // stream.
                    if (request.Services.TryGet(out MissileRandom? missileRandom))
                    {
                        grenades.MissileStream = missileRandom.Random;
                    }

                    arms.Grenades = grenades;
                    player.Grenades = grenades;
                    player.Explosions = triggers;
                }
            }

            // The placed `pickUp` models swap for the held `..._P` ones at the player's hand, run
            // `pickupLogic.script`, and settle on the ground — held by the world pickup list
            // (`Igi2PickupList`, IGI2PICKUP.md).
            if (request.Services.TryGet(out Igi2HumanWeapons? armoury))
            {
                // Pickups are built only when both materials and the armoury exist; the setters
                // below depend on the list just built.
                player.Human.Pickups = Igi2PickupList.Build(request.World.LevelRoot, armoury.Tables, models, collision, materials);
                player.Human.Pickups.Collision = collision;
                player.Human.Pickups.Dynamic = player.Dynamic;
                player.Human.Pickups.Random = player.Human.Random;
                player.Human.Pickups.PlaySound = (name, at) => levelSounds.New(name, at);
            }
        }

        // The playing soldiers' play-the-animation events, pushed into their task (ANIMTRIG.md §9).
        if (request.Services.TryGet(out Igi2AnimTriggers? animTriggers))
        {
            player.Human.AnimTriggers = animTriggers;
        }

        // The presence radius: the spawn model's native marker-bound `radius` — its element `0xB56F`
        // — for the player as for an authored soldier; the point sits where its root bone rests.
        MefModel? playerModel = models(spawn.Model);
        if (playerModel is not null)
        {
            player.Human.ModelRadius = playerModel.NativeMarkerBound;
            if (playerModel.BoneHierarchy is { BoneCount: > 0 } hierarchy)
            {
                player.Human.RootTranslation = hierarchy.Translations[0];
            }
        }

        // An empty model name stands for no first-person arms, since neither the level's model nor
        // the fallback carried a bone hierarchy.
        player.Human.View.ObjectModel = fpModel ?? string.Empty;
        // With no tuning the player starts with an empty weapon cycle, not a null one.
        player.Human.WeaponCycle = tuning?.WeaponCycle ?? [];
        GameTask? root = request.World.LevelRoot;
        // Faces are assigned once and shared, so soldiers and edit-bone objects wear matching
        // models.
        IReadOnlyDictionary<GameTask, string>? worn = root is null ? null : Igi2HumanFaces.Assign(root);
        player.Soldiers = root is null
            ? null
            : SpawnSoldiers(
                root,
                request.Services,
                collision,
                animLibrary,
                models,
                tuning,
                levelSounds,
                player.Human.Random,
                player.Human.Difficulty,
                player.Human.Pickups,
                player.Grenades,
                request.Natives,
                request.Services.TryGet(out Igi2ScriptFunctions? functions) ? functions : null,
                worn,
                player.Casings
            );
        // Only runs when faces were assigned, so with no level root the edit-bone objects are
        // never prepared and Figures stays unset.
        if (request.World.LevelRoot is { } editRoot && worn != null)
        {
            // The placed edit-bone objects, each prepared with its worn model off one seeded draw.
            IgiRandom editRandom = new(0xC9964EF1u, 0xE4657756u, 0xA54750CDu);
            List<Igi2EditBoneObjTask> playerEditObjs = [];
            foreach (Igi2EditBoneObjTask edit in editRoot
                .Descendants()
                .OfType<Igi2EditBoneObjTask>())
            {
                // A face assigned by Igi2HumanFaces.Assign wins; an edit object with no entry
                // keeps its own Model.
                edit.Prepare(animLibrary, models, worn.TryGetValue(edit, out string? face) ? face : edit.Model, editRandom);
                // AfterLoad needs both the native registry and the script functions; without
                // either the object is prepared but its natives stay unresolved.
                if (request.Natives is { } natives && request.Services.TryGet(out Igi2ScriptFunctions? editFunctions))
                {
                    edit.AfterLoad(natives, editFunctions);
                }

                playerEditObjs.Add(edit);
            }

            player.Figures = playerEditObjs;
        }

        // The level's soldiers are blast targets too.
        if (player.Soldiers is { } spawned)
        {
            if (player.Explosions is { } bodyTriggers)
            {
                foreach (Igi2HumanSoldier body in spawned.Bodies)
                {
                    bodyTriggers.AddTarget(body);
                }
            }

        }

        // The humans the IGI 2 movers' line of sight may actually sample — the player and the
        // level's soldiers (`Igi2HumanManager`'s list) — wired in before the level logic runs.
        List<Igi2Human> levelHumans = LevelHumans(request.World.LevelRoot, player);
        // The level's particles, drawn from the shared sprite catalogue.
        Igi2Particles particles = new(collision, player.Dynamic, new Particle2DSprites(
            request.World.Resources.FileSystem,
            "LOCAL:common/sprites/sprites.res").FramesOf);
        // Blast wiring: explosions see the level's humans (the damage loop) and particles
        // (the smoke/fire controllers).
        if (player.Explosions is { } levelTriggers)
        {
            levelTriggers.Humans = levelHumans;
            levelTriggers.Particles = particles;
        }

        foreach (Igi2Human human in levelHumans)
        {
            // Only humans whose surroundings are Igi2LevelSurroundings get the list; others are
            // skipped silently.
            if (human.Surroundings is Igi2LevelSurroundings p)
            {
                p.Humans = levelHumans;
                p.Particles = particles;
            }
        }

        player.MapHumans = levelHumans;
        player.MissionId = request.World.Mission.Descriptor.Id;
        player.Quirks = request.Services.TryGet(out Igi2Quirks? quirks) ? quirks : new Igi2Quirks();
        GameTask? taskRoot = request.World.LevelRoot;
        // The lookup captures the root, so a missing root yields null for any id rather than
        // throwing.
        player.TaskById = id => taskRoot?.Tree.FromId(id);
        // Level must be set before MissionSaves, which returns null without a level run.
        player.Level = LevelRun(in request, player);
        player.Saves = MissionSaves(in request, player);
        // The event bus: relay the engine's committed switches to the binding the moment they
        // commit (BINDINGS.md §7), and announce the level's own load.
        if (taskRoot != null && request.Services.TryGet(out Engine.Events.GameEvents? bus))
        {
            player.EventWatch = new Igi2EventWatch(player, taskRoot, bus);
            bus.Raise(new Events.LevelLoaded(GameTitle.Igi2, player.MissionId));
        }

        return player;
    } // CreatePlayer

    /// <summary>Builds the mission's save services and applies any save the menu started.</summary>
    /// <remarks>
    /// Reference: ref/Ghidra/Projects/IGI-2-Covert-Strike/decompiled/Igi2SaveMission.cs (the 1b432
    /// port) and ref/Ghidra/Projects/IGI-2-Covert-Strike/decompiled/Igi2SaveMgr.cs (SAVEMGR+0x34's game-data twin); a continue reaches here the
    /// same way as a load — the menu stamps the slot into <see cref="Igi2SaveSession.LoadSlot" />.
    /// </remarks>
    static Igi2MissionSaves? MissionSaves(in TitlePlayerRequest request, Igi2TitlePlayer player)
    {
        // Saves need the level run; without it there is nothing to restore into.
        if (player.Level is not { } level)
        {
            // No level run — nothing to save or load.
            return null;
        }

        // The slots live in the user's own directory — `<UserDirectory>/igi2` —
        // reaching the device the local root mounts at `LOCAL:`; a
        // pool opened any other way falls back to that same directory.
        string root = request.World.Resources.FileSystem.TryGetDevice("LOCAL", out IFileDevice? local)
            && local is LocalFileDevice localFiles
                ? localFiles.RootDirectory
                : Path.Combine(GarnoVik.Core.Configuration.SettingsPaths.GetUserDirectory(), "igi2");
        request.Services.TryGet(out Igi2GameConfig? config);
        int mission = request.World.Mission.Descriptor.Id;
        Igi2MissionSaves services = new(
            new Igi2SaveSlots(root),
            () => new Igi2SaveOwner(config?.ActiveIndex ?? 0, config?.Active?.Difficulty ?? (int)player.Human.Difficulty, mission),
            level,
            player.Human
        )
        {
            Glass = player.Glass,
            PlayedMods = request.Services.TryGet(out PlayedMods? played) ? played.Mods : [],
        };
        // The level player's own carry-over switches read back (`Igi2CarryOverSavRestoreEvent`).
        if (PlayerSpawn.FindGameplayTask(request.World.LevelRoot) is Igi2HumanPlayerTask playerTask)
        {
            // The carry-over switches are read before any menu-started load applies, so the slot
            // load runs last.
            services.LoadCarryOver(playerTask);
        }

        if (request.Services.TryGet(out Igi2SaveSession? session))
        {
            session.Slots = services.SlotStore;
            session.Owner = services.Owner;
            // A negative slot means the menu started no load; the slot is taken, so it is applied
            // only once.
            int slot = session.TakeMenuLoadSlot();
            if (slot >= 0)
            {
                services.Load(slot);
            }
        }

        return services;
    }

    /// <summary>The overlay weapon type a native's argument names, by number (per-game).</summary>
    internal static Dictionary<int, string> OverlayTypeNames(NativeRegistry? natives)
    {
        Dictionary<int, string> names = [];
        // Without natives there is nothing to resolve, so the map stays empty.
        if (natives == null)
        {
            return names;
        }

        foreach ((string Native, string TaskType) overlay in Igi2WeaponConstants.TaskTypes)
        {
            // Only task types ending in "Overlay" are mapped; ordinal matching keeps the check
            // culture-independent.
            if (overlay.TaskType.EndsWith("Overlay", StringComparison.Ordinal)
                && natives.TryResolve(overlay.Native, out QvmSymbol symbol))
            {
                // TryAdd keeps the first type for a number, so a later duplicate constant never
                // overwrites it.
                names.TryAdd(symbol.Read().ToInt32(), overlay.TaskType);
            }
        }

        return names;
    }

    /// <summary>The level's live Ai world, by its provider — wired after the scene builds it.</summary>
    static Igi2AiWorld? LevelAi(IServiceCatalog services) =>
        services.TryGet(out Igi2AiWorld? ai) ? ai : null;

    /// <summary>
    /// Stands up the level's soldiers (<c># Soldiers</c>): each one gun, one body, one collider, rooted
    /// in the vfs bodies and weapons, running its task's placed weapon script (WEAPONSERVER.md).
    /// </summary>
    public static Igi2Soldiers SpawnSoldiers(
        GameTask root,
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
        Igi2GunCasings? casings = null
    )
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(sounds);
        ArgumentNullException.ThrowIfNull(random);
        services.TryGet(out Igi2HumanWeapons? armoury);
        services.TryGet(out Igi2GameMaterials? materials);
        services.TryGet(out Igi2AnimTriggers? animTriggers);
        services.TryGet(out Igi2DeadBodySoundCycle? deadBodyCycle);
        services.TryGet(out Igi2DeathAnimCycle? deathCycle);
        Igi2Soldiers soldiers = Igi2Soldiers.Spawn(
            root,
            (task, rig) =>
            {
                Igi2LevelSurroundings senses = new(world, sounds)
                {
                    Materials = materials,
                    Pickups = pickups,
                    Models = models,
                    Grenades = grenades,
                };
                // Soldiers with no armoury get a weapon control that does nothing.
                IIgi2PlayerWeaponControl weapon = new Igi2NoWeaponControl();
                if (armoury != null)
                {
                    Igi2Inventory inventory = armoury.CreateInventory(tuning?.AmmoLimits ?? []);
                    // Each soldier gets its own inventory, filled by its task's own weapon script.
                    armoury.RunWeaponScript(inventory, task.WeaponScript);
                    weapon = new Igi2PlayerWeapons(inventory, armoury.FireTaskTypes, clips);
                }

                // Captured so the body-clip callback reads the final weapon control.
                IIgi2PlayerWeaponControl held = weapon;
                Igi2HumanAnimation animation = new(
                    clips,
                    rig,
                    Igi2SoldierStateAnimations.Table,
                    () => held.BodyClips(rig)
                );
                return (senses, weapon, animation);
            },
            models,
            random,
            worn
        );
        foreach (Igi2HumanSoldier body in soldiers.Bodies)
        {
            // A per-iteration copy captured by the casing callback so each ejects from its own
            // body.
            Igi2HumanSoldier shooter = body; // held by the callbacks below
            ((Igi2LevelSurroundings)body.Surroundings).Owner = body;
            if (body.Weapon is Igi2PlayerWeapons soldierArms)
            {
                soldierArms.Effects = new Igi2LevelWeaponEffects(
                    sounds,
                    body.CheapHeadBonePosition,
                    LevelAi(services),
                    casing =>
                    {
                        // A casing ejects only when shells are shared in, the body has a model and
                        // the current weapon has a fixed cartridge model.
                        if (casings is { } shells && shooter.Model is { } model
                            && soldierArms.Inventory?.Current?.WeaponType.FixedModel is { } cartridge)
                        {
                            Igi2TitlePlayer.EjectFrom(
                                shells,
                                in casing,
                                Igi2BodyFrame.Build(shooter, shooter.BodyPose(), model.Name, cartridge, 0, null),
                                cartridge,
                                shooter.TotalSpeed);
                        }
                    }
                );
                // Soldier impacts reach explosions only through the grenades; with no grenades
                // they have none.
                soldierArms.ImpactEffects = new Igi2LevelImpactEffects(sounds, LevelAi(services)) { Explosions = grenades?.Explosions };
                if (materials != null)
                {
                    soldierArms.World = new Igi2LevelGunShotWorld(world, materials, LevelAi(services));
                }
            }

            // The level's soldiers run the standing AI mind the shared `Igi2HumanSoldier` uses by
            // default — `AnimState::idle`'s behaviour tree paired with its `backpLogic` ledger.
            body.Mind = new Igi2StandingSoldierMind();
            body.Difficulty = difficulty;
            // The 0xFF04 Pain + 0xFF07 Duck gestures reach the level's placed bodies too — `ConstTable`,
            // `classFactory`'s one list for all three body families.
            body.AnimTriggers = animTriggers;
            if (deadBodyCycle != null)
            {
                body.DeadBodySounds = deadBodyCycle;
            }

            // A death draw follows the scene's `+0x108` flip cycle (DEATHANIM.md §7).
            if (deathCycle != null)
            {
                body.DeathCycle = deathCycle;
            }

            if (body.Animation is Igi2HumanAnimation { } bodyAnimation)
            {
                bodyAnimation.TriggerTarget = new Igi2SoldierBodyTriggers(body);
            }

            Igi2BoneCollider? volume = body.Collider;
            if (volume != null)
            {
                // Bodies without a collider stay out of collision.
                world.AddBody(volume);
            }
        }

        // Each soldier's native references resolved through the scene's routine registrations —
        // the bodies must be ported first: the AI's weapon/works natives reach its armoury.
        if (natives != null && functions != null)
        {
            foreach (Igi2HumanAiTask ai in root.Descendants().OfType<Igi2HumanAiTask>())
            {
                ai.ResolveTypes(natives, functions);
            }
        }

        // Each AI soldier's `+0x110` sighting cadence — its mission-pack AI file the placer's own
        // named attribute (`Igi2ActorTaskRes.sightingKind`) else `specGraviTime.ini` (AIMINDJ.md §6).
        if (services.TryGet(out Igi2HumanAiConfig? aiConfig))
        {
            // Difficulty is passed as its integer value.
            Igi2Soldiers.AfterLoad(root, aiConfig, (int)difficulty);
        }

        return soldiers;
    }

    /// <summary>
    /// Every live human the IGI 2 <c>HumanManager</c> keeps — <see cref="Igi2Human" />'s list: the
    /// player first, then the level's soldiers.
    /// </summary>
    internal static List<Igi2Human> LevelHumans(GameTask? root, Igi2TitlePlayer player)
    {
        List<Igi2Human> humans = [];
        if (root != null)
        {
            foreach (GameTask task in root.Descendants())
            {
                // The Contains check adds the player once even when several player tasks exist.
                if (task is Igi2HumanPlayerTask && !humans.Contains(player.Human))
                {
                    // `FUN_004286b4`: a player human's `Igi2Human` IS the adopted `Igi2TitlePlayer.Human` a
                    // level-placed player carries.
                    humans.Add(player.Human);
                }
                else if (task is Igi2HumanSoldierTask { Body: { } body })
                {
                    // `FUN_0041e698`: the soldier's own `+0x108` object, registered by ID in `FUN_004286b4`.
                    humans.Add(body);
                }
            }
        }

        // With no root, or no player task, the player is still put first.
        if (!humans.Contains(player.Human))
        {
            humans.Insert(0, player.Human);
        }

        return humans;
    }

    /// <summary>
    /// The play cycle at spawn: a level task armed by its file path or an already-brought logic
    /// clock is let go to run its scripts top to bottom; a task with nothing behind it waits for
    /// a Return press. Returns <see langword="null" /> when there is no native registry to run
    /// `open()` through. The caller keeps the run and ticks <see cref="Igi2LevelRun.Update" />
    /// once per frame.
    /// </summary>
    /// <remarks>
    /// Reference: ref/Ghidra/Projects/IGI-2-Covert-Strike/decompiled/R_Task.cs and
    /// R_Quit.cs, ref/Ghidra/Projects/IGI-2-Covert-Strike/decompiled/R_LoadLevel.cs, and
    /// ref/Ghidra/Projects/IGI-2-Covert-Strike/decompiled/U_In_LevelFilePath.cs.
    /// </remarks>
    public static Igi2LevelRun? LevelRun(
        in TitlePlayerRequest request,
        Igi2TitlePlayer player,
        LevelSystems<Igi2LevelBuild>? systems = null
    )
    {
        ArgumentNullException.ThrowIfNull(request.Services);
        ArgumentNullException.ThrowIfNull(player);
        NativeRegistry? natives = request.Natives;
        // Each missing piece (natives, root, script functions, player task) returns null and the
        // level logic never starts.
        if (natives == null
            || request.World.LevelRoot is not { } root
            || !request.Services.TryGet(out Igi2ScriptFunctions? functions)
            || PlayerSpawn.FindGameplayTask(root) is not { } tuning)
        {
            return null;
        }

        Igi2LevelRun run = new(root, natives, functions)
        {
            Dynamic = player.Dynamic,
        };
        // The level's system services (flow design/level-systems.md): one access point over the
        // services the title seam built, plus the level-system list the build draws from and
        // the per-variant swaps every variant applies (IGI2LEVELSYSTEM.md §9). The pool-API
        // systems layer on the same list before the instances build.
        Igi2LevelBuild build = new(
            in request,
            player,
            run,
            natives,
            functions,
            tuning,
            Models(request.World)
        );
        // A caller's own list is built as it stands; a fresh one takes the loaded modpacks'
        // edits (CFED.md "Pack-placed systems" 2).
        if (systems == null)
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
    /// Wires the level's IGI 2 objects to see through the IGI 2 detection world — soldiers from
    /// birth, and any human the title spawned later through its hook. (<c>FUN_00428740</c>)
    /// </summary>
    public static void SeeThrough(Igi2Human human, Igi2DetectionWorld detection)
    {
        ArgumentNullException.ThrowIfNull(human);
        ArgumentNullException.ThrowIfNull(detection);
        if (human.Surroundings is Igi2LevelSurroundings senses)
        {
            senses.Detection = detection;
        }
    }

    /// <summary>
    /// Wires each human to announce its own events — alarm, dead, grenade, gun shot — into the
    /// level's Ai world's pending list. The running Ai draws them straight after (<c>mindVt[225]</c>).
    /// (<c>FUN_0043d568</c>)
    /// </summary>
    public static void HearAiEvents(
        IEnumerable<Igi2Human> humans,
        Func<Igi2AiWorld?> ai
    )
    {
        ArgumentNullException.ThrowIfNull(humans);
        ArgumentNullException.ThrowIfNull(ai);
        foreach (Igi2Human human in humans)
        {
            if (human.Surroundings is Igi2LevelSurroundings senses)
            {
                // The Ai world is read at each event, so one registered later still receives it,
                // and a null world drops it.
                senses.AiEvents = e => ai()?.SendEvent(in e);
            }
        }
    }

    /// <summary>
    /// The level's live audio surface (<c>FUN_00063aa0</c>): the mission definitions loaded and pushed
    /// onto the engine's sound system — the radio word banks the level's scripts play — with each
    /// definition-file name bound as a startup-initialized script global, a <c>.wt</c> subtitle script
    /// remapped into the single cached body and its event table loaded, and — when a level's sound and
    /// radio versions match — its lipsync frame map parsed.
    /// </summary>
    public static Igi2Sounds LevelSounds(in TitlePlayerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Services);
        ArgumentNullException.ThrowIfNull(request.World.Mission);
        // Without a shared definition set, one is made per level and is not registered back into
        // the services.
        if (!request.Services.TryGet(out Igi2SoundDefinitions? soundDefinitions))
        {
            // Without a shared set, the level's own definitions log through the level's logger.
            soundDefinitions = new Igi2SoundDefinitions(request.World.Logger);
        }

        IReadOnlyList<string> mods = Igi2SoundDefinitions.Directories(request.World.Mission.Descriptor);
        soundDefinitions.Load(request.World.Resources, mods);
        // The language's own `.b*k` sound banks (BINKPSTR.md): one scene-bank + dialogue-bank
        // pair per mod directory plus the engine's own pair, each half present.
        IReadOnlyList<string> banks = Igi2SoundDefinitions.BankDirectories(request.World.Mission.Descriptor, "ENGLISH");
        // Without an audio device definitions still load and subtitles and lipsync still parse.
        request.Audio?.UseDefinitions(soundDefinitions, banks);
        return new Igi2Sounds(soundDefinitions, request.Audio)
        {
            LipSync = Igi2LipSync.Load(request.World.Resources.FileSystem, banks),
        };
    }

    /// <summary>
    /// The tactical-team first-person rig — the native <c>005_*_1</c> arms the engine always mounts
    /// at <c>(-0.5874, 0.0596, 0.0905)</c> — that reads the departed idle loop's
    /// <c>boneAnimationChannels</c> (the same placed counts the idle loop zeroes), or <see langword="null" />
    /// when this team's package has none. Never the authored player file's own pose track.
    /// </summary>
    public static Igi2BoneHierarchy? FirstPersonRig(Func<string, MefModel?> models, Igi2HumanPlayerTask? player)
    {
        ArgumentNullException.ThrowIfNull(models);
        string? model = FirstPersonModel(models, player);
        return model == null ? null : models(model)?.BoneHierarchy;
    }

    /// <summary>The first-person arms' model — the level's own, else the tactical-team default.</summary>
    public static string? FirstPersonModel(Func<string, MefModel?> models, Igi2HumanPlayerTask? player)
    {
        ArgumentNullException.ThrowIfNull(models);
        // The level's own model counts only if it loads with a bone hierarchy; otherwise the
        // fallback is tried the same way, else null.
        if (player is { FirstPersonModel.Length: > 0 } && models(player.FirstPersonModel)?.BoneHierarchy != null)
        {
            return player.FirstPersonModel;
        }

        return models(FirstPersonFallbackModel)?.BoneHierarchy == null ? null : FirstPersonFallbackModel;
    }

    /// <summary>
    /// The player's first-person gun when the level arms it through
    /// <see cref="Igi2HumanWeapons" />, or <see langword="null" />.
    /// </summary>
    public static Igi2PlayerWeapons? Arm(
        IServiceCatalog services,
        GameTask? levelRoot,
        Igi2PlayerTuning? tuning,
        Igi2AnimationLibrary? clips = null
    )
    {
        ArgumentNullException.ThrowIfNull(services);
        // No armoury means no player gun at all.
        if (!services.TryGet(out Igi2HumanWeapons? armoury))
        {
            return null;
        }

        Igi2Inventory inventory = armoury.CreateInventory(tuning?.AmmoLimits ?? []);
        // Without a level player task the inventory stays as the armoury made it, with no weapon
        // script run.
        if (levelRoot != null
            && PlayerSpawn.FindGameplayTask(levelRoot) is Igi2HumanPlayerTask playerTask)
        {
            armoury.RunWeaponScript(inventory, playerTask.WeaponScript);
        }

        return new Igi2PlayerWeapons(inventory, armoury.FireTaskTypes, clips);
    }

    /// <summary>
    /// The IGI 2 world's collision surface: static tri-mesh colliders for every placed task owner
    /// (background world, buildings, zones, triggers, water, trees) plus the level terrain.
    /// </summary>
    public static Igi2CollisionWorld BuildCollision(
        in WorldBuildRequest world,
        in WorldBuildResult built
    )
    {
        ArgumentNullException.ThrowIfNull(world.Mission);
        ArgumentNullException.ThrowIfNull(world.LevelRoot);
        Func<string, MefModel?> models = Models(world);
        Igi2WorldScene scene = Igi2WorldScene.Build(world.LevelRoot, models);
        // Non-IGI 2 ground gives no terrain surface, though Ground is still stored below.
        Igi2TerrainSurface? surface = built.Ground is Igi2Ground terrain ? terrain.Surface : null;
        Igi2Forest forest = Igi2Forest.Build(world.LevelRoot, world.Resources);
        Igi2MagicObjTypes? magicObjs =
            world.Services != null && world.Services.TryGet(out Igi2MagicObjTypes? mots)
                ? mots
                : null;
        Igi2CollisionWorld collision = Igi2CollisionWorld.Build(
            scene,
            models,
            surface,
            TerrainOwner,
            forest,
            magicObjs
        );
        collision.Ground = built.Ground;
        return collision;
    }

    /// <summary>Parsed model lookup over a build request's mission load order.</summary>
    static Func<string, MefModel?> Models(in WorldBuildRequest world)
    {
        ArgumentNullException.ThrowIfNull(world.Mission);
        return Igi2DrawableScene.Models(
            Igi2ModelTable.Create(world.Mission.PacksInLoadOrder.Select(pack => pack.Pack).ToList()),
            world.Mission.PacksInLoadOrder
        );
    }
}
