using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Hosting;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A gun dropped in a title-1 mission, as the mission systems and the player bring-up join it: the
/// host is told to show it, the soldiers' tick lets it fall, and a restart takes it back out of view.
/// </summary>
public sealed class MissionDropsTests
{
    [Fact]
    public void A_dropped_gun_is_shown_falls_with_the_soldiers_tick_and_is_hidden_when_the_level_restarts()
    {
        var files = new VirtualFileSystem();
        files.RegisterDevice(new LocalFileDevice(Path.Combine(Path.GetTempPath(), "fentatec-no-game-" + Guid.NewGuid().ToString("N"))));
        var resources = new ResourceRegistry(files);
        resources.Register("LOCAL:missions/test/test.mtp", SoldierLoadTests.EmptyPack());
        LoadedPack pack = LoadedPack.Open("LOCAL:missions/test", "test", resources);
        var mission = new LoadedMission(
            new MissionDescriptor(1, "test", "", "test", MissionDescriptor.NextMissionUndefined,
                "missions/test", "missions/test", "missions/test", "test", "test", ""),
            pack, pack, []);
        var (services, host) = MissionWeaponsTests.Fake.Of<IMissionHostServices>();
        host.Answers["get_Game"] = () => new GameLoop();
        host.Answers["get_Resources"] = () => resources;
        host.Answers["get_Logger"] = () => NullLogger.Instance;
        var game = new Igi1Gameplay(services);
        var (soldiers, armoury) = MissionWeaponsTests.Fake.Of<ISoldierPresenter>();
        var simulation = new SoldierSimulation(NullLogger.Instance);
        armoury.Answers["get_Simulation"] = () => simulation;
        game.World.AdoptSoldiers(soldiers);
        var systems = new LevelSystems<MissionLevelBuild>();
        foreach (string name in new[] { "Sounds", "TestCaptures", "Computer", "Scene", "SceneView", "Soldiers", "InteractionsView",
                     "CamerasView", "LightBakes", "AlarmsView", "Picture", "Player", "Adornments" })
            systems.Add(new LevelSystem<MissionLevelBuild>(name, _ => { }));
        game.AddMissionSystems(systems);
        var level = new LevelTask();
        ObjectCollisionIndex solids = ObjectCollisionIndex.Build([], null, null);
        var build = new MissionLevelBuild(new LevelUpdateWalker(level), new ServiceCatalog(), mission, level, 1, false, game.World)
        {
            Solids = solids,
        };
        systems.Single(s => s.Name == "Weapons").Build(build);
        systems.Single(s => s.Name == "Interactions").Build(build);
        // The player's bring-up, on a one-bone body (the game's own animation sets are files).
        var body = BoneAnimationSet.Create(BoneSkeleton.Create([BoneSkeleton.NoParent], [Vector3f.Zero]));
        new Igi1PlayerSetup(game.World, game.Harm, game.Audio, game.Sounds, new Igi1PlayerAnimations(body, body), services).Begin(mission, level, solids, new MissionStringResolver(resources, new MenuStringTable(resources)));
        GunPickupRegistry guns = game.World.GunPickups!;
        guns.MarkLevelStart();

        // A gun dropped where a soldier fell (or thrown by the player) is handed to the world view with its mission.
        var from = new Vector3d(0, 0, 4096);
        GunPickup gun = guns.Spawn(from, Matrix3f.Identity, new WeaponType { WeaponId = 1, Category = WeaponCategory.Gun });
        Assert.Contains(host.Calls, call => call.Name == "WeaponDropped" && ReferenceEquals(call.Args[0], mission) && ReferenceEquals(call.Args[1], gun));

        // The soldiers' tick runs the dropped guns: it falls.
        simulation.EndTick();
        Assert.True(gun.Position.Z < from.Z);

        // A restart takes the gun dropped since the level began back out of the world view.
        guns.ResetToLevelStart(solids);
        Assert.Contains(host.Calls, call => call.Name == "WeaponRemoved" && ReferenceEquals(call.Args[0], gun));
    }
}
