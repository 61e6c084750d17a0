using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;

namespace FentaTec.Tests.Igi2;

/// <summary>A soldier's patrol walks its path and, past the last command, loops back to the command after its End.</summary>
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
}
