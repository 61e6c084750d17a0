using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;

namespace FentaTec.Tests.Igi2;

/// <summary>A squad's event queue: of the events it receives in one tick, it handles the highest priority first.</summary>
public sealed class Igi2AiSquadTests
{
    [Fact]
    public void TheHighestPriorityEventIsHandledFirst()
    {
        var squad = new Igi2AiSquad(new Igi2AiWorld(), new Igi2AiSquadTask());
        squad.ReceiveEvent(new Igi2AiSquadEvent { Kind = 1, Priority = 5 });
        squad.ReceiveEvent(new Igi2AiSquadEvent { Kind = 2, Priority = 9 });
        squad.ReceiveEvent(new Igi2AiSquadEvent { Kind = 3, Priority = 1 });

        Assert.Equal(2, squad.CurrentEvent?.Kind);
    }
}
