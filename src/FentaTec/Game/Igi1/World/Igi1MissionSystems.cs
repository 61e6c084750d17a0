using FentaTec.Core.Diagnostics;
using FentaTec.Formats.Ai;
using FentaTec.Game.Computer;
using FentaTec.Game.Events;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Computer;
using FentaTec.Game.Igi1.Saves;
using FentaTec.Game.Igi1.Weapons;
using FentaTec.Game.Level;
using FentaTec.Game.World;
using System.Runtime.CompilerServices;
using FentaTec.Engine.Events;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// IGI 1's mission systems. Each runs as its own pass over the level, in the order
/// the systems are listed, and each reads the <see cref="MissionLevelBuild"/> its
/// predecessors left behind — so what it needs is in plain view where it is used.
/// </summary>
public static class Igi1MissionSystems
{
    /// <summary>The weapon and material tables loaded on each loop, so a loop loads them once.</summary>
    private static readonly ConditionalWeakTable<GameLoop, Igi1Arsenal> Arsenals = new();

    /// <summary>
    /// Inserts each mission system relative to a named anchor system, so those anchors must already
    /// be in the list; each later system reads the build fields an earlier one filled and throws
    /// through Missing when a field is still null.
    /// </summary>
    public static void AddTo(LevelSystems<MissionLevelBuild> systems, Igi1Gameplay game, IMissionSetupHost host)
    {
        ArgumentNullException.ThrowIfNull(systems);
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(host);

        systems
            .InsertBefore("TestCaptures", new LevelSystem<MissionLevelBuild>("Cutscenes", b =>
            {
                game.World.LevelRoot = b.LevelRoot;
                game.World.MissionId = b.Id;
                b.MissionText = game.Setup.BuildCutscenes(b.Loaded, b.LevelRoot, b.Walker,
                    () => b.Kept<MissionObjectiveRuntime>());
            }))
            .InsertBefore("TestCaptures", new LevelSystem<MissionLevelBuild>("Objectives", b =>
            {
                // Objectives need the mission text that Cutscenes produced, so Cutscenes must sit
                // before Objectives ahead of "TestCaptures".
                game.Setup.BuildObjectives(b.LevelRoot, b.MissionText ?? throw Missing("Cutscenes"),
                    game.Tick.AreaPlayerNow,
                    made =>
                    {
                        // The spectator boxes follow a watcher whatever is holding the
                        // controls, so the answer to "who is watching" cannot be
                        // captured when the lines are planned.
                        made.PartnerPlayers = game.Tick.PartnerAreaPlayers;
                        // The objectives are kept on the build before the computer comes up, so
                        // the Cutscenes callback that asks for the kept runtime can find it.
                        b.Keep(made);
                        BringComputerUp(game, b, made, host);
                    });
            }))
            .InsertBefore("SceneView", new LevelSystem<MissionLevelBuild>("Vehicles", b =>
                game.Setup.BuildVehicles(b.Loaded, b.LevelRoot, b.Id,
                    b.Scene ?? throw Missing("Scene"),
                    b.Solids ?? throw Missing("Scene"))))
            .InsertBefore("InteractionsView", new LevelSystem<MissionLevelBuild>("Interactions", b =>
            {
                // What the previous mission was listening to, on a level that carries
                // none of its own, must not go on playing over this one.
                game.Audio.ForgetAmbience();

                game.Setup.BuildInteractions(b.Loaded, b.LevelRoot,
                    b.Solids ?? throw Missing("Scene"), b.Scene?.Placements);

                game.Impacts.ConnectSoldiers();
            }))
            .InsertBefore("Interactions", new LevelSystem<MissionLevelBuild>("Weapons", b =>
            {
                // The mission's weapon, ammunition and material tables, loaded as LoadWeapons does
                // once on the mission's loop (its weapon records stay on that loop's tree), so the
                // guns lying in the level, the soldiers and the player are armed from them.
                (game.World.WeaponTypes, game.World.AmmoTypes, game.World.Materials, _) = Arsenals.GetValue(host.Game,
                    loop => Igi1Arsenal.Load(loop, host.Resources.FileSystem, host.Resources, host.Logger));
                game.World.SoldierPresenter?.Arm(b.Loaded, game.World.WeaponTypes);
                game.World.Soldiers?.UseMaterials(game.World.Materials);
            }))
            .InsertBefore("CamerasView", new LevelSystem<MissionLevelBuild>("Cameras", b =>
            {
                // What the previous mission was watching has no business running on
                // this one; the level read any surveillance noises of its own before
                // any of this ran.
                game.Audio.ForgetCameras();

                // And the previous mission's cutscene may still be sounding.
                host.StopCutsceneSounds();

                b.WorldTrace = game.Setup.BuildCameras(b.LevelRoot,
                    b.Scene ?? throw Missing("Scene"),
                    b.Solids ?? throw Missing("Scene"),
                    b.Loaded.Terrain is { IsUsable: true } terrain ? terrain : null);
            }))
            .InsertBefore("LightBakes", new LevelSystem<MissionLevelBuild>("NavGraphs", b =>
            {
                b.Graphs = game.Setup.ReadNavGraphs(b.Loaded, b.LevelRoot, host.GamePath,
                    b.Scene?.Placements);
                host.EndStage("reading the nav graphs");
            }))
            .InsertBefore("AlarmsView", new LevelSystem<MissionLevelBuild>("NavigationAi", b =>
            {
                // The scene is checked before the soldier test, so a level without a scene fails
                // even when it has no soldiers.
                if (b.Scene is null) throw Missing("Scene");
                // With no soldiers, neither the nav graphs nor the world trace are required, and
                // the sirens are left alone.
                if (!game.Setup.HasSoldiers) return;

                var graphs = b.Graphs ?? throw Missing("NavGraphs");
                game.Audio.ForgetSirens();
                game.Setup.AnimateSoldiers(b.LevelRoot, b.Scene,
                    b.WorldTrace ?? throw Missing("Cameras"), graphs, host.Difficulty,
                    host.DifficultySource);
            }))
            .InsertAfter("AlarmsView", new LevelSystem<MissionLevelBuild>("LevelWalk", b =>
                game.Tick.AttachToLevelWalk(b.LevelRoot)))
            .Add(new LevelSystem<MissionLevelBuild>("Events", b =>
            {
                // The previous level's watch is cleared first, so a level built without a
                // GameEvents service keeps no watch over a stale world.
                game.World.EventWatch = null;
                if (!b.Services.TryGet<GameEvents>(out var bus)) return;

                game.World.EventWatch = new Igi1EventWatch(game.World, bus);
                bus.Raise(new LevelLoaded(Core.Titles.GameTitle.Igi1, b.Id));
            }))
            .Add(new LevelSystem<MissionLevelBuild>("Saves", b =>
            {
                // The save and load counters restart at zero for every level before the saves
                // object is made.
                game.World.SavesUsed = 0;
                game.World.GameLoads = 0;
                game.Saves = new Igi1MissionSaves(game.World, game.SaveSession, host,
                    game.MakeReadyForSave);

                // A pickup's own task is withdrawn once the player has taken it —
                // unless the player makes no saves of their own, when it is not.
                var saving = game.SaveGames is not null;
                if (game.World.GunPickups is { } guns) guns.WithdrawsTakenTasks = saving;
                if (game.World.GenericPickups is { } others) others.WithdrawsTakenTasks = saving;
                // Pending saved progress is applied last, after every earlier system has built
                // what it restores into.
                if (game.Saves.ApplyPending())
                    host.Logger.Information("Saves", "The level was put back as a save game kept it.");
            }));
    }

    /// <summary>
    /// Names the system whose output was needed, not the one that asked for it.
    /// </summary>
    private static InvalidOperationException Missing(string name) =>
        new("The mission system '" + name + "' has not run.");

    /// <summary>
    /// Hands the computer what it needs to draw the map: the mission's own names,
    /// the game's variables, and the things about the level its tasks declare.
    /// </summary>
    private static void BringComputerUp(Igi1Gameplay game, MissionLevelBuild b,
        MissionObjectiveRuntime objectives, IMissionSetupHost host)
    {
        game.ComputerWorld.Strings = b.MissionText;
        game.ComputerWorld.Variables = host.Game.Variables;

        // The strings and variables are set even when the world has no computer.
        if (game.World.Computer is not { } computer) return;

        // The map is closed and its limit and position reset, so nothing from the previous mission
        // survives if this level declares no limit.
        computer.Close();
        computer.Objectives = objectives;
        computer.Limit = null;
        computer.MapPosition = default;

        // Every DefineComputerLimit task is applied in walk order, so when several are declared
        // the last one wins.
        foreach (var task in b.LevelRoot.Descendants())
        {
            if (task is not DeclaredTask declared) continue;

            switch (task.Type?.Name)
            {
                case "DefineComputerLimit":
                    // A limit needs a Vector3d position. When the quadrant size is missing or not
                    // a float it becomes 0.
                    if (declared.TryGetValue("Position", out var where) && where is Core.Numerics.Vector3d at)
                        computer.Limit = new ComputerMapLimit(at,
                            declared.TryGetValue("Quadrant Size (m)", out var size) && size is float metres ? metres : 0f);
                    break;
            }
        }
    }
}
