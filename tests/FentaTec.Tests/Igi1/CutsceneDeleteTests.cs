/*
 * Builds a minimal title-1 mission around an empty pack and a faked host, runs only the Cutscenes
 * level system, spawns one vehicle missile, and checks that the script call Game_CutsceneDelete
 * evaluates to 1 and leaves no missiles in flight. The thirteen host systems are added as no-ops
 * before AddMissionSystems, and Cutscenes is not among them, so the lookup by name only succeeds
 * because the gameplay adds its own systems to that list.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// The title-1 mission systems' Cutscenes step, as the host's mission build runs it: a level script's
/// Game_CutsceneDelete clears the rounds still in flight.
/// </summary>
public sealed class CutsceneDeleteTests
{
    [Fact]
    public void Game_CutsceneDelete_clears_the_missiles_in_flight()
    {
        var files = new VirtualFileSystem();
        // The device points at a GUID-named folder under the temp path that nothing creates, so
        // the pack registered on the next lines is the only resource the mission can read.
        files.RegisterDevice(new LocalFileDevice(Path.Combine(Path.GetTempPath(), "fentatec-no-game-" + Guid.NewGuid().ToString("N"))));
        var resources = new ResourceRegistry(files);
        resources.Register("LOCAL:missions/test/test.mtp", SoldierLoadTests.EmptyPack());
        LoadedPack pack = LoadedPack.Open("LOCAL:missions/test", "test", resources);
        var mission = new LoadedMission(
            new MissionDescriptor(1, "test", "", "test", MissionDescriptor.NextMissionUndefined,
                "missions/test", "missions/test", "missions/test", "test", "test", ""),
            pack, pack, []);
        var loop = new GameLoop();
        // The fake records every call and answers only the members named below; property reads
        // reach it as get_ methods, and every other member returns its type's default.
        var (services, host) = MissionWeaponsTests.Fake.Of<IMissionHostServices>();
        host.Answers["get_Game"] = () => loop;
        host.Answers["get_Resources"] = () => resources;
        host.Answers["get_Logger"] = () => NullLogger.Instance;
        var game = new Igi1Gameplay(services);
        var systems = new LevelSystems<MissionLevelBuild>();
        foreach (string name in new[] { "Sounds", "TestCaptures", "Computer", "Scene", "SceneView", "Soldiers",
                     "InteractionsView", "CamerasView", "LightBakes", "AlarmsView", "Picture", "Player", "Adornments" })
            systems.Add(new LevelSystem<MissionLevelBuild>(name, _ => { }));
        game.AddMissionSystems(systems);
        var level = new LevelTask();
        systems.Single(s => s.Name == "Cutscenes").Build(
            new MissionLevelBuild(new LevelUpdateWalker(level), new ServiceCatalog(), mission, level, 1, false, game.World));

        // The spawn has to be accepted so that exactly one missile is in flight for the delete to
        // clear.
        Assert.True(game.World.VehicleMissiles.Spawn(Vector3d.Zero, new Vector3d(40960, 0, 0), MissileType.MissileDirect, 50f));

        Assert.Equal(1, game.World.Cutscenes!.Expressions.Execute("Game_CutsceneDelete()"));
        Assert.Empty(game.World.VehicleMissiles.Missiles);
    }
}
