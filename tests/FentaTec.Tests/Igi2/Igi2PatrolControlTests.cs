using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Collision;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Soldiers;
using FentaTec.Game.Physics;

namespace FentaTec.Tests.Igi2;

/// <summary>
/// A soldier's patrol walks its path and, past the last command, loops back to the command after its End;
/// taking cover, he heads for the nearest cover node.
/// </summary>
public sealed class Igi2PatrolControlTests
{
    [Fact]
    public void APatrolLoopsFromItsLastCommandBackPastItsEnd()
    {
        var path = new Igi2PatrolPathTask();
        Igi2PatrolPathCommandTask Add(Igi2PatrolCommand command)
        {
            var added = new Igi2PatrolPathCommandTask { CommandValue = (int)command };
            path.AppendChild(added);
            return added;
        }
        Igi2PatrolPathCommandTask first = Add(Igi2PatrolCommand.WalkTo);
        Add(Igi2PatrolCommand.End);
        Igi2PatrolPathCommandTask a = Add(Igi2PatrolCommand.WalkTo);
        Igi2PatrolPathCommandTask b = Add(Igi2PatrolCommand.RunTo);

        // From the first command, and from an offset that lands on the End itself.
        foreach ((int offset, Igi2PatrolPathCommandTask start, Igi2PatrolPathCommandTask[] walked) in
            new[] { (0, first, new[] { a, b, a, b }), (1, a, new[] { b, a, b, a }) })
        {
            var control = new Igi2PatrolControl();
            control.Init(path, offset);
            Assert.Same(start, control.Current);
            var steps = new List<Igi2PatrolPathCommandTask?>();
            for (int i = 0; i < walked.Length; i++)
            {
                control.StepForward();
                steps.Add(control.Current);
            }
            Assert.Equal(walked, steps);
        }
    }

    private sealed class Level : GameTask;

    /// <summary>Walls all round every node at the three low cover heights, open above them.</summary>
    private sealed class LowWalls : IIgi2CollisionQuery
    {
        public void NextZ(WorldLineTrace trace, ReadOnlySpan<double> distances, uint groups) { }
        public void TraceLines(WorldLineTrace trace, uint groups)
        {
            for (int i = 0; i < 3 * 32; i++)
                trace.Intersections[i].IsHit = true;
        }
    }

    [Fact]
    public void TakingCoverKeepsTheThreatsSectorOfTheNearestCoverWhenFartherCoverFollows()
    {
        var task = new Igi2HumanSoldierTask { Position = new Vector3d(100, 0, 0) };
        var level = new Level();
        level.AppendChild(task);
        Igi2Soldiers.Spawn(level,
            (_, rig) => (new Igi2ExplosionTests.QuietSurroundings(), new Igi2NoWeaponControl(),
                new Igi2HumanAnimation(null, rig, Igi2SoldierStateAnimations.Table, () => [])),
            _ => null, new IgiRandom());
        Igi2AiGraph graph = Igi2AiGraph.From(GraphFile.Read(GraphFileWriter.Write(2,
            [new(0, Vector3d.Zero), new(1, new Vector3d(8192, 0, 0))], [])), _ => 0);
        graph.Id = 1;
        graph.UpdateCover(new LowWalls());
        var ai = new Igi2HumanAi(new Igi2AiWorld { Graphs = Igi2AiGraphs.Of([graph]) }, new Igi2HumanAiTask { GraphId = 1 }, task.Body!);
        ai.AfterLoad(null);
        var threat = new Vector3d(0, 4096, 0);
        var context = new Igi2AiContent.CoverContext { Position = threat };

        Igi2AiContent.TakeCoverInit(ai, new Igi2AiActionItem { Context = context });

        Assert.Equal(0, context.Cover?.NodeId);
        Assert.Equal(Igi2AiGraph.CoverSector(Vector3d.Zero, threat), context.Sector);
    }
}
