using System.Reflection;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Flow;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Titles;
using FentaTec.Engine.Vfs;
using FentaTec.Game.Hosting;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.World;
using FentaTec.Game.Level;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// The title-1 mission systems' Weapons step, as the host's mission build runs it: the tables on
/// the mission's loop, then the guns lying in the level built from them.
/// </summary>
public sealed class MissionWeaponsTests
{
    /// <summary>The host's mission systems, in the host's order, each doing nothing.</summary>
    private static readonly string[] HostSystems =
        ["Sounds", "TestCaptures", "Computer", "Scene", "SceneView", "Soldiers", "InteractionsView",
         "CamerasView", "LightBakes", "AlarmsView", "Picture", "Player", "Adornments"];

    [Fact]
    public void A_loop_loads_its_tables_once_before_the_interactions_lay_the_guns_from_them()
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
        var loop = new GameLoop();
        var (services, host) = Fake.Of<IMissionHostServices>();
        host.Answers["get_Game"] = () => loop;
        host.Answers["get_Resources"] = () => resources;
        host.Answers["get_Logger"] = () => NullLogger.Instance;
        var game = new Igi1Gameplay(services);
        var (soldiers, armoury) = Fake.Of<ISoldierPresenter>();
        var simulation = new SoldierSimulation(NullLogger.Instance);
        armoury.Answers["get_Simulation"] = () => simulation;
        game.World.AdoptSoldiers(soldiers);
        var systems = new LevelSystems<MissionLevelBuild>();
        foreach (string name in HostSystems) systems.Add(new LevelSystem<MissionLevelBuild>(name, _ => { }));
        game.AddMissionSystems(systems);
        List<string> order = [.. systems.Select(s => s.Name)];
        ILevelSystem<MissionLevelBuild> weapons = systems.Single(s => s.Name == "Weapons");
        ILevelSystem<MissionLevelBuild> interactions = systems.Single(s => s.Name == "Interactions");

        MissionLevelBuild Build()
        {
            var level = new LevelTask();
            return new MissionLevelBuild(new LevelUpdateWalker(level), new ServiceCatalog(), mission, level, 1, false, game.World)
            {
                Solids = ObjectCollisionIndex.Build([], null, null),
            };
        }

        // After the soldiers stand (they are armed from the tables) and before the interactions and the player.
        Assert.True(order.IndexOf("Soldiers") < order.IndexOf("Weapons"));
        Assert.True(order.IndexOf("Weapons") < order.IndexOf("Interactions"));
        Assert.True(order.IndexOf("Interactions") < order.IndexOf("Player"));

        MissionLevelBuild first = Build();
        weapons.Build(first);
        interactions.Build(first);
        var table = game.World.WeaponTypes;
        Assert.NotNull(table);
        Assert.NotNull(game.World.GunPickups);
        // The mission's soldiers are armed from the same table.
        Assert.Contains(armoury.Calls, call => call.Name == "Arm" && call.Args[0] == mission && call.Args[1] == table);

        // The next mission on the same loop: the world was released, the tables come back as they were.
        game.World.ReleaseWorld();
        weapons.Build(Build());
        Assert.Same(table, game.World.WeaponTypes);
        Assert.NotNull(game.World.Materials);

        // Another loop (a title switch, a promoted backdrop) loads its own.
        loop = new GameLoop();
        weapons.Build(Build());
        Assert.NotSame(table, game.World.WeaponTypes);
    }

    /// <summary>An interface whose named members answer as given and every other its default; the calls are kept.</summary>
    public class Fake : DispatchProxy
    {
        public Dictionary<string, Func<object?>> Answers { get; } = [];
        public List<(string Name, object?[] Args)> Calls { get; } = [];

        public static (T Face, Fake Fake) Of<T>() where T : class
        {
            T face = Create<T, Fake>();
            return (face, (Fake)(object)face);
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add((method!.Name, args ?? []));
            return Answers.TryGetValue(method.Name, out var answer) ? answer()
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
