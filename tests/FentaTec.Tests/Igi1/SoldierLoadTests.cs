using System.Buffers.Binary;
using System.Text;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Tasks;
using FentaTec.Engine.Vfs;
using FentaTec.Formats.Animation;
using FentaTec.Game.Igi1.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Tests.Igi1;

/// <summary>
/// A mission's soldiers loaded into the simulation's roster, as the soldier renderer asks for them.
/// </summary>
public sealed class SoldierLoadTests
{
    /// <summary>
    /// A pack with every chunk a pack must have, each empty: it holds no model and animates no skeleton.
    /// </summary>
    internal static byte[] EmptyPack()
    {
        var body = new List<byte>(Encoding.ASCII.GetBytes("MTP "));
        foreach (string tag in new[] { "VNAM", "GTT ", "MODS", "TEXF" })
            Chunk(body, tag, new byte[4]);
        Chunk(body, "INST", []);
        var file = new List<byte>(Encoding.ASCII.GetBytes("FORM"));
        file.AddRange(BigEndian(body.Count));
        file.AddRange(body);
        return file.ToArray();

        static void Chunk(List<byte> into, string tag, byte[] payload)
        {
            into.AddRange(Encoding.ASCII.GetBytes(tag));
            into.AddRange(BigEndian(payload.Length));
            into.AddRange(payload);
        }

        static byte[] BigEndian(int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            return bytes;
        }
    }

    [Fact]
    public void A_load_replaces_the_roster_and_leaves_out_soldiers_no_pack_can_pose()
    {
        // A device over a folder that does not exist: the pack is the one registered resource.
        var files = new VirtualFileSystem();
        files.RegisterDevice(new LocalFileDevice(Path.Combine(Path.GetTempPath(), "fentatec-no-game-" + Guid.NewGuid().ToString("N"))));
        var resources = new ResourceRegistry(files);
        resources.Register("LOCAL:missions/test/test.mtp", EmptyPack());
        LoadedPack pack = LoadedPack.Open("LOCAL:missions/test", "test", resources);
        var mission = new LoadedMission(
            new MissionDescriptor(1, "test", "", "test", MissionDescriptor.NextMissionUndefined,
                "missions/test", "missions/test", "missions/test", "test", "test", ""),
            pack, pack, []);
        var level = new LevelTask();
        level.AppendChild(new HumanSoldierTask { SoldierModel = "guard", BoneHierarchy = 7 });
        level.AppendChild(new HumanSoldierTask { SoldierModel = "guard", BoneHierarchy = 7 });

        var simulation = new SoldierSimulation(NullLogger.Instance);
        // A soldier from an earlier mission, still on the roster.
        var skeleton = BoneSkeleton.Create([BoneSkeleton.NoParent], [Vector3f.Zero]);
        var earlier = new SoldierView(new HumanSoldierTask { BoneHierarchy = skeleton.Id }, BoneAnimationSet.Create(skeleton));
        var group = new SoldierModelGroup(new SoldierBodyModel(null!, 0f));
        group.Add(new SoldierAgent(earlier, default));
        simulation.Roster.Add(group);

        IReadOnlyList<SoldierLoadedGroup> loaded = simulation.Load(mission, level);

        // Neither soldier's skeleton is animated by the pack, so neither is posed or rostered.
        Assert.Empty(loaded);
        Assert.Empty(simulation.Roster);
    }
}
